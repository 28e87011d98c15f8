/*
 * Daily member-ranking summary for one product: sentiment score and label, long and short
 * concentration, net position change and volume trend.
 */
namespace Futures.Core.Models;

public class RankingAnalysisData
{
    public DateOnly TradingDate { get; set; }
    public string ExchangeId { get; set; } = "";
    public string ProductId { get; set; } = "";

    public int NetSentimentScore { get; set; }
    public string SentimentLabel { get; set; } = "中性";
    public decimal LongConcentration { get; set; }
    public decimal ShortConcentration { get; set; }

    public long NetPositionChange { get; set; }
    public string VolumeTrend { get; set; } = "";

    public string SummaryNote { get; set; } = "";

    /// <summary>
    /// True only once a summary note is set, whatever the numeric fields hold.
    /// </summary>
    public bool HasData => !string.IsNullOrEmpty(SummaryNote);
}

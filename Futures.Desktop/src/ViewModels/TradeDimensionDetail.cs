/*
 * Holds one trade's attribution record: entry time, direction, PnL, strategy, and a map of named
 * dimension scores. Each score property reads one fixed key from that map.
 */
namespace Futures.Desktop.ViewModels;

/// <summary>
/// 单笔交易7维归因详情
/// </summary>
public class TradeDimensionDetail
{
    public DateTime EntryTime { get; set; }
    public string Direction { get; set; } = "";
    public decimal PnL { get; set; }
    public string StrategyName { get; set; } = "";
    public Dictionary<string, double> Dimensions { get; set; } = new();

    /// <summary>
    /// GetValueOrDefault returns 0 for an absent key, so a dimension missing from the map reads as
    /// a score of 0 instead of throwing.
    /// </summary>
    public double DirectionScore => Dimensions.GetValueOrDefault("方向得分");
    public double TermScore => Dimensions.GetValueOrDefault("期限结构");
    public double ReceiptScore => Dimensions.GetValueOrDefault("仓单变化");
    public double RankingScore => Dimensions.GetValueOrDefault("持仓排名");
    public double SpreadScore => Dimensions.GetValueOrDefault("价差偏离");
    public double SeatScore => Dimensions.GetValueOrDefault("席位趋势");
    public double BasisScore => Dimensions.GetValueOrDefault("基差方向");
    public double CompositeScore => Dimensions.GetValueOrDefault("综合评分");

    /// <summary>
    /// Zero PnL is treated as profit: it shows as "+0" and takes the green colour below.
    /// </summary>
    public string PnLDisplay => PnL >= 0 ? $"+{PnL:N0}" : $"{PnL:N0}";
    public string PnLColor => PnL >= 0 ? "#4CAF50" : "#F44336";
}

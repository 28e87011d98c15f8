namespace Futures.Core.Models;

/// <summary>
/// 跨品种价差回测的一笔交易
/// </summary>
public class SpreadTrade
{
    public string ProductA { get; set; } = "";
    public string ProductB { get; set; } = "";
    /// <summary>做多价差 / 做空价差</summary>
    public string Direction { get; set; } = "";
    public DateTime EntryTime { get; set; }
    public DateTime? ExitTime { get; set; }
    public decimal EntrySpread { get; set; }
    public decimal ExitSpread { get; set; }
    public decimal EntryZScore { get; set; }
    public decimal ExitZScore { get; set; }
    public decimal PnL { get; set; }
    public decimal PnLPercent { get; set; }
    /// <summary>mean_reversion / stop_loss / end_of_data</summary>
    public string ExitReason { get; set; } = "";
}

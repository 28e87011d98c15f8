/*
 * Settings, spread history, trades and current reading of a cross-product spread backtest. Trade
 * count, win rate and total profit are derived from Trades on each read rather than stored.
 */
namespace Futures.Core.Models;

/// <summary>
/// 跨品种价差套利回测结果
/// </summary>
public class CrossVarietySpreadResult
{
    public string ProductA { get; set; } = "";
    public string ProductB { get; set; } = "";
    public DateTime RunTime { get; set; }
    public double EntryZScore { get; set; }
    public double ExitZScore { get; set; }
    public int LookbackDays { get; set; }

    public List<SpreadDataPoint> SpreadHistory { get; set; } = new();
    public List<SpreadTrade> Trades { get; set; } = new();

    public decimal CurrentSpread { get; set; }
    public decimal CurrentZScore { get; set; }
    /// <summary>做多价差 / 做空价差 / neutral</summary>
    public string Signal { get; set; } = "";
    public decimal MaxDrawdown { get; set; }
    public string Note { get; set; } = "";

    /// <summary>
    /// For trades with PnL 10, 0 and -5: TotalTrades is 3, WinRate is 1/3 × 100 ≈ 33.3 and TotalPnL
    /// is 5. An empty list gives 0 for all three.
    /// </summary>
    public int TotalTrades => Trades.Count;
    /// <summary>胜率（0–100），PnL 为 0 的交易不计为盈利</summary>
    public double WinRate => TotalTrades > 0 ? (double)Trades.Count(t => t.PnL > 0) / TotalTrades * 100 : 0;
    public decimal TotalPnL => Trades.Sum(t => t.PnL);
}

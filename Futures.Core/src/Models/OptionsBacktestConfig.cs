/*
 * Settings for one option combination backtest: product and strategy, date range, capital and
 * sizing, an expiry filter, costs per lot, entry frequency, holding mode and exit thresholds. The
 * mode fields are plain strings, so values outside the listed ones are not rejected here.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期权组合策略回测配置
/// </summary>
public class OptionsBacktestConfig
{
    public string ProductId { get; set; } = "";
    /// <summary>OptionsStrategy.Id</summary>
    public int StrategyId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public decimal InitialCapital { get; set; }
    /// <summary>每笔手数；0 表示按 InitialCapital × PositionSizeFraction 推算</summary>
    public int Volume { get; set; }
    /// <summary>
    /// Applies when Volume is 0; for example, capital 100000 and fraction 0.1 give a 10000 budget
    /// for sizing.
    /// </summary>
    public decimal PositionSizeFraction { get; set; }
    /// <summary>开仓时距到期的最少天数</summary>
    public int MinDaysToExpiry { get; set; }
    public decimal CommissionPerLot { get; set; }
    public decimal SlippagePerLot { get; set; }
    /// <summary>monthly / weekly / none</summary>
    public string EntryFrequency { get; set; } = "";
    /// <summary>hold_to_expiry / exit_rules</summary>
    public string HoldingMode { get; set; } = "";
    /// <summary>止损比例（小数，0.3 = -30%）</summary>
    public decimal StopLossPct { get; set; }
    /// <summary>止盈比例（小数）</summary>
    public decimal TakeProfitPct { get; set; }
    /// <summary>最大持有交易日；0 或以下不限</summary>
    public int MaxHoldingDays { get; set; }
}

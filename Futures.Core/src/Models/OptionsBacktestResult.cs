/*
 * Extends the shared backtest result and trade types for option combination backtests. The result
 * adds the strategy identity, counts of expiry-settled and early-exit trades, net premium, and
 * best and worst trade figures. Each trade records lots, net entry and exit premiums, underlying
 * prices and leg descriptions. OptionsTrades filters Trades to the option trade type on every
 * access and returns a new list, so adding to that list does not change Trades.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期权组合策略回测结果（Trades 中的元素为 OptionsBacktestTrade）
/// </summary>
public class OptionsBacktestResult : BacktestResult
{
    public string StrategyName { get; set; } = "";
    public string StrategyCategory { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>持有至到期结算的笔数</summary>
    public int ExpirySettledCount { get; set; }
    /// <summary>提前退出（止损/止盈/最长持有/数据结束）的笔数</summary>
    public int EarlyExitCount { get; set; }
    /// <summary>净收取权利金（收权利金为正）</summary>
    public decimal NetPremiumCollected { get; set; }
    public decimal MaxSingleTradeLoss { get; set; }
    public decimal BestTrade { get; set; }
    public decimal WorstTrade { get; set; }

    /// <summary>Trades 中的期权组合交易</summary>
    public List<OptionsBacktestTrade> OptionsTrades => Trades.OfType<OptionsBacktestTrade>().ToList();
}

/// <summary>
/// 期权组合回测的一笔交易（价格字段为组合净权利金）
/// </summary>
public class OptionsBacktestTrade : BacktestTrade
{
    public string StrategyCategory { get; set; } = "";
    public int LotCount { get; set; }
    /// <summary>开仓净权利金（正 = 付出，负 = 收取）</summary>
    public decimal EntryPremium { get; set; }
    public decimal ExitPremium { get; set; }
    public decimal EntryUnderlying { get; set; }
    public decimal ExitUnderlying { get; set; }
    public string LegSymbols { get; set; } = "";
    public string LegsDisplay { get; set; } = "";
}

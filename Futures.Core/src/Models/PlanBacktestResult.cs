/*
 * Holds the inputs and the outcome of replaying one execution plan over historical data. The
 * request carries direction, entry, stop-loss, two take-profit levels, fee settings, a holding
 * limit and a date window, and the result collects the simulated trades. Every statistic on the
 * result is recomputed from Trades on each read, so it always matches the list currently assigned
 * but re-enumerates it every time. EntriesFound and the coverage dates are set by the caller and
 * are not derived from Trades.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Futures.Core.Models;

/// <summary>
/// 计划回测请求：从执行计划参数中提取，
/// 用于对历史数据进行信号生成和回测模拟。
/// </summary>
public class PlanBacktestRequest
{
    /// <summary>产品代码（如 rb, au）</summary>
    public string ProductId { get; set; } = "";

    /// <summary>策略名称（用于日志/标签）</summary>
    public string StrategyName { get; set; } = "";

    /// <summary>方向：看多 / 看空</summary>
    public string Direction { get; set; } = "看多";  // "看多" or "看空"

    /// <summary>试仓价（模拟进场价）</summary>
    public decimal PlannedEntryPrice { get; set; }

    /// <summary>止损价</summary>
    public decimal StopLossPrice { get; set; }

    /// <summary>止盈1价</summary>
    public decimal TakeProfitPrice1 { get; set; }

    /// <summary>止盈2价</summary>
    public decimal TakeProfitPrice2 { get; set; }

    /// <summary>止盈1退出比例（0.0-1.0，默认0.3=30%）</summary>
    public decimal PartialTpFraction { get; set; } = 0.3m;

    /// <summary>最大持仓天数（默认30天）</summary>
    public int MaxHoldingDays { get; set; } = 30;

    /// <summary>手续费率（默认0.0003=万分之3）</summary>
    public decimal CommissionRate { get; set; } = 0.0003m;

    /// <summary>合约乘数</summary>
    public int Multiplier { get; set; } = 1;

    /// <summary>手续费滑点配置（可选，为null时用CommissionRate）</summary>
    public FeeConfig? FeeConfig { get; set; }

    /// <summary>回测起始日期</summary>
    public DateTime StartDate { get; set; } = DateTime.Now.AddMonths(-6);

    /// <summary>回测结束日期</summary>
    public DateTime EndDate { get; set; } = DateTime.Now;
}

// ─────────────────────────────────────────────────────────────────
// 计划回测结果
// ─────────────────────────────────────────────────────────────────

/// <summary>
/// 计划回测完整结果：包含逐笔交易明细和统计指标。
/// </summary>
public class PlanBacktestResult
{
    /// <summary>产品代码</summary>
    public string ProductId { get; set; }= "";

    /// <summary>策略名称</summary>
    public string StrategyName { get; set; }= "";

    /// <summary>逐笔交易记录</summary>
    public List<BacktestTrade> Trades { get; set; } = new();

    // ── 计算属性 ──

    /// <summary>总交易次数</summary>
    public int TotalTrades => Trades.Count;

    /// <summary>盈利次数</summary>
    public int WinningTrades => Trades.Count(t => t.PnL > 0);

    /// <summary>亏损次数</summary>
    public int LosingTrades => Trades.Count(t => t.PnL <= 0);

    /// <summary>胜率 %（0-100）</summary>
    public double WinRate => TotalTrades > 0
        ? (double)WinningTrades / TotalTrades * 100.0
        : 0;

    /// <summary>平均盈利 %（全部盈利交易的平均 PnLPercent）</summary>
    public decimal AvgWinPct => WinningTrades > 0
        ? Trades.Where(t => t.PnL > 0).Average(t => t.PnLPercent)
        : 0;

    /// <summary>平均亏损 % 绝对值</summary>
    public decimal AvgLossPct => LosingTrades > 0
        ? Math.Abs(Trades.Where(t => t.PnL <= 0).Average(t => t.PnLPercent))
        : 0;

    /// <summary>已实现盈亏比 = 平均盈利% / 平均亏损%（回测样本中的实际值）</summary>
    public double RealizedPlr => AvgLossPct > 0
        ? (double)(AvgWinPct / AvgLossPct)
        : 0;

    /// <summary>盈利因子 = 总盈利 / |总亏损|</summary>
    public double ProfitFactor
    {
        // Winning PnL and losing PnL are summed separately, and break-even trades fall into
        // neither sum; LosingTrades, by contrast, counts PnL <= 0 as a loss.
        get
        {
            double gross = (double)Trades.Where(t => t.PnL > 0).Sum(t => t.PnL);
            double loss = Math.Abs((double)Trades.Where(t => t.PnL < 0).Sum(t => t.PnL));
            // A total loss of 0.01 or less counts as no loss, which avoids dividing by a tiny
            // denominator. For example, gross 500 with loss 0.005 returns PositiveInfinity, and no
            // winners at all returns 0.
            if (loss <= 0.01) return gross > 0 ? double.PositiveInfinity : 0;
            // Example: winners summing to 300 against losers summing to -150 give 300 / 150 = 2.0.
            return gross / loss;
        }
    }

    /// <summary>最大连续亏损次数</summary>
    public int MaxConsecutiveLosses
    {
        // The streak is measured in the order the trades sit in the list, and any trade with PnL
        // <= 0, break-even included, extends it.
        get
        {
            int max = 0, cur = 0;
            foreach (var t in Trades)
            {
                if (t.PnL <= 0)
                {
                    cur++;
                    // Example: PnL values -1, -2, +3, -1, 0, -5 give streaks of 2 and then 3, so
                    // the result is 3.
                    if (cur > max) max = cur;
                }
                else cur = 0;
            }
            // An empty Trades list returns 0.
            return max;
        }
    }

    /// <summary>平均持仓天数</summary>
    public double AvgHoldingDays => Trades.Count > 0 && Trades.Any(t => t.ExitTime.HasValue)
        ? Trades.Where(t => t.ExitTime.HasValue).Average(t => t.HoldingDays)
        : 0;

    /// <summary>信号产生总数（含信号被过滤的场景）</summary>
    public int EntriesFound { get; set; }

    /// <summary>数据覆盖的起始日期</summary>
    public DateTime? CoverageStart { get; set; }

    /// <summary>数据覆盖的结束日期</summary>
    public DateTime? CoverageEnd { get; set; }

    /// <summary>回测样本是否足够（5笔以上才具备参考价值）</summary>
    public bool IsReliable => TotalTrades >= MinSamples;

    /// <summary>最低回测样本显示阈值</summary>
    public const int MinSamples = 5;
}

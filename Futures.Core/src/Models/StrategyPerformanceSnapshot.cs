/*
 * Compares one strategy's live auto-execution results with its backtest results; counts, rates and
 * gaps are set from outside, and the flags and texts below derive from them.
 */
namespace Futures.Core.Models;

/// <summary>策略实盘 vs 回测绩效对比快照</summary>
public class StrategyPerformanceSnapshot
{
	public string StrategyName { get; set; } = "";

	// 实盘自动执行统计
	public int LiveTrades { get; set; }
	public double LiveWinRate { get; set; }       // % 数值 0-100
	public decimal LiveAvgPnLPercent { get; set; }
	public decimal LiveProfitFactor { get; set; }

	// 回测统计
	public int BacktestTrades { get; set; }
	public double BacktestWinRate { get; set; }    // % 数值 0-100
	public decimal BacktestAvgPnLPercent { get; set; }
	public decimal BacktestProfitFactor { get; set; }

	// 差异（回测 - 实盘）
	public double WinRateGap { get; set; }        // pp，正值表示回测比实盘好
	/// <summary>
	/// The texts below read WinRateGap as backtest minus live, in percentage points.
	/// </summary>
	public decimal AvgPnLGap { get; set; }

	/// <summary>是否有足够回测数据参考（至少 5 笔）</summary>
	public bool HasEnoughBacktest => BacktestTrades >= 5;

	/// <summary>信号过拟合警告：回测胜率比实盘高 15pp 以上且实盘样本 ≥ 3</summary>
	public bool HasSignificantGap =>
		LiveTrades >= 3 && BacktestTrades >= 5 && WinRateGap > 15
		&& (LiveWinRate > 0 || LiveAvgPnLPercent < 0);

	/// <summary>对比文本（UI 用）</summary>
	public string LiveWinRateText => LiveTrades > 0 ? $"{LiveWinRate:F1}%" : "--";
	public string BacktestWinRateText => BacktestTrades > 0 ? $"{BacktestWinRate:F1}%" : "--";

	/// <summary>
	/// The warning needs at least 3 live and 5 backtest trades, a gap above 15 points, and either a
	/// positive live win rate or a negative live average PnL. Otherwise any backtest trade gives a
	/// signed value such as "+4.5pp", and an exact zero gives "0pp".
	/// </summary>
	public string GapText =>
		HasSignificantGap ? $"⚠ 回测乐观 +{WinRateGap:F0}pp" :
		(BacktestTrades > 0 ? $"{WinRateGap:+#0.0;-#0.0;0}pp" : "--");

	/// <summary>备注</summary>
	public string Note { get; set; } = "";
}

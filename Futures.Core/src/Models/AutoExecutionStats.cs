/*
 * Holds summary counts and averages for automatic executions and turns them into display strings;
 * only the win rate and the text properties are computed here, and everything else is set by
 * whoever fills the object.
 */
namespace Futures.Core.Models;

/// <summary>自动执行统计指标（汇总）</summary>
public class AutoExecutionStats
{
	public int TotalExecutions { get; set; }
	public int FilledCount { get; set; }
	public int TpCount { get; set; }
	public int SlCount { get; set; }
	public int OpenCount { get; set; }
	public int RejectCount { get; set; }
	public int SkipCount { get; set; }
	public int ClosedCount { get; set; }
	public int WinCount { get; set; }

	/// <summary>
	/// Percentage on a 0-100 scale: 7 wins out of 10 closed gives 70; with no closed trades it
	/// returns 0 instead of dividing by zero.
	/// </summary>
	public double WinRate => ClosedCount > 0 ? WinCount * 100d / ClosedCount : 0;
	public decimal TotalPnLPercent { get; set; }
	public decimal AvgPnLPercent { get; set; }
	public decimal AvgSlippagePercent { get; set; }
	public double AvgHoldingHours { get; set; }
	public decimal ProfitFactor { get; set; }

	public List<string> RejectReasons { get; set; } = [];
	public List<string> SkipReasons { get; set; } = [];

	/// <summary>
	/// Tests ClosedCount, not WinRate, so a real 0% prints "0.0%" while no closed trades prints
	/// "--".
	/// </summary>
	public string WinRateText => ClosedCount > 0 ? $"{WinRate:F1}%" : "--";
	/// <summary>
	/// F2 adds only a minus sign, so non-negative values get an explicit "+"; zero prints "+0.00%".
	/// </summary>
	public string TotalPnLText => TotalPnLPercent >= 0 ? $"+{TotalPnLPercent:F2}%" : $"{TotalPnLPercent:F2}%";
	public string AvgPnLText => AvgPnLPercent >= 0 ? $"+{AvgPnLPercent:F2}%" : $"{AvgPnLPercent:F2}%";
	public string SlippageText => AvgSlippagePercent >= 0 ? $"+{AvgSlippagePercent:F2}%" : $"{AvgSlippagePercent:F2}%";
	public string HoldingText => AvgHoldingHours > 0 ? $"{AvgHoldingHours:F1}h" : "--";
	public string ProfitFactorText => ClosedCount > 0 ? $"{ProfitFactor:F2}" : "--";
}

/*
 * Holds one strategy's entry in a multi-strategy comparison: its name, its LiveCharts equity
 * series and preformatted metric strings, which read "--" until set.
 */
using LiveChartsCore;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 多策略对比单条运行记录
/// </summary>
public class ComparisonRun
{
    public string StrategyName { get; set; } = "";
    public ISeries[] EquitySeries { get; set; } = Array.Empty<ISeries>();
    public string SharpeDisplay { get; set; } = "--";
    public string WinRateDisplay { get; set; } = "--";
    public string PnLDisplay { get; set; } = "--";
}

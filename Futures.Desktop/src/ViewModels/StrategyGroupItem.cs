/*
 * Holds one strategy's signal and closed-trade totals, which are filled in from outside, and
 * derives display strings and color codes from them for the UI. None of these values raise change
 * notifications.
 */
using Futures.Core.Data;
using System.Windows.Threading;
using Futures.Core.Logging;
using Futures.Core.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 策略选择项
/// </summary>
public class StrategyGroupItem
{
    /// <summary>策略名称</summary>
    public string StrategyName { get; set; } = "";

    /// <summary>Open 信号数量</summary>
    public int OpenCount { get; set; }

    /// <summary>已平仓总数（有对应的 close 配对）</summary>
    public int TotalClosedTrades { get; set; }

    /// <summary>胜场数</summary>
    public int WinCount { get; set; }

    /// <summary>败场数</summary>
    public int LossCount { get; set; }

    /// <summary>总盈亏</summary>
    public decimal TotalPnL { get; set; }

    /// <summary>连亏预警（最近 N 笔均亏损）</summary>
    public bool IsConsecutiveLoss { get; set; }

    // ── UI 绑定的计算属性 ──

    public string TotalPnLDisplay => TotalPnL >= 0 ? $"+{TotalPnL:N0}" : $"{TotalPnL:N0}";
    /// <summary>
    /// Profit is red, loss is green and exactly zero is grey.
    /// </summary>
    public string TotalPnLColor => TotalPnL > 0 ? "#F44336" : TotalPnL < 0 ? "#4CAF50" : "#999";
    /// <summary>
    /// Wins over closed trades, rounded to a whole percent: 2 of 3 gives "67%". With no closed
    /// trades, "--" avoids dividing by zero.
    /// </summary>
    public string WinRateDisplay => TotalClosedTrades > 0 ? $"{(double)WinCount / TotalClosedTrades * 100:F0}%" : "--";
    /// <summary>
    /// Icon and color both follow IsConsecutiveLoss: an orange warning when it is set, green
    /// otherwise.
    /// </summary>
    public string ConsecutiveLossIcon => IsConsecutiveLoss ? "⚠️" : "✅";
    public string ConsecutiveLossColor => IsConsecutiveLoss ? "#FF9800" : "#4CAF50";
}

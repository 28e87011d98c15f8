/*
 * Declares three heatmap palette modes and the month row, which pairs a contract-month label with
 * its ordered cells.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;
using Futures.Core.Logging;

namespace Futures.Module.Options.ViewModels;

/// <summary>格子色板</summary>
public enum HeatmapColorMode
{
    /// <summary>按变化方向</summary>
    DeltaIv,
    /// <summary>按 IV 绝对值高低</summary>
    IvLevel,
    /// <summary>按持仓量排名</summary>
    OpenInterest
}

/// <summary>月份行</summary>
public class CloudMonthItem
{
    public string MonthLabel { get; set; } = "";
    /// <summary>
    /// Get-only, so callers fill it by adding cells rather than replacing the collection.
    /// </summary>
    public ObservableCollection<CloudCellItem> Cells { get; } = new();
}

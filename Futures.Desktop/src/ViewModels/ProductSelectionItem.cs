/*
 * A checkable product entry. Its id, display name and exchange are fixed at creation, and only
 * IsSelected changes, raising a change notification when it does.
 */
using Futures.Core.Data;
using System.Windows.Threading;
using Futures.Core.Logging;
using Futures.Core.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 品种复选列表项 — 用于系统设置的样本下拉框
/// </summary>
public class ProductSelectionItem : BindableBase
{
    /// <summary>半角品种代码（如 RB, FG, AU）</summary>
    public string ProductId { get; init; } = "";

    /// <summary>中文显示名（如 "螺纹钢", "玻璃", "黄金"）</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>交易所简称（DCE / SHFE / CZCE / CFFEX / INE / GFEX）</summary>
    public string ExchangeId { get; init; } = "";

    private bool _isSelected;
    /// <summary>是否被选中（复选框状态）</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // SetProperty notifies only when the checkbox state actually changes.
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Text displays of the item show DisplayName rather than the type name.
    /// </summary>
    public override string ToString() => DisplayName;
}

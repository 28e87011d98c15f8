/*
 * Holds one grid cell's implied volatility for today and its daily change, turns them into display
 * text, and derives the cell's fill, border colour and border width from the size and sign of that
 * change. IvToday and DeltaIv are plain properties that raise no change notification, so IvText
 * and DeltaDisplay are read as they stand and the brushes only follow the values when
 * UpdateVisuals is called after both are set. The brushes and the border thickness do notify, so a
 * bound view repaints when UpdateVisuals assigns them.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Prism.Mvvm;

namespace Futures.Module.Options.ViewModels;

/// <summary>单个单元格：IV + 日变化，带颜色编码</summary>
public class CloudCellItem : BindableBase
{
    private string _label = "";
    private Brush _cellBackground = new SolidColorBrush(Color.FromArgb(30, 128, 128, 128));
    private Brush _cellBorderBrush = Brushes.Transparent;
    private double _cellBorderThickness;
    public string Label { get => _label; set => SetProperty(ref _label, value); }

    /// <summary>IV 当日</summary>
    public decimal? IvToday { get; set; }

    /// <summary>IV 日变化 (当日-昨日)</summary>
    public decimal? DeltaIv { get; set; }

    /// <summary>显示文本</summary>
    public string IvText => IvToday.HasValue ? IvToday.Value.ToString("F2") : "--";
    /// <summary>
    /// Zero and positive changes both get a "+" prefix, for example 0.5 gives "+0.50" and -0.3
    /// gives "-0.30"; a missing change shows "--".
    /// </summary>
    public string DeltaDisplay =>
        !DeltaIv.HasValue ? "--" :
        (DeltaIv.Value >= 0 ? "+" : "") + DeltaIv.Value.ToString("F2");

    public Brush CellBackground { get => _cellBackground; set => SetProperty(ref _cellBackground, value); }
    public Brush CellBorderBrush { get => _cellBorderBrush; set => SetProperty(ref _cellBorderBrush, value); }

    public double CellBorderThickness { get => _cellBorderThickness; set => SetProperty(ref _cellBorderThickness, value); }

    /// <summary>持仓量</summary>
    public long OpenInterest { get; set; }

    /// <summary>持仓量变化</summary>
    public long OpenInterestChange { get; set; }

    /// <summary>基于 ΔIV 的格子色板绑定</summary>
    public void UpdateVisuals()
    {
        // If either value is missing, the cell falls back to a faint grey fill with no border.
        if (!DeltaIv.HasValue || !IvToday.HasValue)
        {
            CellBackground = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128));
            CellBorderBrush = Brushes.Transparent;
            CellBorderThickness = 0;
            return;
        }

        var magnitude = (double)Math.Abs(DeltaIv.Value);
        // Intensity grows with the absolute change and is clamped. For a change of 0.5 the fill
        // alpha is 80, the thickness 1.25 and the border alpha 150. The fill alpha reaches its cap
        // of 200 at a change of 1.5, the border alpha reaches 230 at 1.3, and the thickness
        // reaches 4.5 at about 2.67.
        var fillAlpha = (byte)Math.Clamp((int)(magnitude * 120 + 20), 20, 200);
        var thickness = Math.Clamp(magnitude * 1.5 + 0.5, 0.5, 4.5);
        var borderAlpha = (byte)Math.Clamp((int)(magnitude * 100 + 100), 100, 230);

        // A rise is drawn red; a fall and an exact zero change both take the green branch.
        if (DeltaIv.Value > 0)
        {
            // 波动率上行
            CellBackground = new SolidColorBrush(Color.FromArgb(fillAlpha, 220, 40, 40));
            CellBorderBrush = new SolidColorBrush(Color.FromArgb(borderAlpha, 255, 60, 60));
        }
        else
        {
            // 波动率下行
            CellBackground = new SolidColorBrush(Color.FromArgb(fillAlpha, 40, 180, 40));
            CellBorderBrush = new SolidColorBrush(Color.FromArgb(borderAlpha, 60, 220, 60));
        }

        CellBorderThickness = thickness;
    }
}

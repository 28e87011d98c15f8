/*
 * One tile of the heatmap: its identity and labels, the rectangle the layout assigns, and the
 * values that colour and size it. Layout overwrites the position and size in place, so the same
 * tile objects survive a resize.
 */
namespace Futures.Module.Futures.ViewModels;

/// <summary>热力图上的一个色块（板块 / 品种 / 合约），位置与尺寸由 treemap 布局给出。</summary>
public class DisplayBlock
{
    /// <summary>唯一 ID：sector:{板块} / product:{品种} / contract:{合约}</summary>
    public string Id { get; set; } = "";

    public string Label { get; set; } = "";

    public string? SubLabel { get; set; }

    public string? Tooltip { get; set; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>色阶强度 0~100</summary>
    public double ColorStrength { get; set; }

    /// <summary>涨跌幅（%），正红负绿</summary>
    public double ChangeRate { get; set; }

    /// <summary>面积权重（合约数）</summary>
    public double Weight { get; set; }
}

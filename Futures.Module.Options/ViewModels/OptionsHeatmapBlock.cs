namespace Futures.Module.Options.ViewModels;

/// <summary>色块图上的一个 Block 表示</summary>
public class OptionsHeatmapBlock
{
    /// <summary>布局矩形（treemap 切分结果）</summary>
    public double Width { get; set; }
    /// <summary>
    /// Set by the layout in the container's pixel space; zero until the first layout runs.
    /// </summary>
    public double Height { get; set; }
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>唯一 ID：sector:{name} / product:{id} / month:{productId}:{month}</summary>
    public string Id { get; set; } = "";

    /// <summary>显示标签（板块名 / 品种名 / 月份）</summary>
    public string Label { get; set; } = "";

    /// <summary>副标签（"N 品种" / "N 月" / "Skew"）</summary>
    public string? SubLabel { get; set; }

    /// <summary>工具提示详解</summary>
    public string? Tooltip { get; set; }

    /// <summary>色阶强度（当前颜色模式下的 0~100 相对值：颜色绑定维度 / 该层 min-max 归一化）</summary>
    public double ColorStrength { get; set; }

    /// <summary>数值指标（颜色绑定维度的绝对值）：ΔIV pp / IV % / 持仓量。占位=NaN</summary>
    public double ChangeRate { get; set; }

    /// <summary>当前颜色模式：0=ΔIV（diverging）/ 1=IV 水平（sequential）/ 2=持仓量（sequential）</summary>
    public int ColorMode { get; set; }

    /// <summary>显示数值（按当前颜色模式四舍五入）</summary>
    public string ValueText { get; set; } = "";

    /// <summary>持仓量（各模式均在 tooltip 显示；当颜色绑定持仓量时即颜色维度）</summary>
    public double Weight { get; set; }
}

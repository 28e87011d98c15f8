namespace Futures.Core.Models;

/// <summary>
/// 波动率位置（当前 ATM IV 在近 30 日区间中的分位）
/// </summary>
public class VolRegimeData
{
    public decimal? CurrentIv { get; set; }
    /// <summary>0–100</summary>
    public decimal? IvPercentile { get; set; }
    public string Regime { get; set; } = "";

    /// <summary>按 20/40/60/80 分位划分：历史极低 / 低 / 中性 / 高 / 历史极高</summary>
    public static string ClassifyRegime(decimal? ivPercentile) => ivPercentile switch
    {
        null => "",
        > 80 => "历史极高",
        > 60 => "高",
        > 40 => "中性",
        > 20 => "低",
        _ => "历史极低",
    };
}

namespace Futures.Core.Models;

/// <summary>
/// 技术支撑/阻力分析结果（Pivot、均线、布林带、区间高低点、ATR）
/// </summary>
public class SupportResistanceResult
{
    public bool HasData { get; set; }
    public decimal CurrentPrice { get; set; }

    public decimal Pivot { get; set; }
    public decimal R1 { get; set; }
    public decimal R2 { get; set; }
    public decimal R3 { get; set; }
    public decimal S1 { get; set; }
    public decimal S2 { get; set; }
    public decimal S3 { get; set; }

    public decimal Ma5 { get; set; }
    public decimal Ma10 { get; set; }
    public decimal Ma20 { get; set; }
    public decimal Ma60 { get; set; }

    public decimal BollingerUpper { get; set; }
    public decimal BollingerMiddle { get; set; }
    public decimal BollingerLower { get; set; }

    public decimal High20 { get; set; }
    public decimal Low20 { get; set; }
    public decimal High60 { get; set; }
    public decimal Low60 { get; set; }

    public decimal Atr14 { get; set; }
    /// <summary>ATR 占现价百分比</summary>
    public decimal AtrPct { get; set; }

    public decimal? NearestSupport { get; set; }
    public string NearestSupportNote { get; set; } = "";
    /// <summary>现价到最近支撑的距离（%）</summary>
    public decimal SupportDistancePct { get; set; }
    public decimal? NearestResistance { get; set; }
    public string NearestResistanceNote { get; set; } = "";
    /// <summary>现价到最近阻力的距离（%）</summary>
    public decimal ResistanceDistancePct { get; set; }

    public string AnalysisNote { get; set; } = "";
}

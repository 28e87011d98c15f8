/*
 * Result shapes for cross-sector linkage analysis: equal-weight return and breadth series for each
 * sector, correlations between sector pairs, and the most correlated product pairs within a
 * sector. Everything is tagged with the window length, as-of date and asset type. Dates,
 * IndexReturns and Breadth are separate lists, so whoever fills them must keep them the same
 * length and order for index i to describe one day.
 */
namespace Futures.Core.Models;

/// <summary>
/// 联动分析结果（跨品种联动）
/// </summary>
public class SectorLinkageResult
{
    /// <summary>
    /// Each sector's CumReturn compounds its daily returns. For example, returns of 0.01 then -0.02
    /// give 1.01 × 0.98 - 1 = -0.0102.
    /// </summary>
    public List<SectorIndexSeries> Sectors { get; set; } = new();
    public List<SectorCorrelationPair> Correlations { get; set; } = new();
    public List<SectorTopPair> TopPairs { get; set; } = new();
    public int WindowDays { get; set; }
    public DateTime AsOfDate { get; set; }
    public string AssetType { get; set; } = "Futures";
    /// <summary>
    /// ConfiguredSectorCount is set independently of Sectors.Count, so the two need not be equal.
    /// </summary>
    public int ConfiguredSectorCount { get; set; }
}

/// <summary>
/// 单个板块的时间序列（用于图表：等权指数 + 广度）
/// </summary>
public class SectorIndexSeries
{
    /// <summary>
    /// SectorId is the key that SectorCorrelationPair refers to through SectorIdA and SectorIdB;
    /// the names travel alongside it for display.
    /// </summary>
    public int SectorId { get; set; }
    public string SectorName { get; set; } = "";

    /// <summary>日期序列</summary>
    public List<DateTime> Dates { get; set; } = new();

    /// <summary>板块等权指数日收益率序列（均值，去极值由上层处理）</summary>
    public List<double> IndexReturns { get; set; } = new();

    /// <summary>板块内上涨成员占比 0~1（广度）</summary>
    public List<double> Breadth { get; set; } = new();

    /// <summary>成员数</summary>
    public int MemberCount { get; set; }

    /// <summary>板块平均广度</summary>
    public double AvgBreadth { get; set; }

    /// <summary>累计收益率（用于图表显示）= Π(1+ret) - 1</summary>
    public double? CumReturn { get; set; }

    /// <summary>成员明细（去掉展示明细 Tab 后仅保留供内部计算使用）</summary>
    public List<ProductReturnSeries> Members { get; set; } = new();
}

/// <summary>
/// 成员合约的日收益率序列
/// </summary>
public class ProductReturnSeries
{
    /// <summary>
    /// Unlike the sector-level lists, Returns is keyed by DateTime, so a missing day is simply an
    /// absent key. A lookup must use the exact same DateTime value, including the time of day.
    /// </summary>
    public string ProductId { get; set; } = "";
    public string DisplayName { get; set; } = "";

    /// <summary>按日期索引的日收益率 Map</summary>
    public Dictionary<DateTime, double> Returns { get; set; } = new();
}

/// <summary>
/// 板块间相关性（等权指数日度收益率）
/// </summary>
public class SectorCorrelationPair
{
    /// <summary>
    /// A and B are just two slots; nothing here orders them or stops one pair from appearing in
    /// both orders. Correlation is nullable, so a pair can carry a SampleCount with no computed
    /// value.
    /// </summary>
    public int SectorIdA { get; set; }
    public string SectorNameA { get; set; } = "";
    public int SectorIdB { get; set; }
    public string SectorNameB { get; set; } = "";

    /// <summary>皮尔逊相关系数 -1 ~ 1</summary>
    public double? Correlation { get; set; }

    /// <summary>重叠样本数</summary>
    public int SampleCount { get; set; }
}

/// <summary>
/// Top 共振 / 反相关品种对
/// </summary>
public class SectorTopPair
{
    public string SectorName { get; set; } = "";
    public string ProductA { get; set; } = "";
    public string ProductB { get; set; } = "";
    /// <summary>
    /// This Correlation is a non-nullable double, unlike SectorCorrelationPair.Correlation, so it
    /// cannot hold "no value".
    /// </summary>
    public double Correlation { get; set; }
    public int SampleCount { get; set; }
}

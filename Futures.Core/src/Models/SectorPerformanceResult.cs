/*
 * Result of a sector performance scan over a window of days. Each sector item summarizes its
 * products' percentage changes as a mean, a median, up/down/flat counts, the highest and lowest
 * changes, and a leader and a laggard. Each product item carries its last and previous price with
 * the change between them. LeaderLabel and LaggardLabel format the leader and laggard for display.
 */
namespace Futures.Core.Models;

/// <summary>
/// 板块区间业绩结果
/// </summary>
public class SectorPerformanceResult
{
    public List<SectorPerformanceItem> Sectors { get; set; } = new();
    public int WindowDays { get; set; }
    public DateTime AsOfDate { get; set; }
    public string AssetType { get; set; } = "Futures";
    public int ConfiguredSectorCount { get; set; }
}

/// <summary>
/// 单个板块的区间业绩
/// </summary>
public class SectorPerformanceItem
{
    public int SectorId { get; set; }
    public string SectorName { get; set; } = "";
    public int ProductCount { get; set; }

    /// <summary>板块均值涨跌幅% = 成员 avg(lastPrice/prevPrice - 1) × 100</summary>
    public decimal? AvgChangePct { get; set; }

    /// <summary>板块中位数涨跌幅%（抗极值）</summary>
    public decimal? MedianChangePct { get; set; }

    /// <summary>板块上涨/平盘/下跌成员统计</summary>
    public int UpCount { get; set; }
    public int DownCount { get; set; }
    /// <summary>
    /// UpCount, DownCount and FlatCount are stored separately from ProductCount; nothing here makes
    /// them add up to it.
    /// </summary>
    public int FlatCount { get; set; }

    /// <summary>板块最大/最小涨跌幅%</summary>
    public decimal? MaxChangePct { get; set; }
    /// <summary>
    /// All percentage aggregates are nullable decimals and stay null until set.
    /// </summary>
    public decimal? MinChangePct { get; set; }

    /// <summary>板块龙头/落后的成员</summary>
    public ProductPerformanceItem? Leader { get; set; }
    /// <summary>
    /// Any item assigned as Leader or Laggard needs a non-null ChangePct, because the labels read
    /// ChangePct.Value, which throws on null. The format shows 1.234 as "+1.23%" and -0.5 as
    /// "-0.50%".
    /// </summary>
    public ProductPerformanceItem? Laggard { get; set; }

    /// <summary>板块说明</summary>
    public string Description { get; set; } = "";

    /// <summary>板块排序用的成员拆分</summary>
    public List<ProductPerformanceItem> Products { get; set; } = new();

    /// <summary>龙头显示文本</summary>
    public string LeaderLabel => Leader != null
        ? $"{Leader.DisplayName} {Leader.ChangePct!.Value:+0.00;-0.00;0.00}%"
        : "—";

    /// <summary>落后显示文本</summary>
    public string LaggardLabel => Laggard != null
        ? $"{Laggard.DisplayName} {Laggard.ChangePct!.Value:+0.00;-0.00;0.00}%"
        : "—";
}

/// <summary>
/// 板块内单个品种的区间涨跌
/// </summary>
public class ProductPerformanceItem
{
    public string ProductId { get; set; } = "";
    public string DisplayName { get; set; } = "";

    /// <summary>区间涨跌幅% = lastPrice/prevPrice - 1</summary>
    public decimal? ChangePct { get; set; }

    public decimal? LastPrice { get; set; }
    public decimal? PrevPrice { get; set; }
    /// <summary>
    /// LastTradeDate is not nullable, so it reads DateTime.MinValue when never set.
    /// </summary>
    public DateTime LastTradeDate { get; set; }
    /// <summary>
    /// HasData is its own flag and is not derived from whether the price fields are null.
    /// </summary>
    public bool HasData { get; set; }
}

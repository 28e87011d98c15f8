namespace Futures.Core.Models;

/// <summary>
/// 波动率云图：板块 → 品种 → 合约月 → Delta 档位单元格
/// </summary>
public class VolatilityCloudSector
{
    public string SectorName { get; set; } = "";
    public List<VolatilityCloudProduct> Products { get; set; } = new();
}

public class VolatilityCloudProduct
{
    public string ProductId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public decimal FuturesPrice { get; set; }
    /// <summary>期货涨跌幅（%）</summary>
    public decimal FuturesChangePercent { get; set; }
    public List<VolatilityCloudMonth> Months { get; set; } = new();

    public bool HasData => Months.Count > 0;
}

public class VolatilityCloudMonth
{
    public string ContractMonth { get; set; } = "";
    /// <summary>交易所.合约</summary>
    public string UnderlyingSymbol { get; set; } = "";
    /// <summary>20P IV − 20C IV（百分点）</summary>
    public decimal? Skew { get; set; }
    public List<VolatilityCloudCell> Cells { get; set; } = new();
}

public class VolatilityCloudCell
{
    /// <summary>Delta 档位：20P / 30P / 40P / 50 / 40C / 30C / 20C</summary>
    public string Label { get; set; } = "";
    public decimal StrikePrice { get; set; }
    /// <summary>C / P</summary>
    public string OptionType { get; set; } = "";
    public decimal? IvToday { get; set; }
    public decimal? IvYesterday { get; set; }
    public long OpenInterest { get; set; }
    public long OpenInterestChange { get; set; }

    /// <summary>IV 日变化 = 今日 − 昨日，任一缺失为 null</summary>
    public decimal? DeltaIv => IvToday.HasValue && IvYesterday.HasValue ? IvToday.Value - IvYesterday.Value : null;
}

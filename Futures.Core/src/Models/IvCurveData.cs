/*
 * Holds one option month's volatility curve: the underlying's price and days to expiry, plus one
 * point per strike and option type. Each point carries nullable implied volatility for five days
 * and open interest, so a missing value stays distinct from zero.
 */
namespace Futures.Core.Models;

/// <summary>
/// 隐含波动率微笑/曲线数据（按行权价展示各日IV变化）
/// </summary>
public class IvCurveData
{
    public string ContractMonth { get; set; } = "";
    public string UnderlyingSymbol { get; set; } = "";
    public decimal FuturesPrice { get; set; }
    public int DaysToExpiry { get; set; }
    public List<IvCurvePoint> Points { get; set; } = new();
}

public class IvCurvePoint
{
    public decimal StrikePrice { get; set; }
    public string OptionType { get; set; } = "";    // C / P
    public decimal? IvToday { get; set; }
    public decimal? IvYesterday { get; set; }
    public decimal? IvDay2 { get; set; }
    public decimal? IvDay3 { get; set; }
    public decimal? IvDay4 { get; set; }
    public long? OpenInterest { get; set; }
    public long? OpenInterestChange { get; set; }
}

/*
 * One daily bar for a futures symbol, with settlement and previous-day values.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期货日线行情（quotes_daily）
/// </summary>
public class FuturesDailyQuote
{
    public string Symbol { get; set; } = "";
    public DateTime TradeDate { get; set; }
    /// <summary>
    /// Prices are nullable and stay null when absent, while Volume and OpenInterest are
    /// non-nullable and default to 0.
    /// </summary>
    public decimal? Open { get; set; }
    public decimal? High { get; set; }
    public decimal? Low { get; set; }
    public decimal? Close { get; set; }
    public long Volume { get; set; }
    public long OpenInterest { get; set; }
    public decimal? Settlement { get; set; }
    public decimal? PreSettlement { get; set; }
    public decimal? PreClose { get; set; }
}

/*
 * One daily bar for an option symbol; unlike the futures daily bar, it carries no previous
 * settlement or previous close.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期权日线行情（quotes_option_daily）
/// </summary>
public class OptionDailyQuote
{
    public string Symbol { get; set; } = "";
    public DateTime TradeDate { get; set; }
    public decimal? Open { get; set; }
    public decimal? High { get; set; }
    public decimal? Low { get; set; }
    public decimal? Close { get; set; }
    public long Volume { get; set; }
    public long OpenInterest { get; set; }
    public decimal? Settlement { get; set; }
}

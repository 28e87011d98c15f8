/*
 * Realtime option quote with best bid and ask, delta and implied volatility. Every price and Greek
 * field is nullable, while volume and open interest default to 0.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期权实时行情 + Greeks（quotes_option_realtime）
/// </summary>
public class OptionRealtimeQuote
{
    public string Symbol { get; set; } = "";
    public DateTime Datetime { get; set; }
    public decimal? LastPrice { get; set; }
    public long Volume { get; set; }
    public long OpenInterest { get; set; }
    public decimal? BidPrice1 { get; set; }
    public decimal? AskPrice1 { get; set; }
    public decimal? GreeksDelta { get; set; }
    public decimal? ImpliedVolatility { get; set; }
}

/*
 * Realtime quote row for a futures symbol at a timestamp; LastPrice is nullable, while volume and
 * open interest default to 0.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期货实时行情（quotes_realtime）
/// </summary>
public class FuturesRealtimeQuote
{
    public string Symbol { get; set; } = "";
    public DateTime Datetime { get; set; }
    public decimal? LastPrice { get; set; }
    public long Volume { get; set; }
    public long OpenInterest { get; set; }
}

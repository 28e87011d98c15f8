/*
 * Static definition of one option contract: exchange, underlying, product, call or put type,
 * strike, optional expiry, multiplier and name.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期权合约（options）
/// </summary>
public class OptionContract
{
    public string Symbol { get; set; } = "";
    public string ExchangeId { get; set; } = "";
    public string UnderlyingSymbol { get; set; } = "";
    public string? ProductId { get; set; }
    /// <summary>'C' / 'P'</summary>
    public char OptionType { get; set; }
    public decimal StrikePrice { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0 when not set.
    /// </summary>
    public int Multiplier { get; set; } = 1;
    public string InstrumentName { get; set; } = "";
}

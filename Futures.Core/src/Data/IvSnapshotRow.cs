/*
 * Holds one contract's implied volatility, Greeks, last price and underlying price for a single
 * trade date; each value is nullable, so a missing figure stays distinct from zero.
 */
namespace Futures.Core.Data;

/// <summary>某合约某日的 IV/Greeks/价格快照行</summary>
public sealed class IvSnapshotRow
{
    public DateOnly TradeDate { get; set; }
    public string Symbol { get; set; } = "";
    public decimal? Iv { get; set; }
    public decimal? Delta { get; set; }
    public decimal? Gamma { get; set; }
    public decimal? Theta { get; set; }
    public decimal? Vega { get; set; }
    public decimal? LastPrice { get; set; }
    public decimal? UnderlyingPrice { get; set; }
    public string Source { get; set; } = "tq";
}

/*
 * One strike row of the option chain: the call side and the put side at that strike with quotes,
 * volume, open interest, delta and IV, plus an ATM flag. Mid prices are derived on each read.
 */
namespace Futures.Core.Models;

/// <summary>
/// 策略构建器期权链行：同一行权价左 Call 右 Put
/// </summary>
public class OptionChainRow
{
    public decimal StrikePrice { get; set; }
    public bool IsAtm { get; set; }

    public string? CallSymbol { get; set; }
    public decimal? CallLast { get; set; }
    public decimal? CallBid { get; set; }
    public decimal? CallAsk { get; set; }
    public int CallVolume { get; set; }
    public int CallOpenInterest { get; set; }
    public decimal? CallDelta { get; set; }
    public decimal? CallIV { get; set; }

    public string? PutSymbol { get; set; }
    public decimal? PutLast { get; set; }
    public decimal? PutBid { get; set; }
    public decimal? PutAsk { get; set; }
    public int PutVolume { get; set; }
    public int PutOpenInterest { get; set; }
    public decimal? PutDelta { get; set; }
    public decimal? PutIV { get; set; }

    /// <summary>买一卖一中间价；任一侧缺失或非正时为 0</summary>
    public decimal CallMid => CallBid > 0 && CallAsk > 0 ? (CallBid.Value + CallAsk.Value) / 2 : 0;
    /// <summary>
    /// Follows the same rule as CallMid: bid 10 and ask 12 give 11. A null or zero bid gives 0,
    /// because the lifted comparison is false.
    /// </summary>
    public decimal PutMid => PutBid > 0 && PutAsk > 0 ? (PutBid.Value + PutAsk.Value) / 2 : 0;
}

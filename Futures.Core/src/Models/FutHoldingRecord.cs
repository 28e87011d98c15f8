/*
 * One broker's volume and long and short holdings, with their changes, for a symbol on a trade
 * date.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期货会员持仓排名记录（fut_holding_records）
/// </summary>
public class FutHoldingRecord
{
    /// <summary>交易日 yyyyMMdd</summary>
    public string TradeDate { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Broker { get; set; } = "";
    public string Exchange { get; set; } = "";
    /// <summary>
    /// Each quantity is nullable, so a missing value stays null rather than becoming 0.
    /// </summary>
    public long? Vol { get; set; }
    public long? VolChg { get; set; }
    public long? LongHld { get; set; }
    public long? LongChg { get; set; }
    public long? ShortHld { get; set; }
    public long? ShortChg { get; set; }
}

/*
 * Plain data holder for one member's long, short and trade volumes and their LongVar, ShortVar and
 * TradeVar values.
 */
namespace Futures.Core.Models;

internal class MemberPositionStats
{
    public string ShortName { get; set; } = "";
    public long LongVolume { get; set; }
    public long ShortVolume { get; set; }
    public long LongVar { get; set; }
    public long ShortVar { get; set; }
    public long TradeVolume { get; set; }
    public long TradeVar { get; set; }
}

/*
 * One calendar date with a flag saying whether it is a trading day.
 */
namespace Futures.Core.Models;

/// <summary>交易日记录</summary>
public class TradingDay
{
	public DateTime TradeDate { get; set; }
	public bool IsTradingDay { get; set; }
}

/*
 * For one trade date, holds how many futures and options daily rows exist; both counts default to
 * 0.
 */
namespace Futures.Core.Models;

/// <summary>
/// 日线数据量条目（IFuturesDataService.GetDailyDataVolumeAsync 的元素：每个交易日的日线行数）
/// </summary>
public class DailyDataEntry
{
    public DateTime TradeDate { get; set; }
    /// <summary>当日期货日线行数（quotes_daily）</summary>
    public int FuturesCount { get; set; }
    /// <summary>当日期权日线行数（quotes_option_daily）</summary>
    public int OptionsCount { get; set; }
}

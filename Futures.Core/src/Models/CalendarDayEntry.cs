namespace Futures.Core.Models;

/// <summary>
/// Single day in the trading calendar.
/// </summary>
public class CalendarDayEntry
{
    /// <summary>
    /// Date is a full DateTime. Lookups by day need to compare the date part only.
    /// </summary>
    public DateTime Date { get; set; }
    /// <summary>Trading calendar day</summary>
    public bool IsTradingDay { get; set; }
    /// <summary>Any futures exchange is open</summary>
    public bool IsFuturesTradingDay { get; set; }
    /// <summary>Any options exchange is open</summary>
    public bool IsOptionsTradingDay { get; set; }
    /// <summary>Any stock exchange is open</summary>
    public bool IsStockTradingDay { get; set; }
    /// <summary>Number of futures contracts expiring on this date</summary>
    public int ExpiringFutures { get; set; }
    /// <summary>Number of option contracts expiring on this date</summary>
    public int ExpiringOptions { get; set; }
    /// <summary>Symbols of futures expiring on this date</summary>
    public string ExpiringFutureSymbols { get; set; } = "";
    /// <summary>Symbols of options expiring on this date</summary>
    public string ExpiringOptionSymbols { get; set; } = "";
}

/*
 * Declares the asynchronous data contract for futures and option contracts, realtime, intraday and
 * daily quotes, trading days, calendar entries, and exchange, product and contract-month lookups,
 * plus two bulk saves of daily quotes. Every member returns a Task, so callers await each call.
 * Collections come back as List<T>, and single-item lookups mostly come back nullable, so a caller
 * must check them for null. List filters are optional parameters that default to null, so callers
 * may leave them out.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IFuturesDataService
{
    Task<List<FuturesContract>> GetFuturesAsync();
    Task<List<OptionContract>> GetOptionsAsync();
    /// <summary>
    /// limit defaults to 100 when omitted, and the option-quote variant below uses the same
    /// default.
    /// </summary>
    Task<List<FuturesRealtimeQuote>> GetLatestQuotesAsync(int limit = 100);
    Task<List<OptionRealtimeQuote>> GetLatestOptionQuotesAsync(int limit = 100);
    /// <summary>
    /// Daily-quote queries take a symbol plus a start and end DateTime as the range.
    /// </summary>
    Task<List<FuturesDailyQuote>> GetDailyQuotesAsync(string symbol, DateTime start, DateTime end);
    Task<List<OptionDailyQuote>> GetOptionDailyQuotesAsync(string symbol, DateTime start, DateTime end);
    Task<List<TradingDay>> GetTradingDaysAsync(int year);
    Task<int> GetActiveFuturesCountAsync();
    Task<int> GetActiveOptionsCountAsync();
    Task<int> GetTodayNewFuturesCountAsync();
    Task<int> GetTodayNewOptionsCountAsync();
    Task<List<FuturesContract>> GetTodayExpiringFuturesAsync();
    Task<List<OptionContract>> GetTodayExpiringOptionsAsync();
    Task<List<DailyDataEntry>> GetDailyDataVolumeAsync(DateTime start, DateTime end);
    Task<List<CalendarDayEntry>> GetCalendarAsync(int year);
    Task<List<CalendarDayEntry>> GetCalendarMonthAsync(int year, int month);
    /// <summary>
    /// With no arguments, no exchange or product filter is passed and showExpired is false.
    /// </summary>
    Task<List<FuturesListRow>> GetFuturesListAsync(string? exchangeId = null, string? productId = null, bool showExpired = false);
    Task<List<OptionsListRow>> GetOptionsListAsync(string? exchangeId = null, string? underlyingSymbol = null, string? optionType = null, bool showExpired = false);
    Task<List<ProductInfo>> GetFuturesProductsByExchangeAsync(string exchangeId);
    Task<List<string>> GetOptionsUnderlyingSymbolsAsync(string exchangeId);
    Task<List<ExchangeInfo>> GetExchangesAsync();
    Task<List<ProductInfo>> GetProductsByExchangeAsync(string exchangeId);
    Task<List<string>> GetContractMonthsByProductAsync(string exchangeId, string productId);
    Task<List<string>> GetFuturesContractMonthsByProductAsync(string exchangeId, string productId, bool showExpired = false);
    Task<List<OptionContract>> GetOptionsByUnderlyingAsync(string underlyingSymbol);
    Task<List<OptionContract>> GetOptionsByProductMonthAsync(string exchangeId, string productId, string contractMonth);
    /// <summary>
    /// The price is nullable, so a caller must handle a missing price.
    /// </summary>
    Task<decimal?> GetLatestFuturesPriceAsync(string symbol);
    Task<List<FuturesRealtimeQuote>> GetIntradayQuotesAsync(string symbol, DateTime start, DateTime end);
    Task<List<OptionRealtimeQuote>> GetOptionIntradayQuotesAsync(string symbol, DateTime start, DateTime end);
    Task<OptionRealtimeQuote?> GetLatestOptionQuoteAsync(string symbol);
    Task<FuturesContract?> GetFuturesContractAsync(string symbol);
    Task<OptionDailyQuote?> GetLatestOptionDailyQuoteAsync(string symbol);
    /// <summary>
    /// Unlike the nullable price lookups, this returns a plain decimal.
    /// </summary>
    Task<decimal> GetOptionMultiplierAsync(string symbol);
    /// <summary>
    /// The symbol is nullable, so a caller must handle getting none back.
    /// </summary>
    Task<string?> GetMostLiquidOptionSymbolAsync(string productId, DateTime start, DateTime end);
    Task<FuturesDailyQuote?> GetLatestDailyQuoteAsync(string symbol);

    /// <summary>保存期货日线数据（UPSERT）</summary>
    Task<int> SaveDailyQuotesAsync(IEnumerable<FuturesDailyQuote> quotes);

    /// <summary>保存期权日线数据（UPSERT）</summary>
    Task<int> SaveOptionDailyQuotesAsync(IEnumerable<OptionDailyQuote> quotes);
}

/*
 * Fetches index bars, stock daily bars and financial indicator reports, first reading stored rows
 * through IStockService and querying Tushare only when fewer rows come back than were asked for.
 * Fetched rows arrive as loosely typed dictionaries and are turned into model records by the three
 * static converters at the end. The records are then sorted, handed to a save that is not awaited,
 * and returned. GetLatestIndicesAsync builds on GetIndexDailyAsync for four fixed indices, and
 * GetLatestFinancialAsync builds on GetFinancialAsync.
 */
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Core.Tushare;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 股票市场服务实现（Tushare直接调用版）
/// </summary>
public class StockMarketService : IStockMarketService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("StockMarketService");
    private readonly TushareApiClient _tushare;
    private readonly IStockService _stockService;

    public StockMarketService(TushareApiClient tushare, IStockService stockService)
    {
        _tushare = tushare;
        _stockService = stockService;
    }

    /// <summary>
    /// A stored count equal to or above days is returned as is; with days at zero or below this
    /// check always passes, so the API is never queried.
    /// </summary>
    public async Task<List<StockIndexRecord>> GetIndexDailyAsync(string tsCode, int days = 60)
    {
        var cached = await _stockService.GetStockIndexDailyAsync(tsCode, days);
        if (cached.Count >= days)
        {
            return cached;
        }

        // The calendar window is widened by half so that weekends and holidays still leave about
        // days trading bars, e.g. days = 60 looks back 90 days and days = 5 looks back 7.5 days.
        // The result is not trimmed, so more than days records can come back.
        var startDate = DateTime.Now.AddDays(-days * 1.5).ToString("yyyyMMdd");
        var endDate = DateTime.Now.ToString("yyyyMMdd");

        var result = await _tushare.QueryAsync("index_daily", new Dictionary<string, object>
        {
            ["ts_code"] = tsCode,
            ["start_date"] = startDate,
            ["end_date"] = endDate
        }, null);

        // Missing or unparseable price columns become 0 through GetDecimal. yyyyMMdd strings sort
        // in date order, so the list runs oldest to newest.
        var records = result
            .Select(r => new StockIndexRecord
            {
                TsCode = GetString(r, "ts_code"),
                TradeDate = GetString(r, "trade_date"),
                Open = GetDecimal(r, "open"),
                High = GetDecimal(r, "high"),
                Low = GetDecimal(r, "low"),
                Close = GetDecimal(r, "close"),
                PreClose = GetDecimal(r, "pre_close"),
                Change = GetDecimal(r, "change"),
                PctChg = GetDecimal(r, "pct_chg"),
                Vol = GetDecimal(r, "vol"),
                Amount = GetDecimal(r, "amount")
            })
            .OrderBy(x => x.TradeDate)
            .ToList();

        // The save is started but not awaited, so the caller gets the records before they are
        // stored, and a failed save is not seen here.
        _ = _stockService.SaveStockIndexDailyAsync(records);

        return records;
    }

    /// <summary>
    /// Follows the same store-first, API-fallback path as GetIndexDailyAsync, with extra valuation
    /// columns.
    /// </summary>
    public async Task<List<StockDailyRecord>> GetStockDailyAsync(string tsCode, int days = 60)
    {
        var cached = await _stockService.GetStockDailyAsync(tsCode, days);
        if (cached.Count >= days)
        {
            return cached;
        }

        var startDate = DateTime.Now.AddDays(-days * 1.5).ToString("yyyyMMdd");
        var endDate = DateTime.Now.ToString("yyyyMMdd");
        // The last nine columns are read with GetNullableDecimal, so a column the API leaves out
        // stays null instead of turning into 0.
        var fields = new[]
        {
            "ts_code", "trade_date", "open", "high", "low", "close",
            "pre_close", "change", "pct_chg", "vol", "amount",
            "vwap", "turnover_rate", "turnover_rate_f",
            "total_mv", "circ_mv", "pe_ttm", "pb",
            "dividend_yield", "volume_ratio"
        };

        var result = await _tushare.QueryAsync("daily", new Dictionary<string, object>
        {
            ["ts_code"] = tsCode,
            ["start_date"] = startDate,
            ["end_date"] = endDate
        }, fields);

        var records = result
            .Select(r => new StockDailyRecord
            {
                TsCode = GetString(r, "ts_code"),
                TradeDate = GetString(r, "trade_date"),
                Open = GetDecimal(r, "open"),
                High = GetDecimal(r, "high"),
                Low = GetDecimal(r, "low"),
                Close = GetDecimal(r, "close"),
                PreClose = GetDecimal(r, "pre_close"),
                Change = GetDecimal(r, "change"),
                PctChg = GetDecimal(r, "pct_chg"),
                Vol = GetDecimal(r, "vol"),
                Amount = GetDecimal(r, "amount"),
                Vwap = GetNullableDecimal(r, "vwap"),
                TurnoverRate = GetNullableDecimal(r, "turnover_rate"),
                TurnoverRateF = GetNullableDecimal(r, "turnover_rate_f"),
                TotalMv = GetNullableDecimal(r, "total_mv"),
                CircMv = GetNullableDecimal(r, "circ_mv"),
                PeTtm = GetNullableDecimal(r, "pe_ttm"),
                Pb = GetNullableDecimal(r, "pb"),
                DividendYield = GetNullableDecimal(r, "dividend_yield"),
                VolumeRatio = GetNullableDecimal(r, "volume_ratio")
            })
            .OrderBy(x => x.TradeDate)
            .ToList();

        // Not awaited, as in GetIndexDailyAsync.
        _ = _stockService.SaveStockDailyAsync(records);

        return records;
    }

    /// <summary>
    /// Each index is handled in its own try block, so a failed fetch is logged and only that key is
    /// missing from the result, which can end up empty.
    /// </summary>
    public async Task<Dictionary<string, StockIndexRecord>> GetLatestIndicesAsync()
    {
        // The key is the display name; the name half of each tuple repeats it and is discarded in
        // the loop.
        var indices = new Dictionary<string, (string Code, string Name)>
        {
            ["上证指数"] = ("000001.SH", "上证指数"),
            ["深证成指"] = ("399001.SZ", "深证成指"),
            ["创业板指"] = ("399006.SZ", "创业板指"),
            ["科创50"] = ("000688.SH", "科创50")
        };

        var result = new Dictionary<string, StockIndexRecord>();
        foreach (var (key, (tsCode, _)) in indices)
        {
            try
            {
                var cached = await _stockService.GetLatestIndexAsync(tsCode);
                if (cached != null)
                {
                    result[key] = cached;
                    continue;
                }

                // The stored latest record is preferred. Otherwise a 5-day request is made, and
                // because that list runs oldest to newest, its last element is the newest bar.
                var daily = await GetIndexDailyAsync(tsCode, 5);
                var latest = daily.LastOrDefault();
                if (latest != null)
                {
                    result[key] = latest;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Failed to fetch {key}: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// GetFinancialAsync sorts newest period first, so this is the most recent report, or null when
    /// none is found.
    /// </summary>
    public async Task<StockFinancial?> GetLatestFinancialAsync(string tsCode)
    {
        var data = await GetFinancialAsync(tsCode, 1);
        return data.FirstOrDefault();
    }

    /// <summary>
    /// No start date is sent; count goes to the API as a string limit, and the query ends at
    /// today's date.
    /// </summary>
    public async Task<List<StockFinancial>> GetFinancialAsync(string tsCode, int count = 4)
    {
        var cached = await _stockService.GetFinancialAsync(tsCode, count);
        if (cached.Count >= count)
        {
            return cached;
        }

        var endDate = DateTime.Now.ToString("yyyyMMdd");
        // The API's documented names, as StockFinancialCollectionTask requests them.
        var fields = new[]
        {
            "ts_code", "end_date", "ann_date", "eps", "bps", "roe",
            "grossprofit_margin", "netprofit_margin", "or_yoy", "netprofit_yoy",
            "debt_to_assets", "dt_eps", "roa", "ebit_of_gr",
            "assets_turn", "inv_turn", "current_ratio", "quick_ratio",
            "cash_ratio", "ocf_to_or", "debt_to_eqt", "ocf_to_shortdebt"
        };

        var result = await _tushare.QueryAsync("fina_indicator", new Dictionary<string, object>
        {
            ["ts_code"] = tsCode,
            ["end_date"] = endDate,
            ["limit"] = count.ToString()
        }, fields);

        // Every metric is nullable, and sorting by the yyyyMMdd end date in descending order puts
        // the newest reporting period first.
        var data = result
            .Select(r => new StockFinancial
            {
                TsCode = GetString(r, "ts_code"),
                EndDate = GetString(r, "end_date"),
                AnnDate = GetString(r, "ann_date"),
                Eps = GetNullableDecimal(r, "eps"),
                Bps = GetNullableDecimal(r, "bps"),
                Roe = GetNullableDecimal(r, "roe"),
                GrossMargin = GetNullableDecimal(r, "grossprofit_margin"),
                NetProfitMargin = GetNullableDecimal(r, "netprofit_margin"),
                RevenueYoy = GetNullableDecimal(r, "or_yoy"),
                ProfitYoy = GetNullableDecimal(r, "netprofit_yoy"),
                DebtToAssets = GetNullableDecimal(r, "debt_to_assets"),
                EpsDiluted = GetNullableDecimal(r, "dt_eps"),
                Roa = GetNullableDecimal(r, "roa"),
                EbitMargin = GetNullableDecimal(r, "ebit_of_gr"),
                AssetTurnover = GetNullableDecimal(r, "assets_turn"),
                InventoryTurnover = GetNullableDecimal(r, "inv_turn"),
                CurrentRatio = GetNullableDecimal(r, "current_ratio"),
                QuickRatio = GetNullableDecimal(r, "quick_ratio"),
                CashRatio = GetNullableDecimal(r, "cash_ratio"),
                OcfToRevenue = GetNullableDecimal(r, "ocf_to_or"),
                DebtToEquity = GetNullableDecimal(r, "debt_to_eqt"),
                CfRatio = GetNullableDecimal(r, "ocf_to_shortdebt")
            })
            .OrderByDescending(x => x.EndDate)
            .ToList();

        // Not awaited, so storage finishes after the data is returned.
        _ = _stockService.SaveFinancialAsync(data);

        return data;
    }

    /// <summary>
    /// Returns an empty string for a missing key or a null value.
    /// </summary>
    private static string GetString(Dictionary<string, object> dict, string key)
    {
        return dict.TryGetValue(key, out var val) ? val?.ToString() ?? "" : "";
    }

    /// <summary>
    /// Returns a decimal as is and casts a double. Anything else is parsed from its string form
    /// with the current culture, e.g. "12.34" gives 12.34 and "abc" gives null.
    /// </summary>
    private static decimal? GetNullableDecimal(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var val) && val != null)
        {
            if (val is decimal d) return d;
            if (val is double dd) return (decimal)dd;
            if (decimal.TryParse(val.ToString(), out var result)) return result;
        }
        return null;
    }

    /// <summary>
    /// Same conversion chain as GetNullableDecimal, but it falls back to 0, so a missing value
    /// cannot be told apart from a real zero.
    /// </summary>
    private static decimal GetDecimal(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var val) && val != null)
        {
            if (val is decimal d) return d;
            if (val is double dd) return (decimal)dd;
            if (decimal.TryParse(val.ToString(), out var result)) return result;
        }
        return 0;
    }
}

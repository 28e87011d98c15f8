/*
 * Fetches missing daily bars for every listed, non-suspended stock from the Tushare daily endpoint
 * and stores them through IStockService. ExecuteAsync reads the latest stored trade date of each
 * stock and derives a start date from it. It then queries each stock from that date to today, in
 * batches of BatchSize run concurrently, one batch after another. A failure for one stock is
 * logged and counted without stopping the run, while a failure in the initial service calls ends
 * the run with (0, message). GetDecimal and GetNullableDecimal turn the loosely typed response
 * values into decimals.
 */
namespace Futures.Core.Data.Scheduling;

using Futures.Core.Models;
using Futures.Core.Tushare;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

/// <summary>
/// 股票日线行情智能增量采集任务
/// </summary>
public class StockDailyCollectionTask : ScheduledTaskBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("StockDailyTask");
    private readonly TushareApiClient _tushare;
    
    /// <summary>
    /// At most this many stock requests are in flight at once; the next batch starts only after the
    /// whole current batch has finished.
    /// </summary>
    private const int BatchSize = 5; // 每批并发数

    private static readonly string[] Fields =
    {
        "ts_code", "trade_date", "open", "high", "low", "close",
        "pre_close", "change", "pct_chg", "vol", "amount",
        "vwap", "turnover_rate", "turnover_rate_f",
        "total_mv", "circ_mv", "pe_ttm", "pb", "dividend_yield", "volume_ratio"
    };

    public StockDailyCollectionTask(TushareApiClient tushare, IStockService stockService)
        : base("StockDaily", stockService)
    {
        _tushare = tushare;
    }

    public override async Task<(int Saved, string? Error)> ExecuteAsync()
    {
        Log("开始增量采集日线行情...");

        try
        {
            // 1. 获取上市流通股票
            var allStocks = await StockService.GetAllStocksAsync();
            // Stocks whose ListStatus is not L, or whose SuspendFlag is S, get no update at all in
            // this run.
            var active = allStocks
                .Where(s => s.ListStatus == "L" && s.SuspendFlag != "S")
                .ToList();
            Log($"上市流通股票 {active.Count} 只");

            // 2. 查询已有数据的最新日期
            var latestDates = await StockService.GetStockDailyLatestDatesAsync();
            // latestDates is looked up by ts_code and holds yyyyMMdd strings; a stock missing from
            // it is treated as having no stored bars.
            Log($"已有日线数据的股票 {latestDates.Count} 只");

            int totalSaved = 0, totalFailed = 0;
            // Computed once from local time, so every stock in the run uses the same end date, in
            // the same fixed-width form as the start dates it is compared with.
            var today = DateTime.Now.ToString("yyyyMMdd");

            // 3. 分批并发采集
            for (int i = 0; i < active.Count; i += BatchSize)
            {
                var batch = active.Skip(i).Take(BatchSize).ToList();
                var tasks = batch.Select(async stock =>
                {
                    try
                    {
                        // 计算起始日期
                        string startDate;
                        if (latestDates.TryGetValue(stock.TsCode, out var lastDate))
                        {
                            // Resumes on the day after the last stored bar. A stored date not in
                            // yyyyMMdd form throws here, and the stock is counted as failed.
                            var dt = DateTime.ParseExact(lastDate, "yyyyMMdd", null);
                            startDate = dt.AddDays(1).ToString("yyyyMMdd");
                        }
                        else
                        {
                            // A stock with no stored bars gets only the last month, not its full
                            // history. Both strings are fixed-width yyyyMMdd, so the ordinal
                            // comparison below orders them like dates: a stock whose latest bar is
                            // today gets tomorrow as its start and is skipped.
                            startDate = DateTime.Now.AddMonths(-1).ToString("yyyyMMdd");
                        }

                        // 起始日期 > 今天 → 已是最新，跳过
                        if (string.Compare(startDate, today, StringComparison.Ordinal) > 0)
                            return;

                        // One request per stock covers the range from startDate to today; a range
                        // that returns no rows skips the stock without counting a failure.
                        var records = await _tushare.QueryAsync(
                            "daily",
                            new Dictionary<string, object?>
                            {
                                ["ts_code"] = stock.TsCode,
                                ["start_date"] = startDate,
                                ["end_date"] = today,
                            },
                            Fields);

                        if (records.Count == 0)
                            return;

                        var dailyRecords = records.Select(d => new StockDailyRecord
                        {
                            TsCode = GetString(d, "ts_code"),
                            TradeDate = GetString(d, "trade_date"),
                            Open = GetDecimal(d, "open"),
                            High = GetDecimal(d, "high"),
                            Low = GetDecimal(d, "low"),
                            Close = GetDecimal(d, "close"),
                            PreClose = GetDecimal(d, "pre_close"),
                            Change = GetDecimal(d, "change"),
                            PctChg = GetDecimal(d, "pct_chg"),
                            Vol = GetDecimal(d, "vol"),
                            Amount = GetDecimal(d, "amount"),
                            Vwap = GetNullableDecimal(d, "vwap"),
                            TurnoverRate = GetNullableDecimal(d, "turnover_rate"),
                            TurnoverRateF = GetNullableDecimal(d, "turnover_rate_f"),
                            TotalMv = GetNullableDecimal(d, "total_mv"),
                            CircMv = GetNullableDecimal(d, "circ_mv"),
                            PeTtm = GetNullableDecimal(d, "pe_ttm"),
                            Pb = GetNullableDecimal(d, "pb"),
                            DividendYield = GetNullableDecimal(d, "dividend_yield"),
                            VolumeRatio = GetNullableDecimal(d, "volume_ratio"),
                        }).ToList();

                        var saved = await StockService.SaveStockDailyAsync(dailyRecords);
                        // Interlocked is needed because the lambdas of one batch run concurrently
                        // and update the shared totals.
                        Interlocked.Add(ref totalSaved, saved);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "{TsCode} error: {Message}", stock.TsCode, ex.Message);
                        // The failure is only counted; the other stocks in the batch and all later
                        // batches still run.
                        Interlocked.Increment(ref totalFailed);
                    }
                });

                await Task.WhenAll(tasks);

                // 每40批报告进度
                if ((i / BatchSize) % 40 == 0 && totalSaved > 0)
                {
                    // Progress is logged at batch indexes 0, 40, 80 and so on, which is every 200
                    // stocks, and only once something has been saved. At i = 200 the line reads
                    // 205 of the total, and Math.Min caps the figure for the last batch.
                    Log($"进度: {Math.Min(i + BatchSize, active.Count)}/{active.Count} | 已保存 {totalSaved} 条");
                }
            }

            // Failures for single stocks appear only in this count; Error stays null even when
            // every stock failed.
            Log($"✅ 日线增量采集完成，保存 {totalSaved} 条，失败 {totalFailed}");
            return (totalSaved, null);
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-stock handler, such as those of the initial stock
            // list or latest-date queries.
            Log($"❌ 采集失败: {ex.Message}");
            return (0, ex.Message);
        }
    }

    // ==================== 安全类型转换辅助方法 ====================

    private static string GetString(Dictionary<string, object?> dict, string key)
        => dict.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";

    /// <summary>
    /// Missing, null and unparseable values all become 0, so a required price column never fails
    /// the row but can read as zero. Other types are parsed from ToString() with the current
    /// culture. A double that is NaN or outside decimal's range makes the cast throw, which fails
    /// the whole stock.
    /// </summary>
    private static decimal GetDecimal(Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out var v) || v == null)
            return 0m;
        if (v is decimal d) return d;
        if (v is double dbl) return (decimal)dbl;
        if (decimal.TryParse(v.ToString(), out var parsed)) return parsed;
        return 0m;
    }

    /// <summary>
    /// Same conversion as GetDecimal, but it yields null where GetDecimal returns 0, so absent
    /// optional metrics such as pe_ttm stay empty instead of zero.
    /// </summary>
    private static decimal? GetNullableDecimal(Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out var v) || v == null)
            return null;
        if (v is decimal d) return d;
        if (v is double dbl) return (decimal)dbl;
        if (decimal.TryParse(v.ToString(), out var parsed)) return parsed;
        return null;
    }
}

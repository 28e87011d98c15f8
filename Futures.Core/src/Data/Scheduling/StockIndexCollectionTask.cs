/*
 * Updates the daily bars for a fixed list of four major stock indices from the Tushare index_daily
 * endpoint. Each index is handled in turn: its fetch starts on the day after the newest stored
 * trade date, or one year back when nothing is stored, and ends today. Rows are mapped to
 * StockIndexRecord, with missing numbers becoming 0, then saved, and the saved counts are summed.
 * A failure on one index is logged and counted but does not stop the others or set the returned
 * error.
 */
using Futures.Core.Models;
using Futures.Core.Tushare;
namespace Futures.Core.Data.Scheduling

{
    /// <summary>
    /// 股票指数行情采集任务
    /// </summary>
    public class StockIndexCollectionTask : ScheduledTaskBase
    {
        private readonly TushareApiClient _tushare;

        // 主要指数
        private static readonly (string code, string name)[] MajorIndices =
        [
            ("000001.SH", "上证指数"),
            ("399001.SZ", "深证成指"),
            ("399006.SZ", "创业板指"),
            ("000688.SH", "科创50"),
        ];

        public StockIndexCollectionTask(TushareApiClient tushare, IStockService stockService)
            : base("StockIndex", stockService)
        {
            _tushare = tushare;
        }

        public override async Task<(int Saved, string? Error)> ExecuteAsync()
        {
            Log("开始采集指数行情...");

            try
            {
                int totalSaved = 0;
                int totalFailed = 0;

                // The indices are processed one after another, so the plain int counters need no
                // synchronization.
                foreach (var (tsCode, name) in MajorIndices)
                {
                    try
                    {
                        // The newest stored record for this code decides where the incremental
                        // fetch resumes.
                        var latest = await StockService.GetLatestIndexAsync(tsCode);
                        string startDate;
                        if (latest != null)
                        {
                            // 取 DB 中最新日期的下一天
                            var latestDate = DateTime.ParseExact(latest.TradeDate, "yyyyMMdd", null);
                            startDate = latestDate.AddDays(1).ToString("yyyyMMdd");
                        }
                        else
                        {
                            // With no stored history, the first run backfills one year up to
                            // today.
                            startDate = DateTime.Now.AddYears(-1).ToString("yyyyMMdd"); // 首次取1年
                        }

                        var endDate = DateTime.Now.ToString("yyyyMMdd");

                        // Ordinal comparison is valid because both values are fixed-width yyyyMMdd
                        // strings, which sort in date order. The start date is greater than the
                        // end date only when the stored data already reaches today.
                        if (string.Compare(startDate, endDate, StringComparison.Ordinal) > 0)
                        {
                            Log($"  {name}({tsCode}) 已是最新，跳过");
                            continue;
                        }

                        // No field list is passed, so the endpoint's default columns are returned
                        // and read by key below.
                        var result = await _tushare.QueryAsync("index_daily",
                            new Dictionary<string, object>
                            {
                                ["ts_code"] = tsCode,
                                ["start_date"] = startDate,
                                ["end_date"] = endDate
                            });

                        // A range that covers only non-trading days returns no rows, which is
                        // logged and skipped without counting as a failure.
                        if (result.Count == 0)
                        {
                            Log($"  {name}({tsCode}) 无新数据");
                            continue;
                        }

                        // Because GetDecimal falls back to 0, a missing price or volume is saved
                        // as 0 rather than left empty.
                        var indices = result.Select(r => new StockIndexRecord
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
                        }).ToList();

                        var saved = await StockService.SaveStockIndexDailyAsync(indices);
                        totalSaved += saved;
                        Log($"  {name}({tsCode}): 保存 {saved}/{result.Count} 条");
                    }
                    catch (Exception ex)
                    {
                        // The failure count is reported only in the log line below.
                        totalFailed++;
                        Log($"  {name} 失败: {ex.Message}");
                    }
                }

                Log($"✅ 指数行情采集完成，保存 {totalSaved} 条，失败 {totalFailed}");
                // Returns a null error even when some indices failed.
                return (totalSaved, null);
            }
            catch (Exception ex)
            {
                Log("❌ 采集失败: " + ex.Message);
                return (0, ex.Message);
            }
        }

        // ==================== 辅助方法 ====================

        private static string GetString(Dictionary<string, object> dict, string key)
        {
            return dict.TryGetValue(key, out var val) ? val?.ToString() ?? "" : "";
        }

        /// <summary>
        /// Unlike a nullable parser, this returns decimal.Zero for missing, null or unparseable
        /// values. Doubles are cast and other values are parsed with the current culture.
        /// </summary>
        private static decimal GetDecimal(Dictionary<string, object> dict, string key)
        {
            if (!dict.TryGetValue(key, out var val) || val == null)
            {
                return decimal.Zero;
            }

            if (val is decimal d)
            {
                return d;
            }

            if (val is double db)
            {
                return (decimal)db;
            }

            if (decimal.TryParse(val.ToString(), out var parsed))
            {
                return parsed;
            }

            return decimal.Zero;
        }
    }
}

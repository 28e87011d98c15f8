/*
 * Fetches recent financial indicators for every listed stock from the Tushare fina_indicator
 * endpoint and saves them through the stock service. Stocks are processed in batches of BatchSize
 * concurrent requests, and each batch finishes before the next one starts. Every returned row is
 * mapped to a StockFinancial through lenient helpers that turn missing or unreadable values into
 * null. Saved and failed counts are shared by the concurrent lambdas, so they are updated with
 * Interlocked. A failure for one stock is logged and counted without stopping the run, while a
 * failure outside the per-stock work ends the run with zero saved.
 */
using Futures.Core.Models;
using Futures.Core.Tushare;
using Microsoft.Extensions.Logging;
namespace Futures.Core.Data.Scheduling

{
    /// <summary>
    /// 财务指标采集任务 — 拉取已上市股票最近期财务指标
    /// 使用 Tushare fina_indicator 接口，按 ts_code 逐只查询
    /// </summary>
    public class StockFinancialCollectionTask : ScheduledTaskBase
    {
        /// <summary>
        /// Shared by all requests running concurrently within a batch.
        /// </summary>
        private readonly TushareApiClient _tushare;

        /// <summary>
        /// 并发批次大小
        /// </summary>
        private const int BatchSize = 5;

        /// <summary>
        /// fina_indicator 只用需要的字段，减轻数据量（接口文档的字段名）。毛利率是 grossprofit_margin
        /// （gross_margin 是毛利金额），EBIT 率是 ebit_of_gr，现金流量比率是 ocf_to_shortdebt；
        /// 接口没有 EBITDA 率，EbitdaMargin 留空。
        /// </summary>
        private static readonly string[] Fields =
        [
            "ts_code", "end_date", "ann_date",
            "eps", "bps", "roe",
            "grossprofit_margin", "netprofit_margin",
            "or_yoy", "netprofit_yoy", "debt_to_assets",
            "dt_eps", "roa", "ebit_of_gr",
            "assets_turn", "inv_turn",
            "current_ratio", "quick_ratio", "cash_ratio",
            "ocf_to_or", "debt_to_eqt", "ocf_to_shortdebt"
        ];

        /// <summary>
        /// Static logger that records per-stock exceptions with their stack trace, separate from
        /// the progress messages written through Log.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger _logger = Logging.LogManager.CreateLogger("StockFinancialTask");

        /// <summary>
        /// Registers the task under the name "StockFinancial" and hands the stock service to the
        /// base class, which exposes it as StockService.
        /// </summary>
        public StockFinancialCollectionTask(TushareApiClient tushare, IStockService stockService)
            : base("StockFinancial", stockService)
        {
            _tushare = tushare;
        }

        public override async Task<(int Saved, string? Error)> ExecuteAsync()
        {
            Log("开始采集财务指标...");

            try
            {
                // 获取所有在市股票
                var stocks = await StockService.GetAllStocksAsync();
                // Keeps only stocks whose ListStatus is exactly "L"; every other status is skipped
                // and is never queried.
                var active = stocks.Where(s => s.ListStatus == "L").ToList();
                Log($"上市股票 {active.Count} 只");

                // 按批次并发请求
                int totalSaved = 0;
                // Incremented from concurrent lambdas, so it is read only after each Task.WhenAll
                // completes.
                int totalFailed = 0;

                // 截止日期取今天
                var today = DateTime.Now.ToString("yyyyMMdd");

                // i advances by BatchSize. For example, 12 stocks give batches starting at 0, 5
                // and 10, and Skip/Take leaves the last batch with only 2 stocks.
                for (int i = 0; i < active.Count; i += BatchSize)
                {
                    var batch = active.Skip(i).Take(BatchSize).ToList();

                    // Awaiting WhenAll before the loop continues keeps at most BatchSize requests
                    // in flight at once.
                    await Task.WhenAll(batch.Select(async stock =>
                    {
                        try
                        {
                            // limit is sent as the string "4", and only the columns listed in
                            // Fields are requested.
                            var result = await _tushare.QueryAsync("fina_indicator",
                                new Dictionary<string, object>
                                {
                                    ["ts_code"] = stock.TsCode,
                                    ["end_date"] = today, // 传今天，Tushare 自动返回最近期
                                    ["limit"] = "4" // 最近4期（可能需要多期数据）
                                }, Fields);

                            // An empty result is neither saved nor counted as a failure.
                            if (result.Count == 0)
                            {
                                return;
                            }

                            // Every row returned for the stock becomes its own record, so up to
                            // four periods may be saved per stock.
                            var financials = result.Select(r => new StockFinancial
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
                            }).ToList();

                            var saved = await StockService.SaveFinancialAsync(financials);
                            // Interlocked is needed because the other lambdas in the same batch
                            // may add to totalSaved at the same moment.
                            Interlocked.Add(ref totalSaved, saved);
                        }
                        catch (Exception ex)
                        {
                            // Because the exception is caught here, Task.WhenAll never faults, and
                            // the remaining stocks in the batch still complete.
                            _logger.LogError(ex, stock.TsCode + " error: " + ex.Message);
                            Interlocked.Increment(ref totalFailed);
                        }
                    }));

                    // 每 200 只日志一次（约每 40 批）
                    if ((i / BatchSize) % 40 == 0 && totalSaved > 0)
                    {
                        // The progress line prints when the batch index is a multiple of 40, which
                        // is after the batches starting at i = 0, 200, 400 and so on. At i = 0
                        // with 1000 stocks it shows 5/1000, and Math.Min keeps the count within
                        // the list size on the last batch. Nothing is printed until totalSaved >
                        // 0.
                        Log($"进度: {Math.Min(i + BatchSize, active.Count)}/{active.Count} | 已保存 {totalSaved} 条");
                    }
                }

                Log($"财务指标采集完成，保存 {totalSaved} 条，失败 {totalFailed}");
                // Per-stock failures are reported as the error, alongside the rows that were saved.
                return (totalSaved, totalFailed > 0 ? $"{totalFailed} 只股票采集失败" : null);
            }
            catch (Exception ex)
            {
                // This is reached only for errors outside the per-stock try, such as loading the
                // stock list, and it reports 0 saved.
                Log("❌ 采集失败: " + ex.Message);
                return (0, ex.Message);
            }
        }

        // ==================== 辅助方法 ====================

        private static string GetString(Dictionary<string, object> dict, string key)
        {
            // A missing key or a null value both yield an empty string, never null.
            return dict.TryGetValue(key, out var val) ? val?.ToString() ?? "" : "";
        }

        /// <summary>
        /// Returns null for a missing key, a null value, or text that cannot be parsed, which keeps
        /// absent indicators distinguishable from zero.
        /// </summary>
        private static decimal? GetNullableDecimal(Dictionary<string, object> dict, string key)
        {
            if (!dict.TryGetValue(key, out var val) || val == null)
            {
                return null;
            }

            // Tushare 返回的 JSON 数值可能是 double/decimal
            if (val is decimal d)
            {
                return d;
            }

            if (val is double db)
            {
                // A double outside the decimal range, such as NaN, makes this cast throw, and the
                // per-stock catch then counts that stock as failed.
                return (decimal)db;
            }

            // Any other value, such as a numeric string, is parsed with the current culture's
            // number format.
            if (decimal.TryParse(val.ToString(), out var parsed))
            {
                return parsed;
            }

            return null;
        }
    }
}

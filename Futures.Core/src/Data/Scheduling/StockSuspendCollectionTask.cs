/*
 * Records which stocks were suspended or resumed today. It queries the Tushare suspend_d endpoint
 * twice for today's date, once with suspend_type "S" and once with "R". Both results are merged
 * into one list of (code, type, date) updates, skipping rows without a ts_code, and the list is
 * passed to the stock service in a single call. The service is then re-read for the current total
 * of suspended stocks, which is logged.
 */
using Futures.Core.Models;
using Futures.Core.Tushare;
namespace Futures.Core.Data.Scheduling

{
    /// <summary>
    /// 股票停复牌更新任务
    /// </summary>
    public class StockSuspendCollectionTask : ScheduledTaskBase
    {
        private readonly TushareApiClient _tushare;

        public StockSuspendCollectionTask(TushareApiClient tushare, IStockService stockService)
            : base("StockSuspend", stockService)
        {
            _tushare = tushare;
        }

        public override async Task<(int Saved, string? Error)> ExecuteAsync()
        {
            // Computed once from the local date, so both queries and every update tuple use the
            // same trade date.
            var today = DateTime.Today.ToString("yyyyMMdd");
            Log("开始采集停复牌信息（suspend_d），交易日期=" + today + "...");

            try
            {
                // 用 suspend_d 按日期拉今天停牌的股票
                var suspendResult = await _tushare.QueryAsync("suspend_d",
                    new Dictionary<string, object> { ["trade_date"] = today, ["suspend_type"] = "S" });
                // 也拉 suspend_type=R（复牌），用于标记今天复牌的
                var resumeResult = await _tushare.QueryAsync("suspend_d",
                    new Dictionary<string, object> { ["trade_date"] = today, ["suspend_type"] = "R" });

                // Suspensions are added before resumptions, so a code returned by both queries
                // appears twice in that order.
                var updates = new List<(string tsCode, string type, string date)>();

                // 今天停牌的
                foreach (var r in suspendResult)
                {
                    // A missing or null ts_code becomes an empty string, and that row is dropped.
                    var tsCode = r.GetValueOrDefault("ts_code")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(tsCode))
                    {
                        updates.Add((tsCode, "S", today));
                    }
                }

                // 今天复牌的
                foreach (var r in resumeResult)
                {
                    var tsCode = r.GetValueOrDefault("ts_code")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(tsCode))
                    {
                        updates.Add((tsCode, "R", today));
                    }
                }

                // The update call is skipped entirely when neither query returned a usable code.
                if (updates.Count > 0)
                {
                    await StockService.UpdateSuspendStatusAsync(updates);
                }

                // Read after the update, so the logged total reflects today's changes.
                var suspended = await StockService.GetSuspendedStocksAsync();
                Log($"✅ 停复牌采集完成: 停牌 {suspendResult.Count} 只, 复牌 {resumeResult.Count} 只, 当前停牌总计 {suspended.Count} 只");
                // The returned count is the number of update tuples sent, not a count of rows the
                // service changed.
                return (updates.Count, null);
            }
            catch (Exception ex)
            {
                // Any failure in either query or in the update returns 0 together with the
                // message.
                Log("❌ 采集失败: " + ex.Message);
                return (0, ex.Message);
            }
        }
    }
}

/*
 * Downloads the list of currently listed stocks from the Tushare stock_basic endpoint and hands it
 * to IStockService for storage. ExecuteAsync maps each returned row into a StockInfo, saves the
 * whole list, then logs the database's active stock count. The result is the saved count with a
 * null error, or zero and a message when the response is empty or anything throws.
 */
namespace Futures.Core.Data.Scheduling;

using Futures.Core.Models;
using Futures.Core.Tushare;

/// <summary>
/// 股票基本信息采集任务 - 从 Tushare stock_basic 获取全市场股票列表并写入 PG
/// </summary>
public class StockBasicCollectionTask : ScheduledTaskBase
{
    private readonly TushareApiClient _tushare;

    private static readonly string[] Fields =
    {
        "ts_code", "symbol", "name", "area", "industry", "market", "exchange",
        "list_status", "list_date", "delist_date", "is_hs"
    };

    public StockBasicCollectionTask(TushareApiClient tushare, IStockService stockService)
        : base("StockBasic", stockService)
    {
        _tushare = tushare;
    }

    public override async Task<(int Saved, string? Error)> ExecuteAsync()
    {
        Log("开始采集股票列表（stock_basic）...");

        try
        {
            // The list_status filter L limits the request to listed stocks, and Fields fixes which
            // columns each row dictionary carries.
            var result = await _tushare.QueryAsync(
                "stock_basic",
                new Dictionary<string, object?> { ["list_status"] = "L" },
                Fields);

            // An empty response is reported as an error rather than as a success with zero rows.
            if (result.Count == 0)
            {
                Log("Tushare 返回空数据，请检查 Token");
                return (0, "Tushare 返回空数据");
            }

            Log($"Tushare 返回 {result.Count} 条记录");

            // Missing or null columns become empty strings, except ListStatus, which falls back to
            // L to match the filter.
            var stocks = result.Select(r => new StockInfo
            {
                TsCode = r.GetValueOrDefault("ts_code")?.ToString() ?? "",
                Symbol = r.GetValueOrDefault("symbol")?.ToString() ?? "",
                Name = r.GetValueOrDefault("name")?.ToString() ?? "",
                Area = r.GetValueOrDefault("area")?.ToString() ?? "",
                Industry = r.GetValueOrDefault("industry")?.ToString() ?? "",
                Market = r.GetValueOrDefault("market")?.ToString() ?? "",
                Exchange = r.GetValueOrDefault("exchange")?.ToString() ?? "",
                ListStatus = r.GetValueOrDefault("list_status")?.ToString() ?? "L",
                ListDate = r.GetValueOrDefault("list_date")?.ToString() ?? "",
                DelistDate = r.GetValueOrDefault("delist_date")?.ToString() ?? "",
                IsHs = r.GetValueOrDefault("is_hs")?.ToString() ?? "",
            }).ToList();

            var saved = await StockService.SaveStocksAsync(stocks);
            Log($"✅ 股票列表采集完成，写入/更新 {saved}/{stocks.Count} 条");

            // This count query runs after the save, so if it throws, the task returns (0, message)
            // even though the stocks were already written.
            var total = await StockService.GetActiveStockCountAsync();
            Log($"数据库当前上市股票总数: {total}");

            return (saved, null);
        }
        catch (Exception ex)
        {
            Log($"❌ 采集失败: {ex.Message}");
            return (0, ex.Message);
        }
    }
}

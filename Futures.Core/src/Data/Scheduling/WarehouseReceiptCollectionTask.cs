/*
 * Fetches today's warehouse receipt report from the Tushare fut_wsr endpoint in a single request.
 * Each returned row is mapped to a WarehouseReceiptRecord, and the whole list goes to the
 * persistence service in one call. The result tuple gives the row count on success. On any
 * exception it gives zero and the exception message, and the scheduler records that as a failed
 * run.
 */
namespace Futures.Core.Data.Scheduling;

using System.Globalization;
using Futures.Core.Models;
using Futures.Core.Tushare;

/// <summary>
/// 仓单数据采集任务 - 从 Tushare fut_wsr 按交易日获取各交易所仓单日报并写入 PG
/// </summary>
public class WarehouseReceiptCollectionTask : ScheduledTaskBase
{
    private readonly TushareApiClient _tushare;
    private readonly IWarehouseReceiptPersistenceService _persistence;

    /// <summary>
    /// Columns requested from fut_wsr; every key read below must appear here.
    /// </summary>
    private static readonly string[] Fields =
    {
        "trade_date", "symbol", "fut_name", "warehouse", "wh_id", "pre_vol", "vol", "vol_chg",
        "area", "year", "grade", "brand", "place", "pd", "is_ct", "unit", "exchange"
    };

    public WarehouseReceiptCollectionTask(TushareApiClient tushare, IWarehouseReceiptPersistenceService persistence)
        : base("WarehouseReceipt", null)
    {
        _tushare = tushare;
        _persistence = persistence;
    }

    public override async Task<(int Saved, string? Error)> ExecuteAsync()
    {
        // Only today's date is queried, as the task runs each trading day after the close.
        var today = DateTime.Today.ToString("yyyyMMdd");
        Log("开始采集仓单数据（fut_wsr），交易日期=" + today + "...");

        // Any exception below aborts the whole batch. That includes ParseExact on a row whose
        // trade_date is missing, since Text turns it into an empty string.
        try
        {
            // No exchange filter is passed, so one request covers every exchange and a single
            // failure loses the whole day's data.
            var result = await _tushare.QueryAsync("fut_wsr",
                new Dictionary<string, object?> { ["trade_date"] = today }, Fields);

            // Missing text becomes "" and missing numbers 0, as the persistence service reads them back.
            var entries = result.Select(r => new WarehouseReceiptRecord
            {
                TradeDate = DateTime.ParseExact(Text(r, "trade_date"), "yyyyMMdd", CultureInfo.InvariantCulture),
                Symbol = Text(r, "symbol"),
                FutName = Text(r, "fut_name"),
                Warehouse = Text(r, "warehouse"),
                WhId = Text(r, "wh_id"),
                PreVol = Convert.ToInt64(r.GetValueOrDefault("pre_vol"), CultureInfo.InvariantCulture),
                Vol = Convert.ToInt64(r.GetValueOrDefault("vol"), CultureInfo.InvariantCulture),
                VolChg = Convert.ToInt64(r.GetValueOrDefault("vol_chg"), CultureInfo.InvariantCulture),
                Area = Text(r, "area"),
                Year = Text(r, "year"),
                Grade = Text(r, "grade"),
                Brand = Text(r, "brand"),
                Place = Text(r, "place"),
                Pd = Convert.ToDecimal(r.GetValueOrDefault("pd"), CultureInfo.InvariantCulture),
                IsCt = Text(r, "is_ct"),
                Unit = Text(r, "unit"),
                Exchange = Text(r, "exchange"),
            }).ToList();

            await _persistence.SaveEntriesAsync(entries);
            Log($"✅ 仓单采集完成，写入/更新 {entries.Count} 条");
            // The count is the number of rows handed to SaveEntriesAsync, not a count reported
            // back by the store.
            return (entries.Count, null);
        }
        catch (Exception ex)
        {
            Log($"❌ 采集失败: {ex.Message}");
            return (0, ex.Message);
        }
    }

    /// <summary>
    /// A missing key and a null value both yield an empty string.
    /// </summary>
    private static string Text(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key)?.ToString() ?? "";
}

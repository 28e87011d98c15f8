namespace Futures.Core.Data.Scheduling;

using System.Globalization;
using Futures.Core.Models;
using Futures.Core.Tushare;

/// <summary>
/// 持仓数据采集任务 - 从 Tushare fut_holding 按交易日逐个交易所获取会员持仓排名并写入 PG
/// </summary>
public class FutHoldingCollectionTask : ScheduledTaskBase
{
    private readonly TushareApiClient _tushare;
    private readonly IFutHoldingPersistenceService _persistence;

    private static readonly string[] Exchanges = { "SHFE", "DCE", "CZCE", "INE", "GFEX", "CFFEX" };

    /// <summary>
    /// Columns requested from fut_holding; every key read below must appear here.
    /// </summary>
    private static readonly string[] Fields =
    {
        "trade_date", "symbol", "broker", "vol", "vol_chg", "long_hld", "long_chg", "short_hld", "short_chg", "exchange"
    };

    public FutHoldingCollectionTask(TushareApiClient tushare, IFutHoldingPersistenceService persistence)
        : base("FutHolding", null)
    {
        _tushare = tushare;
        _persistence = persistence;
    }

    public override async Task<(int Saved, string? Error)> ExecuteAsync()
    {
        // Only today's date is queried, as the task runs each trading day after the close.
        var today = DateTime.Today.ToString("yyyyMMdd");
        Log("开始采集持仓排名（fut_holding），交易日期=" + today + "...");

        int totalSaved = 0;
        var failed = new List<string>();

        // Exchanges are fetched one after another, and a failure on one does not stop the others.
        foreach (var exchange in Exchanges)
        {
            try
            {
                var result = await _tushare.QueryAsync("fut_holding",
                    new Dictionary<string, object?> { ["trade_date"] = today, ["exchange"] = exchange }, Fields);

                var rows = result.Select(r => new FutHoldingRecord
                {
                    TradeDate = r.GetValueOrDefault("trade_date")?.ToString() ?? today,
                    Symbol = r.GetValueOrDefault("symbol")?.ToString() ?? "",
                    Broker = r.GetValueOrDefault("broker")?.ToString() ?? "",
                    Exchange = r.GetValueOrDefault("exchange")?.ToString() ?? exchange,
                    Vol = Long(r, "vol"),
                    VolChg = Long(r, "vol_chg"),
                    LongHld = Long(r, "long_hld"),
                    LongChg = Long(r, "long_chg"),
                    ShortHld = Long(r, "short_hld"),
                    ShortChg = Long(r, "short_chg"),
                }).ToList();

                await _persistence.SaveAsync(rows);
                totalSaved += rows.Count;
                Log($"  {exchange}: {rows.Count} 条");
            }
            catch (Exception ex)
            {
                Log($"  {exchange} 采集失败: {ex.Message}");
                failed.Add(exchange);
            }
        }

        Log($"持仓排名采集完成，保存 {totalSaved} 条，失败交易所 {failed.Count} 个");
        return (totalSaved, failed.Count > 0 ? $"{string.Join(",", failed)} 采集失败" : null);
    }

    /// <summary>Null stays null (a broker absent from a ranking), so it is not read as zero.</summary>
    private static long? Long(Dictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) is { } v ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : null;
}

/*
 * Builds warehouse-receipt readings for a product from rows read through the persistence service.
 * GetSignalAsync sums the last ten days of rows per trade date and compares the newest day's total
 * with the oldest in that window. From that it returns a bearish, bullish or neutral signal with a
 * readable note, and GetAnalysisAsync returns only the note. GetHistoryAsync returns the same
 * per-day totals over several years, oldest first.
 */
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;
using Futures.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Futures.Core.Data;

/// <summary>
/// 进期仓单服务 - 从远程数据库读取上期所/大商所/郑商所仓单数据
/// </summary>
public class WarehouseReceiptService : IWarehouseReceiptService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("WarehouseReceipt");
    private readonly IWarehouseReceiptPersistenceService _persistence;

    public WarehouseReceiptService(IWarehouseReceiptPersistenceService persistence)
    {
        _persistence = persistence;
    }

    /// <summary>
    /// 获取仓单趋势分析（返回注释字符串）
    /// </summary>
    public async Task<string> GetAnalysisAsync(string productId)
    {
        var sig = await GetSignalAsync(productId);
        return sig?.Note ?? "仓单数据获取失败";
    }

    /// <summary>
    /// 获取仓单结构化信号
    /// </summary>
    public async Task<WarehouseSignal> GetSignalAsync(string productId)
    {
        try
        {
            // The product id is upper-cased before the persistence query, so case in the input
            // does not matter.
            var symbol = productId.ToUpperInvariant();
            var endDate = DateTime.Today;
            // Ten calendar days including weekends, so the window usually holds fewer trading
            // dates than that.
            var startDate = endDate.AddDays(-10);
            var records = await _persistence.GetHistoryAsync(symbol, startDate, endDate);

            if (records.Count == 0)
                _logger.LogWarning($"DB miss for {symbol}（请检查服务器 DataSyncService 是否已同步仓单数据）");

            // No rows gives a neutral signal with HasData left at its default.
            if (records.Count == 0)
                return new WarehouseSignal { Signal = 0, Note = $"{symbol} 无仓单数据" };

            // 按日期汇总
            var daily = records.GroupBy(r => r.TradeDate.Date)
                .Select(g => new { Date = g.Key, TotalVol = g.Sum(r => r.Vol), TotalPreVol = g.Sum(r => r.PreVol), TotalChange = g.Sum(r => r.VolChg), Unit = g.First().Unit ?? "张" })
                .OrderByDescending(x => x.Date).ToList();
            // daily has one entry per trade date, newest first; volumes are summed over that
            // date's rows and the unit comes from its first row, defaulting to 张.
            if (daily.Count == 0)
                return new WarehouseSignal { Signal = 0, Note = $"{symbol} 仓单数据汇总为空" };

            var latest = daily[0];
            var trend = daily.Take(3).ToList();
            // Compares the newest of up to three dates with the oldest of them. For example 1000,
            // 900, 800 (newest first) gives 仓单增加; equal totals give 仓单减少.
            var dir = trend.Count >= 2 ? (trend[0].TotalVol > trend[trend.Count - 1].TotalVol ? "仓单增加" : "仓单减少") : "单日数据";
            var unitStr = latest.Unit;
            var changeStr = latest.TotalChange == 0 ? "较上日持平" : $"较上日 {(latest.TotalChange > 0 ? "增加" : "减少")} {Math.Abs(latest.TotalChange):N0} {unitStr}";
            var trendStr = string.Join(" → ", trend.Select(x => $"{x.Date:MM-dd}:{x.TotalVol:N0}"));

            // 交易信号
            int signal; string sigNote;
            // Compares against daily[^1], the oldest date in the whole window, not the three-day
            // trend. Example: oldest 1000 and latest 1060 with a positive daily change, 1060 >
            // 1050, gives -1; latest 940 with a negative change, 940 < 950, gives +1.
            if (latest.TotalChange > 0 && daily.Count >= 2 && (decimal)daily[0].TotalVol > (decimal)daily[^1].TotalVol * 1.05m)
            { signal = -1; sigNote = "仓单持续堆积，交割压力加大，偏空信号 ✓"; }
            else if (latest.TotalChange < 0 && daily.Count >= 2 && (decimal)daily[0].TotalVol < (decimal)daily[^1].TotalVol * 0.95m)
            { signal = 1; sigNote = "仓单持续流出，现货偏紧，偏多信号 ✓"; }
            else
            { signal = 0; sigNote = "仓单变化温和，无显著方向信号"; }

            // TrendDays is the number of dates in the ten-day window, not the three shown in the
            // note.
            return new WarehouseSignal
            {
                Signal = signal,
                HasData = true,
                TotalVol = latest.TotalVol,
                TotalChange = latest.TotalChange,
                TrendDays = daily.Count,
                Unit = unitStr,
                Note = $"{symbol} 仓单 {latest.TotalVol:N0} {unitStr} ({dir}) | {changeStr} | 趋势: {trendStr} | {sigNote}"
            };
        }
        catch (Exception ex)
        {
            // Any error becomes a neutral signal with the message in Note, so callers never see an
            // exception.
            _logger.LogError(ex, "Error: " + ex.Message);
            return new WarehouseSignal { Signal = 0, Note = "仓单数据获取失败: " + ex.Message };
        }
    }

    /// <summary>
    /// 获取仓单历史数据
    /// </summary>
    public async Task<List<WarehouseReceiptRecord>> GetHistoryAsync(
        string productId,
        int years = 5)
    {
        var symbol = productId.ToUpperInvariant();
        var endDate = DateTime.Today;
        // Example: years = 5 covers from five years and ten days before today up to today.
        var startDate = endDate.AddYears(-years).AddDays(-10);

        _logger.LogInformation($"GetHistoryAsync called: productId={productId}, symbol={symbol}, years={years}, range={startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}");

        var records = await _persistence.GetHistoryAsync(symbol, startDate, endDate);
        _logger.LogInformation($"DB query returned {records.Count} rows for {symbol}");
        if (records.Count == 0)
            _logger.LogWarning($"DB miss for {symbol} history（请检查服务器 DataSyncService 是否已同步仓单数据）");
        // One record per date, oldest first, with Vol and VolChg summed; PreVol is not carried
        // over. Unlike GetSignalAsync, errors here propagate to the caller.
        var daily = records.GroupBy(r => r.TradeDate.Date)
            .Select(g => new WarehouseReceiptRecord
            {
                TradeDate = g.Key,
                Symbol = symbol,
                Vol = g.Sum(r => r.Vol),
                VolChg = g.Sum(r => r.VolChg),
                Unit = g.First().Unit ?? "张",
                FutName = g.First().FutName
            }).OrderBy(r => r.TradeDate).ToList();
        _logger.LogInformation($"GetHistoryAsync result: {daily.Count} daily records for {symbol}");
        return daily;
    }
}

/*
 * Computes a cross-product spread signal from the first configured pair for a product by measuring
 * how far the latest price difference sits from its recent mean, in sample standard deviations.
 * Pair settings come from the config service, and each leg's code is resolved through the mapping
 * service, falling back to the configured code when no mapping exists. Daily prices from the last
 * 50 calendar days are keyed by yyyyMMdd strings so the two legs can be joined on date. A z-score
 * above 2 gives -1 (short A, long B), below -2 gives 1, and anything between is neutral; errors
 * inside the analysis return a neutral signal with a note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 跨品种价差分析服务实现
///
/// 配对配置来源: SpreadPairConfigService
///
/// 计算逻辑：
///   价差 = 品种A价格 − 品种B价格
///   Z-Score = (当前价差 − 30日均值) / 30日标准差
///   Z-Score > 2 → 价差偏高 → 做空A + 做多B
///   Z-Score < -2 → 价差偏低 → 做多A + 做空B
///
/// 价格源优先级:
///   1. MappingPersistence 映射表中的 tq_code → DataService
///   2. 映射表无数据时直接用配置中的 tsCode
/// </summary>
public class SpreadAnalysisService : ISpreadAnalysisService
{
    private readonly IFuturesDataService _dataService;
    private readonly IFuturesMappingPersistenceService _mappingService;
    private readonly ISpreadPairConfigService _configService;
    private static readonly ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("SpreadAnalysis");

    public SpreadAnalysisService(
        IFuturesDataService dataService,
        IFuturesMappingPersistenceService mappingService,
        ISpreadPairConfigService configService)
    {
        _dataService = dataService;
        _mappingService = mappingService;
        _configService = configService;
    }

    /// <summary>
    /// 取得所有支持跨品种价差分析的品种代码
    /// (委托给 SpreadPairConfigService)
    /// </summary>
    public List<string> GetSupportedProductIds()
    {
        return _configService.GetSupportedProductIds();
    }

    /// <summary>
    /// Returns only the note text; the fallback applies only if GetSignalAsync returns null.
    /// </summary>
    public async Task<string> GetAnalysisNoteAsync(string productId)
    {
        var signal = await GetSignalAsync(productId);
        return signal?.Note ?? $"{productId} 无配置的跨品种配对";
    }

    public async Task<SpreadSignal> GetSignalAsync(string productId)
    {
        // Only the first pair returned for the product is analysed. This lookup sits outside the
        // try block, so an exception from the config service reaches the caller.
        var pairConfig = (await _configService.GetByProductAsync(productId)).FirstOrDefault();
        if (pairConfig == null)
            return new SpreadSignal { Signal = 0, Note = $"{productId} 无配置的跨品种配对" };

        try
        {
            var tsCodeA = pairConfig.TsCodeA;
            var tsCodeB = pairConfig.TsCodeB;
            var displayA = pairConfig.DisplayA;
            var displayB = pairConfig.DisplayB;

            // Both legs are queried over the same 50-calendar-day span, passed as yyyyMMdd strings
            // and parsed back in FetchMainContractPricesAsync.
            var endDate = DateTime.Today.ToString("yyyyMMdd");
            var startDate = DateTime.Today.AddDays(-50).ToString("yyyyMMdd");

            var dataA = await FetchMainContractPricesAsync(tsCodeA, startDate, endDate);
            var dataB = await FetchMainContractPricesAsync(tsCodeB, startDate, endDate);

            if (dataA.Count == 0 || dataB.Count == 0)
                return new SpreadSignal
                {
                    Signal = 0,
                    ProductA = displayA,
                    ProductB = displayB,
                    Note = $"配对 {displayA}/{displayB} 价格数据不足 (A={dataA.Count}, B={dataB.Count})"
                };

            // An inner join on the date key keeps only days where both legs have prices, sorted
            // newest first, so aligned[0] is the latest common day.
            var aligned = dataA.Join(dataB,
                    a => a.Key, b => b.Key,
                    (a, b) => new { Date = a.Key, PriceA = a.Value, PriceB = b.Value })
                .OrderByDescending(x => x.Date)
                .ToList();

            // Fewer than five common days is reported as insufficient, with AlignedDays set so the
            // caller can see the count.
            if (aligned.Count < 5)
                return new SpreadSignal
                {
                    Signal = 0,
                    ProductA = displayA,
                    ProductB = displayB,
                    AlignedDays = aligned.Count,
                    Note = $"配对 {displayA}/{displayB} 对齐后数据不足 ({aligned.Count}天)"
                };

            var latest = aligned[0];
            var curSpread = latest.PriceA - latest.PriceB;
            // The percentage is relative to leg B: A 3800 and B 3500 give spread 300 and about
            // 8.57%; it is 0 when B's price is not positive.
            var curSpreadPct = latest.PriceB > 0 ? curSpread / latest.PriceB * 100 : 0;

            // Statistics use at most the 30 newest common days, the current day included, and the
            // variance divides by n−1.
            var spreads = aligned.Take(30).Select(x => (double)(x.PriceA - x.PriceB)).ToList();
            double mean = spreads.Average();
            double stdDev = spreads.Count > 1
                ? Math.Sqrt(spreads.Sum(s => Math.Pow(s - mean, 2)) / (spreads.Count - 1))
                : 0;

            double spread   = (double)curSpread;
            // Zero deviation, where all spreads are equal, gives z 0 and a neutral signal; e.g.
            // mean 250, deviation 20 and a current spread of 300 give z 2.5 and dir -1.
            double zScore   = stdDev > 0 ? Math.Round((spread - mean) / stdDev, 2) : 0;

            int dir;
            string note;
            // The comparison is strict, so a rounded z of exactly 2 or -2 stays neutral.
            if (zScore > 2)
            {
                dir = -1;
                note = $"价差+{curSpreadPct:F1}% 显著偏高 (Z={zScore:F1}) → 做空{displayA}/做多{displayB}";
            }
            else if (zScore < -2)
            {
                dir = 1;
                note = $"价差{curSpreadPct:F1}% 显著偏低 (Z={zScore:F1}) → 做多{displayA}/做空{displayB}";
            }
            else
            {
                dir = 0;
                note = $"价差{curSpreadPct:F1}% 正常范围";
            }

            return new SpreadSignal
            {
                Signal = dir,
                HasData = true,
                Spread = curSpread,
                SpreadPct = curSpreadPct,
                Mean = (decimal)mean,
                StdDev = stdDev,
                ZScore = zScore,
                ProductA = displayA,
                ProductB = displayB,
                AlignedDays = aligned.Count,
                Note = $"{displayA}-{displayB} 价差={curSpread:N2} | 30日均值={mean:N2} | Z={zScore:F1} | {note}"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error: " + ex.Message);
            return new SpreadSignal { Signal = 0, Note = $"跨品种价差分析失败: {ex.Message}" };
        }
    }

    /// <summary>
    /// 获取主力合约的历史价格（优先使用数据库映射表，否则直接用静态 tsCode 查询）
    /// </summary>
    private async Task<Dictionary<string, decimal>> FetchMainContractPricesAsync(string tsCode, string startDate, string endDate)
    {
        var result = new Dictionary<string, decimal>();

        // 通过 MappingPersistenceService 获取映射表中的 tq_code
        var mapping = await _mappingService.GetLatestMappingAsync(tsCode);
        var tqCode = mapping?.MappingTsCode;

        // A missing mapping record and an empty MappingTsCode both fall back to the configured
        // tsCode.
        string mainSymbol = tqCode;
        if (string.IsNullOrEmpty(mainSymbol))
            mainSymbol = tsCode; // 映射表无数据，直接用静态值

        // 解析日期范围 — yyyyMMdd 字符串转 DateTime
        if (!DateTime.TryParseExact(startDate, "yyyyMMdd", null, DateTimeStyles.None, out var start))
            start = DateTime.Today.AddDays(-50);
        // If either string fails to parse as yyyyMMdd, the start falls back to 50 days ago and the
        // end to today.
        if (!DateTime.TryParseExact(endDate, "yyyyMMdd", null, DateTimeStyles.None, out var end))
            end = DateTime.Today;

        // 通过 DataService 查询数据库
        var quotes = await _dataService.GetDailyQuotesAsync(mainSymbol, start, end);

        // Unlike SpotBasisService, no case-swapped retry is made here, so the symbol must match
        // the stored case.
        foreach (var q in quotes)
        {
            var dateKey = q.TradeDate.ToString("yyyyMMdd");
            decimal price = 0;
            // The price is a positive settlement if present, otherwise a positive close; days with
            // neither are left out, and a repeated date overwrites the earlier entry.
            if (q.Settlement.HasValue && q.Settlement.Value > 0)
                price = q.Settlement.Value;
            else if (q.Close.HasValue && q.Close.Value > 0)
                price = q.Close.Value;

            if (price > 0) result[dateKey] = price;
        }

        return result;
    }
}

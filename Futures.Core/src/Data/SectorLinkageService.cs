/*
 * Computes how closely the sectors of one asset type move together. Each member product's daily
 * series is loaded concurrently into a shared cache keyed case-insensitively by product id. An
 * equal-weighted daily return index is then built for each sector, Pearson correlations are taken
 * between every pair of sector indices, and the most correlated member pair is found inside each
 * sector. Option products use the most liquid option contract's closes, falling back to
 * settlement, instead of a main continuous series. Any exception inside GetLinkageAsync is logged
 * and whatever the result holds so far is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 板块对标分析服务实现
/// </summary>
public class SectorLinkageService : ISectorLinkageService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SectorLinkage");

    private readonly ISectorService _sectorService;
    private readonly IStatisticalTestingService _statisticalTesting;
    private readonly IFuturesDataService _dataService;

    public SectorLinkageService(
        ISectorService sectorService,
        IStatisticalTestingService statisticalTesting,
        IFuturesDataService dataService)
    {
        _sectorService = sectorService;
        _statisticalTesting = statisticalTesting;
        _dataService = dataService;
    }

    public async Task<SectorLinkageResult> GetLinkageAsync(int windowDays, string assetType = "Futures")
    {
        var result = new SectorLinkageResult { AssetType = assetType, WindowDays = windowDays };

        try
        {
            var sectors = await _sectorService.GetSectorsByAssetTypeAsync(assetType);
            result.ConfiguredSectorCount = sectors.Count;
            // With no sectors, only AssetType, WindowDays and ConfiguredSectorCount are set on the
            // returned result.
            if (sectors.Count == 0) return result;

            // 收集所有涉及的品种，按产品缓存其主力连续序列
            var productCache = new Dictionary<string, List<FuturesDailyQuote>?>(StringComparer.OrdinalIgnoreCase);
            // A product listed in several sectors keeps the name from its last mapping; the
            // display label is used when the mapping has no name.
            var productNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var loadTasks = new List<Task>();
            foreach (var sector in sectors)
            {
                foreach (var product in sector.Products)
                {
                    productNames[product.ProductId] = !string.IsNullOrEmpty(product.ProductName)
                        ? product.ProductName
                        : ProductChineseName.GetDisplayLabel(product.ProductId);

                    bool cached;
                    // The lock is needed because completed load tasks write to the same dictionary
                    // from their continuations.
                    lock (productCache) cached = productCache.ContainsKey(product.ProductId);
                    if (!cached)
                    {
                        loadTasks.Add(LoadSeriesAsync(productCache, product.ProductId, windowDays, assetType));
                    }
                }
            }
            // All loads must finish before the cache is read. AsOfDate then becomes the latest
            // trade date across every non-null series, or default(DateTime) when none has data.
            await Task.WhenAll(loadTasks);

            // 确定基准交易日（所有序列中的最近交易日）
            result.AsOfDate = productCache.Values
                .Where(x => x != null)
                .SelectMany(x => x!)
                .Select(q => q.TradeDate)
                .DefaultIfEmpty(default)
                .Max();

            // 计算每个板块的指数序列
            var sectorSeries = new List<SectorIndexSeries>();
            foreach (var sector in sectors)
            {
                // A sector with too few usable members or dates yields null and is left out of
                // both the correlations and the top pairs.
                var series = BuildSectorIndex(sector, productCache, productNames, windowDays);
                if (series != null) sectorSeries.Add(series);
            }

            if (sectorSeries.Count == 0) return result;
            result.Sectors = sectorSeries;

            // 板块对之间的相关性
            int minSamples = Math.Max(5, windowDays / 3);
            // minSamples is max(5, windowDays / 3), so a window of 60 needs 20 shared dates and a
            // window of 12 needs 5. Each unordered sector pair is visited once because j starts at
            // i + 1.
            for (int i = 0; i < sectorSeries.Count; i++)
            {
                for (int j = i + 1; j < sectorSeries.Count; j++)
                {
                    var a = sectorSeries[i];
                    var b = sectorSeries[j];
                    // Only dates present in both indices count, ascending and limited to the most
                    // recent windowDays of them.
                    var common = a.Dates.Intersect(b.Dates).OrderBy(d => d).TakeLast(windowDays).ToList();
                    if (common.Count < minSamples) continue;

                    // Dates and IndexReturns are parallel lists, so IndexOf locates the return for
                    // a shared date.
                    var retA = common.Select(d => a.IndexReturns[a.Dates.IndexOf(d)]).ToList();
                    var retB = common.Select(d => b.IndexReturns[b.Dates.IndexOf(d)]).ToList();
                    var corr = Pearson(retA, retB);
                    // Pearson gives null for fewer than five points or near-zero variance; such
                    // pairs are not reported.
                    if (corr == null) continue;

                    result.Correlations.Add(new SectorCorrelationPair
                    {
                        SectorIdA = a.SectorId, SectorNameA = a.SectorName,
                        SectorIdB = b.SectorId, SectorNameB = b.SectorName,
                        Correlation = corr,
                        SampleCount = common.Count
                    });
                }
            }

            // 单板块最强品种对
            foreach (var sector in sectorSeries)
            {
                var pair = FindTopMemberPair(sector, windowDays, minSamples);
                if (pair != null) result.TopPairs.Add(pair);
            }

            // 排序：绝对值从大到小
            result.Correlations = result.Correlations
                .OrderByDescending(c => c.Correlation is null ? 0 : Math.Abs(c.Correlation.Value)).ToList();
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so callers get a partially filled result rather than
            // a failure.
            _logger.LogWarning(ex, $"分析失败: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// 加载某品种的日线序列；期权品种取其最活跃的期权合约。
    /// </summary>
    private async Task LoadSeriesAsync(Dictionary<string, List<FuturesDailyQuote>?> cache, string productId, int windowDays, string assetType)
    {
        try
        {
            // Only the exact, case-sensitive string "Options" selects the option path; any other
            // asset type uses the main contract series.
            var series = assetType == "Options"
                ? await LoadOptionSeriesAsync(productId, windowDays)
                : await _statisticalTesting.GetMainContractSeriesAsync(productId, windowDays);
            lock (cache) cache[productId] = series;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"序列加载失败 {productId}: {ex.Message}");
            // Storing null marks the product as attempted, and BuildSectorIndex skips null
            // entries.
            lock (cache) cache[productId] = null;
        }
    }

    /// <summary>
    /// 期权品种：找最活跃的期权合约，把期权日线规整成 FuturesDailyQuote 序列。
    /// 日终用收盘价；无收盘价时回退到 Settlement。
    /// </summary>
    private async Task<List<FuturesDailyQuote>?> LoadOptionSeriesAsync(string productId, int windowDays)
    {
        var end = DateTime.Today;
        // The lookback is windowDays * 2 + 20 calendar days to cover non-trading days, e.g. a
        // window of 30 looks back 80 days.
        var start = end.AddDays(-(windowDays * 2 + 20));
        var symbol = await _dataService.GetMostLiquidOptionSymbolAsync(productId, start, end);
        if (string.IsNullOrEmpty(symbol)) return null;

        var quotes = await _dataService.GetOptionDailyQuotesAsync(symbol, start, end);
        // Rows whose close and settlement are both missing, or whose value is not positive, are
        // dropped, and the rest are sorted by date.
        return quotes.Select(q => new FuturesDailyQuote
        {
            Symbol = q.Symbol,
            TradeDate = q.TradeDate,
            Close = q.Close ?? q.Settlement,
            OpenInterest = q.OpenInterest
        }).Where(q => q.Close.HasValue && q.Close.Value > 0).OrderBy(q => q.TradeDate).ToList();
    }

    /// <summary>
    /// 成员等权构建板块指数：日收益 = 当日有数据的各成员收益的等权平均。
    /// </summary>
    private static SectorIndexSeries? BuildSectorIndex(
        CustomSector sector,
        Dictionary<string, List<FuturesDailyQuote>?> productCache,
        Dictionary<string, string> productNames,
        int windowDays)
    {
        var members = new List<ProductReturnSeries>();
        foreach (var mapping in sector.Products)
        {
            // Missing, failed, or single-quote series cannot produce a return and are skipped.
            if (!productCache.TryGetValue(mapping.ProductId, out var quotes) || quotes == null || quotes.Count < 2)
                continue;

            // Sorting guarantees each return compares a day with the previous trading day in the
            // series.
            var ordered = quotes.OrderBy(q => q.TradeDate).ToList();
            var returns = new ProductReturnSeries
            {
                ProductId = mapping.ProductId,
                DisplayName = productNames.GetValueOrDefault(mapping.ProductId, mapping.ProductId)
            };
            for (int i = 1; i < ordered.Count; i++)
            {
                var prev = ordered[i - 1].Close;
                var curr = ordered[i].Close;
                // Days with a missing close, or a previous close at or below zero, produce no
                // return. Otherwise the return is keyed by the later date, e.g. 100 then 103 gives
                // 0.03.
                if (prev == null || curr == null || prev.Value <= 0) continue;
                returns.Returns[ordered[i].TradeDate] = (double)((curr.Value - prev.Value) / prev.Value);
            }

            // 仅保留窗口内
            var allDates = returns.Returns.Keys.OrderBy(d => d).ToList();
            // Only the most recent windowDays returns are kept, e.g. 70 returns with a window of
            // 60 drops the oldest 10.
            if (allDates.Count > windowDays)
            {
                foreach (var d in allDates.Take(allDates.Count - windowDays)) returns.Returns.Remove(d);
            }

            // A member needs at least two returns to contribute to the index.
            if (returns.Returns.Count >= 2) members.Add(returns);
        }

        if (members.Count == 0) return null;

        // 各日期：等权平均 + 上涨比例（广度）
        var indexRets = new Dictionary<DateTime, (double sum, int count)>();
        var breadth = new Dictionary<DateTime, (int up, int total)>();
        // Dates are the union across members, so a date may be covered by only some of them.
        foreach (var d in members.SelectMany(m => m.Returns.Keys).ToHashSet().OrderBy(d => d))
        {
            // Only members with a return on that date are averaged, so the divisor varies by date
            // rather than being the member count.
            var rets = members.Where(m => m.Returns.TryGetValue(d, out _)).Select(m => m.Returns[d]).ToList();
            if (rets.Count == 0) continue;
            indexRets[d] = (rets.Sum(), rets.Count);
            // Breadth is the share of members with a strictly positive return; a zero return does
            // not count as up.
            breadth[d] = (rets.Count(v => v > 0), rets.Count);
        }
        // This threshold equals the minSamples used for correlations, so an index too short to
        // correlate is discarded.
        if (indexRets.Count < Math.Max(5, windowDays / 3)) return null;

        var dates = indexRets.Keys.OrderBy(d => d).ToList();
        var series = new SectorIndexSeries
        {
            SectorId = sector.Id,
            SectorName = sector.Name,
            MemberCount = members.Count,
            Dates = dates,
            IndexReturns = dates.Select(d => indexRets[d].sum / indexRets[d].count).ToList(),
            Breadth = dates.Select(d => breadth[d].total > 0 ? (double)breadth[d].up / breadth[d].total : 0.0).ToList(),
            AvgBreadth = breadth.Values.Count > 0 ? breadth.Values.Average(b => b.total > 0 ? (double)b.up / b.total : 0.0) : 0.0,
            Members = members
        };

        // 累计收益（复利）：板块序列首尾的直观强度指标
        double cum = 1.0;
        // Returns compound, e.g. 0.01 then -0.02 gives 1.01 * 0.98 = 0.9898, so CumReturn is
        // -0.0102.
        foreach (var r in series.IndexReturns) cum *= 1 + r;
        series.CumReturn = cum - 1.0;

        return series;
    }

    /// <summary>
    /// 板块内"最抱团"的品种对：共同窗口内相关系数绝对值最大的一对。
    /// </summary>
    private static SectorTopPair? FindTopMemberPair(SectorIndexSeries sector, int windowDays, int minSamples)
    {
        // A pair needs two members; the member lists here already hold at least two returns each.
        if (sector.Members.Count < 2) return null;

        SectorTopPair? best = null;
        for (int i = 0; i < sector.Members.Count; i++)
        {
            for (int j = i + 1; j < sector.Members.Count; j++)
            {
                var a = sector.Members[i];
                var b = sector.Members[j];
                // The dictionaries are keyed by date, so shared keys align the two members'
                // returns directly.
                var common = a.Returns.Keys.Intersect(b.Returns.Keys).OrderBy(d => d).TakeLast(windowDays).ToList();
                if (common.Count < minSamples) continue;

                var retA = common.Select(d => a.Returns[d]).ToList();
                var retB = common.Select(d => b.Returns[d]).ToList();
                var corr = Pearson(retA, retB);
                if (corr == null) continue;

                // The comparison is strict, so among equal absolute correlations the earliest pair
                // in member order is kept.
                if (best == null || Math.Abs(corr.Value) > Math.Abs(best.Correlation))
                {
                    best = new SectorTopPair
                    {
                        SectorName = sector.SectorName,
                        ProductA = a.DisplayName,
                        ProductB = b.DisplayName,
                        Correlation = corr.Value,
                        SampleCount = common.Count
                    };
                }
            }
        }
        return best;
    }

    /// <summary>
    /// 皮尔逊相关系数（两个收益序列，按等长前缀对齐）。
    /// </summary>
    private static double? Pearson(List<double> a, List<double> b)
    {
        // Both callers pass lists of equal length, so taking the shorter length does not trim
        // anything there.
        int n = Math.Min(a.Count, b.Count);
        if (n < 5) return null;

        var ax = a.Take(n).ToList();
        var bx = b.Take(n).ToList();
        double meanA = ax.Average();
        double meanB = bx.Average();

        double sumXY = 0, sumXX = 0, sumYY = 0;
        for (int i = 0; i < n; i++)
        {
            sumXY += (ax[i] - meanA) * (bx[i] - meanB);
            sumXX += (ax[i] - meanA) * (ax[i] - meanA);
            sumYY += (bx[i] - meanB) * (bx[i] - meanB);
        }

        // A near-constant series has no meaningful correlation and would divide by zero, so null
        // is returned.
        if (sumXX <= 1e-12 || sumYY <= 1e-12) return null;
        // Dividing the covariance sum by the square root of the product of the variance sums gives
        // a value in [-1, 1].
        return sumXY / Math.Sqrt(sumXX * sumYY);
    }
}

/*
 * Scores the medium-term direction of a futures product from up to six independent dimensions and
 * caches the result per product. GetSignalAsync launches the six data fetches concurrently, then
 * passes each result to its matching MidTermEvaluator method, and each method appends a dimension
 * only when its input is usable. Aggregate then derives direction, score, confidence, holding
 * horizon and a note from whatever dimensions were appended. The open-interest dimension is built
 * here by resolving the main contract for each day, fetching its daily quotes and comparing price
 * and open-interest changes.
 */
using System.Collections.Concurrent;
using System.Text;
using Futures.Core.Models;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 中线信号 6 维评估 (方向 / 评分 / 置信度)。
///
/// 维度:
///   1. 期限结构      -- 反向市 (近月溢价) → 看涨；正向市 (远月溢价) → 看跌
///   2. 仓单季节性   -- 当前库存 vol vs 近 3 年同期 (±45 天) 分位; ≤40% 偏多, ≥60% 偏空
///   3. 席位头寸 20 日趋势 -- 沿用席位趋势信号
///   4. 基差 Z 分     -- (基差率 - 60 日均值) / σ; Z ≥ 1 → 偏多; Z ≤ -1 → 偏空
///   5. 均线格局     -- MA20 高于 MA60 0.5% 以上 → 多头排列; 低于 0.5% 以上 → 空头排列
///   6. 持仓量趋势    -- OI 增 + 价升 = 新多入场 (偏多); OI 增 + 价降 = 新空入场 (偏空); OI 减 = 中性回落
///
/// 评分规则: 有效维数 < 3 → 置信度低; 多空维数相等判 中性; 评分 = max(看涨, 看跌)/有效维数 × 10
/// </summary>
public static class MidTermEvaluator
{
    public static void EvaluateTermStructure(MidTermSignal s, TermStructureData? term)
    {
        // Percentile cut-offs are used only to label the 90-day spread percentile in the
        // backwardation detail text; they do not change the signal.
        var basisDeepThreshold = 80m;  // 前置深度分位（历史高位）
        var basisElevThreshold = 60m;  // 偏高分位
        var basisLowThreshold = 20m;   // 低分位（历史极低）
        // Absent data adds no dimension, and a structure that is neither backwardation nor
        // contango also adds none.
        if (term == null) return;
        if (term.IsBackwardation)
        {
            var extra = term.SpreadPctPercentile.HasValue
                ? $" | 90日分位 {term.SpreadPctPercentile:F0}%" +
                  (term.SpreadPctPercentile >= basisDeepThreshold ? "（历史高位）" :
                   term.SpreadPctPercentile >= basisElevThreshold ? "（历史偏高）" :
                   term.SpreadPctPercentile <= basisLowThreshold ? "（历史低位）" : "")
                : "";
            s.Dimensions.Add(new MidTermDimension
            {
                Name = "期限结构",
                Signal = +1,
                HasData = true,
                Detail = $"近月溢价 {term.SpreadPercent:F2}%{extra}，现货偏紧"
            });
        }
        else if (term.IsContango)
        {
            s.Dimensions.Add(new MidTermDimension
            {
                Name = "期限结构",
                Signal = -1,
                HasData = true,
                Detail = $"远月溢价 {Math.Abs(term.SpreadPercent):F2}%，库存充足"
            });
        }
    }

    public static void EvaluateWarehouseSeasonality(MidTermSignal s, List<WarehouseReceiptRecord> history, DateTime anchor)
    {
        // At least 15 receipt records are required, and the last record in the list is treated as
        // the current inventory.
        if (history == null || history.Count < 15) return;
        var latest = history[^1];
        if (latest.Vol <= 0) return;
        // The comparison set keeps only records from years other than the anchor year, with
        // positive volume, within 45 days of the anchor's day of year.
        var sameMonthAcrossYears = history
            .Where(r => r.TradeDate.Year != anchor.Year && r.Vol > 0)
            .Select(r =>
            {
                var monthDist = Math.Abs(r.TradeDate.DayOfYear - anchor.DayOfYear);
                // Distance wraps around the year end: anchor day 10 against day 350 gives a raw
                // gap of 340 and a wrapped gap of 25, so that record is kept.
                var circularDist = Math.Min(monthDist, 365 - monthDist);
                return (vol: r.Vol, daysDiff: circularDist);
            })
            .Where(x => x.daysDiff <= 45)
            .Select(x => (decimal)x.vol)
            .ToList();
        // Fewer than 10 seasonal samples is too thin to rank against, so no dimension is added.
        if (sameMonthAcrossYears.Count < 10) return;
        var sorted = sameMonthAcrossYears.OrderBy(x => x).ToList();
        var rankBelow = sorted.Count(x => x <= latest.Vol);
        // Percentile is the share of samples at or below current volume, e.g. 3 of 12 gives 25.0,
        // which is at most 40 and so bullish.
        var percentile = Math.Round((decimal)rankBelow / sorted.Count * 100, 1);
        var seasonalSignal = percentile <= 40 ? +1 : percentile >= 60 ? -1 : 0;
        s.Dimensions.Add(new MidTermDimension
        {
            Name = "仓单季节分位",
            Signal = seasonalSignal,
            HasData = true,
            Detail = $"当前 {latest.Vol:N0} {latest.Unit} 位于近3年同期分位 {percentile:F0}% (n={sorted.Count})" +
                     (seasonalSignal == 1 ? "，库存偏低偏多" :
                      seasonalSignal == -1 ? "，库存偏高偏空" : "，中性")
        });
    }

    public static void EvaluateSeatTrend(MidTermSignal s, SeatTrendSignal? seat)
    {
        // Passes the seat-trend signal and note through unchanged; missing or data-less input adds
        // nothing.
        if (seat == null || !seat.HasData) return;
        s.Dimensions.Add(new MidTermDimension
        {
            Name = "席位20日趋势",
            Signal = seat.Signal,
            HasData = true,
            Detail = seat.Note
        });
    }

    public static void EvaluateBasisZ(MidTermSignal s, List<BasisHistoryPoint>? history)
    {
        // Needs at least 20 points; only the most recent 60 enter the statistics.
        if (history == null || history.Count < 20) return;
        var basisRates = history.TakeLast(60).Select(x => x.BasisPct).ToList();
        var latest = basisRates[^1];
        var mean = basisRates.Average();
        // Population variance, dividing by the count rather than count minus one.
        var variance = basisRates.Select(x => (x - mean) * (x - mean)).Sum() / basisRates.Count;
        var std = (decimal)Math.Sqrt((double)variance);
        // A near-flat series would give a meaningless or divide-by-zero Z, so it is skipped.
        if (std < 0.0001m) return;
        var z = (latest - mean) / std;
        // Example: mean 1.00, σ 0.50, latest 1.60 gives Z 1.2, which is at least 1 and so bullish.
        var zSignal = z >= 1m ? +1 : z <= -1m ? -1 : 0;
        var basisSignal = zSignal == 1
            ? "，升水走扩/贴水修复，偏多"
            : zSignal == -1
            ? "，升水收窄/贴水走扩，偏空"
            : "，中性";
        s.Dimensions.Add(new MidTermDimension
        {
            Name = "基差60日Z",
            Signal = zSignal,
            HasData = true,
            Detail = $"基差率 {latest:F2}% | 60日均值 {mean:F2}% | Z={z:F2}{basisSignal}"
        });
    }

    public static void EvaluateMaStructure(MidTermSignal s, SupportResistanceResult? sr)
    {
        // Non-positive averages mean the support/resistance result lacks data, so no dimension is
        // added.
        if (sr == null || sr.Ma20 <= 0 || sr.Ma60 <= 0) return;
        // A 0.5% band around MA60 counts as tangled: with MA60 at 100, MA20 must exceed 100.5 for
        // bullish or fall below 99.5 for bearish.
        var maSignal = sr.Ma20 > sr.Ma60 * 1.005m ? +1
                     : sr.Ma20 < sr.Ma60 * 0.995m ? -1 : 0;
        s.Dimensions.Add(new MidTermDimension
        {
            Name = "均线结构",
            Signal = maSignal,
            HasData = true,
            Detail = $"MA20={sr.Ma20:F2} MA60={sr.Ma60:F2} " +
                     (maSignal == 1 ? "多头排列" :
                      maSignal == -1 ? "空头排列" : "均线缠绕")
        });
    }

    public static void EvaluateOiTrend(MidTermSignal s, (int Signal, string Note)? oi)
    {
        // A null result from BuildOiTrendAsync means the trend could not be computed, so the
        // dimension is omitted.
        if (oi == null) return;
        s.Dimensions.Add(new MidTermDimension
        {
            Name = "持仓量趋势",
            Signal = oi.Value.Signal,
            HasData = true,
            Detail = oi.Value.Note
        });
    }

    /// <summary>
    /// Only the evaluators in this class fill Dimensions, and each sets HasData to true, so the
    /// active count equals the number of dimensions. Neutral (zero) dimensions still count as
    /// active.
    /// </summary>
    public static void Aggregate(MidTermSignal s)
    {
        var bullishCount = s.Dimensions.Count(d => d.Signal > 0);
        var bearishCount = s.Dimensions.Count(d => d.Signal < 0);
        var activeCount = s.Dimensions.Count(d => d.HasData);
        s.BullishCount = bullishCount;
        s.BearishCount = bearishCount;
        s.ActiveDimensions = activeCount;
        // With no dimensions, Horizon is left untouched and the note advises relying on the
        // short-term signal.
        if (activeCount == 0)
        {
            s.Signal = 0;
            s.Score = 0;
            s.Confidence = "低";
            s.Note = "中线数据不足（6维均无有效数据），以短线信号为准";
            return;
        }
        s.Signal = bullishCount > bearishCount ? +1 :
                   bearishCount > bullishCount ? -1 : 0;
        // Example: 4 bullish, 1 bearish, 1 neutral gives 4 / 6 × 10 = 6.7, with high confidence (6
        // ≥ 5) and a horizon of 1-2 weeks (≥5 but <7).
        s.Score = Math.Round((decimal)Math.Max(bullishCount, bearishCount) / activeCount * 10, 1);
        s.Confidence = activeCount >= 5 ? "高" :
                       activeCount >= 3 ? "中" : "低";
        s.Horizon = s.Score >= 7 ? "1-4周" :
                     s.Score >= 5 ? "1-2周" : "短线为主（<1周）";
        var dirLabel = s.Signal > 0 ? "偏多" : s.Signal < 0 ? "偏空" : "中性";
        s.Note = $"中线方向: {dirLabel} 评分 {s.Score:F1}/10 (多{bullishCount}/空{bearishCount}/有效{activeCount}维, 置信度{s.Confidence}) | 建议持仓周期 {s.Horizon}";
        // Appends one name:direction entry per dimension, in the order the evaluators ran.
        var dimLines = string.Join(" | ", s.Dimensions.Select(d =>
            d.Name + ":" + (d.Signal > 0 ? "多" : d.Signal < 0 ? "空" : "中")));
        if (dimLines.Length > 0)
            s.Note += "\n" + dimLines;
    }
}

public class MidTermSignalService : IMidTermSignalService
{
    /// <summary>
    /// A single static logger is shared by all instances.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("MidTerm");

    private readonly ITermStructureService _termStructureService;
    private readonly IWarehouseReceiptService _warehouseReceiptService;
    private readonly ISeatTrendService _seatTrendService;
    private readonly ISpotBasisService _spotBasisService;
    private readonly ITechnicalSrService _technicalSrService;
    private readonly IFuturesDataService _dataService;
    private readonly IFuturesMappingPersistenceService _mappingService;
    /// <summary>
    /// Keyed by lower-cased product id. It holds the computed signal and when it was stored, and is
    /// read against CacheTtl.
    /// </summary>
    private readonly ConcurrentDictionary<string, (MidTermSignal Signal, DateTime Time)> _cache = new();

    /// <summary>
    /// Maps a product id (case-insensitive) to the exchange-prefixed code used for main-contract
    /// mapping lookups. Products missing here get no open-interest dimension.
    /// </summary>
    private static readonly Dictionary<string, string> MainContractMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "au", "SHFE.au" }, { "ag", "SHFE.ag" },
        { "cu", "SHFE.cu" }, { "al", "SHFE.al" }, { "zn", "SHFE.zn" }, { "pb", "SHFE.pb" },
        { "ni", "SHFE.ni" }, { "sn", "SHFE.sn" },
        { "rb", "SHFE.rb" }, { "hc", "SHFE.hc" }, { "ss", "SHFE.ss" },
        { "ru", "SHFE.ru" }, { "bu", "SHFE.bu" }, { "fu", "SHFE.fu" },
        { "sp", "SHFE.sp" }, { "ao", "SHFE.ao" }, { "br", "SHFE.br" },
        { "sc", "INE.sc" }, { "lu", "INE.lu" }, { "nr", "INE.nr" }, { "bc", "INE.bc" }, { "ec", "INE.ec" },
        { "a", "DCE.a" }, { "b", "DCE.b" }, { "m", "DCE.m" }, { "y", "DCE.y" }, { "p", "DCE.p" },
        { "c", "DCE.c" }, { "cs", "DCE.cs" }, { "jd", "DCE.jd" }, { "lh", "DCE.lh" },
        { "i", "DCE.i" }, { "j", "DCE.j" }, { "jm", "DCE.jm" },
        { "l", "DCE.l" }, { "pp", "DCE.pp" }, { "v", "DCE.v" }, { "eg", "DCE.eg" },
        { "eb", "DCE.eb" }, { "pg", "DCE.pg" }, { "rr", "DCE.rr" }, { "fb", "DCE.fb" }, { "bb", "DCE.bb" },
        { "sr", "CZCE.SR" }, { "cf", "CZCE.CF" }, { "cy", "CZCE.CY" }, { "ta", "CZCE.TA" },
        { "ma", "CZCE.MA" }, { "fg", "CZCE.FG" }, { "sa", "CZCE.SA" }, { "rm", "CZCE.RM" },
        { "oi", "CZCE.OI" }, { "rs", "CZCE.RS" }, { "wh", "CZCE.WH" }, { "pm", "CZCE.PM" },
        { "jr", "CZCE.JR" }, { "lr", "CZCE.LR" }, { "ri", "CZCE.RI" }, { "sf", "CZCE.SF" },
        { "sm", "CZCE.SM" }, { "zc", "CZCE.ZC" }, { "ur", "CZCE.UR" }, { "ap", "CZCE.AP" },
        { "cj", "CZCE.CJ" }, { "pf", "CZCE.PF" }, { "pk", "CZCE.PK" }, { "px", "CZCE.PX" },
        { "sh", "CZCE.SH" },
        { "si", "GFEX.si" }, { "lc", "GFEX.lc" }, { "gf", "GFEX.gf" },
        { "if", "CFFEX.IF" }, { "ih", "CFFEX.IH" }, { "ic", "CFFEX.IC" }, { "im", "CFFEX.IM" },
        { "t", "CFFEX.T" }, { "tf", "CFFEX.TF" }, { "ts", "CFFEX.TS" }, { "tl", "CFFEX.TL" },
    };

    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(30);

    public MidTermSignalService(
        ITermStructureService termStructureService,
        IWarehouseReceiptService warehouseReceiptService,
        ISeatTrendService seatTrendService,
        ISpotBasisService spotBasisService,
        ITechnicalSrService technicalSrService,
        IFuturesDataService dataService,
        IFuturesMappingPersistenceService mappingService)
    {
        _termStructureService = termStructureService;
        _warehouseReceiptService = warehouseReceiptService;
        _seatTrendService = seatTrendService;
        _spotBasisService = spotBasisService;
        _technicalSrService = technicalSrService;
        _dataService = dataService;
        _mappingService = mappingService;
    }

    /// <summary>主方法: 聚合 6 维并输出中线信号</summary>
    /// <param name="productId">品种 ID</param>
    /// <param name="underlyingPrice">当前价格 (用于均线/支撑阻力计算)</param>
    public async Task<MidTermSignal> GetSignalAsync(string productId, decimal underlyingPrice)
    {
        var key = productId.ToLowerInvariant();
        // Entries younger than CacheTtl are returned as-is. Failed computations are cached too, so
        // a failure is served until it expires.
        if (_cache.TryGetValue(key, out var cached) && DateTime.Now - cached.Time < CacheTtl)
            return cached.Signal;

        var signal = new MidTermSignal();
        try
        {
            // All six fetches start before any is awaited so they run concurrently. An exception
            // from any of them surfaces at WhenAll and falls into the catch below.
            var termTask = _termStructureService.AnalyzeAsync(productId);
            var warehouseTask = _warehouseReceiptService.GetHistoryAsync(productId, 3);
            var seatTask = _seatTrendService.GetTrendSignalAsync(productId, 20);
            var basisTask = _spotBasisService.GetBasisHistoryAsync(productId, 70);
            var maTask = _technicalSrService.GetSupportResistanceAsync(productId, underlyingPrice, 120);
            var oiTask = BuildOiTrendAsync(productId);

            await Task.WhenAll(termTask, warehouseTask, seatTask, basisTask, maTask, oiTask);

            // Evaluation order fixes the order of dimensions and therefore of the per-dimension
            // summary in the note.
            MidTermEvaluator.EvaluateTermStructure(signal, termTask.Result);
            MidTermEvaluator.EvaluateWarehouseSeasonality(signal, warehouseTask.Result, DateTime.Today);
            MidTermEvaluator.EvaluateSeatTrend(signal, seatTask.Result);
            MidTermEvaluator.EvaluateBasisZ(signal, basisTask.Result);
            MidTermEvaluator.EvaluateMaStructure(signal, maTask.Result);
            MidTermEvaluator.EvaluateOiTrend(signal, oiTask.Result);
            MidTermEvaluator.Aggregate(signal);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"GetSignalAsync({productId}) error: {ex.Message}");
            // On failure the signal is reset to neutral with low confidence. Dimensions appended
            // before the exception are kept, but Aggregate has not run.
            signal.Signal = 0;
            signal.Score = 0;
            signal.Confidence = "低";
            signal.Note = "中线信号计算失败: " + ex.Message;
        }
        _cache[key] = (signal, DateTime.Now);
        return signal;
    }

    private async Task<(int Signal, string Note)?> BuildOiTrendAsync(string productId)
    {
        try
        {
            // Only mapped products get an OI trend. All failures in this method are logged and
            // yield null instead of propagating.
            if (!MainContractMap.TryGetValue(productId, out var tsCode))
                return null;
            var end = DateTime.Today;
            // A window of 95 calendar days is intended to leave at least 22 trading days for the
            // price comparison.
            var start = end.AddDays(-95);
            var history = await _mappingService.GetHistoryAsync(tsCode, start, end);
            if (history.Count < 5)
                return null;

            var perDateMain = new Dictionary<DateTime, string>();
            var symbolsToFetch = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rec in history.OrderBy(x => x.TradeDate))
            {
                if (string.IsNullOrEmpty(rec.MappingTsCode))
                    continue;
                // Records are visited in date order, so a later record for the same date
                // overwrites the earlier one.
                perDateMain[rec.TradeDate] = rec.MappingTsCode!;
                symbolsToFetch.Add(rec.MappingTsCode!);
                // Both the original and the case-swapped symbol are fetched so that quotes are
                // found whichever suffix casing the data source uses.
                symbolsToFetch.Add(SwapCase(rec.MappingTsCode!));
            }
            if (perDateMain.Count < 5)
                return null;

            var results = await Task.WhenAll(symbolsToFetch.Select(s => _dataService.GetDailyQuotesAsync(s, start, end)));
            // Indexed by trade date, then by symbol case-insensitively, so either casing of a
            // fetched symbol matches the mapped main contract.
            var quotesBySymbol = new Dictionary<DateTime, Dictionary<string, FuturesDailyQuote>>();
            foreach (var q in results.SelectMany(x => x))
            {
                if (!quotesBySymbol.TryGetValue(q.TradeDate, out var perDay))
                {
                    perDay = new Dictionary<string, FuturesDailyQuote>(StringComparer.OrdinalIgnoreCase);
                    quotesBySymbol[q.TradeDate] = perDay;
                }
                perDay[q.Symbol] = q;
            }

            var perDate = new List<(DateTime TradeDate, decimal Settlement, decimal OpenInterest, string CurrentMain)>();
            foreach (var kv in perDateMain.OrderBy(x => x.Key))
            {
                if (!quotesBySymbol.TryGetValue(kv.Key, out var perDay))
                    continue;
                if (!perDay.TryGetValue(kv.Value, out var row))
                    continue;
                decimal settle;
                // Falls back to the close when settlement is missing or non-positive; rows with no
                // usable price or no open interest are dropped.
                if (!row.Settlement.HasValue || row.Settlement.Value <= 0)
                    settle = (row.Close.HasValue && row.Close.Value > 0) ? row.Close.Value : 0m;
                else
                    settle = row.Settlement.Value;
                if (settle <= 0 || row.OpenInterest <= 0)
                    continue;
                perDate.Add((kv.Key, settle, row.OpenInterest, kv.Value));
            }
            // At least 22 valid days are needed so that a point 21 days back exists for the price
            // change.
            if (perDate.Count < 22)
                return null;

            // The price comparison runs on the series returned by RolloverSplicer, built from the
            // per-day main-contract rows and all fetched quotes, rather than on raw main-contract
            // quotes.
            var spliced = RolloverSplicer.BuildSplicedSeries(perDate, quotesBySymbol);
            if (spliced.Count < 22)
                return null;

            var latest = spliced[^1];
            var past22 = spliced[^22];
            // Percent change from the 22nd-from-last spliced close, e.g. 4000 to 4200 gives +5%.
            var priceChange = (latest.Close - past22.Close) / past22.Close * 100m;
            var currentSymbol = perDate[^1].CurrentMain;
            // Open interest is compared only within the current main contract, because OI from a
            // different contract is not comparable across a rollover.
            var sameSeries = perDate.Where(x => x.CurrentMain == currentSymbol).ToList();
            decimal oiChange = 0m;
            if (sameSeries.Count >= 15)
                oiChange = (sameSeries[^1].OpenInterest - sameSeries[0].OpenInterest) / sameSeries[0].OpenInterest * 100m;
            int sig;
            string texts;
            // Under 15 days on the current contract forces neutral. Otherwise OI must rise more
            // than 5% to be directional, and the price change sets the side. A flat price with
            // rising OI ends in the neutral branch.
            if (sameSeries.Count < 15)
                (sig, texts) = (0, $"主力合约 {currentSymbol} 持仓历史不足15日，OI趋势中性（期间换月）");
            else if (oiChange > 5m && priceChange > 0)
                (sig, texts) = (+1, $"增仓上行 OI+{oiChange:F0}% 价+{priceChange:F1}%，新多入场");
            else if (oiChange > 5m && priceChange < 0)
                (sig, texts) = (-1, $"增仓下行 OI+{oiChange:F0}% 价{priceChange:F1}%，新空入场");
            else if (oiChange < -5m)
                (sig, texts) = (0, $"减仓 OI{oiChange:F0}% 价{priceChange:F1}%（仓位回吐，方向不明）");
            else
                (sig, texts) = (0, $"OI{oiChange:F0}% 价{priceChange:F1}%（中性）");
            // When RolloverSplicer returns a non-null rollover note it is appended to the
            // description.
            var rolloverNote = RolloverSplicer.BuildRolloverNote(perDate);
            if (rolloverNote != null) texts += rolloverNote;
            return (sig, texts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"OI trend({productId}) error: {ex.Message}");
            return null;
        }
    }

    private static string SwapCase(string symbol)
    {
        // Leaves the symbol unchanged when there is no dot or the dot is the last character.
        var dotIdx = symbol.IndexOf('.');
        if (dotIdx < 0 || dotIdx >= symbol.Length - 1)
            return symbol;
        var suffix = symbol[(dotIdx + 1)..];
        var sb = new StringBuilder(suffix.Length);
        foreach (var c in suffix)
        {
            // Flips only the part after the first dot, so CZCE.SR becomes CZCE.sr while the
            // exchange prefix keeps its case.
            sb.Append(char.IsLower(c) ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
        }

        return $"{symbol[..dotIdx]}.{sb}";
    }
}

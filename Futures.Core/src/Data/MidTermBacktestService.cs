/*
 * Runs a rolling backtest of the mid-term signal for one product. The product id resolves to a
 * continuous-main symbol, and roughly 330 days of daily main-contract mapping are loaded. Daily
 * quotes are fetched for each day's main contract and its next and previous month contracts, and
 * one row is built per usable trading day. A price series is spliced across rollovers. From row
 * 95, every fifth row re-runs five evaluator dimensions on data up to that row and records forward
 * returns of 5, 10 and 20 rows. Samples are grouped by signal sign and holding period, and each
 * result, failed ones included, is cached per lowercased product id for 60 minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Futures.Core.Models;
using System.Collections.Concurrent;

namespace Futures.Core.Data;
using Microsoft.Extensions.Logging;
using Futures.Core.Logging;

/// <summary>
/// 中线规则回测服务：滚动复算中线评估器，按信号方向 + 持仓天数统计胜率/均收益。
///
/// 设计：
///   - 每 5 个交易日采样一次；
///   - 在每个采样日 t：只用 t 日及之前的数据评估各维度 → Aggregate；
///   - 用拼接收盘序列算 N=5/10/20 日的方向收益；
///   - 按 (综合信号分组 × 持仓天数) 聚合胜率/均收益。
///
/// 已用维度：升贴水·分位、仓单季节性、基差·Z 值、均线结构(MA20/MA60)、OI 趋势。
///
/// 样本量较小：统计结果**仅作参考**。
/// </summary>
public class MidTermBacktestService : IMidTermBacktestService
    {
        /// <summary>
        /// Static, so every instance of the service writes through the same logger.
        /// </summary>
        private static readonly ILogger _logger = LogManager.CreateLogger("MidTermBacktest");
        private readonly IFuturesDataService _dataService;
        private readonly IFuturesMappingPersistenceService _mappingService;
        private readonly IWarehouseReceiptService _warehouseReceiptService;
        /// <summary>
        /// Keyed by the lowercased product id, so "AU" and "au" share one entry. Entries are
        /// overwritten after expiry, never removed. Two concurrent misses both compute the result,
        /// and the later write wins.
        /// </summary>
        private readonly ConcurrentDictionary<string, (MidTermBacktestResult Result, DateTime Added)> _cache = new();

        /// <summary>主力品种 → TqSdk 合约映射</summary>
        private static readonly Dictionary<string, string> MainContractMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "au", "SHFE.au" }, { "ag", "SHFE.ag" }, { "cu", "SHFE.cu" }, { "al", "SHFE.al" },
            { "zn", "SHFE.zn" }, { "pb", "SHFE.pb" }, { "ni", "SHFE.ni" }, { "sn", "SHFE.sn" },
            { "rb", "SHFE.rb" }, { "hc", "SHFE.hc" }, { "ss", "SHFE.ss" },
            { "ru", "SHFE.ru" }, { "bu", "SHFE.bu" }, { "fu", "SHFE.fu" }, { "sp", "SHFE.sp" },
            { "ao", "SHFE.ao" }, { "br", "SHFE.br" },
            { "sc", "INE.sc" }, { "lu", "INE.lu" }, { "nr", "INE.nr" }, { "bc", "INE.bc" }, { "ec", "INE.ec" },
            { "a", "DCE.a" }, { "b", "DCE.b" }, { "m", "DCE.m" }, { "y", "DCE.y" }, { "p", "DCE.p" },
            { "c", "DCE.c" }, { "cs", "DCE.cs" }, { "jd", "DCE.jd" }, { "lh", "DCE.lh" },
            { "i", "DCE.i" }, { "j", "DCE.j" }, { "jm", "DCE.jm" }, { "l", "DCE.l" }, { "pp", "DCE.pp" },
            { "v", "DCE.v" }, { "eg", "DCE.eg" }, { "eb", "DCE.eb" }, { "pg", "DCE.pg" },
            { "rr", "DCE.rr" }, { "fb", "DCE.fb" }, { "bb", "DCE.bb" },
            { "sr", "CZCE.SR" }, { "cf", "CZCE.CF" }, { "cy", "CZCE.CY" }, { "ta", "CZCE.TA" },
            { "ma", "CZCE.MA" }, { "fg", "CZCE.FG" }, { "sa", "CZCE.SA" }, { "rm", "CZCE.RM" },
            { "oi", "CZCE.OI" }, { "rs", "CZCE.RS" }, { "wh", "CZCE.WH" }, { "pm", "CZCE.PM" },
            { "jr", "CZCE.JR" }, { "lr", "CZCE.LR" }, { "ri", "CZCE.RI" }, { "sf", "CZCE.SF" },
            { "sm", "CZCE.SM" }, { "zc", "CZCE.ZC" }, { "ur", "CZCE.UR" }, { "ap", "CZCE.AP" },
            { "cj", "CZCE.CJ" }, { "pf", "CZCE.PF" }, { "pk", "CZCE.PK" }, { "px", "CZCE.PX" }, { "sh", "CZCE.SH" },
            { "si", "GFEX.si" }, { "lc", "GFEX.lc" }, { "gf", "GFEX.gf" },
            { "if", "CFFEX.IF" }, { "ih", "CFFEX.IH" }, { "ic", "CFFEX.IC" }, { "im", "CFFEX.IM" },
            { "t", "CFFEX.T" }, { "tf", "CFFEX.TF" }, { "ts", "CFFEX.TS" }, { "tl", "CFFEX.TL" },
        };

        /// <summary>
        /// Compared against the DateTime.Now difference recorded at insertion, not a sliding
        /// expiry.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(60);

        /// <summary>
        /// One row per trading day on which the day's main contract had a positive price and
        /// positive open interest. BuildSampleAt indexes the spliced series with the same k as this
        /// list, so it relies on the two lists lining up element for element.
        /// </summary>
        private class BacktestRow
        {
            public string Symbol { get; init; } = "";
            public DateTime Date { get; init; }
            public decimal Price { get; init; }
            public long OI { get; init; }
            public decimal? SubPrice { get; init; }   // 次主力合约价格（升贴水分位用）
            public decimal? PrevPrice { get; init; }  // 上月合约（基差·Z 用）
        }

        public MidTermBacktestService(IFuturesDataService dataService,
                                      IFuturesMappingPersistenceService mappingService,
                                      IWarehouseReceiptService warehouseReceiptService)
        {
            _dataService = dataService;
            _mappingService = mappingService;
            _warehouseReceiptService = warehouseReceiptService;
        }

        /// <summary>
        /// Serves a cached result younger than the TTL. Otherwise it rebuilds, and on any exception
        /// it caches a result carrying only ProductId and an error Summary, with HasData left at
        /// its default.
        /// </summary>
        public async Task<MidTermBacktestResult> RunBacktestAsync(string productId)
        {
            var key = productId.ToLowerInvariant();
            // Example: an entry added at 10:00 is returned at 10:59, and at 11:00 it is rebuilt.
            if (_cache.TryGetValue(key, out var cached) && DateTime.Now - cached.Added < CacheTtl)
            {
                return cached.Result;
            }

            var result = new MidTermBacktestResult { ProductId = productId };
            try
            {
                result = await BuildAsync(productId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"{productId} error: {ex.Message}");
                // BuildAsync threw before assigning, so this is still the fresh object created
                // above.
                result.Summary = $"回测失败: {ex.Message}";
            }
            _cache[key] = (result, DateTime.Now);
            return result;
        }

        /// <summary>
        /// Each early return yields a result with HasData unset: unknown product, fewer than 60
        /// mapping days, fewer than 80 rows, or fewer than 5 samples.
        /// </summary>
        private async Task<MidTermBacktestResult> BuildAsync(string productId)
        {
            var result = new MidTermBacktestResult { ProductId = productId };

            if (!MainContractMap.TryGetValue(productId, out var mainSymbol))
                return result;

            // 1. 取主力合约映射历史
            var end = DateTime.Today;
            // The window covers 330 calendar days ending today, and the same window is used for
            // the quote fetch.
            var start = end.AddDays(-330);
            var history = await _mappingService.GetHistoryAsync(mainSymbol, start, end);
            if (history.Count < 60)
            {
                return result;
            }

            // 2. 日期 → 当日主力真实合约 tsCode
            var dailyMainContract = new Dictionary<DateTime, string>();
            var allSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorted by date and keyed by date, so if a date repeats, the last mapping wins.
            // Records without a mapped code are skipped.
            foreach (var h in history.OrderBy(x => x.TradeDate))
            {
                if (string.IsNullOrEmpty(h.MappingTsCode)) continue;
                dailyMainContract[h.TradeDate] = h.MappingTsCode;
                allSymbols.Add(h.MappingTsCode);
                // Both case forms of the contract part are requested, because quote data may store
                // either. SwapCase flips only the letters after the dot.
                allSymbols.Add(SwapCase(h.MappingTsCode));
                // The neighbouring contracts feed SubPrice and PrevPrice later. An empty helper
                // result is ignored.
                foreach (var c in new[] { ContractMonthHelper.NextTqContract(h.MappingTsCode), ContractMonthHelper.PreviousTqContract(h.MappingTsCode) })
                {
                    if (!string.IsNullOrEmpty(c))
                    {
                        allSymbols.Add(c);
                        allSymbols.Add(SwapCase(c));
                    }
                }
            }
            // Rechecks the 60-day minimum after empty mapping codes were dropped.
            if (dailyMainContract.Count < 60)
            {
                return result;
            }

            // 3. 拼 [日期, 价格, OI, 次主力价格, 上月价格]
            var quotesArrays = await Task.WhenAll(allSymbols.Select(
                s => _dataService.GetDailyQuotesAsync(s, start, end)));
            var allQuotes = quotesArrays.SelectMany(x => x).ToList();
            // Date → symbol → quote, with a case-insensitive inner comparer, so both case variants
            // land on one key. A later quote overwrites an earlier one for the same date and
            // symbol.
            var byDateSym = new Dictionary<DateTime, Dictionary<string, FuturesDailyQuote>>();
            foreach (var q in allQuotes)
            {
                if (!byDateSym.TryGetValue(q.TradeDate, out var d))
                {
                    d = new Dictionary<string, FuturesDailyQuote>(StringComparer.OrdinalIgnoreCase);
                    byDateSym[q.TradeDate] = d;
                }
                d[q.Symbol] = q;
            }

            var rows = new List<BacktestRow>();
            foreach (var kv in dailyMainContract.OrderBy(x => x.Key))
            {
                // Days without quotes, or without a positive price and open interest, are dropped.
                // Strides and holding offsets below therefore count rows, not calendar days.
                if (!byDateSym.TryGetValue(kv.Key, out var perSym)) continue;
                // Looks up the exact symbol first, then its case-swapped form.
                var q = GetQuote(perSym, kv.Value);
                if (q == null) continue;
                var price = Price(q);
                if (price == null || price <= 0 || q.OpenInterest <= 0) continue;
                // Neighbour prices are optional. A missing quote or a non-positive price leaves
                // them null, and the dimensions that use them skip that row.
                var nextSym = ContractMonthHelper.NextTqContract(kv.Value);
                var prevSym = ContractMonthHelper.PreviousTqContract(kv.Value);
                rows.Add(new BacktestRow
                {
                    Symbol = kv.Value,
                    Date = kv.Key,
                    Price = price.Value,
                    OI = q.OpenInterest,
                    SubPrice = string.IsNullOrEmpty(nextSym) ? null : Price(GetQuote(perSym, nextSym)),
                    PrevPrice = string.IsNullOrEmpty(prevSym) ? null : Price(GetQuote(perSym, prevSym)),
                });
            }
            // 80 rows leave room for samples only when the 95-row warm-up below is met. Fewer rows
            // still pass this check but produce no samples and hit the later minimum.
            if (rows.Count < 80) // 至少要能滚出一定采样量
            {
                return result;
            }

            // Open interest is widened to decimal for the splicer. Downstream code reads Item2 of
            // each spliced element as its price.
            var spliced = RolloverSplicer.BuildSplicedSeries(
                rows.Select(r => (r.Date, r.Price, (decimal)r.OI, r.Symbol)).ToList(),
                byDateSym);

            // 4. 仓单历史（3 年）
            var historyAll = await _warehouseReceiptService.GetHistoryAsync(productId, 3);

            // 5. 滚动采样：每 STRIDE=5 日一采样；至少留 95 日前置
            const int StrideDays = 5;
            var samples = new List<MidTermBacktestSample>();
            // Starting at k = 95 gives every window at least 95 earlier rows. Example: 200 rows
            // give k = 95, 100, …, 195, which is 21 attempts. An attempt with no active dimension
            // yields null and is skipped.
            for (int k = 95; k < rows.Count; k += StrideDays)
            {
                var s = BuildSampleAt(rows, spliced, historyAll, k);
                if (s != null) samples.Add(s);
            }
            if (samples.Count < 5)
            {
                return result;
            }

            // 6. 分组聚合
            var groups = new List<MidTermBacktestGroup>();
            // Signal sign alone picks the group: positive is bullish, negative is bearish, zero is
            // neutral.
            foreach (var dirName in new[] { "中线偏多", "中线偏空", "中线中性" })
            {
                var subset = samples.Where(s =>
                    (dirName == "中线偏多" && s.Signal > 0) ||
                    (dirName == "中线偏空" && s.Signal < 0) ||
                    (dirName == "中线中性" && s.Signal == 0)).ToList();
                foreach (var days in new[] { 5, 10, 20 })
                {
                    // Null returns are excluded, so a 20-day group can have fewer samples than its
                    // 5-day counterpart. The last samples lack rows 20 ahead.
                    var rets = subset.Select(s => days == 5 ? s.Ret5 : days == 10 ? s.Ret10 : s.Ret20)
                        .Where(r => r.HasValue).Select(r => r!.Value).ToList();
                    // A direction and holding-period pair with no returns gets no group at all.
                    if (rets.Count == 0) continue;
                    groups.Add(new MidTermBacktestGroup
                    {
                        Group = dirName,
                        HoldingDays = days,
                        SampleCount = rets.Count,
                        WinCount = rets.Count(r => r > 0),
                        WinRate = rets.Count(r => r > 0) * 100.0 / rets.Count,
                        AvgReturn = Math.Round(rets.Average(), 2),
                    });
                }
            }
            // Sorted by holding period first, then by group name.
            groups = groups.OrderBy(g => g.HoldingDays).ThenBy(g => g.Group).ToList();

            result.HasData = true;
            result.SampleCount = samples.Count;
            result.Samples = samples;
            result.Groups = groups;
            // Samples were added in ascending row order, so the first and last entries bound the
            // window.
            result.WindowText = $"{samples[0].Date:yyyy-MM-dd} ~ {samples[^1].Date:yyyy-MM-dd}，每{StrideDays}交易日采样";
            // The summary mentions only the 10-day bullish and bearish groups, and only when they
            // exist.
            var bull10 = groups.FirstOrDefault(g => g.Group == "中线偏多" && g.HoldingDays == 10);
            var bear10 = groups.FirstOrDefault(g => g.Group == "中线偏空" && g.HoldingDays == 10);
            var summary = new List<string> { $"回测 {samples.Count} 个采样日" };
            if (bull10 != null) summary.Add($"偏多10日胜率 {bull10.WinRateText} 均 {bull10.AvgReturnText}");
            if (bear10 != null) summary.Add($"偏空10日胜率 {bear10.WinRateText} 均 {bear10.AvgReturnText}");
            result.Summary = string.Join(" | ", summary);
            return result;
        }

        /// <summary>在窗口末位 k 处：评估中线各维度 → 计算 t+N 日方向收益。</summary>
        private static MidTermBacktestSample? BuildSampleAt(
            List<BacktestRow> rows,
            List<(DateTime, decimal Price, decimal OI, string Symbol)> spliced,
            List<WarehouseReceiptRecord> warehouseHistory, int k)
        {
            // Row k is the sample date. Every window below ends at k, so only SpliceReturn reads
            // later rows.
            var row = rows[k];
            var analysis = new MidTermSignal();

            // 1. 升贴水·分位（用主力 vs 次主力 + 过去窗口价差序列，避免用未来数据）
            if (row.SubPrice is { } subAt && subAt > 0 && row.Price > 0)
            {
                // The main-to-next spread as a percent of the main price. Example: main 5000 and
                // next 4950 give 1.0.
                var spread = (row.Price - subAt) / row.Price * 100;
                var spreadHistory = new List<decimal>();
                // The window covers up to 91 rows, from k−90 to k, including the current row, with
                // invalid rows skipped.
                for (int i = Math.Max(0, k - 90); i <= k; i++)
                {
                    if (rows[i].SubPrice is { } v && v > 0 && rows[i].Price > 0)
                        spreadHistory.Add((rows[i].Price - v) / rows[i].Price * 100);
                }
                if (spreadHistory.Count >= 15)
                {
                    var sorted = spreadHistory.OrderBy(x => x).ToList();
                    // The percentile is the share of window spreads at or below today's, today
                    // included. Example: 60 of 80 gives 75.0.
                    var lowerCount = sorted.Count(x => x <= spread);
                    MidTermEvaluator.EvaluateTermStructure(analysis, new TermStructureData
                    {
                        MainPrice = row.Price,
                        SubPrice = subAt,
                        SpreadPercent = spread,
                        SpreadPctPercentile = Math.Round((decimal)lowerCount / sorted.Count * 100, 1),
                        HistoryCount = sorted.Count,
                    });
                }
            }
            // 2. 仓单 vs 同期分位（只用 t 日及之前仓单，过滤掉未来数据）
            if (warehouseHistory.Count > 0)
            {
                // Only receipts dated on or before the sample date reach the evaluator.
                var hList = warehouseHistory.Where(r => r.TradeDate <= row.Date).ToList();
                MidTermEvaluator.EvaluateWarehouseSeasonality(analysis, hList, row.Date);
            }

            // 3. 基差 Z 值（过去窗口主次月差 % 序列 + 当前值 = PrevPrice 相对主力）
            var basisHistory = new List<BasisHistoryPoint>();
            // The window covers up to 120 rows. BasisPct is previous-month minus main over main:
            // previous 4900 and main 5000 give −2. The list is passed even when empty.
            for (int i = Math.Max(0, k - 119); i <= k; i++)
            {
                if (rows[i].PrevPrice is { } pp && pp > 0 && rows[i].Price > 0)
                {
                    basisHistory.Add(new BasisHistoryPoint
                    {
                        Date = rows[i].Date,
                        BasisPct = (pp - rows[i].Price) / rows[i].Price * 100
                    });
                }
            }
            MidTermEvaluator.EvaluateBasisZ(analysis, basisHistory);

            // 4. 均线结构（MA20/MA60 用拼接序列计算）
            {
                // Only the first k+1 spliced prices are used, so each moving average ends at the
                // sample row.
                var priceSeries = spliced.Take(k + 1).Select(x => x.Item2).ToList();
                if (priceSeries.Count >= 20)
                {
                    MidTermEvaluator.EvaluateMaStructure(analysis, new SupportResistanceResult
                    {
                        Ma20 = priceSeries.TakeLast(20).Average(),
                        Ma60 = priceSeries.Count >= 60 ? priceSeries.TakeLast(60).Average() : 0m,
                    });
                }
            }
            // 5. OI 趋势（仅主力合约持仓序列，避免换月断档；中性时也参与评估）
            {
                var current = row.Symbol;
                // Only rows whose main symbol matches today's are kept, so the open-interest
                // change is measured from the first to the last such row. Example: 100000 to
                // 108000 gives 8%.
                var mainHistory = rows.Take(k + 1)
                                    .Where(r => r.Symbol == current)
                                    .ToList();
                decimal oi10dPct = 0, return20dPct = 0;
                bool hasData = mainHistory.Count >= 15;
                if (hasData)
                {
                    // Rows were filtered for positive open interest, so the first value is never
                    // zero.
                    oi10dPct = (decimal)(mainHistory[^1].OI - mainHistory[0].OI) / mainHistory[0].OI * 100;
                    // A 21-row spliced price change. Example: 4800 to 5040 gives 5.0.
                    if (k >= 21 && spliced[k - 21].Item2 > 0)
                        return20dPct = (spliced[k].Item2 - spliced[k - 21].Item2) / spliced[k - 21].Item2 * 100;
                }

                // Open interest up more than 5% with the price rising gives +1, and with the price
                // falling gives −1. Every other case is 0, including a flat price, so only the
                // description changes.
                var (oiSignal, oiDesc) = !hasData
                    ? (0, $"主力合约 {current} 持仓历史不足15日，OI趋势中性（期间换月）")
                    : oi10dPct > 5 && return20dPct > 0
                        ? (1, $"增仓上行 OI+{oi10dPct:F0}% 价+{return20dPct:F1}%，新多入场")
                        : oi10dPct > 5 && return20dPct < 0
                            ? (-1, $"增仓下行 OI+{oi10dPct:F0}% 价{return20dPct:F1}%，新空入场")
                            : oi10dPct < -5
                                ? (0, $"减仓 OI{oi10dPct:F0}% 价{return20dPct:F1}%（仓位回吐，方向不明）")
                                : (0, $"OI{oi10dPct:F0}% 价{return20dPct:F1}%（中性）");
                // The rollover note is built from the spliced series up to k only, and appended
                // when the splicer returns one.
                var rolloverNote = RolloverSplicer.BuildRolloverNote(spliced.Take(k + 1).ToList());
                if (rolloverNote != null) oiDesc += rolloverNote;
                MidTermEvaluator.EvaluateOiTrend(analysis, (oiSignal, oiDesc));
            }

            MidTermEvaluator.Aggregate(analysis);

            // Aggregation left no dimension active, so there is nothing to score and the date is
            // dropped.
            if (analysis.ActiveDimensions == 0) return null;

            return new MidTermBacktestSample
            {
                Date = row.Date,
                Signal = analysis.Signal,
                Score = analysis.Score,
                Confidence = analysis.Confidence,
                ActiveDimensions = analysis.ActiveDimensions,
                Ret5 = SpliceReturn(spliced, k, 5),
                Ret10 = SpliceReturn(spliced, k, 10),
                Ret20 = SpliceReturn(spliced, k, 20),
            };

            // 局部函数：拼接序列 t+offset 收益
            decimal? SpliceReturn(List<(DateTime, decimal Price, decimal OI, string Symbol)> s, int kk, int offset)
            {
                // Returns null when the offset runs past the series or the base price is not
                // positive. Example: 5000, then 5100 five rows later, gives 2.00.
                if (kk + offset >= s.Count || s[kk].Item2 <= 0) return null;
                return Math.Round((s[kk + offset].Item2 - s[kk].Item2) / s[kk].Item2 * 100, 2);
            }
        }

        private static FuturesDailyQuote? GetQuote(Dictionary<string, FuturesDailyQuote> perSym, string symbol)
        {
            // Tries the exact symbol, then the symbol with its contract letters case-flipped.
            if (perSym.TryGetValue(symbol, out var q)) return q;
            var swapped = SwapCase(symbol);
            return perSym.TryGetValue(swapped, out var q2) ? q2 : null;
        }

        private static decimal? Price(FuturesDailyQuote? q)
        {
            // Settlement is preferred, close is the fallback, and null means neither is positive.
            if (q == null) return null;
            if (q.Settlement.HasValue && q.Settlement.Value > 0) return q.Settlement.Value;
            if (q.Close.HasValue && q.Close.Value > 0) return q.Close.Value;
            return null;
        }

        private static string SwapCase(string symbol)
        {
            var dot = symbol.IndexOf('.');
            // Example: "SHFE.rb2510" becomes "SHFE.RB2510". A string with no dot, or ending in a
            // dot, is returned unchanged.
            if (dot < 0 || dot >= symbol.Length - 1) return symbol;
            var suffix = symbol.Substring(dot + 1);
            var sb = new System.Text.StringBuilder(suffix.Length);
            foreach (var c in suffix)
                sb.Append(char.IsLower(c) ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            return $"{symbol.Substring(0, dot)}.{sb}";
        }
    }

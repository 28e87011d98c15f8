/*
 * Compares a futures product's main contract price with the next contract month to classify its
 * term structure, then ranks the current spread against recent history. AnalyzeAsync maps the
 * product code to a mapping key and reads the current main contract from the mapping service. It
 * derives later months with ContractMonthHelper and fetches recent prices through FetchPriceAsync,
 * falling back to probing and a batched scan when the next month has no quotes. Once a spread
 * exists, ComputeSpreadPercentileAsync rebuilds the daily main/next spread series from mapping
 * history and writes its percentile into the same result. SwapCase is used throughout to retry a
 * symbol with the case after the dot flipped.
 */
using System.Text;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 期限结构分析服务
/// 
/// 使用 fut_mappings 获取主力合约 ts_code，
/// 再通过品种内合约月份推算次主力/远月，获取真实价格后判断期限结构。
///
/// Backwardation（贴水）：主力高于次主力  → 近月溢价，现货偏紧，多头逻辑
/// Contango（升水）：主力低于次主力     → 远月溢价，库存充足，空头逻辑
/// </summary>
public class TermStructureService : ITermStructureService
{
    // 日志记录器
    private static readonly ILogger _logger = LogManager.CreateLogger("TermStructure");

    /// <summary>
    /// Source of daily quotes, used both for current prices and for the historical spread series.
    /// </summary>
    private readonly IFuturesDataService _dataService;
    /// <summary>
    /// Source of main-contract mappings: the latest row for the current symbol and a dated history
    /// for the percentile.
    /// </summary>
    private readonly IFuturesMappingPersistenceService _mappingService;

    /// <summary>
    /// 品种到主力 ts_code 的映射
    /// </summary>
    private static readonly Dictionary<string, string> MainContractMap = new(StringComparer.OrdinalIgnoreCase)
    {
        // 上期所
        {"au", "SHFE.au"}, {"ag", "SHFE.ag"}, {"cu", "SHFE.cu"}, {"al", "SHFE.al"},
        {"zn", "SHFE.zn"}, {"pb", "SHFE.pb"}, {"ni", "SHFE.ni"}, {"sn", "SHFE.sn"},
        {"rb", "SHFE.rb"}, {"hc", "SHFE.hc"}, {"ss", "SHFE.ss"}, {"ru", "SHFE.ru"},
        {"bu", "SHFE.bu"}, {"fu", "SHFE.fu"}, {"sp", "SHFE.sp"}, {"ao", "SHFE.ao"},
        {"br", "SHFE.br"},
        // 上海能源交易所
        {"sc", "INE.sc"}, {"lu", "INE.lu"}, {"nr", "INE.nr"},
        {"bc", "INE.bc"}, {"ec", "INE.ec"},
        // 大商所
        {"a", "DCE.a"}, {"b", "DCE.b"}, {"m", "DCE.m"}, {"y", "DCE.y"},
        {"p", "DCE.p"}, {"c", "DCE.c"}, {"cs", "DCE.cs"}, {"jd", "DCE.jd"},
        {"lh", "DCE.lh"}, {"i", "DCE.i"}, {"j", "DCE.j"}, {"jm", "DCE.jm"},
        {"l", "DCE.l"}, {"pp", "DCE.pp"}, {"v", "DCE.v"}, {"eg", "DCE.eg"},
        {"eb", "DCE.eb"}, {"pg", "DCE.pg"}, {"rr", "DCE.rr"}, {"fb", "DCE.fb"},
        {"bb", "DCE.bb"},
        // 郑商所
        {"sr", "CZCE.SR"}, {"cf", "CZCE.CF"}, {"cy", "CZCE.CY"}, {"ta", "CZCE.TA"},
        {"ma", "CZCE.MA"}, {"fg", "CZCE.FG"}, {"sa", "CZCE.SA"}, {"rm", "CZCE.RM"},
        {"oi", "CZCE.OI"}, {"rs", "CZCE.RS"}, {"wh", "CZCE.WH"}, {"pm", "CZCE.PM"},
        {"jr", "CZCE.JR"}, {"lr", "CZCE.LR"}, {"ri", "CZCE.RI"}, {"sf", "CZCE.SF"},
        {"sm", "CZCE.SM"}, {"zc", "CZCE.ZC"}, {"ur", "CZCE.UR"}, {"ap", "CZCE.AP"},
        {"cj", "CZCE.CJ"}, {"pf", "CZCE.PF"}, {"pk", "CZCE.PK"}, {"px", "CZCE.PX"},
        {"sh", "CZCE.SH"},
        // 广期所
        {"si", "GFEX.si"}, {"lc", "GFEX.lc"}, {"gf", "GFEX.gf"},
        // 中金所
        {"if", "CFFEX.IF"}, {"ih", "CFFEX.IH"}, {"ic", "CFFEX.IC"}, {"im", "CFFEX.IM"},
        {"t", "CFFEX.T"}, {"tf", "CFFEX.TF"}, {"ts", "CFFEX.TS"}, {"tl", "CFFEX.TL"},
    };

    public TermStructureService(IFuturesDataService dataService, IFuturesMappingPersistenceService mappingService)
    {
        _dataService = dataService;
        _mappingService = mappingService;
    }

    /// <summary>
    /// 分析品种的期限结构：从 fut_mappings 获取主力 → 品种月份推算次主力/远月 → 比较价格
    /// </summary>
    public async Task<TermStructureData> AnalyzeAsync(string productId)
    {
        // The result is returned on every path; on early exits only Note is filled, so callers
        // should read Note to learn why other fields are empty.
        var result = new TermStructureData();

        try
        {
            // 1. 获取真实主力 ts_code（来自 fut_mappings）
            if (!MainContractMap.TryGetValue(productId, out var mainTsCode))
            {
                // The lookup is case-insensitive, so "RB" and "rb" both resolve to "SHFE.rb"; an
                // unlisted product stops here without any data calls.
                result.Note = $"品种 {productId} 无合约映射";
                return result;
            }

            // Turns the generic key (e.g. "SHFE.rb") into the concrete contract symbol that the
            // latest mapping row points at.
            var mainSymbol = await GetMappingTsCodeAsync(mainTsCode);
            if (string.IsNullOrEmpty(mainSymbol))
            {
                result.Note = $"品种 {productId} 无主力合约映射数据（fut_mappings 无数据，请先运行主力合约采集）";
                return result;
            }

            // 2. 基于主力月份推算次主力和远月
            var mainMonth = ContractMonthHelper.ExtractTqMonth(mainSymbol);
            // The extracted month is only checked for presence, so this step rejects symbols
            // ContractMonthHelper cannot parse before any month arithmetic is done.
            if (string.IsNullOrEmpty(mainMonth))
            {
                result.Note = $"品种 {productId} 无法解析合约代码: {mainSymbol}";
                return result;
            }

            // Each call steps one contract forward, so sub is main plus one month and far is main
            // plus two.
            var subSymbol = ContractMonthHelper.NextTqContract(mainSymbol);   // 次主力
            var farSymbol = ContractMonthHelper.NextTqContract(subSymbol);    // 远月

            // 3. 依次获取三个合约的最近价格
            var today = DateTime.Today;
            // A ten-day window lets a quote from the last trading day be found across weekends and
            // holidays.
            var start = today.AddDays(-10);

            var mainPrice = await FetchPriceAsync(mainSymbol, start, today);
            var subPrice = await FetchPriceAsync(subSymbol, start, today);
            var farPrice = await FetchPriceAsync(farSymbol, start, today);

            // 如果远月没数据，尝试推后一个月
            if (farPrice == null && !string.IsNullOrEmpty(farSymbol))
            {
                // One extra month is tried for the far leg; farSymbol is replaced only when that
                // retry yields a price.
                var farSymbol2 = ContractMonthHelper.NextTqContract(farSymbol);
                farPrice = await FetchPriceAsync(farSymbol2, start, today);
                if (farPrice != null) farSymbol = farSymbol2;
            }

            // 4. 如果次主力无数据，逐级向后探测直到找到有价格的合约
            if (mainPrice != null && subPrice == null)
            {
                // 优先检查远月（通常很可能是次主力）
                if (farPrice != null)
                {
                    // The far contract is promoted to the sub leg, and farPrice is cleared so the
                    // far-month suffix is left out of Note.
                    subPrice = farPrice;
                    subSymbol = farSymbol;
                    farPrice = null; // 已使用，不再作为远月
                }
                else
                {
                    // 远月也没数据，继续向后探测
                    var probeSymbol2 = farSymbol;
                    // Probes up to 12 further months past the far contract, stopping at the first
                    // one with a price or when no next symbol can be derived.
                    for (int probeStep = 0; probeStep < 12; probeStep++)
                    {
                        probeSymbol2 = ContractMonthHelper.NextTqContract(probeSymbol2);
                        if (string.IsNullOrEmpty(probeSymbol2)) break;
                        var probePrice = await FetchPriceAsync(probeSymbol2, start, today);
                        if (probePrice != null)
                        {
                            subPrice = probePrice;
                            subSymbol = probeSymbol2;
                            _logger.LogInformation($"Found alt sub-contract: {probeSymbol2}={probePrice}");
                            // 不改动 farPrice（farSymbol 仍然是原始远月）
                            break;
                        }
                    }
                }
            }

            // 5. 如果仍未找到次主力，全表扫描该品种后续可能的合约
            if (mainPrice != null && subPrice == null)
            {
                // The scan restarts from the main contract, so it re-queries the sub and far
                // months as well as up to 24 months in total.
                var scanResult = await FindNextContractViaFullScanAsync(mainSymbol, productId, start, today);
                if (scanResult != null)
                {
                    (subPrice, subSymbol) = scanResult.Value;
                }
            }

            // Probing above runs only when the main price exists, so a missing main price falls
            // through to here without extra queries.
            if (mainPrice == null)
            {
                // The swapped symbol is computed only to report in Note which fallback spelling
                // FetchPriceAsync would also have tried.
                var alt = SwapCase(mainSymbol);
                result.Note = $"品种 {productId} 获取主力合约价格失败 (查询符号=\"{mainSymbol}\", 兜底=\"{alt}\", 日期={start:yyyy-MM-dd}~{today:yyyy-MM-dd})";
                return result;
            }

            if (subPrice == null)
            {
                // Partial result: main fields are filled, the sub fields keep their defaults and
                // Regime marks the data as insufficient.
                result.MainContract = mainSymbol;
                result.MainPrice = mainPrice.Value;
                result.Regime = "数据不足";
                result.Note = $"仅获取到主力 {mainSymbol}={mainPrice:N2}，次主力无数据，无法判断期限结构方向";
                return result;
            }

            // 6. 计算期限结构
            result.MainContract = mainSymbol;
            result.MainPrice = mainPrice.Value;
            result.SubContract = subSymbol;
            result.SubPrice = subPrice.Value;

            // Spread is relative to the main price, e.g. main 3500 and sub 3450 give (3500 − 3450)
            // / 3500 × 100 = 1.43.
            if (mainPrice.Value > 0)
                result.SpreadPercent = Math.Round((mainPrice.Value - subPrice.Value) / mainPrice.Value * 100, 2);

            var farNote = farPrice != null ? $" | 远月 {farSymbol}={farPrice.Value:N2}" : "";

            // The backwardation and contango flags come from TermStructureData; when neither is
            // set the structure is reported as flat.
            if (result.IsBackwardation)
            {
                result.Regime = "Backwardation (贴水)";
                result.Note = $"主力 {mainSymbol}={mainPrice.Value:N2} > 次主力 {subSymbol}={subPrice.Value:N2}，" +
                             $"价差 {result.SpreadPercent:F2}%。近月溢价，现货偏紧，多头逻辑偏强 ✓{farNote}";
            }
            else if (result.IsContango)
            {
                result.Regime = "Contango (升水)";
                result.Note = $"主力 {mainSymbol}={mainPrice.Value:N2} < 次主力 {subSymbol}={subPrice.Value:N2}，" +
                             $"价差 {result.SpreadPercent:F2}%。远月溢价，库存充足，空头逻辑偏强 ✓{farNote}";
            }
            else
            {
                result.Regime = "平坦";
                result.Note = $"主力 {mainSymbol}={mainPrice.Value:N2} ≈ 次主力 {subSymbol}={subPrice.Value:N2}，" +
                             $"价差 {result.SpreadPercent:F2}%。期限结构平坦，无明显方向信号{farNote}";
            }

            // 7. 计算价差的 90 日历史分位（使用 fut_mappings 历史 + 对应合约历史行情）
            await ComputeSpreadPercentileAsync(mainTsCode, today, result);
        }
        catch (Exception ex)
        {
            // Fields already set before the exception stay in the result; only Note is overwritten
            // with the error message.
            result.Note = "期限结构分析失败: " + ex.Message;
            _logger.LogError(ex, $"Error: {ex}");
        }

        return result;
    }

    /// <summary>
    /// 计算当前主力/次主力价差在 90 日历史中的百分位。
    ///
    /// 1. 从 fut_mappings 拉取最近 ~110 自然日主力映射序列
    /// 2. 收集序列中所有出现过的合约 + 其次主力（推 1 个月）
    /// 3. 批量拿这些合约的历史行情
    /// 4. 对每个交易日：取当日主力合约的 close 与次主力合约的 close 计算价差%
    /// 5. 当前价差在 90 日序列中的排名 → percentile
    /// </summary>
    private async Task ComputeSpreadPercentileAsync(string mainTsCode, DateTime today, TermStructureData result)
    {
        try
        {
            // 110 calendar days is the lookback used to supply the roughly 90 trading days the
            // percentile is labelled with.
            var start = today.AddDays(-110);
            var history = await _mappingService.GetHistoryAsync(mainTsCode, start, today);
            // With fewer than five mapping rows no percentile is produced; HistoryCount then
            // reports the raw row count.
            if (history.Count < 5)
            {
                result.HistoryCount = history.Count;
                result.SpreadPctPercentile = null;
                return;
            }

            // 按交易日建立 主力symbol 序列（取每个交易日最新映射）
            var perDateMain = new Dictionary<DateTime, string>();
            // Each main symbol and its next month are added in both cases, so the quote fetch
            // covers either naming convention.
            var symbols = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in history.OrderBy(x => x.TradeDate))
            {
                if (string.IsNullOrEmpty(r.MappingTsCode))
                    continue;
                // Rows are iterated in date order, so when a date appears twice the later row
                // wins.
                perDateMain[r.TradeDate] = r.MappingTsCode;   // 同日可能被多次覆盖，取最后一次
                symbols.Add(r.MappingTsCode);
                symbols.Add(SwapCase(r.MappingTsCode));
                var nextSym = ContractMonthHelper.NextTqContract(r.MappingTsCode);
                if (!string.IsNullOrEmpty(nextSym))
                {
                    symbols.Add(nextSym);
                    symbols.Add(SwapCase(nextSym));
                }
            }
            // The threshold is applied again to distinct dates, since rows without a mapping
            // symbol or on repeated dates collapse.
            if (perDateMain.Count < 5)
            {
                result.HistoryCount = perDateMain.Count;
                result.SpreadPctPercentile = null;
                return;
            }

            // 批量取合约历史行情（并行）
            var symbolList = symbols.ToList();
            // One quote request per collected symbol runs in parallel; N distinct mains can
            // produce up to 4N requests.
            var quotesTasks = symbolList.Select(s => _dataService.GetDailyQuotesAsync(s, start, today));
            var quotesList = await Task.WhenAll(quotesTasks);

            // Layout is trade date → symbol → close; the inner dictionary ignores case, so both
            // spellings of a symbol land on one entry.
            var bySymDate = new Dictionary<DateTime, Dictionary<string, decimal>>();
            foreach (var q in quotesList.SelectMany(x => x))
            {
                // Close 字段在实体里是 decimal?；保险起见，这里一律先取
                // 值再处理，绕开实体定义/编译器对 decimal?/decimal 隐式转换规则的任何歧义。
                var closeVal = q.Close;
                // Missing or non-positive closes are dropped, so a day whose main or next close is
                // absent yields no spread.
                if (closeVal == null || closeVal.Value <= 0)
                    continue;

                var closeD = closeVal.Value;
                if (!bySymDate.TryGetValue(q.TradeDate, out var m))
                {
                    m = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    bySymDate[q.TradeDate] = m;
                }
                m[q.Symbol] = closeD;
            }

            var spreads = new List<decimal>();
            foreach (var kv in perDateMain)
            {
                // Dates with no quotes at all are skipped rather than counted as zero spread.
                if (!bySymDate.TryGetValue(kv.Key, out var perSym))
                    continue;

                var mainClose = GetClose(perSym, kv.Value);
                if (mainClose == null)
                    continue;

                // The next month is derived from that day's own main contract, so days before and
                // after a roll each use their own pair.
                var nextSymbol = ContractMonthHelper.NextTqContract(kv.Value);
                if (string.IsNullOrEmpty(nextSymbol))
                    continue;

                var nextClose = GetClose(perSym, nextSymbol);
                if (nextClose == null || mainClose.Value <= 0)
                    continue;

                spreads.Add((mainClose.Value - nextClose.Value) / mainClose.Value * 100);
            }

            // At least 15 daily spreads are required; otherwise HistoryCount holds the shorter
            // count and the percentile stays null.
            if (spreads.Count >= 15)
            {
                var sorted = spreads.OrderBy(x => x).ToList();
                // Rank counts historical spreads at or below today's; e.g. 14 of 20 gives 70.0,
                // which falls in the "历史偏高" bucket because the switch checks ≥80 before ≥60.
                var rank = sorted.Count(x => x <= result.SpreadPercent);
                result.HistoryCount = sorted.Count;
                // The 90-day mean is computed over the same filtered series that the rank uses.
                result.SpreadMean90d = Math.Round(sorted.Average(), 2);
                result.SpreadPctPercentile = Math.Round((decimal)rank / sorted.Count * 100, 1);

                var pct = result.SpreadPctPercentile;
                var bucket = pct switch
                {
                    <= 20 => "历史低位",
                    <= 40 => "历史偏低",
                    >= 80 => "历史高位",
                    >= 60 => "历史偏高",
                    _ => "历史中位",
                };
                // The percentile summary is appended to the Note built in AnalyzeAsync, so that
                // Note must already exist.
                result.Note += $" | 价差90日分位 {result.SpreadPctPercentile:F0}% ({bucket}, n={result.HistoryCount})";
            }
            else
            {
                result.HistoryCount = spreads.Count;
                result.SpreadPctPercentile = null;
            }
        }
        catch (Exception ex)
        {
            // A failure here only clears the percentile; the regime and spread already in the
            // result are kept.
            _logger.LogWarning(ex, $"分位计算失败: {ex.Message}");
            result.SpreadPctPercentile = null;
        }
    }

    /// <summary>
    /// Tries the exact symbol first, then the case-swapped form, and returns null when neither has
    /// a close that day.
    /// </summary>
    private static decimal? GetClose(Dictionary<string, decimal> perSym, string symbol)
    {
        if (perSym.TryGetValue(symbol, out var v))
            return v;
        var alt = SwapCase(symbol);
        if (perSym.TryGetValue(alt, out var v2))
            return v2;
        return null;
    }

    /// <summary>
    /// 读取映射表中的最新记录，获取主力 ts_code
    /// </summary>
    private async Task<string?> GetMappingTsCodeAsync(string mainTsCode)
    {
        // Returns the mapped symbol only when the latest row exists and names a contract; every
        // other case becomes null.
        var latest = await _mappingService.GetLatestMappingAsync(mainTsCode);
        if (latest != null && !string.IsNullOrEmpty(latest.MappingTsCode))
            return latest.MappingTsCode;
        return null;
    }

    /// <summary>
    /// 获取合约最近交易日的结算价/收盘价
    /// </summary>
    private async Task<decimal?> FetchPriceAsync(string symbol, DateTime start, DateTime end)
    {
        var quotes = await _dataService.GetDailyQuotesAsync(symbol, start, end);

        // 若 API 对纯小写返回空（如 czce.ma / dce.p），尝试大小写互换
        if (quotes.Count == 0)
        {
            // Retries with the other case only when swapping changes the string, so symbols
            // without a dot are queried once.
            var alt = SwapCase(symbol);
            if (alt != symbol)
                quotes = await _dataService.GetDailyQuotesAsync(alt, start, end);
        }

        if (quotes.Count == 0) return null;

        // Takes the newest trade date in the window, regardless of the order the service returns
        // quotes in.
        var latest = quotes.OrderByDescending(q => q.TradeDate).FirstOrDefault();
        if (latest == null) return null;
        // Settlement is preferred, then close; a value is returned only when it is positive, so
        // callers never see zero or negative prices.
        return latest.Settlement > 0 ? latest.Settlement
               : latest.Close > 0 ? latest.Close
               : null;
    }

    /// <summary>
    /// ts_code / symbol 大小写互换：SHFE.RB ↔ SHFE.rb，DCE.P3 ↔ DCE.p3.
    ///
    /// 交易所前缀保持不变，只互换点号之后部分的大小写。
    /// 在查询失败时，用此函数再试一次，覆盖两种命名习惯。
    /// </summary>
    private static string SwapCase(string symbol)
    {
        // With no dot, or a dot as the last character, the symbol is returned unchanged.
        var dot = symbol.IndexOf('.');
        if (dot < 0 || dot >= symbol.Length - 1) return symbol;

        var exch = symbol[..dot];
        var suffix = symbol[(dot + 1)..];

        // Only letters flip; digits pass through, e.g. "DCE.p2505" becomes "DCE.P2505" and
        // "CZCE.Ma" becomes "CZCE.mA".
        var sb = new StringBuilder(suffix.Length);
        foreach (var c in suffix)
            sb.Append(char.IsLower(c) ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));

        return $"{exch}.{sb}";
    }

    /// <summary>
    /// 全表扫描兜底：从主力合约向后推导最多 24 个合约，分批查询直到找到有数据的。
    /// </summary>
    private async Task<(decimal Price, string Symbol)?> FindNextContractViaFullScanAsync(
        string mainSymbol, string productId, DateTime start, DateTime end)
    {
        // 构造后续可能的合约
        var candidates = new List<string>();
        // Builds up to 24 successive months after the main contract, stopping early if one cannot
        // be derived.
        var probe = mainSymbol;
        for (int i = 0; i < 24; i++)
        {
            probe = ContractMonthHelper.NextTqContract(probe);
            if (string.IsNullOrEmpty(probe)) break;
            candidates.Add(probe);
        }

        if (candidates.Count == 0) return null;

        // 分批并行查询候选
        const int BatchSize = 6;
        // Candidates are queried six at a time in parallel, e.g. 24 candidates make four batches;
        // later batches are skipped once one hits.
        for (int b = 0; b < candidates.Count; b += BatchSize)
        {
            var batch = candidates.Skip(b).Take(BatchSize).ToList();
            var results = await Task.WhenAll(batch.Select(c => FetchPriceAsync(c, start, end)));
            for (int j = 0; j < batch.Count; j++)
            {
                if (results[j] != null)
                {
                    _logger.LogInformation($"Full-scan found: {batch[j]}={results[j]}");
                    // Within a batch the earliest month with a price wins, even if later months in
                    // that batch also returned one.
                    return (results[j]!.Value, batch[j]);
                }
            }
        }

        // Null means none of the candidates had a quote in the window.
        return null;
    }
}

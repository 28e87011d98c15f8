/*
 * Derives a basis signal for a product by treating an earlier-month contract as a spot proxy and
 * comparing its latest price with a main-contract price supplied by the caller. The product id is
 * looked up in a static case-insensitive map to get a mapping key, and the mapping service turns
 * that key into the current main contract symbol. A month-by-month walk back from that symbol then
 * finds the first earlier contract with recent quotes. GetSignalAsync turns the percentage
 * difference into a direction at ±1%, while GetBasisHistoryAsync aligns the daily prices of both
 * contracts by date into a percentage series. Quote lookups retry with the case of the part after
 * the dot inverted, and each day's price is a positive settlement if present, otherwise a positive
 * close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 现货基差分析服务实现
///
/// 计算逻辑：
///   基差 = 近月期货价格 − 主力（最活跃）期货价格
///         → 正值 = 近月升水（现货相对升水，偏强）
///         → 负值 = 近月贴水（现货相对贴水，偏弱）
///
/// 近月合约编码：
///   每个品种有2个最近月合约（奇数月为主力，前一个偶数/更近月为近月）。
///   例：au2506（交易中）→ au2505（刚过期近一个月）。
///   若近月无数据则回溯6个月。
///
/// 基差百分比：
///   基差 / 主力价格 × 100
///   > 1% 升水 → 做多信号（近月偏强）
///   < -1% 贴水 → 做空信号（近月偏弱）
/// </summary>
public class SpotBasisService : ISpotBasisService
{
    #region 字段 & 构造

    private readonly IFuturesDataService _dataService;
    private readonly IFuturesMappingPersistenceService _mappingService;
    private static readonly ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("SpotBasis");

    /// <summary>
    /// 产品ID → 主力合约映射（期货映射表 tq_code 值）
    ///
    /// 重要: 必须与 SpreadPairConfig.json 中的 TsCodeA/TsCodeB 格式一致
    ///   即: DB tq_code 全部使用 EXCHANGE.product 格式（交易所大写.品种小写）
    ///   例如 au2506 → SHFE.au（而非 SHFE.AU）
    ///        m2601  → DCE.m （而非 DCE.M）
    ///        eg2601 → DCE.eg（而非 DCE.EG）
    ///
    /// 近月=同品种偶数月合约编码，通过 ContractMonthHelper.PreviousTqContract() 推算:
    ///   例: SHFE.au → SHFE.au2506 → 近月 SHFE.au2505
    /// </summary>
    private static readonly Dictionary<string, string> MainContractMap = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["au"] = "SHFE.au",
        ["ag"] = "SHFE.ag",
        ["cu"] = "SHFE.cu",
        ["al"] = "SHFE.al",
        ["zn"] = "SHFE.zn",
        ["pb"] = "SHFE.pb",
        ["ni"] = "SHFE.ni",
        ["sn"] = "SHFE.sn",
        ["rb"] = "SHFE.rb",
        ["hc"] = "SHFE.hc",
        ["ru"] = "SHFE.ru",
        ["bu"] = "SHFE.bu",
        ["ao"] = "SHFE.ao",
        ["br"] = "SHFE.br",
        ["ss"] = "SHFE.ss",
        ["m"]  = "DCE.m",
        ["y"]  = "DCE.y",
        ["p"]  = "DCE.p",
        ["a"]  = "DCE.a",
        ["c"]  = "DCE.c",
        ["cs"] = "DCE.cs",
        ["i"]  = "DCE.i",
        ["j"]  = "DCE.j",
        ["jm"] = "DCE.jm",
        ["l"]  = "DCE.l",
        ["pp"] = "DCE.pp",
        ["v"]  = "DCE.v",
        ["eg"] = "DCE.eg",
        ["sr"] = "CZCE.SR",
        ["cf"] = "CZCE.CF",
        ["ta"] = "CZCE.TA",
        ["ma"] = "CZCE.MA",
        ["fg"] = "CZCE.FG",
        ["sa"] = "CZCE.SA",
        ["rm"] = "CZCE.RM",
        ["oi"] = "CZCE.OI",
        ["sc"] = "INE.sc",
        ["si"] = "GFEX.si",
        ["lc"] = "GFEX.lc",
        ["if"] = "CFFEX.IF",
        ["ih"] = "CFFEX.IH",
        ["ic"] = "CFFEX.IC",
        ["im"] = "CFFEX.IM",
    };

    /// <summary>
    /// Holds the reason text written by the failure branches of FetchSpotProxyPriceAsync;
    /// GetSignalAsync embeds it in its no-data note, so the text reflects the last such failure on
    /// this instance.
    /// </summary>
    private string _spotDiagMsg = "";

    public SpotBasisService(IFuturesDataService dataService, IFuturesMappingPersistenceService mappingService)
    {
        _dataService = dataService;
        _mappingService = mappingService;
    }

    #endregion

    #region 公共方法

    /// <summary>
    /// Returns only the note of GetSignalAsync; the fallback text is used only if the signal is
    /// null, which no branch of GetSignalAsync returns.
    /// </summary>
    public async Task<string> GetAnalysisNoteAsync(string productId, decimal futuresPrice)
    {
        var signal = await GetSignalAsync(productId, futuresPrice);
        return signal?.Note ?? $"品种 {productId} 现货基差分析失败";
    }

    /// <summary>
    /// futuresPrice is the main contract price passed in by the caller and is not fetched here; any
    /// exception becomes a neutral signal whose HasData keeps its default.
    /// </summary>
    public async Task<BasisSignal> GetSignalAsync(string productId, decimal futuresPrice)
    {
        try
        {
            // 获取近月合约价格（用相邻合约价格代替真实现货）
            // 现货价格通过相邻月份合约的价格来反映，这是期货基差常用的方法
            var spotPrice = await FetchSpotProxyPriceAsync(productId);
            // A missing or non-positive proxy price gives a neutral signal without HasData,
            // carrying the diagnostic text from the failed lookup.
            if (spotPrice == null || spotPrice.Value <= 0)
                return new BasisSignal
                {
                    Signal = 0,
                    Note = $"品种 {productId} 暂无可用现货报价 [{_spotDiagMsg}]"
                };

            // Basis is proxy minus main: proxy 505 and main 500 give basis 5 and basisPct 1.0,
            // which is not above 1 and stays neutral; a proxy of 506 gives 1.2 and a long signal.
            var basis = spotPrice.Value - futuresPrice;
            // A non-positive futuresPrice gives 0% instead of dividing by zero, which always falls
            // into the neutral branch.
            var basisPct = futuresPrice > 0 ? basis / futuresPrice * 100 : 0;

            int dir;
            string note;
            // The thresholds are strict, so exactly +1% or -1% counts as neutral.
            if (basisPct > 1m)
            {
                dir = 1;
                note = $"近月升水主力 {basisPct:F1}%，基差偏正，现货端支撑期货价格，偏多信号 ✓";
            }
            else if (basisPct < -1m)
            {
                dir = -1;
                note = $"近月贴水主力 {basisPct:F1}%，基差偏负，现货端压制期货价格，偏空信号 ✓";
            }
            else
            {
                dir = 0;
                note = $"基差 {basisPct:F1}% 处于平水附近，无显著方向信号";
            }

            return new BasisSignal
            {
                Signal = dir,
                HasData = true,
                SpotPrice = spotPrice.Value,
                FuturesPrice = futuresPrice,
                Basis = basis,
                BasisPct = basisPct,
                Note = $"近月价(现货代理) {spotPrice.Value:N2} | 主力期货 {futuresPrice:N2} | " +
                      $"基差 {basis:N2} ({basisPct:F1}%) | {note}"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error: " + ex.Message);
            return new BasisSignal { Signal = 0, Note = $"现货基差分析失败: {ex.Message}" };
        }
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// 查询 MappingPersistence 数据库的 tq_code
    /// </summary>
    private async Task<string> GetMappingTsCodeAsync(string mainTsCode)
    {
        var record = await _mappingService.GetLatestMappingAsync(mainTsCode);
        // An empty MappingTsCode is treated like a missing record, so callers only need a single
        // null-or-empty check.
        if (record != null && !string.IsNullOrEmpty(record.MappingTsCode))
            return record.MappingTsCode;
        return null;
    }

    /// <summary>
    /// 获取期货近月合约价格（用于基差分析的现货代理）
    ///
    /// 逻辑：
    ///   1. mainSymbol（如 SHFE.au2506）= 当前主力合约
    ///   2. 用 PreviousTqContract 推算往月：au2506 → au2505
    ///   3. 相邻月份基差（近月 vs 主力）可以衡量当前市场状态
    ///   4. 若近月无数据，继续往前推最多6个月
    /// </summary>
    private async Task<decimal?> FetchSpotProxyPriceAsync(string productId)
    {
        // The map's comparer ignores case, so "AU" and "au" both resolve; unknown products stop
        // here with a diagnostic.
        if (!MainContractMap.TryGetValue(productId, out var mainTsCode))
        {
            _spotDiagMsg = $"品种 {productId} 无映射(MainContractMap)";
            return null;
        }

        // 通过 MappingPersistence 获取映射表中的 tq_code
        var mainSymbol = await GetMappingTsCodeAsync(mainTsCode);
        if (string.IsNullOrEmpty(mainSymbol))
        {
            _spotDiagMsg = $"品种 {productId} 主力映射为空 (ts_code={mainTsCode})";
            return null;
        }

        // 从主力合约推算近月（按月动态计算），逐月回溯直到有数据
        string spotSymbol = await ResolveSpotProxySymbolAsync(productId, mainSymbol);
        if (string.IsNullOrEmpty(spotSymbol))
        {
            _spotDiagMsg = $"近月合约逐月查询均无数据 (基于主力{mainSymbol}, 回溯6个月)";
            return null;
        }

        // 从近月合约取价格
        var closes = await FetchFullSeriesAsync(spotSymbol, System.DateTime.Today.AddDays(-10), System.DateTime.Today);
        // Only the last 10 calendar days are fetched, and the entry with the newest date is taken;
        // FetchFullSeriesAsync has already dropped days without a positive settlement or close.
        var latest = closes.OrderByDescending(x => x.date).FirstOrDefault();
        // An empty list makes FirstOrDefault return a default tuple whose date equals
        // default(DateTime), which is read as no price.
        return latest.date != default ? latest.close : (decimal?)null;
    }

    /// <summary>
    /// 从主力合约推算近月合约（逐月 PreviousTqContract 回溯直到有数据）
    /// 返回 null 表示无法确定近月价格（跳过基差分析）
    /// </summary>
    private async Task<string> ResolveSpotProxySymbolAsync(string productId, string mainSymbol)
    {
        var today = System.DateTime.Today;
        // Each candidate is probed over the same 10-day window, so a contract counts as having
        // data only if it has quotes in that window.
        var start = today.AddDays(-10);
        string spotSymbol = mainSymbol;

        // At most six steps back: each pass derives the previous contract from the last candidate
        // rather than from mainSymbol, so every pass moves one month further; an empty result from
        // the helper ends the walk early.
        for (int retry = 0; retry < 6; retry++)
        {
            spotSymbol = ContractMonthHelper.PreviousTqContract(spotSymbol);
            if (string.IsNullOrEmpty(spotSymbol))
                break;

            var q = await _dataService.GetDailyQuotesAsync(spotSymbol, start, today);
            // An empty result is retried once with the case-swapped symbol, e.g. SHFE.au2505
            // becomes SHFE.AU2505.
            if (q.Count == 0)
            {
                // 尝试大小写反转
                var alt = SwapCase(spotSymbol);
                if (alt != spotSymbol)
                    q = await _dataService.GetDailyQuotesAsync(alt, start, today);
            }
            if (q.Count > 0)
            {
                // The un-swapped symbol is returned even when only the swapped form had quotes;
                // FetchFullSeriesAsync applies the same swap fallback, so later reads still find
                // the data.
                return spotSymbol; // tq_code 格式，与 FetchFullSeriesAsync 一致
            }
            _logger.LogWarning("近月尝试 " + spotSymbol + " 无数据");
        }

        return null; // 逐月回溯6个月仍未找到
    }

    /// <summary>
    /// Returns an empty list when the product is unmapped, no main symbol or proxy is found, or an
    /// exception occurs, so these cases look the same as having no overlapping days.
    /// </summary>
    public async Task<List<BasisHistoryPoint>> GetBasisHistoryAsync(string productId, int days)
    {
        var result = new List<BasisHistoryPoint>();
        try
        {
            if (!MainContractMap.TryGetValue(productId, out var mainTsCode))
                return result;

            var mainSymbol = await GetMappingTsCodeAsync(mainTsCode);
            if (string.IsNullOrEmpty(mainSymbol))
                return result;

            // 推算近月合约
            var spotSymbol = await ResolveSpotProxySymbolAsync(productId, mainSymbol);
            if (string.IsNullOrEmpty(spotSymbol))
                return result;

            // 获取完整K线序列
            var end = System.DateTime.Today;
            // Fetches twice the requested number of calendar days to cover non-trading days; the
            // result is not trimmed afterwards, so it can hold more than days points.
            var start = end.AddDays(-days * 2); // buffer for non-trading days

            var mainSeries = await FetchFullSeriesAsync(mainSymbol, start, end);
            var spotSeries = await FetchFullSeriesAsync(spotSymbol, start, end);

            // 建立日期索引
            var spotByDate = spotSeries.ToDictionary(x => x.date, x => x.close);

            // 对齐两序列，计算基差百分比
            foreach (var m in mainSeries)
            {
                // Only dates present in both series are kept, and the main close must be positive
                // before it is used as the divisor; e.g. spot 101 and main 100 give BasisPct 1.0.
                if (spotByDate.TryGetValue(m.date, out var spotClose))
                {
                    if (m.close > 0)
                    {
                        result.Add(new BasisHistoryPoint
                        {
                            Date = m.date,
                            BasisPct = (spotClose - m.close) / m.close * 100
                        });
                    }
                }
            }

            // 按日期排序
            result = result.OrderBy(x => x.Date).ToList();
            _logger.LogInformation($"GetBasisHistoryAsync({productId}) → {result.Count} days");
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "GetBasisHistoryAsync error: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// 获取完整日K序列 — DataService 无数据时尝试大小写反转
    /// 返回 (date, settlement/close)
    /// </summary>
    private async Task<List<(System.DateTime date, decimal close)>> FetchFullSeriesAsync(
        string symbol, System.DateTime start, System.DateTime end)
    {
        // The case-swapped symbol is tried only when the first query returns nothing, and only if
        // swapping changes the string.
        var quotes = await _dataService.GetDailyQuotesAsync(symbol, start, end);
        if (quotes.Count == 0)
        {
            var alt = SwapCase(symbol);
            if (alt != symbol)
                quotes = await _dataService.GetDailyQuotesAsync(alt, start, end);
        }

        // A day is kept if settlement or close is positive, and its price is settlement when
        // positive, else close; e.g. null settlement and close 4500 give 4500. The Close! access
        // is reached only when the filter passed on Close.
        return quotes
            .Where(q =>
                (q.Settlement.HasValue && q.Settlement.Value > 0) ||
                (q.Close.HasValue && q.Close.Value > 0))
            .Select(q => (q.TradeDate, q.Settlement.HasValue && q.Settlement.Value > 0
                ? q.Settlement.Value
                : q.Close!.Value))
            .ToList();
    }

    private async Task<decimal?> FetchPriceFromTqSymbolAsync(string symbol)
    {
        var today = System.DateTime.Today;
        var start = today.AddDays(-10);

        var quotes = await _dataService.GetDailyQuotesAsync(symbol, start, today);
        if (quotes.Count == 0)
        {
            var altSymbol = SwapCase(symbol);
            if (altSymbol != symbol)
                quotes = await _dataService.GetDailyQuotesAsync(altSymbol, start, today);
        }

        if (quotes.Count == 0)
            return null;

        var latest = quotes.OrderByDescending(q => q.TradeDate).FirstOrDefault();
        if (latest == null)
            return null;

        return latest.Settlement.HasValue && latest.Settlement.Value > 0
            ? latest.Settlement.Value
            : (latest.Close.HasValue && latest.Close.Value > 0 ? latest.Close.Value : (decimal?)null);
    }

    /// <summary>反转 symbol 中点号之后部分的大小写: SHFE.au ↔ SHFE.AU</summary>
    private static string SwapCase(string symbol)
    {
        var dotIdx = symbol.IndexOf('.');
        // The input comes back unchanged when there is no dot or the dot is the last character, so
        // callers compare the result with the input to decide whether a retry is worth making.
        if (dotIdx < 0 || dotIdx >= symbol.Length - 1) return symbol;

        var exch = symbol[..dotIdx];
        var rest = symbol[(dotIdx + 1)..];

        var sb = new System.Text.StringBuilder(rest.Length);
        // Only the part after the first dot is flipped; the exchange prefix keeps its case, and
        // digits pass through unchanged.
        foreach (var c in rest)
            sb.Append(char.IsLower(c) ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));

        return $"{exch}.{sb}";
    }

    #endregion
}

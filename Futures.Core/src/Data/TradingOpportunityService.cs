/*
 * Builds a scored, ranked list of trading opportunities, one per futures product, by combining
 * many market-data signals into a direction vote and a numeric score. ScanAsync collects the
 * distinct products across exchanges and runs AnalyzeProductAsync on up to eight at once. Each
 * analysis resolves a main contract month, loads Greek exposure, fetches a dozen signal sources
 * concurrently and passes them to ScoreOpportunityAsync, which builds the score, the strategy
 * matches and the reasoning text. After ranking, qualifying entries are written to signal history,
 * hot ones raise HotOpportunitiesDetected, and mid-term direction changes against the previous
 * scan raise MidTermReversalsDetected.
 */
using System.Collections.Concurrent;
using Futures.Core.Models;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 交易机会评分服务
/// 综合证据投票 + 菜单化策略输出 + 白话句
/// </summary>
public class TradingOpportunityService : ITradingOpportunityService
{
    private readonly IFuturesDataService _dataService;
    private readonly IGreekExposureService _greekService;
    private readonly IRankingAnalysisService _rankingAnalysisService;

    private readonly ITermStructureService _termStructureService;
    private readonly IWarehouseReceiptService _warehouseReceiptService;
    private readonly ISpreadAnalysisService _spreadAnalysisService;
    private readonly IMacroCalendarService _macroCalendarService;
    private readonly IMacroScoreEngine _macroScoreEngine;
    private readonly ISpotBasisService _spotBasisService;
    private readonly ISeatTrendService _seatTrendService;
    private readonly IFuturesStrategyService _futuresStrategyService;
    private readonly IVolatilityCloudService _volCloudService;
    private readonly IOptionsStrategyMatcher _strategyMatcher;
    private readonly IOptionsLegResolver _optionsLegResolver;
    private readonly ITechnicalSrService _srService;
    private readonly ISignalHistoryService _signalHistoryService;
    private readonly IFuturesMappingPersistenceService _mappingService;
    private readonly IMidTermSignalService _midTermService;

    /// <summary>
    /// Static, so every instance writes to the same named logger.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("TradingOpportunity");

    /// <summary>
    /// Case-insensitive lookup from product id to the exchange-qualified code used to query the
    /// latest main-contract mapping. A product not listed here gets no main month, and its Greek
    /// data is then requested without a month.
    /// </summary>
    private static readonly Dictionary<string, string> MainContractMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "au", "SHFE.au" }, { "ag", "SHFE.ag" }, { "cu", "SHFE.cu" }, { "al", "SHFE.al" },
        { "zn", "SHFE.zn" }, { "pb", "SHFE.pb" }, { "ni", "SHFE.ni" }, { "sn", "SHFE.sn" },
        { "rb", "SHFE.rb" }, { "hc", "SHFE.hc" }, { "ss", "SHFE.ss" }, { "ru", "SHFE.ru" },
        { "bu", "SHFE.bu" }, { "fu", "SHFE.fu" }, { "sp", "SHFE.sp" }, { "ao", "SHFE.ao" },
        { "br", "SHFE.br" },
        { "sc", "INE.sc" }, { "lu", "INE.lu" }, { "nr", "INE.nr" }, { "bc", "INE.bc" }, { "ec", "INE.ec" },
        { "a", "DCE.a" }, { "b", "DCE.b" }, { "m", "DCE.m" }, { "y", "DCE.y" }, { "p", "DCE.p" },
        { "c", "DCE.c" }, { "cs", "DCE.cs" }, { "jd", "DCE.jd" }, { "lh", "DCE.lh" }, { "i", "DCE.i" },
        { "j", "DCE.j" }, { "jm", "DCE.jm" }, { "l", "DCE.l" }, { "pp", "DCE.pp" }, { "v", "DCE.v" },
        { "eg", "DCE.eg" }, { "eb", "DCE.eb" }, { "pg", "DCE.pg" }, { "rr", "DCE.rr" }, { "fb", "DCE.fb" },
        { "bb", "DCE.bb" },
        { "sr", "CZCE.SR" }, { "cf", "CZCE.CF" }, { "cy", "CZCE.CY" }, { "ta", "CZCE.TA" }, { "ma", "CZCE.MA" },
        { "fg", "CZCE.FG" }, { "sa", "CZCE.SA" }, { "rm", "CZCE.RM" }, { "oi", "CZCE.OI" }, { "rs", "CZCE.RS" },
        { "wh", "CZCE.WH" }, { "pm", "CZCE.PM" }, { "jr", "CZCE.JR" }, { "lr", "CZCE.LR" }, { "ri", "CZCE.RI" },
        { "sf", "CZCE.SF" }, { "sm", "CZCE.SM" }, { "zc", "CZCE.ZC" }, { "ur", "CZCE.UR" }, { "ap", "CZCE.AP" },
        { "cj", "CZCE.CJ" }, { "pf", "CZCE.PF" }, { "pk", "CZCE.PK" }, { "px", "CZCE.PX" }, { "sh", "CZCE.SH" },
        { "si", "GFEX.si" }, { "lc", "GFEX.lc" }, { "gf", "GFEX.gf" },
        { "if", "CFFEX.IF" }, { "ih", "CFFEX.IH" }, { "ic", "CFFEX.IC" }, { "im", "CFFEX.IM" },
        { "t", "CFFEX.T" }, { "tf", "CFFEX.TF" }, { "ts", "CFFEX.TS" }, { "tl", "CFFEX.TL" }
    };

    /// <summary>
    /// Per-product mid-term direction and the local time it was stored. It persists across
    /// ScanAsync calls on the same instance and is the only state one scan passes to the next.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Direction, DateTime At)> _lastMidTermDirection = new();

    /// <summary>
    /// Raised synchronously at the end of ScanAsync, after ranking and persistence. An exception
    /// thrown by a handler is caught and logged, so it does not fail the scan.
    /// </summary>
    public event EventHandler<IReadOnlyList<TradingOpportunity>>? HotOpportunitiesDetected;
    public event EventHandler<IReadOnlyList<MidTermReversalInfo>>? MidTermReversalsDetected;

    /// <summary>
    /// Only stores the collaborators. No data is fetched until ScanAsync runs.
    /// </summary>
    public TradingOpportunityService(
        IFuturesDataService dataService,
        IGreekExposureService greekService,
        IRankingAnalysisService rankingAnalysisService,
        ITermStructureService termStructureService,
        IWarehouseReceiptService warehouseReceiptService,
        ISpreadAnalysisService spreadAnalysisService,
        IMacroCalendarService macroCalendarService,
        IMacroScoreEngine macroScoreEngine,
        ISpotBasisService spotBasisService,
        ISeatTrendService seatTrendService,
        IFuturesStrategyService futuresStrategyService,
        IVolatilityCloudService volCloudService,
        IOptionsStrategyMatcher strategyMatcher,
        IOptionsLegResolver optionsLegResolver,
        ITechnicalSrService srService,
        ISignalHistoryService signalHistoryService,
        IFuturesMappingPersistenceService mappingService,
        IMidTermSignalService midTermService)
    {
        _dataService = dataService;
        _greekService = greekService;
        _rankingAnalysisService = rankingAnalysisService;
        _termStructureService = termStructureService;
        _warehouseReceiptService = warehouseReceiptService;
        _spreadAnalysisService = spreadAnalysisService;
        _macroCalendarService = macroCalendarService;
        _macroScoreEngine = macroScoreEngine;
        _spotBasisService = spotBasisService;
        _seatTrendService = seatTrendService;
        _futuresStrategyService = futuresStrategyService;
        _volCloudService = volCloudService;
        _strategyMatcher = strategyMatcher;
        _optionsLegResolver = optionsLegResolver;
        _srService = srService;
        _signalHistoryService = signalHistoryService;
        _mappingService = mappingService;
        _midTermService = midTermService;
    }

    /// <summary>
    /// Returns opportunities sorted by score, highest first. A product that yields no opportunity
    /// or throws is simply absent, so an empty list is a valid result.
    /// </summary>
    public async Task<List<TradingOpportunity>> ScanAsync()
    {
        var opportunities = new List<TradingOpportunity>();
        // The per-product tasks append concurrently, and List is not thread-safe, so every Add
        // goes through this lock.
        var opportunitiesLock = new object();

        var exchanges = await _dataService.GetExchangesAsync();
        var allProducts = new List<(string product, string exchange)>();

        // Exchanges and their product lists are fetched one after another before any analysis
        // starts.
        foreach (var exch in exchanges)
        {
            var products = await _dataService.GetFuturesProductsByExchangeAsync(exch.ExchangeId);
            foreach (var p in products)
            {
                // A product id already listed under an earlier exchange is skipped, so the first
                // exchange that lists it wins. This comparison is case-sensitive, unlike the
                // lookup in MainContractMap.
                if (!allProducts.Any(x => x.product == p.ProductId))
                    allProducts.Add((p.ProductId, exch.ExchangeId));
            }
        }

        _logger.LogInformation($"Scanning {allProducts.Count} products...");

        // Caps concurrent product analyses at eight. Each analysis still fans out about a dozen
        // service calls of its own.
        var semaphore = new SemaphoreSlim(8);
        await Task.WhenAll(allProducts.Select(async prod =>
        {
            await semaphore.WaitAsync();
            try
            {
                // A null result means the product had no usable price or data; it is dropped
                // without an error.
                var opp = await AnalyzeProductAsync(prod.product, prod.exchange);
                if (opp != null) { lock (opportunitiesLock) opportunities.Add(opp); }
            }
            catch (Exception ex) { _logger.LogError(ex, $"Error scanning {prod.product}: {ex.Message}"); }
            finally { semaphore.Release(); }
        }));

        // On equal scores, entries that have volatility-cloud data come first, because true sorts
        // above false in descending order.
        opportunities = opportunities.OrderByDescending(o => o.TotalScore).ThenByDescending(o => o.HasVolCloud).ToList();
        _logger.LogInformation($"Found {opportunities.Count} opportunities");

        // Persistence runs before the events are raised and catches its own exceptions, so a
        // storage failure never suppresses the notifications.
        await PersistHighScoreSignalsAsync(opportunities);

        // Hot means a score of at least 30 and a clear long or short vote. Products whose vote is
        // neutral or wait-and-see never qualify, however high their score.
        var hot = opportunities
            .Where(o => o.TotalScore >= 30 && (o.FuturesDirection == "看多" || o.FuturesDirection == "看空"))
            .ToList();
        if (hot.Count > 0)
        {
            try { HotOpportunitiesDetected?.Invoke(this, hot); }
            catch (Exception ex) { _logger.LogWarning(ex, $"热机会通知事件失败: {ex.Message}"); }
        }

        var midTermReversals = new List<MidTermReversalInfo>();
        foreach (var o in opportunities)
        {
            var mt = o.MidTermSignal;
            // Products without active mid-term dimensions are skipped entirely, so their stored
            // direction keeps its old value and timestamp.
            if (mt == null || mt.ActiveDimensions == 0) continue;
            int cur = mt.Signal;

            // A stored neutral direction is never a starting point. A move from neutral to bullish
            // is therefore never reported; only moves away from a stored long or short are.
            if (_lastMidTermDirection.TryGetValue(o.ProductId, out var last) && last.Direction != 0)
            {
                // The window uses the local clock. For example, a stored +1 recorded 30 hours ago
                // followed by -1 now is reported as a reversal, and a current 0 is reported as a
                // neutralisation. The same change after three days is not reported.
                var inWindow = (DateTime.Now - last.At).TotalDays <= 2;
                bool isReversal = (last.Direction > 0 && cur < 0) || (last.Direction < 0 && cur > 0);
                bool isNeutralize = (cur == 0);

                if (inWindow && (isReversal || isNeutralize))
                {
                    midTermReversals.Add(new MidTermReversalInfo
                    {
                        ProductId = o.ProductId,
                        ProductName = o.ProductName,
                        FromSignal = last.Direction,
                        ToSignal = cur,
                        Score = mt.Score,
                        Note = $"{mt.DirectionText}（{mt.Score:0.0}分/{mt.Confidence}）"
                    });
                }
            }
            // Written whether or not a change was reported, so each scan compares against the
            // immediately preceding scan rather than the last reported direction.
            _lastMidTermDirection[o.ProductId] = (cur, DateTime.Now);
        }
        if (midTermReversals.Count > 0)
        {
            try { MidTermReversalsDetected?.Invoke(this, midTermReversals); }
            catch (Exception ex) { _logger.LogWarning(ex, $"中线反转通知事件失败: {ex.Message}"); }
        }

        return opportunities;
    }

    /// <summary>
    /// Writes two kinds of history record: futures-direction signals and options-strategy signals.
    /// One opportunity can produce both. A single try wraps both loops, so the first failing write
    /// stops every remaining write, and that failure is only logged.
    /// </summary>
    private async Task PersistHighScoreSignalsAsync(List<TradingOpportunity> opportunities)
    {
        try
        {
            foreach (var opp in opportunities)
            {
                // The persistence threshold of 10 is lower than the hot threshold of 30, so
                // tracked signals include opportunities that never trigger a notification.
                if ((opp.FuturesDirection == "看多" || opp.FuturesDirection == "看空") && opp.TotalScore >= 10)
                {
                    // Prefers the futures strategy name and falls back to the options strategy
                    // name when there is no futures match.
                    var strategyName = !string.IsNullOrEmpty(opp.FuturesStrategyName)
                        ? opp.FuturesStrategyName : opp.OptionsStrategyName;
                    var record = new SignalHistoryRecord
                    {
                        ProductId = opp.ProductId, ProductName = opp.ProductName,
                        Direction = opp.FuturesDirection, Source = "交易机会",
                        StrategyName = strategyName, TotalScore = opp.TotalScore,
                        SignalDetail = !string.IsNullOrEmpty(opp.FuturesStrategyNote)
                            ? opp.FuturesStrategyNote : opp.Reasoning,
                        EntryPrice = opp.UnderlyingPrice,
                        EntryTime = DateTime.Now,
                        StopLossRule = opp.StopLossRule,
                        TakeProfitRule = opp.TakeProfitRule,
                        PlanEntryPrice = opp.PlanEntryPrice,
                        NumericStopLoss = opp.NumericStopLoss,
                        NumericTakeProfit1 = opp.NumericTakeProfit1,
                        EntryZoneLow = opp.EntryZoneLow,
                        EntryZoneHigh = opp.EntryZoneHigh,
                        MidTermDirection = opp.MidTermSignal is { ActiveDimensions: > 0 } ? opp.MidTermSignal.DirectionText : "",
                        MidTermScore = opp.MidTermSignal?.Score ?? 0m,
                        MidTermConfidence = opp.MidTermSignal is { ActiveDimensions: > 0 } ? opp.MidTermSignal.Confidence : ""
                    };
                    await _signalHistoryService.RecordSignalAsync(record);
                }
            }

            foreach (var opp in opportunities)
            {
                // Options records depend only on the options score reaching 5 and a strategy name
                // being present. The futures vote is not checked here.
                if (opp.OptionsStrategyScore >= 5 && !string.IsNullOrEmpty(opp.OptionsStrategyName))
                {
                    var record = new SignalHistoryRecord
                    {
                        ProductId = opp.ProductId, ProductName = opp.ProductName,
                        Direction = opp.OptionsStrategyDirection, Source = "期权研判",
                        StrategyName = opp.OptionsStrategyName, TotalScore = opp.OptionsStrategyScore,
                        SignalDetail = opp.OptionsStrategyNote, EntryPrice = opp.UnderlyingPrice,
                        EntryTime = DateTime.Now,
                        StopLossRule = opp.OptionsPlan?.StopLossRule ?? "",
                        TakeProfitRule = opp.OptionsPlan?.TakeProfitRule ?? "",
                        PlanEntryPrice = opp.OptionsPlan?.Legs is { Count: > 0 } ? (decimal)opp.OptionsPlan.Legs[0].EntryPrice : opp.UnderlyingPrice,
                        NumericStopLoss = 0,
                        NumericTakeProfit1 = 0,
                        MidTermDirection = opp.MidTermSignal is { ActiveDimensions: > 0 } ? opp.MidTermSignal.DirectionText : "",
                        MidTermScore = opp.MidTermSignal?.Score ?? 0m,
                        MidTermConfidence = opp.MidTermSignal is { ActiveDimensions: > 0 } ? opp.MidTermSignal.Confidence : ""
                    };
                    await _signalHistoryService.RecordSignalAsync(record);
                }
            }
            _logger.LogInformation("自动落库信号完成");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"自动落库信号失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads the data for one product and scores it. It returns null when Greek data is missing,
    /// the price is not positive, or anything throws.
    /// </summary>
    private async Task<TradingOpportunity?> AnalyzeProductAsync(string productId, string exchangeId)
    {
        var productName = ProductChineseName.GetDisplayLabel(productId);

        try
        {
            // A null month, from an unmapped product or a failed lookup, lets the Greek service
            // choose its own default month.
            var mainContractMonth = await ResolveMainContractMonthAsync(productId);

            var data = await _greekService.GetGreekExposureAsync(productId, mainContractMonth);
            if (data == null) return null;
            // If the mapped month returned no rows, this retries without a month. The retried
            // result is not checked for null before it is used.
            if (data.Rows.Count == 0 && !string.IsNullOrEmpty(mainContractMonth))
                data = await _greekService.GetGreekExposureAsync(productId, null);
            // Later steps divide distances by strike intervals and compare against this price, so
            // a product without a positive price is skipped.
            if (data.UnderlyingPrice <= 0) return null;

            var underlyingPrice = data.UnderlyingPrice;
            // Taken from the returned data rather than the requested month, because the fallback
            // call may have chosen a different month. It drives the vol-regime query and the
            // choice of volatility-cloud month.
            var effectiveMonth = data.PrimaryContractMonth;

            // All twelve tasks start before any await, so their calls run concurrently.
            var termStructTask = _termStructureService.AnalyzeAsync(productId);
            var warehouseTask = _warehouseReceiptService.GetSignalAsync(productId);
            var spreadTask = _spreadAnalysisService.GetSignalAsync(productId);
            var macroTask = _macroCalendarService.GetProductSummaryAsync(productId, 7);
            var macroScoreTask = _macroScoreEngine.EvaluateAsync(productId, 7, 7);
            var spotTask = _spotBasisService.GetSignalAsync(productId, data.UnderlyingPrice);
            var seatTrendTask = _seatTrendService.GetTrendSignalAsync(productId, 5);
            var rankingTask = _rankingAnalysisService.AnalyzeAsync(productId, 5);
            var volCloudTask = _volCloudService.GetCloudForProductAsync(productId);
            var volRegimeTask = _greekService.GetVolRegimeAsync(productId, effectiveMonth);
            var srTask = _srService.GetSupportResistanceAsync(productId, data.UnderlyingPrice, 60);

            var midTermTask = _midTermService.GetSignalAsync(productId, data.UnderlyingPrice);

            // If any task faults, this await throws, and the catch below drops the whole product
            // rather than scoring it with partial data.
            await Task.WhenAll(termStructTask, warehouseTask, spreadTask,
                macroTask, macroScoreTask, spotTask, seatTrendTask, rankingTask,
                volCloudTask, volRegimeTask, srTask, midTermTask);

            // The tasks are already complete here, so each await only unwraps its result.
            var termStructure = await termStructTask;
            var warehouseSignal = await warehouseTask;
            var spreadSignal = await spreadTask;
            var macroNote = await macroTask;
            var macroScore = await macroScoreTask;
            var basisSignal = await spotTask;
            var seatTrendSignal = await seatTrendTask;
            var rankingData = await rankingTask;
            var volCloudProduct = await volCloudTask;
            var volRegime = await volRegimeTask;
            var srResult = await srTask;
            var midTermSignal = await midTermTask;

            // Of the support/resistance result, only ATR14 is passed on, and it is null when that
            // result is null.
            return await ScoreOpportunityAsync(
                productId, productName, exchangeId,
                underlyingPrice, data,
                termStructure, warehouseSignal, spreadSignal,
                macroNote, basisSignal, seatTrendSignal, rankingData,
                volCloudProduct, volRegime, macroScore, srResult?.Atr14, effectiveMonth,
                midTermSignal);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"AnalyzeProduct({productId}) failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Builds the opportunity in stages. Signal sources first add to two tallies: plain counts and
    /// weighted sums. The score then gains points from the volatility cloud, the vote magnitude,
    /// mid-term agreement, the market regime, entry timing and the best strategy match. Options
    /// matching and the plain-language summary are added last. A failure in the strategy or summary
    /// steps leaves those fields empty but still returns the opportunity.
    /// </summary>
    private async Task<TradingOpportunity?> ScoreOpportunityAsync(
        string productId, string productName, string exchangeId,
        decimal underlyingPrice, GreekExposureData data,
        TermStructureData? termStructure, WarehouseSignal? warehouseSignal,
        SpreadSignal? spreadSignal, string? macroNote, BasisSignal? basisSignal,
        SeatTrendSignal? seatTrendSignal, RankingAnalysisData? rankingData,
        VolatilityCloudProduct? volCloudProduct, VolRegimeData volRegime,
        MacroScoreResult? macroScore = null, decimal? atr14 = null,
        string? mainContractMonth = null,
        MidTermSignal? midTermSignal = null)
    {
        var opp = new TradingOpportunity
        {
            ProductId = productId, ProductName = productName,
            ExchangeId = exchangeId, UnderlyingPrice = underlyingPrice
        };

        var reasoningParts = new List<string>();
        double score = 0;
        int bullishSignals = 0, bearishSignals = 0;

        // Counts the sources that had data, even when their signal was neutral. The vote engine
        // receives this count, and it drives the low-confidence warning.
        int availableSources = 0;
        decimal weightedBullish = 0, weightedBearish = 0;

        // ========== 期限结构 ==========
        if (termStructure != null && !string.IsNullOrEmpty(termStructure.Note)
            && !termStructure.Note.Contains("失败") && !termStructure.Note.Contains("无数据"))
        {
            // Term structure counts only when its note is non-empty and contains neither the
            // failure marker nor the no-data marker. Backwardation weighs 2, and a spread beyond
            // 3% in either sign adds a second signal of weight 2. For example, backwardation at
            // -4.2% gives two bullish signals and a weighted bullish total of 4.
            availableSources++;
            if (termStructure.IsBackwardation)
            {
                bullishSignals++;
                weightedBullish += 2.0m;
                reasoningParts.Add("期限结构偏多");
                if (Math.Abs(termStructure.SpreadPercent) > 3m)
                {
                    bullishSignals++;
                    weightedBullish += 2.0m;
                    reasoningParts.Add($"极端backwardation ({termStructure.SpreadPercent:F2}%) 加计看多信号");
                }
            }
            else if (termStructure.IsContango)
            {
                bearishSignals++;
                weightedBearish += 2.0m;
                reasoningParts.Add("期限结构偏空");
                if (Math.Abs(termStructure.SpreadPercent) > 3m)
                {
                    bearishSignals++;
                    weightedBearish += 2.0m;
                    reasoningParts.Add($"极端contango ({termStructure.SpreadPercent:F2}%) 加计看空信号");
                }
            }
        }

        // ========== 库存仓单 ==========
        if (warehouseSignal != null && warehouseSignal.HasData)
        {
            // Warehouse receipts carry weight 1, and only the sign of Signal matters.
            availableSources++;
            if (warehouseSignal.Signal > 0) { bullishSignals++; weightedBullish += 1.0m; reasoningParts.Add("库存仓单偏多"); }
            else if (warehouseSignal.Signal < 0) { bearishSignals++; weightedBearish += 1.0m; reasoningParts.Add("库存仓单偏空"); }
        }

        // ========== 价差分析 ==========
        if (spreadSignal != null && spreadSignal.HasData)
        {
            // Spread analysis carries weight 1. Its z-score is reused later for strategy matching.
            availableSources++;
            if (spreadSignal.Signal > 0) { bullishSignals++; weightedBullish += 1.0m; reasoningParts.Add("价差分析偏多"); }
            else if (spreadSignal.Signal < 0) { bearishSignals++; weightedBearish += 1.0m; reasoningParts.Add("价差分析偏空"); }
        }

        // ========== 现货基差分析 ==========
        if (basisSignal != null && basisSignal.HasData)
        {
            // Spot basis carries weight 1.5.
            availableSources++;
            if (basisSignal.Signal > 0) { bullishSignals++; weightedBullish += 1.5m; reasoningParts.Add("现货基差偏多"); }
            else if (basisSignal.Signal < 0) { bearishSignals++; weightedBearish += 1.5m; reasoningParts.Add("现货基差偏空"); }
        }

        // ========== 宏观事件 ==========
        if (macroScore != null && macroScore.TotalEvents > 0)
        {
            // Any macro result with events counts as a source. Only a total above 0.5 or below
            // -0.5 votes; for example, 0.3 adds only a neutral reasoning line.
            availableSources++;
            if (macroScore.TotalScore > 0.5)
            { bullishSignals++; weightedBullish += 1.5m; reasoningParts.Add($"宏观评分偏多(+{macroScore.TotalScore:F1})"); }
            else if (macroScore.TotalScore < -0.5)
            { bearishSignals++; weightedBearish += 1.5m; reasoningParts.Add($"宏观评分偏空({macroScore.TotalScore:F1})"); }
            else
            { reasoningParts.Add($"宏观评分中性({macroScore.TotalScore:F1})"); }
        }

        // ========== 席位持仓趋势 ==========
        if (seatTrendSignal != null && seatTrendSignal.HasData)
        {
            // Seat positioning carries weight 2, the same as term structure.
            availableSources++;
            if (seatTrendSignal.Signal > 0) { bullishSignals++; weightedBullish += 2.0m; reasoningParts.Add("席位偏多"); }
            else if (seatTrendSignal.Signal < 0) { bearishSignals++; weightedBearish += 2.0m; reasoningParts.Add("席位偏空"); }
        }

        // ========== 中期信号 ==========
        opp.MidTermSignal = midTermSignal;
        // The mid-term signal adds reasoning text only. It does not change the counts or the
        // weighted sums; its effect on the score comes after the vote.
        if (midTermSignal is { ActiveDimensions: > 0 })
        {
            if (midTermSignal.Signal > 0)
                reasoningParts.Add($"中线偏多({midTermSignal.Score:0.0}分/{midTermSignal.Confidence})");
            else if (midTermSignal.Signal < 0)
                reasoningParts.Add($"中线偏空({midTermSignal.Score:0.0}分/{midTermSignal.Confidence})");
            else
                reasoningParts.Add($"中线中性({midTermSignal.Score:0.0}分)");
        }

        // Based on counts, not weights. The volatility cloud below changes only the weighted sums,
        // so this net stays final.
        int netSignals = bullishSignals - bearishSignals;
        opp.FuturesBullishSignals = bullishSignals;
        opp.FuturesBearishSignals = bearishSignals;
        opp.MacroScore = macroScore;

        // ========== 波动率云层 ==========
        if (volCloudProduct != null && volCloudProduct.Months.Count > 0)
        {
            // The cloud counts as a source and can add 1 to a weighted side, but it never adds to
            // the bullish or bearish counts.
            opp.HasVolCloud = true;
            availableSources++;
            // Prefers the cloud month that matches the main contract month and falls back to the
            // first month listed.
            var mainMonth = SelectMainCloudMonth(volCloudProduct.Months, mainContractMonth);
            // The cell labelled "50" supplies the at-the-money IV. If no cell has that label, the
            // IV stays null.
            var atmCell = mainMonth.Cells.FirstOrDefault(c => c.Label == "50");
            // Averages the IV change over cells that report one. With no such cells, the average
            // is 0, which is treated as neutral.
            var avgDeltaIv = mainMonth.Cells.Where(c => c.DeltaIv.HasValue)
                .Select(c => c.DeltaIv!.Value).DefaultIfEmpty(0m).Average();

            opp.VolCloudIv50 = atmCell?.IvToday;
            opp.VolCloudSkew = mainMonth.Skew;
            opp.VolCloudIvTrend = avgDeltaIv > 1.0m ? "升波" : avgDeltaIv < -1.0m ? "降波" : "中性";

            int volSignal = 0;
            // A change above +1 counts as expanding volatility and below -1 as contracting. Only
            // this part adds to the weighted sums.
            if (avgDeltaIv > 1.0m) { volSignal += 1; weightedBullish += 1.0m; reasoningParts.Add($"波动率升波(+{avgDeltaIv:F1}%)"); }
            else if (avgDeltaIv < -1.0m) { volSignal -= 1; weightedBearish += 1.0m; reasoningParts.Add($"波动率降波({avgDeltaIv:F1}%)"); }
            // Skew beyond ±4 moves volSignal but not the weights. volSignal therefore ranges from
            // -2 to 2.
            if (mainMonth.Skew.HasValue && mainMonth.Skew.Value > 4m) { volSignal += 1; reasoningParts.Add("Skew偏多"); }
            else if (mainMonth.Skew.HasValue && mainMonth.Skew.Value < -4m) { volSignal -= 1; reasoningParts.Add("Skew偏空"); }
            opp.VolCloudSignal = volSignal;

            // Adds 6 points per unit of volSignal, plus 10 when it agrees with the count net or
            // minus 5 when it opposes it. For example, a net of 2 with volSignal 2 adds 12 + 10 =
            // 22. A net or volSignal of 0 gives neither bonus nor penalty.
            score += volSignal * 6;
            if ((netSignals > 0 && volSignal > 0) || (netSignals < 0 && volSignal < 0))
            {
                score += 10;
                reasoningParts.Add("⚡ 方向与波动率共振!");
            }
            else if ((netSignals > 0 && volSignal < 0) || (netSignals < 0 && volSignal > 0))
            {
                score -= 5;
                reasoningParts.Add("⚠ 方向与波动率背离");
            }
        }

        // ========== 波动率 Regime ==========
        if (volRegime.CurrentIv != null)
        {
            // The IV percentile and regime are recorded only when a current IV exists. They feed
            // options matching later but do not change the score here.
            opp.IvPercentile = volRegime.IvPercentile;
            opp.IvRegime = volRegime.Regime;
            reasoningParts.Add($"IV位置: 百分位 {volRegime.IvPercentile:F0}% → {volRegime.Regime}");
        }

        // ============================================================
        // 综合证据投票
        // ============================================================
        var voteInput = new SignalVotingInput
        {
            BullishSignals = bullishSignals,
            BearishSignals = bearishSignals,
            WeightedBullish = weightedBullish,
            WeightedBearish = weightedBearish,
            DataSourcesAvailable = availableSources,
            UpcomingHighImpactEvents = macroScore?.HighImpactUpcomingCount ?? 0,
            HasBothGexZones = false,
            ExtremeTsSpreadPercent = termStructure != null && Math.Abs(termStructure.SpreadPercent) > 3m
                ? Math.Abs(termStructure.SpreadPercent) : null,
            IsVolExpanding = string.Equals(opp.VolCloudIvTrend, "升波", StringComparison.Ordinal),
            VolIvTrend = opp.VolCloudIvTrend,
        };
        var voteResult = SignalVotingEngine.Evaluate(voteInput);
        // Direction and confidence come from the vote engine. Its weighted net then adds 4 points
        // per unit of magnitude once that magnitude reaches 1; for example, a net of -2.5 adds 10
        // points, while 0.8 adds nothing.
        opp.FuturesDirection = voteResult.Direction;
        opp.FuturesConfidence = voteResult.Confidence;
        // 方向分（权重 4）
        if (Math.Abs(voteResult.WeightedNet) >= 1.0m)
            score += (double)Math.Abs(voteResult.WeightedNet) * 4;

        // Having fewer than three sources only adds a warning; the score is not reduced.
        if (availableSources < 3)
            reasoningParts.Add($"⚠ 仅有 {availableSources} 个数据源可用，结论置信度低");

        // ── 中期 vs 短线 方向冲突检查 ──
        if (midTermSignal is { ActiveDimensions: > 0 } && midTermSignal.Signal != 0)
        {
            // Compares the mid-term sign with the voted direction: agreement adds 8 and
            // disagreement subtracts 6. A neutral or wait-and-see vote matches neither case and
            // leaves the score unchanged.
            var shortDir = opp.FuturesDirection;
            if ((midTermSignal.Signal > 0 && shortDir == "看多") || (midTermSignal.Signal < 0 && shortDir == "看空"))
            {
                score += 8;  // 方向共振：双周期同向
                reasoningParts.Add("⚡ 中线与短线方向共振（双周期同向）");
            }
            else if ((midTermSignal.Signal > 0 && shortDir == "看空") || (midTermSignal.Signal < 0 && shortDir == "看多"))
            {
                score -= 6;  // 方向背离惩罚
                reasoningParts.Add($"⚠ 中线与短线方向背离，等待方向回归后再入场");
            }
        }

        var regime = voteResult.MarketRegime;
        opp.MarketRegime = regime;
        opp.MarketRegimeNote = string.Join("; ", voteResult.RegimeReasons);
        reasoningParts.Add($"市场状态: [{regime}] — {opp.MarketRegimeNote}");
        // Regime labels other than the three listed add nothing.
        double regimeBonus = regime switch
        {
            "StrongTrend" => 8,
            "EventMode" => 5,
            "WeakTrend" => 3,
            _ => 0,
        };
        score += regimeBonus;
        if (regimeBonus > 0) reasoningParts.Add($"市场状态加分(+{regimeBonus})");

        // This timing score is provisional. A matched futures strategy can replace it below.
        var (timingScore, entryTiming, isChase, chaseNote) = AssessEntryTiming(opp.FuturesDirection, data, voteResult.WeightedNet, atr14);
        opp.FuturesEntryTiming = entryTiming;
        opp.IsChaseWarning = isChase;
        score += timingScore;

        // ========== 期货策略匹配 ==========
        string strategyName = "";
        string strategyEntryZone = "";
        try
        {
            // This sign comes straight from the backwardation and contango flags, without the note
            // checks that gated the vote above.
            int mtSignal = termStructure == null ? 0 : (termStructure.IsBackwardation ? 1 : termStructure.IsContango ? -1 : 0);
            int whSignal = warehouseSignal is { HasData: true } ? warehouseSignal.Signal : 0;
            // Reduces the ranking sentiment score to its sign; a null sentiment score counts as 0.
            int rkSignal = rankingData?.NetSentimentScore is > 0 ? 1 : rankingData?.NetSentimentScore is < 0 ? -1 : 0;
            double? spZScore = spreadSignal is { HasData: true } ? (double?)spreadSignal.ZScore : null;
            int stSignal = seatTrendSignal is { HasData: true } ? seatTrendSignal.Signal : 0;
            int bsSignal = basisSignal is { HasData: true } ? basisSignal.Signal : 0;

            var combined = new CombinedSuggestion
            {
                Direction = opp.FuturesDirection,
                Confidence = opp.FuturesConfidence,
                TermStructure = termStructure,
                TermStructureSignal = mtSignal,
                WarehouseReceiptSignal = whSignal,
                RankingSignal = rkSignal,
                SpreadZScore = spZScore,
                SeatSignal = stSignal,
                BasisSignal = bsSignal,
                MacroScore = macroScore,
                MarketRegime = opp.MarketRegime
            };

            // 使用具体合约代码精确匹配结算价
            string? primaryTqContractCode = string.IsNullOrEmpty(data?.PrimaryContractMonth)
                ? null
                : ContractMonthHelper.BuildTqContractCode(exchangeId, productId, data.PrimaryContractMonth!);

            // Asks for up to three matches. When a primary month is known, a specific contract
            // code is passed so that settlement prices come from that contract.
            var futuresMatches = await _futuresStrategyService.MatchAsync(
                combined, data, productId, underlyingPrice, maxResults: 3, contractSymbol: primaryTqContractCode);

            if (futuresMatches.Count > 0)
            {
                var topMatch = futuresMatches[0];
                strategyName = topMatch.Strategy.Name;
                opp.FuturesStrategyName = strategyName;
                opp.FuturesStrategyScore = topMatch.Score;
                opp.FuturesStrategyLevel = topMatch.DynamicScoreLevel;

                var strategyLines = string.Join(" | ", futuresMatches.Take(3).Select(s => $"{s.Strategy.Name}({s.Score:F1})"));
                opp.FuturesStrategyNote = $"{strategyName} (评分 {topMatch.Score:F1}/10 | {topMatch.DynamicScoreLevel})";
                if (topMatch.HasHistoricalBacktest)
                    opp.FuturesBacktestNote = topMatch.HistoricalBacktestNote;
                opp.TakeProfitRule = topMatch.TakeProfitRule;
                opp.StopLossRule = topMatch.StopLossRule;
                opp.TakeProfit = topMatch.TakeProfit;
                opp.StopLoss = topMatch.StopLoss;
                opp.SuggestedVolume = topMatch.SuggestedVolume;
                opp.PlanEntryPrice = topMatch.PlannedEntryPrice;
                opp.NumericStopLoss = topMatch.NumericStopLoss;
                opp.NumericTakeProfit1 = topMatch.NumericTakeProfit1;
                opp.EntryZoneLow = topMatch.EntryZoneLow;
                opp.EntryZoneHigh = topMatch.EntryZoneHigh;
                strategyEntryZone = topMatch.EntryZone;

                // 策略级点位纪律校验：校验结果替换原入场时机分
                var timingResult = FuturesEntryTimingPolicy.Evaluate(
                    opp.FuturesDirection,
                    topMatch.Strategy.Category,
                    topMatch.PlannedEntryPrice,
                    data.UnderlyingPrice,
                    atr14);
                // When the policy returns a result, it replaces the earlier timing. The score is
                // adjusted by the difference so that only the new value counts; for example, an
                // earlier 8 and a new 2 add -6.
                if (timingResult != null)
                {
                    opp.FuturesEntryTiming = timingResult.Score;
                    opp.IsChaseWarning = timingResult.IsChase;
                    isChase = timingResult.IsChase;
                    score += timingResult.ScoreValue - timingScore;
                    timingScore = timingResult.ScoreValue;
                }

                // The top match's score is weighted by 0.8, so a 7.5 adds 6 points.
                score += topMatch.Score * 0.8;
                reasoningParts.Add($"策略匹配: {strategyLines}");
            }
        }
        catch { }

        // ========== 期权系统策略 ==========
        try
        {
            // Confidence is 3 when the count net is at least 2 in size and the cloud signal agrees
            // with it; otherwise it is |net| plus 1 for any non-zero cloud signal, clamped to 1–2.
            // For example, net 3 with cloud -1 gives 2, and net 0 with no cloud gives 1.
            int optConf = Math.Abs(netSignals) >= 2 && ((netSignals > 0 && opp.VolCloudSignal > 0) || (netSignals < 0 && opp.VolCloudSignal < 0))
                ? 3
                : Math.Clamp(Math.Abs(netSignals) + (opp.VolCloudSignal != 0 ? 1 : 0), 1, 2);
            var mc = new MarketCondition
            {
                Direction = opp.FuturesDirection,
                ConfidenceLevel = optConf,
                NetGEX = data.TotalNetGEX,
                NetDEX = data.TotalNetDEX,
                NetTEX = data.TotalNetTEX,
                NetVEX = data.TotalNetVEX,
                IvPercentile = opp.IvPercentile,
                IvRegime = opp.IvRegime,
                IvTrend = opp.VolCloudIvTrend
            };
            // Asks for a single match. The third argument is true whenever confidence is below 3.
            var opts = _strategyMatcher.Match(mc, 1, mc.ConfidenceLevel < 3, false);
            if (opts.Count > 0)
            {
                var topOpt = opts[0];
                opp.OptionsStrategyName = topOpt.Strategy.Name;
                opp.OptionsStrategyId = topOpt.Strategy.Id;
                opp.OptionsStrategyScore = Math.Round(topOpt.Score, 1);
                // Scores of 7 and above are labelled for execution, 5 to under 7 for waiting, and
                // anything lower for observation.
                opp.OptionsStrategyLevel = topOpt.Score >= 7 ? "建议执行" : topOpt.Score >= 5 ? "建议等待" : "观察";
                // The direction follows whichever weight of the strategy is larger; equal weights
                // give the range-bound label.
                opp.OptionsStrategyDirection = topOpt.Strategy.BullishWeight > topOpt.Strategy.BearishWeight
                    ? "看多" : topOpt.Strategy.BearishWeight > topOpt.Strategy.BullishWeight ? "看空" : "震荡";
                opp.OptionsStrategyNote = $"期权策略[{topOpt.Strategy.Name}] 评分{opp.OptionsStrategyScore:F1}/10 ({opp.OptionsStrategyLevel})" +
                    $" | 方向:{opp.FuturesDirection} 置信度:{opp.FuturesConfidence}" +
                    (opp.HasVolCloud ? $" IV趋势:{opp.VolCloudIvTrend}" : "");

                // ========== 期权执行计划 (含真实合约 + 报价) ==========
                if (opp.OptionsStrategyLevel == "建议执行")
                {
                    try
                    {
                        // An execution plan is built only at the execute level. If resolving the
                        // legs fails, OptionsPlan stays unset and the opportunity keeps its other
                        // options fields.
                        var optPlan = _strategyMatcher.GenerateExecutionPlan(topOpt.Strategy, data, mc);
                        // 解析为具体合约代码 + 报价；标的价无效时退回外层 underlyingPrice
                        opp.OptionsPlan = await _optionsLegResolver.ResolveAsync(
                            productId: productId,
                            exchangeId: exchangeId,
                            strategyId: topOpt.Strategy.Id,
                            strategyName: topOpt.Strategy.Name,
                            plan: optPlan,
                            underlyingPrice: data.UnderlyingPrice > 0 ? data.UnderlyingPrice : underlyingPrice,
                            primaryContractMonth: data.PrimaryContractMonth ?? mainContractMonth,
                            direction: opp.OptionsStrategyDirection);
                    }
                    catch (Exception exPlan)
                    {
                        _logger.LogWarning(exPlan, "期权执行计划解析失败 {product}: {msg}", productId, exPlan.Message);
                    }
                }
            }
        }
        catch { }

        // TotalScore is rounded, but the recommendation bands below use the unrounded score. For
        // example, 29.96 is stored as 30.0, which passes the hot filter, yet it receives the
        // second band.
        opp.TotalScore = Math.Round(score, 1);
        opp.Reasoning = string.Join(" | ", reasoningParts);
        opp.Recommendation = score >= 30 ? "🔥 强烈关注"
            : score >= 20 ? "✅ 建议关注"
            : score >= 10 ? "📌 可跟踪"
            : "👁 观察";
        // A chase warning prefixes whichever band was chosen; it does not lower the score.
        if (isChase) opp.Recommendation = "⚠ " + opp.Recommendation;

        // 白话解读（共用 PlainLanguageSummarizer）
        try
        {
            // If summary generation fails, both text fields stay unset and the opportunity is
            // still returned.
            opp.PlainSummary = PlainLanguageSummarizer.BuildOpportunitySummary(
                opp.ProductName, opp.FuturesDirection, opp.FuturesConfidence,
                termStructure, basisSignal, seatTrendSignal, opp.FuturesEntryTiming,
                strategyName, opp.StopLoss, opp.TakeProfit, strategyEntryZone);
            opp.BriefLine = PlainLanguageSummarizer.BuildBriefLine(
                opp.ProductName, opp.FuturesDirection, opp.FuturesConfidence,
                bullishSignals, bearishSignals,
                termStructure, basisSignal, seatTrendSignal, opp.MarketRegime, opp.FuturesEntryTiming);
        }
        catch (Exception ex_book)
        {
            _logger.LogWarning(ex_book, $"白话解读生成失败: {ex_book.Message}");
        }

        // Never returns null; only AnalyzeProductAsync drops products.
        return opp;
    }

    /// <summary>
    /// Rates entry timing for a directional view from distance to the nearest same-side exposure
    /// zone and from vote strength. Pullback points are checked before chase points. The returned
    /// note is used by no caller in this class.
    /// </summary>
    private static (double score, string timing, bool isChase, string note) AssessEntryTiming(
        string direction, GreekExposureData data, decimal weightedNet, decimal? atr14 = null)
    {
        // Non-directional views get a neutral score of 0 and the waiting label.
        if (direction == "观望" || direction == "震荡")
            return (0, "等", false, "");

        int pullbackPoints = 0;
        int chasePoints = 0;

        // The strike interval is the smallest positive gap between distinct strikes, or 200 when
        // there are fewer than two strikes; strikes of 4000, 4050 and 4100 give 50.
        var strikes = data.Rows.Select(r => r.StrikePrice).Distinct().OrderBy(s => s).ToList();
        decimal strikeInterval = strikes.Count >= 2
            ? (strikes.Zip(strikes.Skip(1), (a, b) => b - a).Where(d => d > 0).DefaultIfEmpty(200m).Min())
            : 200m;

        if (direction == "看多")
        {
            var posZones = data.PositiveZones.OrderByDescending(z => z.NetExposure).ToList();
            if (posZones.Count > 0)
            {
                // Picks the positive-exposure zone closest to the current price.
                var nearest = posZones.OrderBy(z => Math.Abs(z.StrikePrice - data.UnderlyingPrice)).First();
                decimal dist = Math.Abs(data.UnderlyingPrice - nearest.StrikePrice);
                // Distance is counted in whole strike intervals, truncated. For example, price
                // 4120, zone 4000 and interval 50 give 2, which is neither near nor far. With
                // ATR14 at 70, 120 exceeds 105, so a chase point is added.
                int distInInterval = strikeInterval > 0 ? (int)(dist / strikeInterval) : 99;

                if (distInInterval <= 1) pullbackPoints++;
                else if (distInInterval >= 3) chasePoints++;
                // 用 ATR14 衡量绝对价格偏离是否实质
                else if (atr14.HasValue && atr14.Value > 0 && dist > atr14.Value * 1.5m)
                    chasePoints++;
            }
        }
        else if (direction == "看空")
        {
            // Bearish views use negative-exposure zones, with the same distance rules.
            var negZones = data.NegativeZones.OrderBy(z => z.NetExposure).ToList();
            if (negZones.Count > 0)
            {
                var nearest = negZones.OrderBy(z => Math.Abs(z.StrikePrice - data.UnderlyingPrice)).First();
                decimal dist = Math.Abs(data.UnderlyingPrice - nearest.StrikePrice);
                int distInInterval = strikeInterval > 0 ? (int)(dist / strikeInterval) : 99;

                if (distInInterval <= 1) pullbackPoints++;
                else if (distInInterval >= 3) chasePoints++;
                else if (atr14.HasValue && atr14.Value > 0 && dist > atr14.Value * 1.5m)
                    chasePoints++;
            }
        }

        // A weighted net of at least 3 adds two pullback points. That alone yields the best
        // rating, however far the price is from a zone.
        decimal totalNet = Math.Abs(weightedNet);
        if (totalNet >= 3.0m) pullbackPoints += 2;
        else if (totalNet >= 1.0m) pullbackPoints++;

        // A pullback point always outranks any chase points.
        if (pullbackPoints >= 2)
            return (10, "优", false, "");
        if (pullbackPoints >= 1)
            return (8, "良", false, "");
        // Chase only wins when there is no pullback point; one chase point (far from the zone, or
        // beyond 1.5 × ATR14) is enough.
        if (chasePoints >= 1)
            return (2, "慎", true, "⚠ 当前价格已偏离GEX关键支撑位，追涨杀跌风险高");
        // With no points either way, the rating falls to a middle score of 6.
        return (6, "良", false, "");
    }

    /// <summary>
    /// Looks up the mapping code, asks for the latest mapped contract and extracts its month. An
    /// unmapped product, a missing mapping or any exception gives null, and only the exception is
    /// logged.
    /// </summary>
    private async Task<string?> ResolveMainContractMonthAsync(string productId)
    {
        try
        {
            if (!MainContractMap.TryGetValue(productId, out var mappingCode))
                return null;
            var mapping = await _mappingService.GetLatestMappingAsync(mappingCode);
            if (mapping == null || string.IsNullOrEmpty(mapping.MappingTsCode))
                return null;
            return ContractMonthHelper.ExtractTqMonth(mapping.MappingTsCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"主力合约解析失败 {productId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the month whose normalised code equals the target, or the first month otherwise.
    /// Callers pass only non-empty lists, which keeps months[0] in range.
    /// </summary>
    private static VolatilityCloudMonth SelectMainCloudMonth(List<VolatilityCloudMonth> months, string? targetMonth)
    {
        if (!string.IsNullOrEmpty(targetMonth))
        {
            var target = NormalizeMonth(targetMonth);
            var match = months.FirstOrDefault(m => NormalizeMonth(m.ContractMonth) == target);
            if (match != null) return match;
        }
        return months[0];
    }

    /// <summary>
    /// A three-digit all-numeric month has its first digit added to 2020 and keeps the remaining
    /// two digits, so it compares equal to the six-digit form. Other inputs are returned unchanged.
    /// </summary>
    private static string NormalizeMonth(string month)
    {
        if (month.Length == 3 && month.All(char.IsDigit))
        {
            int year = 2020 + (month[0] - '0');
            return $"{year}{month.Substring(1)}";
        }
        return month;
    }
}

/*
 * Ranks the strategy library against a combined research suggestion and turns each candidate into
 * a concrete trading plan. MatchAsync first settles a base price, optionally from a resolved
 * contract, and converts the suggestion into dimension scores. Each direction-compatible strategy
 * then gets macro and regime adjustments, and BuildPlan adds entry, stop, targets and lot size.
 * The top items at or above MinDisplayScore are replayed through the plan backtest, whose win rate
 * can scale scores down before the list is re-sorted and re-ranked.
 */
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 期货策略匹配服务：把综合研判结果映射到策略库维度分，沿用回测同一套评分
/// （StrategyBacktestService.ScoreDimensionAgainstStrategy），再叠加宏观事件与市场状态，
/// 为每个方案生成入场区间、止损止盈、建议手数，并用计划回测给出历史可靠度。
/// </summary>
public class FuturesStrategyService : IFuturesStrategyService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("FuturesStrategy");

    /// <summary>低于此分的方案不展示，只计入 LowScoreHiddenCount</summary>
    private const double MinDisplayScore = 5.0;

    /// <summary>未配置品种参数时估算保证金用的默认保证金率</summary>
    private const decimal DefaultMarginRate = 0.12m;

    private readonly IFuturesDataService _dataService;
    private readonly IPlanBacktestService _planBacktestService;

    public FuturesStrategyService(IFuturesDataService dataService, IPlanBacktestService planBacktestService)
    {
        _dataService = dataService;
        _planBacktestService = planBacktestService;
    }

    /// <summary>国内期货交易所各品种合约乘数（每手单位）</summary>
    private static readonly Dictionary<string, int> ContractMultipliers = new(StringComparer.OrdinalIgnoreCase)
    {
        // 上期所
        ["cu"] = 5, ["al"] = 5, ["zn"] = 5, ["pb"] = 5, ["ni"] = 1, ["sn"] = 1, ["au"] = 1000, ["ag"] = 15,
        ["rb"] = 10, ["hc"] = 10, ["ss"] = 5, ["wr"] = 10, ["ru"] = 10, ["bu"] = 10, ["fu"] = 10, ["sp"] = 10,
        ["ao"] = 20, ["br"] = 5,
        // 上海国际能源交易中心
        ["sc"] = 1000, ["lu"] = 10, ["nr"] = 10, ["bc"] = 5, ["ec"] = 50,
        // 大商所
        ["a"] = 10, ["b"] = 10, ["m"] = 10, ["y"] = 10, ["p"] = 10, ["c"] = 10, ["cs"] = 10, ["jd"] = 10,
        ["l"] = 5, ["v"] = 5, ["pp"] = 5, ["eg"] = 10, ["eb"] = 5, ["pg"] = 20, ["j"] = 100, ["jm"] = 60,
        ["i"] = 100, ["rr"] = 10, ["lh"] = 16, ["fb"] = 10, ["bb"] = 500, ["lg"] = 90,
        // 郑商所
        ["SR"] = 10, ["CF"] = 5, ["CY"] = 5, ["TA"] = 5, ["MA"] = 10, ["FG"] = 20, ["SA"] = 20, ["RM"] = 10,
        ["OI"] = 10, ["AP"] = 10, ["CJ"] = 5, ["UR"] = 20, ["SF"] = 5, ["SM"] = 5, ["PF"] = 5, ["PK"] = 5,
        ["ZC"] = 100, ["WH"] = 20, ["PM"] = 50, ["RI"] = 20, ["LR"] = 20, ["JR"] = 20, ["RS"] = 10,
        ["SH"] = 30, ["PX"] = 5, ["PR"] = 15,
        // 中金所
        ["IF"] = 300, ["IH"] = 300, ["IC"] = 200, ["IM"] = 200,
        ["T"] = 10000, ["TF"] = 10000, ["TS"] = 20000, ["TL"] = 10000,
        // 广期所
        ["si"] = 5, ["lc"] = 1, ["ps"] = 3,
    };

    /// <summary>
    /// 品种合约乘数（硬编码回退表）。接受品种代码或合约代码（"rb"、"rb2510"、"SHFE.rb2510"），
    /// 未知品种返回 10。
    /// </summary>
    public static int GetContractMultiplier(string productId)
    {
        if (string.IsNullOrWhiteSpace(productId)) return 10;
        // Strips an exchange prefix and keeps only the leading letters, so "SHFE.rb2510" and
        // "rb2510" both look up "rb". The lookup ignores case, so "sr" matches "SR". Unknown
        // codes, and codes starting with a digit, fall back to 10.
        var code = productId.Contains('.') ? productId[(productId.LastIndexOf('.') + 1)..] : productId;
        code = new string(code.TakeWhile(char.IsLetter).ToArray());
        return ContractMultipliers.TryGetValue(code, out var m) ? m : 10;
    }

    public async Task<List<ScoredFuturesStrategy>> MatchAsync(
        CombinedSuggestion suggestion,
        GreekExposureData? greekData,
        string productId,
        decimal underlyingPrice,
        int maxResults = 5,
        decimal accountEquity = 1_000_000m,
        decimal positionRatio = 0.20m,
        string? contractSymbol = null)
    {
        // 指定合约时用该合约的最新价作为计划基准价
        decimal price = underlyingPrice;
        // Any failure resolving the contract or reading its price is logged, and the method falls
        // back to underlyingPrice. A null or non-positive quote is ignored the same way.
        if (!string.IsNullOrEmpty(contractSymbol))
        {
            try
            {
                var symbol = await ResolveContractAsync(productId, contractSymbol);
                var p = symbol == null ? null : await _dataService.GetLatestFuturesPriceAsync(symbol);
                if (p is > 0) price = p.Value;
            }
            catch (Exception ex) { _logger.LogWarning(ex, "合约价格获取失败 {contract}: {msg}", contractSymbol, ex.Message); }
        }
        if (price <= 0) return new List<ScoredFuturesStrategy>();

        var dim = BuildDimensions(suggestion);
        // Events count as present when the regime is EventMode or at least one high-impact event
        // is upcoming. The GEX flag needs both positive and negative zones, and it only affects
        // the swing-trading regime bonus.
        bool hasEvents = suggestion.MarketRegime == "EventMode" || (suggestion.MacroScore?.HighImpactUpcomingCount ?? 0) > 0;
        bool hasGexRange = greekData != null && greekData.PositiveZones.Count > 0 && greekData.NegativeZones.Count > 0;

        var scored = new List<ScoredFuturesStrategy>();
        foreach (var s in FuturesStrategy.AllWithCustom)
        {
            // 与研判方向完全相反的方案不参与
            if (suggestion.Direction == "看多" && s.BullishWeight <= 0) continue;
            if (suggestion.Direction == "看空" && s.BearishWeight <= 0) continue;

            var reasons = new List<string>();
            double baseScore = StrategyBacktestService.ScoreDimensionAgainstStrategy(s, dim);
            reasons.Add($"维度匹配 {baseScore:F1}");

            double macro = 0;
            if (s.MacroWeight > 0)
            {
                // Example: MacroWeight 2 adds +3.0 when events are near and subtracts 2.0
                // otherwise, so macro-weighted strategies drop in quiet periods.
                macro = hasEvents ? s.MacroWeight * 1.5 : -s.MacroWeight;
                reasons.Add(hasEvents ? $"临近高影响宏观事件 (+{macro:F1})" : $"近期无高影响事件 ({macro:F1})");
            }

            double regime = RegimeFit(s.Category, suggestion.MarketRegime, hasGexRange);
            if (regime > 0) reasons.Add($"契合市场状态 {suggestion.MarketRegime} (+{regime:F1})");

            // The sum is clamped to 0–10 and rounded to one decimal; e.g. 7.4 + 3.0 + 1.0 becomes
            // 10.
            double score = Math.Round(Math.Clamp(baseScore + macro + regime, 0, 10), 1);
            var item = new ScoredFuturesStrategy
            {
                Strategy = s,
                Score = score,
                Reason = string.Join("; ", reasons),
                ScoreBreakdown = $"维度 {baseScore:F1} | 宏观 {macro:+0.0;-0.0;0} | 状态 {regime:+0.0;-0.0;0}",
                AccountEquity = accountEquity,
                PositionRatio = positionRatio,
            };
            BuildPlan(item, TradeDirection(s, suggestion), price, productId);
            scored.Add(item);
        }

        // 分数相同时复杂度低者优先
        scored = scored.OrderByDescending(x => x.Score).ThenBy(x => x.Strategy.Complexity).ToList();
        // Filtering and the hidden count use the undiscounted scores, and a negative maxResults is
        // treated as zero.
        var shown = scored.Where(x => x.Score >= MinDisplayScore).Take(Math.Max(maxResults, 0)).ToList();
        int hidden = scored.Count(x => x.Score < MinDisplayScore);

        for (int i = 0; i < shown.Count; i++)
        {
            shown[i].Rank = i + 1;
            shown[i].TotalScoredStrategies = scored.Count;
            shown[i].LowScoreHiddenCount = hidden;
            // Backtests run one at a time, one awaited call per shown item. The Rank set just
            // above is provisional.
            await ApplyHistoricalBacktestAsync(shown[i], productId);
        }
        // 历史可靠度折算后重新排序
        shown = shown.OrderByDescending(x => x.Score).ThenBy(x => x.Strategy.Complexity).ToList();
        // Ranks are rewritten because discounting can reorder items. Items are not filtered again,
        // so a discounted score can sit below MinDisplayScore.
        for (int i = 0; i < shown.Count; i++) shown[i].Rank = i + 1;
        return shown;
    }

    /// <summary>把研判信号转换成 0-1 的维度分（0.5 = 中性/无数据）</summary>
    private static StrategyBacktestService.EnhancedDimScores BuildDimensions(CombinedSuggestion c)
    {
        // Confidence stars map to signal strength, and any other value, including null, uses 0.7.
        // Example: bullish with three stars gives BullishScore 0.9 and BearishScore 0.1. A neutral
        // direction leaves both scores at their defaults.
        double strength = c.Confidence switch { "★★★" => 0.9, "★★☆" => 0.75, "★☆☆" => 0.6, _ => 0.7 };
        static (double pos, double neg) Pair(int signal) => signal > 0 ? (1.0, 0.0) : signal < 0 ? (0.0, 1.0) : (0.5, 0.5);

        var d = new StrategyBacktestService.EnhancedDimScores();
        if (c.Direction == "看多") { d.BullishScore = strength; d.BearishScore = 1 - strength; }
        else if (c.Direction == "看空") { d.BullishScore = 1 - strength; d.BearishScore = strength; }
        (d.BackwardationScore, d.ContangoScore) = Pair(c.TermStructureSignal);
        // 仓单减少偏多：Signal 负值 = 仓单减少
        (d.ReceiptDecreaseScore, d.ReceiptIncreaseScore) = Pair(-c.WarehouseReceiptSignal);
        (d.RankingBullishScore, d.RankingBearishScore) = Pair(c.RankingSignal);
        (d.SeatBullishScore, d.SeatBearishScore) = Pair(c.SeatSignal);
        (d.BasisBullishScore, d.BasisBearishScore) = Pair(c.BasisSignal);
        // Spread deviation grows with |z| and saturates at 2: z = -1.2 gives 0.6, and |z| of 2 or
        // more gives 1. Without a z-score the field keeps its default.
        if (c.SpreadZScore.HasValue) d.SpreadDeviationScore = Math.Min(Math.Abs(c.SpreadZScore.Value) / 2.0, 1.0);
        return d;
    }

    private static double RegimeFit(string category, string regime, bool hasGexRange) => (regime, category) switch
    {
        ("StrongTrend", "趋势跟踪") => 1.0,
        ("StrongTrend", "分批建仓") => 0.5,
        ("WeakTrend", "分批建仓") => 1.0,
        ("WeakTrend", "趋势跟踪") => 0.5,
        ("WeakTrend", "波段交易") => hasGexRange ? 0.5 : 0,
        ("Range", "波段交易") => hasGexRange ? 1.0 : 0.5,
        ("Range", "套利") => 1.0,
        ("Range", "反转交易") => 0.5,
        ("EventMode", "事件驱动") => 1.0,
        _ => 0,
    };

    /// <summary>方案方向：看多/看空偏向取权重大者；双向方案跟随研判，研判中性时看价差偏离</summary>
    private static string TradeDirection(FuturesStrategy s, CombinedSuggestion c)
    {
        if (s.BullishWeight > s.BearishWeight) return "看多";
        if (s.BearishWeight > s.BullishWeight) return "看空";
        // Reached only for strategies whose bullish and bearish weights are equal. Example: a
        // neutral suggestion with SpreadZScore -1.5 goes long. With no usable z-score, a negative
        // term-structure signal goes short and zero or positive goes long.
        if (c.Direction == "看多" || c.Direction == "看空") return c.Direction;
        if (c.SpreadZScore is { } z && z != 0) return z < 0 ? "看多" : "看空";
        return c.TermStructureSignal < 0 ? "看空" : "看多";
    }

    /// <summary>各类策略的止损幅度（相对计划入场价）</summary>
    private static decimal StopFraction(string category) => category switch
    {
        "趋势跟踪" => 0.03m,
        "分批建仓" => 0.03m,
        "反转交易" => 0.025m,
        "事件驱动" => 0.025m,
        "波段交易" => 0.02m,
        "套利" => 0.015m,
        _ => 0.03m,
    };

    private static void BuildPlan(ScoredFuturesStrategy item, string direction, decimal price, string productId)
    {
        bool isLong = direction == "看多";
        // The category stop fraction drives every level. The entry zone is half a fraction wide,
        // the stop sits one fraction from entry, and the targets sit two and three fractions away,
        // which is why ProfitLossRatio is fixed at 2.
        decimal stop = StopFraction(item.Strategy.Category);
        int sign = isLong ? 1 : -1;

        // 入场区间：多头在当前价下方半个止损幅度内回调买入，空头在上方反弹卖出
        decimal edge = price * (1 - sign * stop / 2);
        item.EntryZoneLow = Math.Round(Math.Min(price, edge), 2);
        item.EntryZoneHigh = Math.Round(Math.Max(price, edge), 2);
        decimal entry = Math.Round((item.EntryZoneLow + item.EntryZoneHigh) / 2, 2);
        item.PlannedEntryPrice = entry;
        item.NumericStopLoss = Math.Round(entry * (1 - sign * stop), 2);
        item.NumericTakeProfit1 = Math.Round(entry * (1 + sign * stop * 2), 2);
        item.NumericTakeProfit2 = Math.Round(entry * (1 + sign * stop * 3), 2);
        item.StopLossPct = (double)(stop * 100);
        item.ProfitLossRatio = 2.0;

        string side = isLong ? "做多" : "做空";
        item.EntryZone = $"{item.EntryZoneLow:N2} - {item.EntryZoneHigh:N2} ({side})";
        item.StopLoss = $"{item.NumericStopLoss:N2} (-{stop * 100:F1}%)";
        item.TakeProfit = $"T1 {item.NumericTakeProfit1:N2} / T2 {item.NumericTakeProfit2:N2}";
        item.StopLossRule = $"价格{(isLong ? "跌破" : "涨破")} {item.NumericStopLoss:N2} 或浮亏达 {stop * 100:F1}% 止损";
        item.TakeProfitRule = $"价格{(isLong ? "涨至" : "跌至")} {item.NumericTakeProfit1:N2} 止盈 30%，余仓看 {item.NumericTakeProfit2:N2}";
        // The typed stop is a percentage-loss threshold (e.g. -3 for 0.03) that is the same for
        // both directions. The take-profit is a price whose comparison operator flips for shorts.
        item.StopLossSpec = new TypedRuleSpec { Condition = "pnl_percent", Operator = "lte", Threshold = -stop * 100 };
        item.TakeProfitSpec = new TypedRuleSpec { Condition = "fixed_price", Operator = isLong ? "gte" : "lte", Threshold = item.NumericTakeProfit1 };
        item.BatchedEntryPlan = $"首仓 30% 于 {(isLong ? item.EntryZoneHigh : item.EntryZoneLow):N2}，" +
                                $"加仓 30% 于 {entry:N2}，余 40% 于 {(isLong ? item.EntryZoneLow : item.EntryZoneHigh):N2}";

        // 建议手数：可用资金 / 每手保证金
        int multiplier = GetContractMultiplier(productId);
        // Margin uses the fixed default rate, not per-product settings. Example: entry 3500 on rb
        // (multiplier 10) needs 4200 per lot. Equity 1,000,000 at ratio 0.2 gives a budget of
        // 200,000, so floor(47.6) = 47 lots costing 197,400.
        decimal marginPerLot = entry * multiplier * DefaultMarginRate;
        decimal budget = item.AccountEquity * item.PositionRatio;
        item.SuggestedVolume = marginPerLot > 0 ? (int)Math.Floor(budget / marginPerLot) : 0;
        item.EstimatedEntryCost = Math.Round(marginPerLot * item.SuggestedVolume, 2);
        item.SuggestedVolumeNote = item.SuggestedVolume > 0
            ? $"{item.SuggestedVolume} 手 (每手保证金约 {marginPerLot:N0}，占用 {item.EstimatedEntryCost:N0})"
            : $"可用资金 {budget:N0} 不足 1 手保证金 {marginPerLot:N0}";
    }

    /// <summary>把方案点位放回近 6 个月日线回测，样本足够时按胜率折算评分</summary>
    private async Task ApplyHistoricalBacktestAsync(ScoredFuturesStrategy item, string productId)
    {
        try
        {
            // The direction is not stored on the item, so it is recovered from the plan's levels:
            // for longs, T1 sits above the entry.
            bool isLong = item.NumericTakeProfit1 > item.PlannedEntryPrice;
            var result = await _planBacktestService.RunPlanBacktestAsync(new PlanBacktestRequest
            {
                ProductId = productId,
                StrategyName = item.Strategy.Name,
                Direction = isLong ? "看多" : "看空",
                PlannedEntryPrice = item.PlannedEntryPrice,
                StopLossPrice = item.NumericStopLoss,
                TakeProfitPrice1 = item.NumericTakeProfit1,
                TakeProfitPrice2 = item.NumericTakeProfit2,
            });
            if (result == null) return;
            item.HistoricalBacktestTrades = result.TotalTrades;
            item.HistoricalBacktestWinRate = result.WinRate;
            item.HistoricalBacktestPlr = result.RealizedPlr;
            // Trades, win rate and profit-loss ratio are recorded even for unreliable results;
            // only a reliable result changes the score.
            if (!result.IsReliable) return;

            // 胜率 50% 以上不折算，低于 50% 按比例折算，最低 0.6
            item.HistoricalReliabilityFactor = Math.Clamp(result.WinRate / 50.0, 0.6, 1.0);
            item.Score = Math.Round(item.Score * item.HistoricalReliabilityFactor, 1);
            item.HistoricalBacktestNote = $"历史回测 {result.TotalTrades} 笔，胜率 {result.WinRate:F0}%，盈亏比 {result.RealizedPlr:F1}" +
                                          (item.HasReliabilityPenalty ? $"，评分折算 ×{item.HistoricalReliabilityFactor:F2}" : "");
        }
        catch (Exception ex)
        {
            // A failed backtest is only logged, and the item keeps its unadjusted score.
            _logger.LogWarning(ex, "计划回测失败 {product}/{strategy}: {msg}", productId, item.Strategy.Name, ex.Message);
        }
    }

    /// <summary>合约代码可为 "SHFE.rb2510" / "rb2510"，或仅月份 "2510"（在该品种合约中匹配）</summary>
    private async Task<string?> ResolveContractAsync(string productId, string contract)
    {
        if (contract.Contains('.')) return contract;
        // Codes with an exchange prefix, or with any non-digit, are returned unchanged. Only a
        // bare month such as "2510" triggers a search over all futures.
        if (!contract.All(char.IsDigit)) return contract;
        var all = await _dataService.GetFuturesAsync();
        // The character before the month must be a letter, so for "2510" the symbol "rb2510"
        // matches but one ending in "12510" does not. With no match the result is null, and the
        // caller keeps its base price.
        return all.FirstOrDefault(f => string.Equals(f.ProductId, productId, StringComparison.OrdinalIgnoreCase)
                                       && f.Symbol.EndsWith(contract, StringComparison.Ordinal)
                                       && f.Symbol.Length > contract.Length
                                       && char.IsLetter(f.Symbol[f.Symbol.Length - contract.Length - 1]))?.Symbol;
    }
}

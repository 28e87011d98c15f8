/*
 * Ranks a fixed catalogue of option strategies against a market condition and builds a text and
 * rule-based execution plan for a chosen strategy. Match scores each entry of OptionsStrategy.All
 * on direction, IV level and trend, theta, gamma and complexity. It then applies an IV-environment
 * gate and a confidence penalty, normalises to a 0–10 score and returns the top entries by rank.
 * GenerateExecutionPlan derives an ATM strike and a strike step from the option chain rows and
 * fills strike legs and exit text per strategy id. It then runs ApplyIvAwareRisk and
 * ApplyTakeProfitRules in that order to append IV notes and default typed stop-loss and
 * take-profit specs. The static id sets are shared by scoring and planning, so editing one changes
 * both.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 期权策略匹配引擎 — 零Token消耗的启发式规则
/// 根据市场方向、波动率趋势和 Greek 环境进行匹配
///
/// 评分项(限定域):
///   方向 0-7 · IV 0-8 · Theta 0-5 · Gamma 0-4 · 复杂度 0-1.5
///   Total max = 25.5 → 归一化 /10
///
/// IV 环境门控按 (方向) × (IV Rich/Cheap) 对纯买方/纯卖方降权
/// </summary>
public class OptionsStrategyMatcher : IOptionsStrategyMatcher
{
    // 纯买方(买权/买波/Gamma 买方): IV 高位开仓 = 买在高位
    private static readonly HashSet<int> PureBuyerIds = new()
    {
        1, 2,       // 裸买看涨/看跌
        13, 14,     // 买近月卖远月 (Gamma 买方)
        18, 19,     // Long Straddle / Strangle (纯买方 Gamma+Vega)
        24, 25,     // Gamma 蝴蝶 (Gamma 买方)
        30, 31,     // Ratio Call/Put back spread (买2卖1 净 gamma 买方)
        33, 35,     // Gamma 铁鹰 (Gamma+Vega 买方)
        36, 37,     // Long Guts
        38, 39,     // Strap / Strip
    };

    // 纯卖方: IV 低位开仓 = 蝇头小利, 一旦波动率反弹就被 vega 反杀
    private static readonly HashSet<int> PureSellerIds = new()
    {
        5, 6,         // 卖权
        20, 21,       // 跨式 / 宽跨式
    };

    // 裸卖策略: 默认过滤, 出场规则加严
    private static readonly HashSet<int> NakedShortIds = new()
    {
        20, 21,  // 跨式 / 宽跨式
    };

    /// <summary>
    /// Builds one ScoredStrategy per catalogue entry that survives the filters, then sorts and
    /// truncates. Each component score is computed from the raw condition and the components are
    /// summed. The IV gate may then scale the sum in place, and it is halved when confidence is
    /// below the strategy's MinConfidence. The two scalings multiply rather than replace each
    /// other.
    /// </summary>
    public List<ScoredStrategy> Match(MarketCondition condition, int topN = 5, bool multiLegOnly = false, bool allowNakedShort = false)
    {
        var scored = new List<ScoredStrategy>();
        // With multiLegOnly the single-leg category is skipped. Ids 20 and 21 are skipped unless
        // allowNakedShort is true.
        foreach (var s in OptionsStrategy.All)
        {
            // The category check is an exact string comparison, so any other category text is
            // treated as multi-leg.
            if (multiLegOnly && s.Category == "单腿") continue;
            // 裸卖策略默认直接过滤, 仅在明确允许裸卖时保留
            if (NakedShortIds.Contains(s.Id) && !allowNakedShort) continue;

            var dirScore = ScoreDirection(s, condition);
            var volScore = ScoreVol(s, condition);
            var thetaScore = ScoreTheta(s, condition);
            var gammaScore = ScoreGamma(s, condition);
            var complexityBonus = ScoreComplexity(s, condition);

            // Components are not capped individually, so rawTotal can exceed TotalMax. For
            // example, with a VolDownWeight of 1 and falling IV the vol component alone is 8 × 1.5
            // = 12. The clamp below then pins any normalised result above 10 at 10.
            double rawTotal = dirScore + volScore + thetaScore + gammaScore + complexityBonus;
            // IV 环境门控:
            //   IV 高位: 纯买方降权
            //   IV 低位: 纯卖方降权
            var ivReason = ApplyIvEnvironmentGate(s, condition, ref rawTotal);
            // Worked example: rawTotal 10 for a pure buyer with rich IV and ConfidenceLevel 2
            // becomes 1.5 after the gate. If 2 is also below MinConfidence it becomes 0.75, giving
            // 0.75 / 25.5 × 10 ≈ 0.29, stored as 0.3.
            if (condition.ConfidenceLevel < s.MinConfidence) rawTotal *= 0.5;

            // 上限是 25.5, 除以 25.5 得 0-1 再乘 10
            double score = rawTotal / TotalMax * 10;
            // Rounding to one decimal happens before sorting. Strategies whose scores differ only
            // beyond the first decimal therefore tie and fall to the complexity tie-break.
            score = Math.Round(Math.Clamp(score, 0, 10), 1);

            List<string> reasons = new();
            // Reasons show the unrounded component values formatted with F1. Only positive
            // components are listed, so a zero or negative component leaves no trace in Reason.
            if (dirScore > 0) reasons.Add($"方向匹配 (+{dirScore:F1})");
            if (volScore > 0) reasons.Add($"波动率匹配 (+{volScore:F1})");
            if (thetaScore > 0) reasons.Add($"时间衰减匹配 (+{thetaScore:F1})");
            if (gammaScore > 0) reasons.Add($"Gamma环境匹配 (+{gammaScore:F1})");
            if (complexityBonus > 0) reasons.Add($"复杂度优 (+{complexityBonus:F1})");
            if (ivReason != null) reasons.Add(ivReason);
            // This repeats the comparison used for the halving above, so the note appears exactly
            // when the score was halved.
            if (condition.ConfidenceLevel < s.MinConfidence) reasons.Add("置信度不足 (-50%)");

            // Rank is left unset here and filled in only after the whole list is sorted.
            scored.Add(new ScoredStrategy
            {
                Strategy = s, Score = score,
                DirectionScore = Math.Round(dirScore, 1), VolScore = Math.Round(volScore, 1),
                ThetaScore = Math.Round(thetaScore, 1), GammaScore = Math.Round(gammaScore, 1),
                ComplexityBonus = Math.Round(complexityBonus, 1),
                Reason = reasons.Count > 0 ? string.Join("; ", reasons) : "基本匹配",
            });
        }

        // Fallback: if no multi-leg matched, fall back to all strategies
        if (scored.Count == 0 && multiLegOnly)
        {
            // The retry does not pass allowNakedShort, so it runs with its default of false. It
            // recurses at most once because multiLegOnly is false on the second call.
            return Match(condition, topN, multiLegOnly: false);
        }

        // List.Sort is not stable, so entries equal in both rounded score and Complexity may come
        // back in either relative order.
        scored.Sort((a, b) =>
        {
            // Primary: score descending
            var scoreCmp = b.Score.CompareTo(a.Score);
            if (scoreCmp != 0) return scoreCmp;
            // Tie-break: lower complexity first (simpler structure preferred)
            return a.Strategy.Complexity.CompareTo(b.Strategy.Complexity);
        });
        // Ranks are assigned across the whole sorted list before truncation, so the returned
        // entries carry ranks 1 to topN. A topN of zero or less yields an empty list, and a topN
        // above the count returns everything.
        for (int i = 0; i < scored.Count; i++) scored[i].Rank = i + 1;
        return scored.Take(topN).ToList();
    }

    // ---- Scoring ----
    private const double DirMax = 7, VolMax = 8, ThetaMax = 5, GammaMax = 4, ComplexityMax = 1.5;
    /// <summary>
    /// Used as the normaliser in Match. It equals the sum of the five maxima above, so changing one
    /// maximum without this value shifts every score.
    /// </summary>
    private const double TotalMax = 25.5; // DirMax + VolMax + Theta + Gamma + Complexity
    /// <summary>
    /// Used when IV is rich, the strategy is a pure buyer and ConfidenceLevel is below 3. At higher
    /// confidence the gate uses the literal 0.6 instead.
    /// </summary>
    private const double RichIvBuyerMultiplier = 0.15;
    /// <summary>
    /// Seller-side counterpart, used when IV is cheap, the strategy is a pure seller and
    /// ConfidenceLevel is below 3.
    /// </summary>
    private const double CheapIvSellerMultiplier = 0.15;

    /// <summary>
    /// 环境门控: IV 高位时压低纯买方, IV 低位时压低纯卖方.
    /// 高置信度 (ConfidenceLevel ≥ 3) 时乘 0.6, 否则乘 0.15.
    /// 返回原因字符串 (for UI 展示), 无门控返回 null.
    /// </summary>
    private static string? ApplyIvEnvironmentGate(OptionsStrategy s, MarketCondition c, ref double rawTotal)
    {
        // Without an IV percentile no gate applies. This matches ScoreVol and ScoreTheta, which
        // also return 0 in that case.
        if (!c.IvPercentile.HasValue) return null;
        bool isRich = c.IsIvRich;
        bool isCheap = c.IsIvCheap;
        // The gate uses the IsIvRich and IsIvCheap flags of MarketCondition, not the fixed 65 and
        // 35 cut-offs that ScoreVol and ScoreTheta apply to the percentile.
        if (!isRich && !isCheap) return null;

        bool isBuyer = PureBuyerIds.Contains(s.Id);
        bool isSeller = PureSellerIds.Contains(s.Id);
        // Strategies in neither id set pass through unchanged. Ids 5, 6, 20 and 21 are only in the
        // seller set, so no id can hit both branches below.
        if (!isBuyer && !isSeller) return null;

        // Example: rawTotal 12 for a pure buyer under rich IV becomes 1.8 at ConfidenceLevel 2 and
        // 7.2 at ConfidenceLevel 3.
        bool highConf = c.ConfidenceLevel >= 3;
        if (isRich && isBuyer)
        {
            rawTotal = rawTotal * (highConf ? 0.6 : RichIvBuyerMultiplier);
            // The P0 format renders the multiplier as a whole percentage in the current culture,
            // so 0.6 shows as 60%.
            return highConf ? $"⚠ IV高位买方仅 {0.6:P0}（高置信突破门控）"
                            : $"⚠ IV高位禁止纯买方（{RichIvBuyerMultiplier:P0}，防高位接盘）";
        }
        if (isCheap && isSeller)
        {
            rawTotal = rawTotal * (highConf ? 0.6 : CheapIvSellerMultiplier);
            return highConf ? $"⚠ IV低位卖方仅 {0.6:P0}（高置信突破门控）"
                            : $"⚠ IV低位禁止纯卖方（{CheapIvSellerMultiplier:P0}，防波动率反杀）";
        }
        // A seller under rich IV or a buyer under cheap IV is left unscaled and gets no reason
        // text.
        return null;
    }

    /// <summary>
    /// Checks bullish, then bearish, then neutral, so if more than one flag is set the first match
    /// wins. A weight of 0.5 gives 0.5 × 7 = 3.5.
    /// </summary>
    private static double ScoreDirection(OptionsStrategy s, MarketCondition c)
    {
        if (c.IsBullish) return s.BullishWeight * DirMax;
        if (c.IsBearish) return s.BearishWeight * DirMax;
        if (c.IsNeutral) return s.NeutralWeight * DirMax;
        return 0;
    }
    private static double ScoreVol(OptionsStrategy s, MarketCondition c)
    {
        // A missing percentile makes the vol component zero rather than guessing a zone.
        if (!c.IvPercentile.HasValue) return 0;
        var pct = c.IvPercentile.Value;
        // The trend is matched against exact strings. Any other value, including null, counts as
        // neither rising nor falling and takes the unscaled branch.
        bool rising = c.IvTrend == "升波";
        bool falling = c.IvTrend == "降波";
        // In the high zone only VolDownWeight counts. Example with VolDownWeight 0.8: the base is
        // 6.4, falling IV gives 6.4 × 1.5 = 9.6, rising IV gives 3.84, and any other trend keeps
        // 6.4.
        if (pct >= 65) // IV 处于高位区
        {
            var shock = s.VolDownWeight * VolMax;
            // ComplexityMax is reused here as the 1.5 boost factor, so changing that constant also
            // changes this multiplier and the one in the low zone.
            if (falling) return shock * ComplexityMax;  // 高IV + 降波
            if (rising)  return shock * 0.6;            // 高IV + 继续升波
            return shock;
        }
        // Mirrors the high zone using VolUpWeight. Percentiles strictly between 35 and 65 score
        // zero.
        if (pct <= 35) // IV 处于低位区
        {
            var quiet = s.VolUpWeight * VolMax;
            if (rising)  return quiet * ComplexityMax;  // 低IV + 升波
            if (falling) return quiet * 0.6;            // 低IV + 继续降波
            return quiet;
        }
        return 0;
    }
    private static double ScoreTheta(OptionsStrategy s, MarketCondition c)
    {
        if (!c.IvPercentile.HasValue) return 0; // No IV data → neutral theta score
        var pct = c.IvPercentile.Value;
        // The high-IV zone rewards positive theta and the low zone rewards negative theta, each at
        // 5 times the weight. Both zones use the same boundaries as ScoreVol.
        if (pct >= 65) return s.ThetaPosWeight * ThetaMax;
        if (pct <= 35) return s.ThetaNegWeight * ThetaMax;
        return 0;
    }
    private static double ScoreGamma(OptionsStrategy s, MarketCondition c)
    {
        // Positive gamma is checked first; if neither flag is set the component is zero.
        if (c.GammaPositive) return s.GammaPosWeight * GammaMax;
        if (c.GammaNegative) return s.GammaNegWeight * GammaMax;
        return 0;
    }
    /// <summary>
    /// At ConfidenceLevel 3 or higher the bonus is zero. Below that, a Complexity of 4 gives (6 −
    /// 4) × 0.5 = 1.0, and lower Complexity gives more.
    /// </summary>
    private static double ScoreComplexity(OptionsStrategy s, MarketCondition c)
        => c.ConfidenceLevel >= 3 ? 0 : (6 - s.Complexity) * 0.5;

    // ---- Execution Plan ----
    public StrategyExecutionPlan GenerateExecutionPlan(OptionsStrategy strategy, GreekExposureData data,
        MarketCondition? condition = null)
    {
        // With an empty chain FindATMStrike returns the underlying price and a step of 200, so
        // every level derived below is still defined.
        var (atmStrike, minSpacing) = FindATMStrike(data);
        // These one- and two-step levels are plain arithmetic from ATM and are not snapped to
        // listed strikes. With ATM 3000 and step 50 they are 3050, 2950, 3100 and 2900.
        decimal priceUp = atmStrike + minSpacing, priceDown = atmStrike - minSpacing;
        decimal otm2Up = atmStrike + minSpacing * 2, otm2Down = atmStrike - minSpacing * 2;
        // 真实行权价集合，邻近 OTM 四舍五入到最近的实际可选行权价
        var realStrikes = data.Rows.Select(r => r.StrikePrice).Distinct().OrderBy(s => s).ToList();
        // With an empty chain the target is returned unchanged. On an exact tie in distance, the
        // strike farther from ATM wins, so upper targets round up and lower targets round down.
        decimal NearestStrike(decimal val) => realStrikes.Count == 0
            ? val : realStrikes.OrderBy(s => Math.Abs(s - val)).ThenByDescending(s => Math.Abs(s - atmStrike)).First();
        // 从 data.Rows 派生，避免与实际行权价间隔不匹配
        decimal otm1Up = NearestStrike(atmStrike + minSpacing * 0.5m);
        // On an evenly spaced chain the half-step targets fall exactly between strikes, and the
        // tie rule pushes them outward. With ATM 3000 and step 50, the target 2975 resolves to
        // 2950 and the upper target 3025 resolves to 3050.
        decimal otm1Down = NearestStrike(atmStrike - minSpacing * 0.5m);
        // Example: ATM 3000 with step 50 gives a target of 3075. That tie resolves to 3100, the
        // strike farther from ATM.
        decimal otm3Up = NearestStrike(atmStrike + minSpacing * 1.5m);
        decimal otm3Down = NearestStrike(atmStrike - minSpacing * 1.5m);

        // Only the fields set by the matching case are filled. The typed specs stay as constructed
        // unless a case or the later risk steps replace them.
        var plan = new StrategyExecutionPlan();
        // The strategy id alone selects the leg layout and rule text; ids not listed fall to the
        // default case.
        switch (strategy.Id)
        {
            // With ATM 3000 and step 50, this case buys the 3050.00 call and takes profit by
            // 3100.00.
            case 1: plan.MonetizedGreek = "Delta + Gamma (方向性上涨收益)"; plan.StrikeLeg1 = $"{priceUp:F2} (虚值看涨)";
                plan.EntryDescription = $"买入行权价 {priceUp:F2} 的看涨期权";
                plan.ExitCondition = "Delta 升至 0.7+ (期权深度实值)，Gamma 转负";
                plan.TakeProfitRule = $"Delta 达到 0.7~0.8 或标的价格触及 {otm2Up:F2} 时止盈";
                plan.StopLossRule = "Delta 降至 0.15 以下(方向判断错误)或权利金亏损达 30% 止损";
                plan.TakeProfitSpec = new TypedRuleSpec { Condition = "delta", Operator = "gte", Threshold = 0.7m };
                // Apart from the case below that sets no specs, this is the only case that sets
                // typed specs, both on delta. If this StopLossSpec reports IsActive,
                // ApplyIvAwareRisk keeps it instead of adding its default premium stop.
                plan.StopLossSpec = new TypedRuleSpec { Condition = "delta", Operator = "lt", Threshold = 0.15m };
                break;
            case 2: plan.MonetizedGreek = "Delta + Gamma (方向性下跌收益)"; plan.StrikeLeg1 = $"{priceDown:F2} (虚值看跌)";
                plan.EntryDescription = $"买入行权价 {priceDown:F2} 的看跌期权";
                plan.ExitCondition = "Delta 低于 -0.7 (期权深度实值)，Gamma 转负";
                plan.TakeProfitRule = $"Delta 达到 -0.7~-0.8 或标的价格触及 {otm2Down:F2} 时止盈";
                plan.StopLossRule = "Delta 回升至 -0.15 以上(方向判断错误)或权利金亏损达 30% 止损";
                break;
            // StrikeLeg2 is assigned first and then interpolated into EntryDescription, so the
            // entry text carries its parenthesised annotation as well as the price.
            case 3: plan.MonetizedGreek = "Theta (赚取时间价值)"; plan.StrikeLeg1 = "持有标的"; plan.StrikeLeg2 = $"{otm1Up:F2} (附近值/轻度虚值看涨)";
                plan.EntryDescription = $"持有标的现货，同时卖出行权价 {plan.StrikeLeg2} 的看涨期权";
                plan.ExitCondition = "Theta 衰减至接近 0 (临近到期) 或标的价格接近卖出看涨行权价";
                plan.TakeProfitRule = $"权利金回收 70%+ 或到期前一周平仓，时间价值基本耗尽";
                plan.StopLossRule = $"标的价格涨破 {otm2Up:F2} (突破卖出行权价) 或跌幅超 5% 止损移仓";
                break;
            case 4: plan.MonetizedGreek = "Delta (方向性做空)"; plan.StrikeLeg1 = $"{atmStrike:F2} (平值看涨作为保护)";
                plan.EntryDescription = $"做空标的 + 买入行权价 {atmStrike:F2} 的看涨期权对冲";
                plan.ExitCondition = "Delta 低于 -0.6 (下行盈利确认)";
                plan.TakeProfitRule = $"Delta 达到 -0.7 或标的价格到达 {priceDown:F2} 时止盈";
                plan.StopLossRule = "Delta 回升至 -0.2 以上(标的上涨)，或看涨期权权利金亏损超 40% 止损";
                break;
            // Id 5 is a pure seller. ApplyIvAwareRisk later adds the IV rebound note and a −15%
            // premium stop, and ApplyTakeProfitRules adds a 12% premium take-profit spec.
            case 5: plan.MonetizedGreek = "Theta (时间价值收益)"; plan.StrikeLeg1 = $"{priceDown:F2} (虚值看跌)";
                plan.EntryDescription = $"卖出行权价 {priceDown:F2} 的看跌期权，收取权利金";
                plan.ExitCondition = "Theta 衰减至接近 0，时间价值基本耗尽";
                plan.TakeProfitRule = "权利金回收 70%+ 或到期前一周平仓";
                plan.StopLossRule = $"标的价格跌破 {otm2Down:F2} (进入亏损区) 或 Delta 绝对值超 0.25 止损";
                break;
            case 6: plan.MonetizedGreek = "Theta (时间价值收益)"; plan.StrikeLeg1 = $"{priceUp:F2} (虚值看涨)";
                plan.EntryDescription = $"卖出行权价 {priceUp:F2} 的看涨期权，收取权利金";
                plan.ExitCondition = "Theta 衰减至接近 0，时间价值基本耗尽";
                plan.TakeProfitRule = "权利金回收 70%+ 或到期前一周平仓";
                plan.StopLossRule = $"标的价格涨破 {otm2Up:F2} (进入亏损区) 或 Delta 绝对值超 0.25 止损";
                break;
            case 7: plan.MonetizedGreek = "Delta (方向性) + Theta (卖出腿时间价值)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (买入看涨)"; plan.StrikeLeg2 = $"{priceUp:F2} (卖出看涨)";
                plan.EntryDescription = $"买入行权价 {plan.StrikeLeg1} 看涨 + 卖出行权价 {plan.StrikeLeg2} 看涨";
                plan.ExitCondition = $"标的价格接近或超过卖出看涨行权价，Delta 收益接近上限";
                plan.TakeProfitRule = $"标的价格达到 {priceUp:F2} 附近时平仓，收益已达最大";
                plan.StopLossRule = $"标的价格跌破 {atmStrike:F2} (买入行权价) 或净权利金亏损达 50% 止损";
                break;
            case 8: plan.MonetizedGreek = "Theta (卖出腿时间价值)"; plan.StrikeLeg1 = $"{atmStrike:F2} (卖出看涨)"; plan.StrikeLeg2 = $"{priceUp:F2} (买入看涨保护)";
                plan.EntryDescription = $"卖出行权价 {plan.StrikeLeg1} 看涨 + 买入行权价 {plan.StrikeLeg2} 看涨保护";
                plan.ExitCondition = "Theta 衰减，卖出腿时间价值耗尽";
                plan.TakeProfitRule = "净权利金回收 70%+ 时平仓";
                plan.StopLossRule = $"标的价格涨破 {atmStrike:F2} 且 Delta 超 0.3 时止损";
                break;
            case 9: plan.MonetizedGreek = "Theta (卖出腿时间价值)"; plan.StrikeLeg1 = $"{atmStrike:F2} (卖出看跌)"; plan.StrikeLeg2 = $"{priceDown:F2} (买入看跌保护)";
                plan.EntryDescription = $"卖出行权价 {plan.StrikeLeg1} 看跌 + 买入行权价 {plan.StrikeLeg2} 看跌保护";
                plan.ExitCondition = "Theta 衰减，卖出腿时间价值耗尽";
                plan.TakeProfitRule = "净权利金回收 70%+ 时平仓";
                plan.StopLossRule = $"标的价格跌破 {atmStrike:F2} 且 Delta 绝对值超 0.3 时止损";
                break;
            case 10: plan.MonetizedGreek = "Delta (方向性) + Theta (卖出腿时间价值)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (买入看跌)"; plan.StrikeLeg2 = $"{priceDown:F2} (卖出看跌)";
                plan.EntryDescription = $"买入行权价 {plan.StrikeLeg1} 看跌 + 卖出行权价 {plan.StrikeLeg2} 看跌";
                plan.ExitCondition = $"标的价格跌破卖出看跌行权价，Delta 收益接近上限";
                plan.TakeProfitRule = $"标的价格达到 {priceDown:F2} 附近时平仓，收益已达最大";
                plan.StopLossRule = $"标的价格涨破 {atmStrike:F2} (买入行权价) 或净权利金亏损达 50% 止损";
                break;
            // Ids 11 and 12 share one layout, with both legs at the ATM strike in different
            // months.
            case 11: case 12: plan.MonetizedGreek = "Theta (近月时间衰减 > 远月) + Vega (波动率上升)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (近月卖出)"; plan.StrikeLeg2 = $"{atmStrike:F2} (远月买入)";
                plan.EntryDescription = $"卖出近月行权价 {atmStrike:F2} 的期权 + 买入远月同价期权";
                plan.ExitCondition = "近月到期时标的价格接近行权价，近月时间价值大幅衰减";
                plan.TakeProfitRule = "近月到期前 3–5 天平仓，近月 Theta 收益已兑现";
                plan.StopLossRule = $"标的价格大幅偏离行权价 2 档以上，或波动率意外下降 20% 以上止损";
                break;
            // Ids 13 and 14 are in PureBuyerIds, so the IV take-profit and stop-loss notes and a
            // −30% premium stop are appended afterwards.
            case 13: case 14: plan.MonetizedGreek = "Gamma (近期大幅波动) + Vega (波动率下降)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (近月买入)"; plan.StrikeLeg2 = $"{atmStrike:F2} (远月卖出)";
                plan.EntryDescription = $"买入近月行权价 {atmStrike:F2} 的期权 + 卖出远月同价期权";
                plan.ExitCondition = "近月期权 Gamma 大幅增加(标的大幅波动)";
                plan.TakeProfitRule = $"标的价格突破 {priceUp:F2} 或 {priceDown:F2} 时平仓，Gamma 收益兑现";
                plan.StopLossRule = "标的价格在行权价附近小幅波动，Gamma 未激活，亏损达 30% 止损";
                break;
            case 15: plan.MonetizedGreek = "Delta (方向性偏多) + Theta (出售近月时间价值)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (近月卖出看涨)"; plan.StrikeLeg2 = $"{priceDown:F2} (远月买入看涨)";
                plan.EntryDescription = $"卖出近月行权价 {plan.StrikeLeg1} 看涨 + 买入远月较低行权价 {plan.StrikeLeg2} 看涨";
                plan.ExitCondition = "近月到期时近月时间价值归零，远月仍有 Delta 敞口";
                plan.TakeProfitRule = "近月到期前平仓近月腿，保留远月看涨，标的价格上涨时 Delta 收益兑现";
                plan.StopLossRule = "标的价格大跌跌破远月买入行权价，Delta 转负，止损";
                break;
            case 16: plan.MonetizedGreek = "Delta (方向性偏空) + Theta (出售近月时间价值)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (近月卖出看跌)"; plan.StrikeLeg2 = $"{priceUp:F2} (远月买入看跌)";
                plan.EntryDescription = $"卖出近月行权价 {plan.StrikeLeg1} 看跌 + 买入远月较高行权价 {plan.StrikeLeg2} 看跌";
                plan.ExitCondition = "近月到期时近月时间价值归零，远月仍有 Delta 敞口";
                plan.TakeProfitRule = "近月到期前平仓近月腿，保留远月看跌，标的价格下跌时 Delta 收益兑现";
                plan.StopLossRule = "标的价格大涨涨破远月买入行权价，Delta 转正，止损";
                break;
            case 17: plan.MonetizedGreek = "Theta (卖出看涨时间价值抵消保护成本)";
                plan.StrikeLeg1 = "持有标的"; plan.StrikeLeg2 = $"{priceDown:F2} (买入看跌保护)"; plan.StrikeLeg3 = $"{priceUp:F2} (卖出看涨降低成本)";
                plan.EntryDescription = $"持有标的 + 买入行权价 {plan.StrikeLeg2} 看跌保护 + 卖出行权价 {plan.StrikeLeg3} 看涨降低成本";
                plan.ExitCondition = "临近到期或标的价格接近卖出看涨行权价";
                plan.TakeProfitRule = $"标的价格温和上涨至 {atmStrike:F2}~{priceUp:F2} 区间时，获利了结";
                plan.StopLossRule = $"标的价格跌破 {priceDown:F2} 保护行权价时，执行保护止损";
                break;
            // Ids 18 and 19 are pure buyers, so this text gains the IV high-zone take-profit note
            // and the IV pullback stop note after the switch.
            case 18: plan.MonetizedGreek = "Gamma + Vega (大幅波动收益，方向中性)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (平值看涨)"; plan.StrikeLeg2 = $"{atmStrike:F2} (平值看跌)";
                plan.EntryDescription = $"同时买入行权价 {atmStrike:F2} 的看涨和看跌期权";
                plan.ExitCondition = "Gamma 上升后回落(波动兑现)或 Delta 某侧超过 0.7(方向确认)";
                plan.TakeProfitRule = "任一侧 Delta 达到 0.7+ (大幅波动) 或总权利金翻倍时止盈";
                plan.StopLossRule = "Gamma 持续下降(波动率收缩)或权利金亏损达 40% 止损";
                break;
            case 19: plan.MonetizedGreek = "Gamma + Vega (大幅波动收益，成本更低)";
                plan.StrikeLeg1 = $"{priceUp:F2} (虚值看涨)"; plan.StrikeLeg2 = $"{priceDown:F2} (虚值看跌)";
                plan.EntryDescription = $"买入行权价 {plan.StrikeLeg1} 看涨 + 行权价 {plan.StrikeLeg2} 看跌";
                plan.ExitCondition = "Gamma 上升后回落(波动兑现)或 Delta 某侧超过 0.6";
                plan.TakeProfitRule = "任一侧 Delta 达到 0.6+ 或总权利金翻倍时止盈";
                plan.StopLossRule = "Gamma 持续下降(波动率收缩)或权利金亏损达 40% 止损";
                break;
            case 20: plan.MonetizedGreek = "Theta (高时间价值收益)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (平值看涨)"; plan.StrikeLeg2 = $"{atmStrike:F2} (平值看跌)";
                plan.EntryDescription = $"同时卖出行权价 {atmStrike:F2} 的看涨和看跌期权";
                plan.ExitCondition = "Theta 衰减至接近 0，或 Delta 某侧超 0.3 (方向突破)";
                plan.TakeProfitRule = "权利金回收 60%+ 时止盈，Theta 收益已大部分兑现";
                plan.StopLossRule = "任一侧 Delta 超 0.3 (标的大幅偏离)或波动率飙升 20% 止损";
                break;
            case 21: plan.MonetizedGreek = "Theta (时间价值收益，安全边际更大)";
                plan.StrikeLeg1 = $"{priceUp:F2} (虚值看涨)"; plan.StrikeLeg2 = $"{priceDown:F2} (虚值看跌)";
                plan.EntryDescription = $"卖出行权价 {plan.StrikeLeg1} 看涨 + 行权价 {plan.StrikeLeg2} 看跌";
                plan.ExitCondition = "Theta 衰减至接近 0，Delta 某侧超 0.2";
                plan.TakeProfitRule = "权利金回收 60%+ 时止盈";
                plan.StopLossRule = "任一侧 Delta 超 0.2 (标的大幅偏离)或波动率飙升 20% 止损";
                break;
            case 22: plan.MonetizedGreek = "Theta (窄区间时间价值收割)";
                plan.StrikeLeg1 = $"{otm1Down:F2} (买入看跌)"; plan.StrikeLeg2 = $"{atmStrike:F2} (卖出看跌)";
                plan.StrikeLeg3 = $"{atmStrike:F2} (卖出看涨)"; plan.StrikeLeg4 = $"{otm1Up:F2} (买入看涨)";
                plan.EntryDescription = $"买入低行权价 {plan.StrikeLeg1} 看跌 + 卖出中间价 {plan.StrikeLeg2}/{plan.StrikeLeg3} + 买入高行权价 {plan.StrikeLeg4} 看涨";
                plan.ExitCondition = "Theta 衰减，标的价格在中间区间";
                plan.TakeProfitRule = "权利金回收 60%+ 或到期前 5 天平仓";
                plan.StopLossRule = $"标的价格突破 {plan.StrikeLeg1} 或 {plan.StrikeLeg4} 时止损";
                break;
            case 23: plan.MonetizedGreek = "Theta (宽区间时间价值收割)";
                plan.StrikeLeg1 = $"{otm3Down:F2} (买入看跌)"; plan.StrikeLeg2 = $"{otm1Down:F2} (卖出看跌)";
                plan.StrikeLeg3 = $"{otm1Up:F2} (卖出看涨)"; plan.StrikeLeg4 = $"{otm3Up:F2} (买入看涨)";
                plan.EntryDescription = $"买入 {plan.StrikeLeg1} 看跌 + 卖出 {plan.StrikeLeg2} 看跌 + 卖出 {plan.StrikeLeg3} 看涨 + 买入 {plan.StrikeLeg4} 看涨";
                plan.ExitCondition = "Theta 衰减，标的价格在中间区间";
                plan.TakeProfitRule = "权利金回收 60%+ 时止盈";
                plan.StopLossRule = $"标的价格突破 {plan.StrikeLeg1} 或 {plan.StrikeLeg4} 时止损";
                break;
            case 24: case 25: plan.MonetizedGreek = "Gamma + Vega (大幅波动收益)";
                // The outer legs use ATM ± one step directly, while the take-profit text uses the
                // snapped half-step levels.
                plan.StrikeLeg1 = $"{atmStrike - minSpacing:F2} (卖出看涨/看跌)";
                plan.StrikeLeg2 = $"{atmStrike:F2} (买入 2 份)";
                plan.StrikeLeg3 = $"{atmStrike + minSpacing:F2} (卖出)";
                plan.EntryDescription = $"卖出 {plan.StrikeLeg1} + 买入 2 份 {plan.StrikeLeg2} + 卖出 {plan.StrikeLeg3}";
                plan.ExitCondition = "Gamma 大幅上升(标的大幅波动突破)";
                plan.TakeProfitRule = $"标的价格突破 {otm1Up:F2} 或 {otm1Down:F2} 时止盈，Gamma 收益兑现";
                plan.StopLossRule = "标的价格在行权价附近小幅波动，亏损达 40% 止损";
                break;
            case 26: case 29: plan.MonetizedGreek = "Theta (时间价值收益) + 温和方向";
                plan.StrikeLeg1 = $"{atmStrike:F2} (买入)"; plan.StrikeLeg2 = $"{priceUp:F2} (卖出×2)";
                plan.EntryDescription = $"买入行权价 {plan.StrikeLeg1} + 卖出行权价 {plan.StrikeLeg2}×2";
                plan.ExitCondition = "标的价格在卖出行权价附近，Theta 收益最大化";
                plan.TakeProfitRule = "标的价格接近卖出腿行权价时平仓";
                plan.StopLossRule = $"标的价格突破卖出腿行权价 2 档以上时止损(无限亏损风险)";
                break;
            case 27: case 28: plan.MonetizedGreek = "Delta (方向性收益) + Gamma (突破收益)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (卖出)"; plan.StrikeLeg2 = $"{priceUp:F2} (买入×2)";
                plan.EntryDescription = $"卖出行权价 {plan.StrikeLeg1} + 买入行权价 {plan.StrikeLeg2}×2";
                plan.ExitCondition = "Delta 大幅移动(标的大幅波动)";
                plan.TakeProfitRule = "标的价格大幅突破时，Gamma 收益兑现";
                plan.StopLossRule = "标的价格在卖出腿附近小幅波动，亏损达 40% 止损";
                break;
            case 30: plan.MonetizedGreek = "Delta + Gamma (上涨杠杆收益)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (卖出 1 份看涨)"; plan.StrikeLeg2 = $"{priceUp:F2} (买入 2 份看涨)";
                plan.EntryDescription = $"卖出 {plan.StrikeLeg1} 看涨×1 + 买入 {plan.StrikeLeg2} 看涨×2";
                plan.ExitCondition = $"Delta 收益接近翻倍(标的大涨)";
                plan.TakeProfitRule = $"标的价格达到 {otm2Up:F2} 时止盈，Delta 杠杆收益兑现";
                plan.StopLossRule = $"标的价格在卖出腿附近小幅震荡亏损达 30% 止损";
                break;
            case 31: plan.MonetizedGreek = "Delta + Gamma (下跌杠杆收益)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (卖出 1 份看跌)"; plan.StrikeLeg2 = $"{priceDown:F2} (买入 2 份看跌)";
                plan.EntryDescription = $"卖出 {plan.StrikeLeg1} 看跌×1 + 买入 {plan.StrikeLeg2} 看跌×2";
                plan.ExitCondition = $"Delta 收益接近翻倍(标的大跌)";
                plan.TakeProfitRule = $"标的价格达到 {otm2Down:F2} 时止盈";
                plan.StopLossRule = $"标的价格在卖出腿附近小幅震荡亏损达 30% 止损";
                break;
            case 32: case 34: plan.MonetizedGreek = "Theta (区间内时间价值收益)";
                plan.StrikeLeg1 = $"{otm3Down:F2} (买入)"; plan.StrikeLeg2 = $"{otm1Down:F2} (卖出)";
                plan.StrikeLeg3 = $"{otm1Up:F2} (卖出)"; plan.StrikeLeg4 = $"{otm3Up:F2} (买入)";
                plan.EntryDescription = $"买入 {plan.StrikeLeg1} + 卖出 {plan.StrikeLeg2} + 卖出 {plan.StrikeLeg3} + 买入 {plan.StrikeLeg4}";
                plan.ExitCondition = "Theta 衰减，标的价格在中间区间";
                plan.TakeProfitRule = "权利金回收 60%+ 时止盈";
                plan.StopLossRule = $"标的价格突破 {plan.StrikeLeg1} 或 {plan.StrikeLeg4} 时止损";
                break;
            case 33: case 35: plan.MonetizedGreek = "Gamma + Vega (大幅波动突破收益)";
                plan.StrikeLeg1 = $"{atmStrike - minSpacing:F2} (卖出外侧)"; plan.StrikeLeg2 = $"{atmStrike:F2} (买入内侧)";
                // Only two legs are stored; the third, ATM plus one step, appears only in
                // EntryDescription.
                plan.EntryDescription = $"卖出外侧 {plan.StrikeLeg1} + 买入内侧 {plan.StrikeLeg2}×2 + 卖出对侧 {atmStrike + minSpacing:F2}";
                plan.ExitCondition = "Delta 大幅移动(价格突破)";
                plan.TakeProfitRule = "标的价格突破外侧时止盈";
                plan.StopLossRule = "标的价格在中间区间波动亏损达 40% 止损";
                break;
            case 36: case 37: plan.MonetizedGreek = "Gamma + Vega (大幅波动风险有限)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (买入跨式)"; plan.StrikeLeg2 = $"{atmStrike - minSpacing:F2} (卖出看跌)";
                plan.StrikeLeg3 = $"{atmStrike + minSpacing:F2} (卖出看涨)";
                plan.EntryDescription = $"买入行权价 {atmStrike:F2} 看涨+看跌 + 卖出更虚值 {plan.StrikeLeg2} 看跌 + {plan.StrikeLeg3} 看涨";
                plan.ExitCondition = "Gamma 上升后回落(波动兑现)";
                plan.TakeProfitRule = "总权利金翻倍或 Delta 任一侧超 0.6 时止盈";
                plan.StopLossRule = "Gamma 持续下降或权利金亏损达 40% 止损";
                break;
            case 38: plan.MonetizedGreek = "Gamma + Vega (偏多向大幅波动)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (看跌×1)"; plan.StrikeLeg2 = $"{atmStrike:F2} (看涨×2)";
                plan.EntryDescription = $"买入行权价 {atmStrike:F2} 看跌×1 + 看涨×2";
                plan.ExitCondition = "Delta 偏多超 0.8 (上涨确认)";
                plan.TakeProfitRule = $"标的价格达到 {otm2Up:F2} 或 Delta 超 0.8 时止盈";
                plan.StopLossRule = "标的价格下跌，总权利金亏损达 40% 止损";
                break;
            case 39: plan.MonetizedGreek = "Gamma + Vega (偏空向大幅波动)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (看跌×2)"; plan.StrikeLeg2 = $"{atmStrike:F2} (看涨×1)";
                plan.EntryDescription = $"买入行权价 {atmStrike:F2} 看跌×2 + 看涨×1";
                plan.ExitCondition = "Delta 偏空超 -0.8 (下跌确认)";
                plan.TakeProfitRule = $"标的价格达到 {otm2Down:F2} 或 Delta 超 -0.8 时止盈";
                plan.StopLossRule = "标的价格上涨，总权利金亏损达 40% 止损";
                break;
            case 40: plan.MonetizedGreek = "Delta (方向性收益，模拟做多)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (买入看涨)"; plan.StrikeLeg2 = $"{atmStrike:F2} (卖出看跌)";
                plan.EntryDescription = $"买入行权价 {atmStrike:F2} 看涨 + 卖出行权价 {atmStrike:F2} 看跌";
                plan.ExitCondition = "Delta 接近 1.0 (模拟期货多头)";
                plan.TakeProfitRule = $"标的价格达到 {otm2Up:F2} 或 Delta 接近 1.0 时止盈";
                plan.StopLossRule = $"标的价格跌破 {priceDown:F2} 时止损，Delta 转负";
                break;
            case 41: plan.MonetizedGreek = "Delta (方向性收益，模拟做空)";
                plan.StrikeLeg1 = $"{atmStrike:F2} (卖出看涨)"; plan.StrikeLeg2 = $"{atmStrike:F2} (买入看跌)";
                plan.EntryDescription = $"卖出行权价 {atmStrike:F2} 看涨 + 买入行权价 {atmStrike:F2} 看跌";
                plan.ExitCondition = "Delta 接近 -1.0 (模拟期货空头)";
                plan.TakeProfitRule = $"标的价格达到 {otm2Down:F2} 或 Delta 接近 -1.0 时止盈";
                plan.StopLossRule = $"标的价格涨破 {priceUp:F2} 时止损，Delta 转正";
                break;
            case 42: plan.MonetizedGreek = "Delta (方向性偏多，有缓冲区间)";
                plan.StrikeLeg1 = $"{otm1Down:F2} (卖出看跌)"; plan.StrikeLeg2 = $"{otm1Up:F2} (买入看涨)";
                plan.EntryDescription = $"卖出行权价 {plan.StrikeLeg1} 看跌 + 买入行权价 {plan.StrikeLeg2} 看涨";
                plan.ExitCondition = "Delta 偏多超 0.5 (上涨确认)";
                plan.TakeProfitRule = $"标的价格达到 {otm2Up:F2} 时止盈";
                plan.StopLossRule = $"标的价格跌破 {plan.StrikeLeg1} 时止损";
                break;
            case 43: plan.MonetizedGreek = "Delta (方向性偏空，有缓冲区间)";
                plan.StrikeLeg1 = $"{otm1Up:F2} (卖出看涨)"; plan.StrikeLeg2 = $"{otm1Down:F2} (买入看跌)";
                plan.EntryDescription = $"卖出行权价 {plan.StrikeLeg1} 看涨 + 买入行权价 {plan.StrikeLeg2} 看跌";
                plan.ExitCondition = "Delta 偏空超 -0.5 (下跌确认)";
                plan.TakeProfitRule = $"标的价格达到 {otm2Down:F2} 时止盈";
                plan.StopLossRule = $"标的价格涨破 {plan.StrikeLeg1} 时止损";
                break;
            case 44: plan.MonetizedGreek = "Theta (时间价值收益) + 温和看涨";
                plan.StrikeLeg1 = $"{atmStrike:F2} (买入看涨×1)"; plan.StrikeLeg2 = $"{priceUp:F2} (卖出看涨×2)";
                plan.EntryDescription = $"买入行权价 {plan.StrikeLeg1} 看涨×1 + 卖出行权价 {plan.StrikeLeg2} 看涨×2";
                plan.ExitCondition = $"标的价格在卖出行权价附近，Theta 收益最大化";
                plan.TakeProfitRule = $"标的价格达到 {priceUp:F2} 附近时平仓";
                plan.StopLossRule = $"标的价格大涨突破 {otm2Up:F2} (无限亏损风险)时强制止损";
                break;
            case 45: plan.MonetizedGreek = "Theta (时间价值收益) + 温和看跌";
                plan.StrikeLeg1 = $"{atmStrike:F2} (买入看跌×1)"; plan.StrikeLeg2 = $"{priceDown:F2} (卖出看跌×2)";
                plan.EntryDescription = $"买入行权价 {plan.StrikeLeg1} 看跌×1 + 卖出行权价 {plan.StrikeLeg2} 看跌×2";
                plan.ExitCondition = $"标的价格在卖出行权价附近，Theta 收益最大化";
                plan.TakeProfitRule = $"标的价格达到 {priceDown:F2} 附近时平仓";
                plan.StopLossRule = $"标的价格大跌突破 {otm2Down:F2} (巨额亏损风险)时强制止损";
                break;
            // Unknown ids take their entry text from strategy.Construction and get generic exit
            // rules.
            default: plan.MonetizedGreek = "待分析"; plan.EntryDescription = strategy.Construction;
                plan.ExitCondition = "跟踪 Greek 变化，当主要 Greek 逆转时平仓";
                plan.TakeProfitRule = "盈利达预期目标时止盈"; plan.StopLossRule = "亏损达 20% 时止损";
                break;
        }
        // 所有 case 返回前都走完环境风控
        ApplyIvAwareRisk(plan, strategy, condition);
        // The order matters: ApplyIvAwareRisk runs first, so its IV notes come before any default
        // take-profit suffix. PureBuyerIds shares no id with the set in ApplyTakeProfitRules, so a
        // buyer never receives the default take-profit spec.
        ApplyTakeProfitRules(plan, strategy);
        return plan;
    }

    /// <summary>
    /// 为缺少结构化止盈规则的策略补齐默认止盈:
    /// 裸卖 (NakedShortIds) premium_pct ≥ 8%, 其他 ≥ 12%.
    /// 已有显式 TakeProfitSpec 时不覆盖.
    /// </summary>
    private static void ApplyTakeProfitRules(StrategyExecutionPlan plan, OptionsStrategy strategy)
    {
        // This set is rebuilt on each call. Strategies outside it keep whatever TakeProfitSpec
        // their case left.
        var expectBuyerIds = new HashSet<int> { 3, 5, 6, 7, 8, 9, 10, 11, 12, 15, 16, 17, 20, 21, 22, 23, 44, 45 };
        if (!expectBuyerIds.Contains(strategy.Id)) return;

        // 已有显式 Spec => 跳过
        if (plan.TakeProfitSpec.IsActive) return;

        // Only ids 20 and 21 get the tighter 8% threshold; every other listed id gets 12%.
        bool isShortStraddle = NakedShortIds.Contains(strategy.Id);
        plan.TakeProfitSpec = new TypedRuleSpec
        {
            Condition = "premium_pct",
            Operator = "gte",
            Threshold = isShortStraddle ? 8m : 12m,
        };
        // The text suffix is added only to a non-empty rule that does not already contain the
        // marker phrase. The typed spec above is set either way.
        if (!string.IsNullOrEmpty(plan.TakeProfitRule) && !plan.TakeProfitRule.Contains("收益到位即止盈"))
        {
            plan.TakeProfitRule += isShortStraddle
                ? "（策略盈亏达入场占用8% 即止盈）"
                : "（策略盈亏达入场占用12% 即止盈）";
        }
    }

    /// <summary>
    /// 环境风控加严 — 对纯买方/纯卖方策略追加出场规则:
    ///   纯买方: 止盈追加 "IV 升入高位区"; 止损追加 "IV 自入场回落"; 默认止损 premium_pct ≤ -30%
    ///   纯卖方: 止损追加 "IV 反弹"; 默认止损 premium_pct ≤ -15% (裸卖 -10%)
    /// 有 IV 百分位时在止损规则后注明当前 IV 环境.
    /// </summary>
    private static void ApplyIvAwareRisk(StrategyExecutionPlan plan, OptionsStrategy strategy, MarketCondition? condition)
    {
        // Strategies in neither set get no IV notes and no default stop spec, and they return
        // before the current-IV note at the end.
        bool isBuyer = PureBuyerIds.Contains(strategy.Id);
        bool isSeller = PureSellerIds.Contains(strategy.Id);
        if (!isBuyer && !isSeller) return;

        if (isBuyer)
        {
            // The guard phrase is part of the appended note, so a second call on the same plan
            // does not add this note again.
            if (!string.IsNullOrEmpty(plan.TakeProfitRule) && !plan.TakeProfitRule.Contains("IV 升入"))
                plan.TakeProfitRule += "；IV 升入高位区(>65%)时获利了结（卖在高位）";
            // The stop-loss note is appended only to a non-empty rule that lacks the guard phrase.
            if (!string.IsNullOrEmpty(plan.StopLossRule) && !plan.StopLossRule.Contains("IV 回落"))
                plan.StopLossRule += "；IV 自入场回落 15%+ 时离场（即使方向还对）";
            // 买方权利金亏损 30% 时硬性平仓
            if (!plan.StopLossSpec.IsActive)
                plan.StopLossSpec = new TypedRuleSpec
                {
                    Condition = "premium_pct",
                    Operator = "lte",
                    Threshold = -30m,
                };
        }
        else if (isSeller)
        {
            // The guard phrase is contained in the appended note, so repeating the call on the
            // same plan leaves a single copy.
            if (!string.IsNullOrEmpty(plan.StopLossRule) && !plan.StopLossRule.Contains("IV 反弹"))
                plan.StopLossRule += "；IV 反弹 15%+ 时离场/移仓（防波动率反扑）";
            // 裸卖 (跨式/宽跨式) 止损阈值收紧到 -10%
            bool isNakedShort = NakedShortIds.Contains(strategy.Id);
            // Example: ids 20 and 21 get a premium stop at −10%, and ids 5 and 6 get one at −15%,
            // unless a stop spec is already active.
            if (!plan.StopLossSpec.IsActive)
                plan.StopLossSpec = new TypedRuleSpec
                {
                    Condition = "premium_pct",
                    Operator = "lte",
                    Threshold = isNakedShort ? -10m : -15m,
                };
        }

        // 仅当 condition 可用时注入当前 IV 环境
        if (condition != null)
        {
            // Example: a percentile of 72.4 with IsIvRich true appends "（当前IV 高位 72%）", because F0
            // rounds to a whole number.
            if (condition.IvPercentile.HasValue && !string.IsNullOrEmpty(plan.StopLossRule))
            {
                // Rich takes precedence over cheap if both flags are true.
                string ctx = condition.IsIvRich ? "IV 高位" : condition.IsIvCheap ? "IV 低位" : "IV 中性";
                plan.StopLossRule += $"（当前{ctx} {condition.IvPercentile.Value:F0}%）";
            }
        }
    }

    /// <summary>
    /// 从期权链数据中找出真实的 ATM 行权价和最小行权价间距
    /// </summary>
    private static (decimal atmStrike, decimal minSpacing) FindATMStrike(GreekExposureData data)
    {
        // Returning here keeps the strikes[0] access below valid.
        if (data.Rows.Count == 0)
            return (data.UnderlyingPrice, 200); // Fallback: use underlying price, default step

        // Rows are sorted by strike with duplicates kept. Rows that share a strike therefore
        // produce zero gaps, which are dropped below.
        var strikes = data.Rows.OrderBy(r => r.StrikePrice).ToList();
        
        // Find ATM (closest to underlying price)
        decimal atmStrike = strikes[0].StrikePrice;
        decimal minDiff = Math.Abs(strikes[0].StrikePrice - data.UnderlyingPrice);
        foreach (var row in strikes)
        {
            var diff = Math.Abs(row.StrikePrice - data.UnderlyingPrice);
            // The strict comparison keeps the first closest strike, so on an equal distance the
            // lower strike wins. Underlying 3025 with strikes 3000 and 3050 selects 3000.
            if (diff < minDiff) { minDiff = diff; atmStrike = row.StrikePrice; }
        }

        // Find the most common non-zero gap between adjacent strikes
        decimal step = 200; // Default fallback
        if (strikes.Count >= 2)
        {
            var diffs = new List<decimal>();
            // Only the first 50 sorted rows are examined, giving at most 49 gaps, so spacing
            // further up a long chain does not affect the step.
            for (int i = 1; i < Math.Min(strikes.Count, 50); i++)
            {
                var d = strikes[i].StrikePrice - strikes[i - 1].StrikePrice;
                if (d > 0) diffs.Add(d);
            }
            if (diffs.Count > 0)
            {
                // The most frequent gap wins. On a count tie GroupBy keeps first-seen order and
                // OrderByDescending is stable, so the tied gap seen first among the lowest strikes
                // is chosen.
                step = diffs.GroupBy(d => d).OrderByDescending(g => g.Count()).First().Key;
                
                // Smart rounding: snap to the nearest clean multiple only when that value is a real gap
                var cleanSteps = new decimal[] { 1, 2, 5, 10, 20, 25, 50, 100, 200, 500, 1000, 2000, 5000, 10000 };
                // Example: a mode of 48 snaps to 50 when 50 is also a listed gap. A mode of 22.5 is
                // equally far from 20 and 25, and the earlier entry, 20, is the candidate.
                var cleanStep = cleanSteps.OrderBy(n => Math.Abs(n - step)).First();
                // If the nearest clean value was never observed as an actual gap, the raw mode
                // stays; a mode of 48 with no 50 gap remains 48.
                if (diffs.Contains(cleanStep)) step = cleanStep;
            }
        }

        // The step stays 200 when there is only one row or every examined gap is zero.
        return (atmStrike, step);
    }
}

/*
 * Decides whether a position-closing rule fires for one position snapshot. It returns the flag, a
 * reason and the compared values. Evaluate turns the rule's condition type into a number taken
 * from the position and applies the operator. Trailing rules and cross operators go to helpers
 * that keep per-position state in two static concurrent dictionaries. Because that state outlives
 * calls, those rules only work when the same position is evaluated repeatedly over time.
 * ClearCache drops a position's state.
 */
using System.Collections.Concurrent;
using Futures.Core.Models;

namespace Futures.Core.Services;

/// <summary>
/// 平仓规则评估器。
/// 输入：一条规则 + 一个持仓快照 → 输出：是否触发 + 说明。
/// 追踪止盈与交叉检测的状态保存在线程安全的并发字典中。
/// </summary>
public static class StopRuleEvaluator
{
    /// <summary>
    /// 追踪止盈缓存：键为持仓 ID。
    /// </summary>
    private static readonly ConcurrentDictionary<int, decimal> PeakCache = new();

    /// <summary>
    /// 交叉检测缓存：键为 (持仓ID, 规则签名)。
    /// </summary>
    private static readonly ConcurrentDictionary<(int, string), decimal> PrevValueCache = new();

    /// <summary>
    /// 评估一条规则是否应触发。
    /// </summary>
    public static StopRuleEvaluation Evaluate(StopRule rule, TradingPosition pos)
    {
        if (rule.ConditionType == "none")
        {
            return new StopRuleEvaluation { IsTriggered = false };
        }

        decimal currentValue;
        switch (rule.ConditionType)
        {
            case "pnl_percent":
                currentValue = pos.PnLPercent;
                break;
            case "pnl_absolute":
                currentValue = pos.PnLAbsolute;
                break;
            case "delta":
                if (!pos.LiveDelta.HasValue)
                {
                    return NotEvaluable($"希腊值缺失（LiveDelta 无值），规则 {rule.ConditionType} 跳过评估");
                }
                // Greeks are compared by magnitude, so a threshold of 0.5 fires for delta -0.6 as
                // well as 0.6. A missing greek yields a non-triggered result carrying a reason
                // instead of a value.
                currentValue = Math.Abs(pos.LiveDelta.Value);
                break;
            case "gamma":
                if (!pos.LiveGamma.HasValue)
                {
                    return NotEvaluable($"希腊值缺失（LiveGamma 无值），规则 {rule.ConditionType} 跳过评估");
                }
                currentValue = Math.Abs(pos.LiveGamma.Value);
                break;
            case "theta":
                if (!pos.LiveTheta.HasValue)
                {
                    return NotEvaluable($"希腊值缺失（LiveTheta 无值），规则 {rule.ConditionType} 跳过评估");
                }
                currentValue = Math.Abs(pos.LiveTheta.Value);
                break;
            case "iv":
                if (!pos.LiveImpliedVolatility.HasValue)
                {
                    return NotEvaluable($"希腊值缺失（LiveIV 无值），规则 {rule.ConditionType} 跳过评估");
                }
                // Implied volatility is multiplied by 100 before comparison, so the threshold must
                // be given on that scaled value.
                currentValue = pos.LiveImpliedVolatility.Value * 100;
                break;
            case "premium_pct":
                // premium_pct reads the same PnLPercent as pnl_percent.
                currentValue = pos.PnLPercent;
                break;
            case "trailing_pnl_percent":
                return EvaluateTrailingStop(rule, pos);
            case "fixed_price":
                // 当前价格触达固定止盈价格（多头当前价 >= 阈值，空头当前价 <= 阈值）
                bool isLong = pos.Direction == "看多" || pos.Direction == "BUY" || pos.Direction == "LONG";
                bool isShort = pos.Direction == "看空" || pos.Direction == "SELL" || pos.Direction == "SHORT";
                // Each side is recognized from three spellings. Anything else is refused because
                // the price comparison flips with direction.
                if (!isLong && !isShort)
                {
                    return NotEvaluable($"未知持仓方向（{pos.Direction}），fixed_price 规则跳过评估");
                }
                if (isLong && pos.CurrentPrice >= rule.Threshold)
                {
                    return new StopRuleEvaluation
                    {
                        IsTriggered = true,
                        Reason = $"价格触及止盈目标 {rule.Threshold:F2} (当前 {pos.CurrentPrice:F2})",
                        CurrentValue = pos.CurrentPrice,
                        Threshold = rule.Threshold,
                    };
                }
                if (isShort && pos.CurrentPrice <= rule.Threshold)
                {
                    return new StopRuleEvaluation
                    {
                        IsTriggered = true,
                        Reason = $"价格触及止盈目标 {rule.Threshold:F2} (当前 {pos.CurrentPrice:F2})",
                        CurrentValue = pos.CurrentPrice,
                        Threshold = rule.Threshold,
                    };
                }
                return new StopRuleEvaluation
                {
                    IsTriggered = false,
                    CurrentValue = pos.CurrentPrice,
                    Threshold = rule.Threshold,
                };
            // Unrecognized condition types, like "none", are treated as not triggered, with no
            // value or reason.
            default:
                return new StopRuleEvaluation { IsTriggered = false };
        }

        // Cross operators need the previous value and go to the stateful helper. An operator
        // matching neither form makes the switch yield false.
        if (rule.Operator == "cross_above" || rule.Operator == "cross_below")
        {
            return EvaluateCross(rule, pos, currentValue);
        }

        bool triggered = rule.Operator switch
        {
            "gte" => currentValue >= rule.Threshold,
            "gt" => currentValue > rule.Threshold,
            "lte" => currentValue <= rule.Threshold,
            "lt" => currentValue < rule.Threshold,
            _ => false,
        };

        if (triggered)
        {
            return new StopRuleEvaluation
            {
                IsTriggered = true,
                Reason = $"{rule.Description} (当前值={currentValue:F2}, 阈值={rule.Threshold})",
                CurrentValue = currentValue,
                Threshold = rule.Threshold,
            };
        }

        return new StopRuleEvaluation { IsTriggered = false, CurrentValue = currentValue };
    }

    /// <summary>
    /// 从旧格式规则字符串解析规则并评估。
    /// </summary>
    public static StopRuleEvaluation EvaluateLegacy(string legacyRule, TradingPosition pos)
    {
        var rule = StopRule.ParseFromLegacy(legacyRule);
        return Evaluate(rule, pos);
    }

    /// <summary>
    /// 从 TypedRuleSpec 构建一个可评估的 StopRule。
    /// </summary>
    public static StopRule BuildTypedRule(TypedRuleSpec spec, string ruleType, string description = "")
    {
        return spec.ToStopRule(ruleType, description);
    }

    /// <summary>
    /// 评估一个规则列表，返回"第一个"被触发的规则及其说明。
    /// 多条规则为 OR 逻辑 —— 任意一条命中即返回。
    /// </summary>
    public static StopRuleEvaluation EvaluateAll(IEnumerable<StopRule> rules, TradingPosition pos)
    {
        foreach (var r in rules)
        {
            var e = Evaluate(r, pos);
            // Rules are checked in the given order and evaluation stops at the first hit. Later
            // rules are not evaluated on that call, so their cross and trailing state is not
            // updated.
            if (e.IsTriggered) return e;
        }
        return new StopRuleEvaluation { IsTriggered = false };
    }

    // ---- 追踪止盈 ----

    private static StopRuleEvaluation EvaluateTrailingStop(StopRule rule, TradingPosition pos)
    {
        // Without both activation and distance the rule can never fire.
        if (!rule.TrailingActivation.HasValue || !rule.TrailingDistance.HasValue)
        {
            // 参数不完整 → 不评估（防止 null.Value 异常）
            return new StopRuleEvaluation { IsTriggered = false };
        }
        // While below activation and not yet activated, the peak is overwritten with the current PnL.
        // Once a peak at or above activation is recorded, tracking continues even below activation.
        if (pos.PnLPercent < rule.TrailingActivation.Value
            && !(PeakCache.TryGetValue(pos.Id, out decimal prevPeak) && prevPeak >= rule.TrailingActivation.Value))
        {
            // Before activation the stored peak just mirrors the latest PnL, so no earlier higher
            // value lingers.
            PeakCache[pos.Id] = pos.PnLPercent;
            return new StopRuleEvaluation
            {
                IsTriggered = false,
                CurrentValue = pos.PnLPercent,
                Threshold = rule.TrailingActivation.Value,
            };
        }

        // From activation on, the peak only rises. Example with activation 10 and distance 3: PnL
        // 12 stores peak 12, and PnL 15 raises it to 15. PnL 11 then gives a drawback of 4, which
        // is at least 3 and triggers.
        PeakCache.AddOrUpdate(pos.Id, pos.PnLPercent, (_, oldPeak) =>
            pos.PnLPercent > oldPeak ? pos.PnLPercent : oldPeak);

        decimal peak = PeakCache[pos.Id];
        decimal drawback = peak - pos.PnLPercent;

        if (drawback >= rule.TrailingDistance.Value)
        {
            return new StopRuleEvaluation
            {
                IsTriggered = true,
                Reason = $"移动止盈触发: 峰值 {peak:F1}% 回撤 {drawback:F1}% (距离={rule.TrailingDistance}%)",
                CurrentValue = drawback,
                Threshold = rule.TrailingDistance.Value,
            };
        }

        return new StopRuleEvaluation
        {
            IsTriggered = false,
            CurrentValue = drawback,
            Threshold = rule.TrailingDistance.Value,
        };
    }

    // ---- 交叉检测 ----

    private static StopRuleEvaluation EvaluateCross(StopRule rule, TradingPosition pos, decimal currentValue)
    {
        // The key includes condition type, operator and threshold, so differing rules on one
        // position track separate previous values.
        var key = (pos.Id, $"{rule.ConditionType}:{rule.Operator}:{rule.Threshold}");

        // The first sighting only records the value and cannot trigger, since a crossing needs a
        // before and an after.
        if (!PrevValueCache.TryGetValue(key, out decimal prevValue))
        {
            PrevValueCache[key] = currentValue;
            return new StopRuleEvaluation { IsTriggered = false, CurrentValue = currentValue };
        }

        bool crossed;
        if (rule.Operator == "cross_above")
        {
            // The value must move from strictly below the threshold to at or above it. With
            // threshold 50, 48 then 52 triggers, while 52 then 55 does not.
            crossed = prevValue < rule.Threshold && currentValue >= rule.Threshold;
        }
        else
        {
            crossed = prevValue > rule.Threshold && currentValue <= rule.Threshold;
        }

        // The value is stored whether or not a crossing occurred, so a crossing fires once until
        // the value returns to the other side.
        PrevValueCache[key] = currentValue;

        if (crossed)
        {
            return new StopRuleEvaluation
            {
                IsTriggered = true,
                Reason = $"{rule.Description} ({rule.Operator} 穿越 {rule.Threshold:F2}，当前 {currentValue:F2})",
                CurrentValue = currentValue,
                Threshold = rule.Threshold,
            };
        }

        return new StopRuleEvaluation { IsTriggered = false, CurrentValue = currentValue };
    }

    /// <summary>
    /// 清除某个持仓的缓存状态（例如持仓被清零时）。
    /// </summary>
    public static void ClearCache(int positionId)
    {
        PeakCache.TryRemove(positionId, out _);
        // Every cross entry for the position is removed, whichever rule created it.
        foreach (var key in PrevValueCache.Keys.Where(k => k.Item1 == positionId).ToList())
        {
            PrevValueCache.TryRemove(key, out _);
        }
    }

    private static StopRuleEvaluation NotEvaluable(string reason)
    {
        return new StopRuleEvaluation { IsTriggered = false, Reason = reason };
    }
}

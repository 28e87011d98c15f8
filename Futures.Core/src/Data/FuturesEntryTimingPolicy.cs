/*
 * Grades how far the current price has already run past a strategy's planned entry in the trade's
 * direction, in ATR14 units, and returns a grade, a 0–10 score, a note and a chase flag. Evaluate
 * keeps no state, and a null result means no grade applies.
 */
namespace Futures.Core.Data;

/// <summary>
/// 策略级点位纪律：用最佳匹配策略的计划入场价复核入场时机。
/// 顺方向已越过计划入场价的距离以 ATR14 衡量：
///   未越过或 ≤ 0.5 ATR → 优(10)；≤ 1 ATR → 良(8)；未到追单阈值 → 良(6)；超过阈值 → 慎(2)，判为追单。
/// 追单阈值：趋势跟踪 / 事件驱动类顺势策略 2 ATR，其余（反转、波段、分批建仓）1.5 ATR。
/// 方向不明、套利类（无单一入场价）或缺少价格 / ATR 时返回 null，调用方保留原评估。
/// </summary>
public static class FuturesEntryTimingPolicy
{
    public sealed class TimingResult
    {
        /// <summary>时机等级：优 / 良 / 慎</summary>
        public string Score { get; init; } = "";
        /// <summary>时机分（0–10）</summary>
        public double ScoreValue { get; init; }
        public string Note { get; init; } = "";
        public bool IsChase { get; init; }
        /// <summary>追单警告文本（非追单时为空）</summary>
        public string ChaseText { get; init; } = "";
    }

    public static TimingResult? Evaluate(string direction, string category, decimal plannedEntryPrice,
        decimal underlyingPrice, decimal? atr14)
    {
        var isLong = direction == "看多";
        if (!isLong && direction != "看空") return null;
        if (category == "套利") return null;
        // The pattern atr14 is not > 0 rejects both a null and a non-positive ATR, so the division
        // below never divides by zero.
        if (plannedEntryPrice <= 0 || underlyingPrice <= 0 || atr14 is not > 0) return null;

        var atr = atr14.Value;
        // 正值 = 价格已沿交易方向越过计划入场价（多头在其上方、空头在其下方）
        var runAway = isLong ? underlyingPrice - plannedEntryPrice : plannedEntryPrice - underlyingPrice;
        // Example: long, planned 100, price 103, ATR 2 gives runAway 3 and ratio 1.5. Both a
        // trend-following plan (limit 2.0) and any other plan (limit 1.5) score 6, while a price
        // of 103.2 (ratio 1.6) marks a non-trend plan as a chase.
        var ratio = (double)(runAway / atr);
        var chaseLimit = category is "趋势跟踪" or "事件驱动" ? 2.0 : 1.5;

        if (ratio <= 0.5)
        {
            var where = ratio <= 0 ? "现价优于计划入场价" : "现价贴近计划入场价";
            return new TimingResult
            {
                Score = "优", ScoreValue = 10,
                Note = $"{where} {plannedEntryPrice:0.##}（偏离 {Math.Abs(ratio):0.0} ATR），可按计划入场"
            };
        }
        if (ratio <= chaseLimit)
        {
            return new TimingResult
            {
                Score = "良", ScoreValue = ratio <= 1.0 ? 8 : 6,
                Note = $"现价已偏离计划入场价 {plannedEntryPrice:0.##} 约 {ratio:0.0} ATR，建议等回到计划价附近再进"
            };
        }
        var move = isLong ? "追涨" : "追空";
        return new TimingResult
        {
            Score = "慎", ScoreValue = 2, IsChase = true,
            Note = $"现价已远离计划入场价 {plannedEntryPrice:0.##}（{ratio:0.0} ATR），{move}风险高，耐心等回调",
            ChaseText = $"现价 {underlyingPrice:0.##} 偏离计划入场价 {plannedEntryPrice:0.##} 达 {ratio:0.0} 倍 ATR14，{move}风险高"
        };
    }
}

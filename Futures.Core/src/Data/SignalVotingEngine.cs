/*
 * Turns pre-tallied bullish and bearish votes into one market regime, a direction and a star
 * confidence. Evaluate takes the weighted net as WeightedBullish minus WeightedBearish and picks
 * the regime in priority order: EventMode, StrongTrend, WeakTrend, then Range. Each branch appends
 * its reasons as it goes. Direction is decided afterwards and independently, from the signed net,
 * so regime and direction can disagree. Every call builds a fresh result and shares no state
 * between calls.
 */
namespace Futures.Core.Data;

/// <summary>
/// 信号投票打分统一引擎 (最高优先级)
/// 品种无关
/// 单一真相源: 全系统禁止其他组件手写 direction=/confidence=/market_regime=
/// </summary>
public static class SignalVotingEngine
{
    public const int MIN_DATA_SOURCES = 3;
    /// <summary>
    /// The seven weights sum to 1.00.
    /// </summary>
    public static readonly decimal W_TERM_STRUCTURE = 0.20m;
    public static readonly decimal W_RECEIPT = 0.10m;
    public static readonly decimal W_SPREAD = 0.10m;
    public static readonly decimal W_MACRO = 0.15m;
    public static readonly decimal W_BASIS = 0.15m;
    public static readonly decimal W_SEAT = 0.20m;
    public static readonly decimal W_VOL = 0.10m;

    /// <summary>
    /// Both thresholds are inclusive: a net of exactly 0.10 counts as weak and 0.40 as strong, on
    /// either sign.
    /// </summary>
    public static readonly decimal STRONG_TREND_NET = 0.40m;
    public static readonly decimal WEAK_TREND_NET = 0.10m;

    public static SignalVotingResult Evaluate(SignalVotingInput input)
    {
        var result = new SignalVotingResult
        {
            BullishSignals = input.BullishSignals,
            BearishSignals = input.BearishSignals,
            WeightedNet = input.WeightedBullish - input.WeightedBearish,
            NetCount = input.BullishSignals - input.BearishSignals,
        };

        // Reasons are appended straight into the result's own list through this alias.
        var reasons = result.RegimeReasons;
        // Only presence is tested, so any non-null spread, even 0, counts as extreme.
        var hasTs = input.ExtremeTsSpreadPercent.HasValue;

        string regime = "Range";

        // EventMode 优先级最高
        if (input.UpcomingHighImpactEvents >= 1)
        {
            regime = "EventMode";
            reasons.Add($"未来7日内{input.UpcomingHighImpactEvents}项高影响宏观事件待发布");
            if (input.HasBothGexZones)
                reasons.Add("事件前GEX区间收窄，潜在突破");
            if (input.IsVolExpanding)
                reasons.Add("IV上升，市场预期分歧加大");
        }
        // StrongTrend
        else if ((Math.Abs(result.WeightedNet) >= STRONG_TREND_NET || hasTs) &&
                 input.IsVolExpanding)
        {
            regime = "StrongTrend";
            reasons.Add($"方向信号强度={result.WeightedNet:F1}, 波动率扩张确认趋势持续");
            if (hasTs) reasons.Add($"期限结构极端({input.ExtremeTsSpreadPercent!.Value:F1}%)");
        }
        // WeakTrend
        else if (Math.Abs(result.WeightedNet) >= WEAK_TREND_NET)
        {
            regime = "WeakTrend";
            reasons.Add($"方向信号强度={result.WeightedNet:F1}, 趋势初现");
            if (input.HasBothGexZones)
                reasons.Add("GEX双向区间有效，可结合Gamma区间交易");
            if (input.IsVolExpanding)
                reasons.Add("波动率有扩张迹象，关注趋势强化可能");
        }
        // Range
        else
        {
            regime = "Range";
            if (input.HasBothGexZones)
                reasons.Add("GEX双向区间明确，适合Gamma区间交易");
            else
                reasons.Add("多空信号均衡，无明显趋势");
            // Ordinal string match, so a null trend adds no reason.
            if (input.VolIvTrend == "降波")
                reasons.Add("波动率下降，震荡格局延续");
        }

        result.MarketRegime = regime;

        // 方向判定 — 信号不足时强制观望
        if (input.DataSourcesAvailable < MIN_DATA_SOURCES)
        {
            result.Direction = "观望";
            result.Confidence = "★☆☆";
            return result;
        }

        // 方向判定
        if (result.WeightedNet >= STRONG_TREND_NET)
        {
            result.Direction = "看多"; result.Confidence = "★★★";
        }
        else if (result.WeightedNet >= WEAK_TREND_NET)
        {
            result.Direction = "看多"; result.Confidence = "★★☆";
        }
        else if (result.WeightedNet <= -STRONG_TREND_NET)
        {
            result.Direction = "看空"; result.Confidence = "★★★";
        }
        else if (result.WeightedNet <= -WEAK_TREND_NET)
        {
            result.Direction = "看空"; result.Confidence = "★★☆";
        }
        else
        {
            // This branch covers a net strictly between -0.10 and 0.10.
            result.Direction = "震荡"; result.Confidence = "★★☆";
        }

        return result;
    }
}

public sealed class SignalVotingInput
{
    public int BullishSignals { get; set; }
    public int BearishSignals { get; set; }
    public decimal WeightedBullish { get; set; }
    public decimal WeightedBearish { get; set; }
    public int DataSourcesAvailable { get; set; }
    public int UpcomingHighImpactEvents { get; set; }
    public bool HasBothGexZones { get; set; }
    public decimal? ExtremeTsSpreadPercent { get; set; }
    public bool IsVolExpanding { get; set; }
    public string? VolIvTrend { get; set; }
}

public sealed class SignalVotingResult
{
    /// <summary>
    /// These defaults are overwritten on every Evaluate path.
    /// </summary>
    public string Direction { get; set; } = "震荡";
    public string Confidence { get; set; } = "★★☆";
    public string MarketRegime { get; set; } = "Range";
    public List<string> RegimeReasons { get; } = [];
    public int BullishSignals { get; set; }
    public int BearishSignals { get; set; }
    public decimal WeightedNet { get; set; }
    public int NetCount { get; set; }
}

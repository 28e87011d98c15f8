/*
 * Wraps a FuturesStrategy with its score, rank and display values, and maps the score to one of
 * three advice levels. ScoreLevel uses fixed cut-offs of 7 and 5. DynamicScoreLevel and its color
 * raise both cut-offs by a step taken from StopLossPct, and ScoreLevelNote explains the raised
 * execution cut-off.
 */
namespace Futures.Core.Models;

/// <summary>
/// 带评分排序的策略结果
/// </summary>
public class ScoredFuturesStrategy
{
    public FuturesStrategy Strategy { get; set; } = default!;
    public double Score { get; set; }
    public int Rank { get; set; }
    public string Reason { get; set; } = "";

    /// <summary>止损百分比(定量参数分层已推荐的止损) — 用于动态调整评分等级</summary>
    public double StopLossPct { get; set; }

    private double DynamicAdjustment
    {
        get
        {
            // The comparisons are strict: StopLossPct 5.0 yields 0.5, not 1.0, and 3.0 yields 0.
            // ScoreLevelNote tests the same two conditions, so its text stays in step.
            if (StopLossPct > 5) return 1.0;
            if (StopLossPct > 3) return 0.5;
            return 0;
        }
    }

    public string ScoreLevel
    {
        get
        {
            if (Score >= 7) return "建议执行";
            if (Score >= 5) return "建议等待";
            return "建议观望";
        }
    }

    public string DynamicScoreLevel
    {
        get
        {
            var adj = DynamicAdjustment;
            // Example: Score 7.2 with StopLossPct 6 gives adj 1.0. The score misses 8.0 but clears
            // 6.0, so this returns the middle level, while ScoreLevel returns the top level for
            // the same score.
            if (Score >= 7.0 + adj) return "建议执行";
            if (Score >= 5.0 + adj) return "建议等待";
            return "建议观望";
        }
    }

    public string DynamicScoreLevelColor
    {
        get
        {
            var adj = DynamicAdjustment;
            // Uses the same thresholds as DynamicScoreLevel, with one color per level. A change to
            // either cut-off has to be made in both getters.
            if (Score >= 7.0 + adj) return "#4CAF50";
            if (Score >= 5.0 + adj) return "#FF9800";
            return "#9E9E9E";
        }
    }

    public string ScoreLevelNote
    {
        get
        {
            // Only the execution threshold (8.0 or 7.5) is named, although the waiting threshold
            // also rises, to 6.0 or 5.5. Empty text means no adjustment and makes
            // HasScoreLevelNote false.
            if (StopLossPct > 5) return $"止损 {StopLossPct:F1}% 较宽，执行门槛提高至 8.0 分";
            if (StopLossPct > 3) return $"止损 {StopLossPct:F1}% 适中，执行门槛提高至 7.5 分";
            return "";
        }
    }

    public bool HasScoreLevelNote => !string.IsNullOrEmpty(ScoreLevelNote);

    // Position sizing (2.1)
    public int SuggestedVolume { get; set; }
    public bool HasSuggestedVolume => SuggestedVolume > 0;
    public string SuggestedVolumeNote { get; set; } = "";
    public decimal AccountEquity { get; set; } = 1000000m;
    public decimal PositionRatio { get; set; } = 0.02m;

    // Execution plan (2.3)
    public decimal PlannedEntryPrice { get; set; }
    public decimal EstimatedEntryCost { get; set; }
    public string EntryZone { get; set; } = "";
    public decimal EntryZoneLow { get; set; }
    public decimal EntryZoneHigh { get; set; }
    public string StopLoss { get; set; } = "";
    public string TakeProfit { get; set; } = "";

    // Typed rule engine support
    public string TakeProfitRule { get; set; } = "";
    public string StopLossRule { get; set; } = "";
    public bool HasTypedStopRule => TakeProfitSpec.IsActive || StopLossSpec.IsActive;

    // Typed rule engine structured results
    public TypedRuleSpec TakeProfitSpec { get; set; } = new TypedRuleSpec();
    public TypedRuleSpec StopLossSpec { get; set; } = new TypedRuleSpec();
    public double ProfitLossRatio { get; set; }
    public string ProfitLossRatioText => ProfitLossRatio > 0 ? $"盈亏比 {ProfitLossRatio:F1}:1" : "";
    public string BatchedEntryPlan { get; set; } = "";
    public string ScoreBreakdown { get; set; } = "";
    public double HistoricalReliabilityFactor { get; set; } = 1.0;
    public string HistoricalBacktestNote { get; set; } = "";
    /// <summary>
    /// The test is below 0.999 rather than below 1.0, so a factor that equals 1.0 up to rounding
    /// shows no penalty.
    /// </summary>
    public bool HasReliabilityPenalty => HistoricalReliabilityFactor < 0.999;

    // Numeric price thresholds
    public decimal NumericStopLoss { get; set; }
    public decimal NumericTakeProfit1 { get; set; }
    public decimal NumericTakeProfit2 { get; set; }

    // Historical backtest fields
    public double HistoricalBacktestWinRate { get; set; }
    public int HistoricalBacktestTrades { get; set; }
    public double HistoricalBacktestPlr { get; set; }
    /// <summary>
    /// Fewer than five backtest trades counts as having no history.
    /// </summary>
    public bool HasHistoricalBacktest => HistoricalBacktestTrades >= 5;
    public bool HasProfitLossRatio => ProfitLossRatio > 0;
    public bool IsSelected { get; set; }

    // Full vs filtered display
    public int TotalScoredStrategies { get; set; }
    public int LowScoreHiddenCount { get; set; }
    public bool HasHiddenLowScore => LowScoreHiddenCount > 0;
}

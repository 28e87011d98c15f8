/*
 * Flat result object that gathers the combined futures-and-options verdict, entry timing scores,
 * futures-side and options-side findings, per-dimension signals with notes, and volatility cloud
 * figures. Every text field defaults to an empty string and every list to an empty list, so
 * readers need no null checks for them. Only the nested model references, SpreadZScore and the
 * volatility cloud figures are nullable.
 */
namespace Futures.Core.Models;

/// <summary>
/// 综合研判结果（期货/期权多维度交叉验证后的方向、点位、依据与各维度说明）
/// </summary>
public class CombinedSuggestion
{
    // ── 结论 ──
    public string Direction { get; set; } = "";
    /// <summary>
    /// Confidence is free text here, unlike the integer signal fields further down.
    /// </summary>
    public string Confidence { get; set; } = "";
    public string Action { get; set; } = "";
    public string EntryZone { get; set; } = "";
    public string StopLoss { get; set; } = "";
    public string TakeProfit { get; set; } = "";
    public string Reasoning { get; set; } = "";
    public string RiskWarning { get; set; } = "";
    public string MarketRegime { get; set; } = "";
    public string MarketRegimeNote { get; set; } = "";

    // ── 入场时机 ──
    public string EntryTimingScore { get; set; } = "";
    public string EntryTimingNote { get; set; } = "";
    public string FuturesEntryTimingScore { get; set; } = "";
    public string FuturesEntryTimingNote { get; set; } = "";
    public string OptionsEntryTimingScore { get; set; } = "";
    public string OptionsEntryTimingNote { get; set; } = "";
    public bool IsChaseWarning { get; set; }
    public string ChaseWarningText { get; set; } = "";

    // ── 期货侧 ──
    public string FuturesDirection { get; set; } = "";
    public string FuturesConfidence { get; set; } = "";
    /// <summary>
    /// The signal counts default to 0 and are not checked against FuturesDirection here.
    /// </summary>
    public int FuturesBullishSignals { get; set; }
    public int FuturesBearishSignals { get; set; }
    public string FuturesHedgingNote { get; set; } = "";
    public List<ScoredFuturesStrategy> FuturesStrategies { get; set; } = new();
    public string FuturesStrategyNote { get; set; } = "";

    // ── 期权侧 ──
    public List<ScoredStrategy> BestStrategies { get; set; } = new();
    public decimal PcrVolume { get; set; }
    public decimal PcrOI { get; set; }
    public string PcrNote { get; set; } = "";
    public string CapitalFlowNote { get; set; } = "";
    public string VolRegimeNote { get; set; } = "";
    public string OiChangeSignals { get; set; } = "";
    public string MultiAnalysisNote { get; set; } = "";
    public string OptionsReferenceText { get; set; } = "";
    public string CrossInterpretationNote { get; set; } = "";
    public string CrossQuadrantExplanation { get; set; } = "";
    /// <summary>
    /// The ids list and the names string are kept separately, so this class does not tie their
    /// order or count together.
    /// </summary>
    public List<int> CrossQuadrantStrategyIds { get; set; } = new();
    public string CrossQuadrantStrategyNames { get; set; } = "";

    // ── 各维度信号（1=偏多，-1=偏空，0=中性）与说明 ──
    public TermStructureData? TermStructure { get; set; }
    /// <summary>
    /// TermStructureSignal is a plain int, and the class does not restrict it to -1, 0 or 1.
    /// </summary>
    public int TermStructureSignal { get; set; }
    public string TermStructureNote { get; set; } = "";
    public int WarehouseReceiptSignal { get; set; }
    public string WarehouseReceiptNote { get; set; } = "";
    public int RankingSignal { get; set; }
    public string RankingNote { get; set; } = "";
    /// <summary>
    /// SpreadSignal is the name of both this property and its type. SpreadZScore is nullable, so an
    /// unset value (null) stays distinct from 0.
    /// </summary>
    public SpreadSignal? SpreadSignal { get; set; }
    public double? SpreadZScore { get; set; }
    public string SpreadAnalysisNote { get; set; } = "";
    public SeatTrendSignal? SeatTrendSignal { get; set; }
    /// <summary>
    /// SeatSignal is the int direction, kept separate from the SeatTrendSignal object above.
    /// </summary>
    public int SeatSignal { get; set; }
    public string SeatTrendNote { get; set; } = "";
    /// <summary>
    /// This int property has the same name as the BasisSignal model class, but it holds only a
    /// direction and none of that model's prices.
    /// </summary>
    public int BasisSignal { get; set; }
    public string SpotBasisNote { get; set; } = "";
    public MacroScoreResult? MacroScore { get; set; }
    public string MacroCalendarNote { get; set; } = "";
    public MidTermSignal? MidTermSignal { get; set; }

    // ── 波动率云图 ──
    public int VolCloudSignal { get; set; }
    public decimal? VolCloudIv50 { get; set; }
    public decimal? VolCloudSkew { get; set; }
    public string VolCloudIvTrend { get; set; } = "";
    public string VolCloudNote { get; set; } = "";
}

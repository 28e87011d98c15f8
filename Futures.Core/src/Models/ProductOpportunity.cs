/*
 * Analysis result for one product: direction and star-confidence labels, best score and strategy,
 * and an optional execution plan. The plan's fields are passed through as properties that return
 * an empty string when no plan is set, so display bindings need no null checks. The color
 * properties turn the label text into hex color strings.
 */
namespace Futures.Core.Models;

public class ProductOpportunity
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal UnderlyingPrice { get; set; }

    public string Direction { get; set; } = "观望";
    public string Confidence { get; set; } = "★☆☆";
    public double BestScore { get; set; }
    public string RiskWarning { get; set; } = "";
    public string Reasoning { get; set; } = "";

    public ScoredStrategy? BestStrategy { get; set; }
    public DateTime AnalyzedAt { get; set; }

    public StrategyExecutionPlan? ExecutionPlan { get; set; }

    public string BestStrategyName => BestStrategy?.Strategy.Name ?? "";
    public string BestScoreText => BestScore.ToString("F1");
    /// <summary>
    /// Maps three direction labels to hex color strings; any other label, including the default 观望,
    /// gets the fallback color.
    /// </summary>
    public string DirectionColor => Direction switch
    {
        "看多"  => "#F44336",
        "看空"  => "#4CAF50",
        "震荡"  => "#FF9800",
        _       => "#9E9E9E",
    };
    /// <summary>
    /// Only the three-star and two-star labels get their own colors; the default one-star label
    /// takes the fallback.
    /// </summary>
    public string ConfidenceColor => Confidence switch
    {
        "★★★" => "#FFD700",
        "★★☆" => "#81C784",
        _      => "#9E9E9E",
    };

    public string EntryDescription => ExecutionPlan?.EntryDescription ?? "";
    public string MonetizedGreek => ExecutionPlan?.MonetizedGreek ?? "";
    public string ExitCondition => ExecutionPlan?.ExitCondition ?? "";
    public string TakeProfitRule => ExecutionPlan?.TakeProfitRule ?? "";
    public string StopLossRule => ExecutionPlan?.StopLossRule ?? "";

    /// <summary>
    /// Joins the non-empty strike legs one per line, e.g. legs 1 and 3 set give two lines; empty
    /// when there is no plan or no leg.
    /// </summary>
    public string StrikeLegs
    {
        get
        {
            if (ExecutionPlan == null) return "";
            var legs = new[] { ExecutionPlan.StrikeLeg1, ExecutionPlan.StrikeLeg2, ExecutionPlan.StrikeLeg3, ExecutionPlan.StrikeLeg4 }
                .Where(l => !string.IsNullOrEmpty(l)).ToList();
            return legs.Count > 0 ? string.Join("\n", legs) : "";
        }
    }

    public string Leg1Symbol => ExecutionPlan?.Leg1Symbol ?? "";
    public string Leg2Symbol => ExecutionPlan?.Leg2Symbol ?? "";
    public string Leg3Symbol => ExecutionPlan?.Leg3Symbol ?? "";
    public string Leg4Symbol => ExecutionPlan?.Leg4Symbol ?? "";

    public string EntrySummary => ExecutionPlan?.EntrySummary ?? "";
}

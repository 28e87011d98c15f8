/*
 * Options strategy plan with its legs, cost, margin, volume, and take-profit and stop-loss rules
 * in both text and typed form.
 */
namespace Futures.Core.Models;

public class ResolvedOptionsPlan
{
    public string StrategyName { get; set; } = "";
    public int StrategyId { get; set; }
    public string Direction { get; set; } = "看多";
    public List<SavedStrategyLeg> Legs { get; set; } = new();
    public decimal UnderlyingPrice { get; set; }
    public decimal EstimatedCost { get; set; }
    public decimal MarginRate { get; set; } = 0.12m;
    public int SuggestedVolume { get; set; } = 1;
    public bool HasUnresolvedLegs { get; set; }
    public string EntryDescription { get; set; } = "";
    public string TakeProfitRule { get; set; } = "";
    public string StopLossRule { get; set; } = "";
    public TypedRuleSpec TakeProfitSpec { get; set; } = new();
    public TypedRuleSpec StopLossSpec { get; set; } = new();
    public string ContractMonth { get; set; } = "";
    public string ResolveNote { get; set; } = "";
    /// <summary>
    /// Executable only with at least one leg, no unresolved legs and a positive volume; the default
    /// volume of 1 passes, but the default empty leg list does not.
    /// </summary>
    public bool IsExecutable => !HasUnresolvedLegs && Legs.Count > 0 && SuggestedVolume > 0;
}

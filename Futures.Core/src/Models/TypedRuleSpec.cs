namespace Futures.Core.Models;

/// <summary>
/// 结构化止盈/止损规则（trading_positions 的 tp_/sl_ 列）；Condition 为空或 "none" 表示未启用
/// </summary>
public class TypedRuleSpec
{
    /// <summary>pnl_percent / pnl_absolute / fixed_price / premium_pct / delta / gamma / theta / iv / trailing_pnl_percent / none</summary>
    public string? Condition { get; set; }
    /// <summary>gte / gt / lte / lt / cross_above / cross_below</summary>
    public string? Operator { get; set; }
    public decimal? Threshold { get; set; }
    public decimal? TrailingActivation { get; set; }
    public decimal? TrailingDistance { get; set; }

    public bool IsActive => !string.IsNullOrEmpty(Condition) && Condition != "none";

    /// <summary>转换为可评估的 StopRule；未启用时 ConditionType 为 "none"</summary>
    public StopRule ToStopRule(string ruleType, string description) => new()
    {
        RuleType = ruleType,
        ConditionType = IsActive ? Condition! : "none",
        Operator = string.IsNullOrEmpty(Operator) ? "gte" : Operator,
        Threshold = Threshold ?? 0m,
        TrailingActivation = TrailingActivation,
        TrailingDistance = TrailingDistance,
        Description = description,
    };
}

/*
 * Plain data models for risk control: rules with a threshold, unit, scope and action; alert
 * records raised against a rule; and a pass/block result for order checks. RiskAlert holds RuleId
 * together with its own RuleName, RuleType and Threshold next to CurrentValue, so an alert can be
 * shown without looking up the rule.
 */
namespace Futures.Core.Models;

/// <summary>
/// 风控规则（数据库 TimescaleDB）
/// </summary>
public class RiskRule
{
    public int Id { get; set; }
    public string RuleType { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Scope { get; set; } = "global";
    public string ScopeTarget { get; set; } = "";
    public decimal Threshold { get; set; } = 0;
    public string ThresholdUnit { get; set; } = "percent";
    public string Action { get; set; } = "warn_only";
    public bool IsEnabled { get; set; } = true;
    public DateTime CreateTime { get; set; } = DateTime.Now;
    public DateTime UpdateTime { get; set; } = DateTime.Now;

    /// <summary>
    /// Each call builds a new list of new objects, so callers can edit the result without affecting
    /// later calls. Id stays 0 and both timestamps take local DateTime.Now when each rule is built.
    /// Thresholds are percents, so 20 means 20%.
    /// </summary>
    public static List<RiskRule> GetDefaultRules() => new()
    {
        new RiskRule { RuleType = "MaxLoss", RuleName = "全局最大亏损", Description = "账户总亏损超过 20% 触发告警", Scope = "global", Threshold = 20, ThresholdUnit = "percent", Action = "warn_only" },
        new RiskRule { RuleType = "MinMarginRatio", RuleName = "保证金充足率", Description = "保证金占用超过总权益 80% 触发告警", Scope = "global", Threshold = 80, ThresholdUnit = "percent", Action = "warn_only" },
        new RiskRule { RuleType = "MaxDrawdown", RuleName = "全局最大回撤", Description = "最大回撤超过 30% 触发告警", Scope = "global", Threshold = 30, ThresholdUnit = "percent", Action = "warn_only" },
        new RiskRule { RuleType = "MaxLossPerDay", RuleName = "单日最大亏损", Description = "单日亏损超过 10% 触发告警", Scope = "global", Threshold = 10, ThresholdUnit = "percent", Action = "warn_only" },
    };
}

/// <summary>
/// 风控告警记录
/// </summary>
public class RiskAlert
{
    public long Id { get; set; }
    public int RuleId { get; set; }
    public string RuleName { get; set; } = "";
    public string RuleType { get; set; } = "";
    public string AlertLevel { get; set; } = "warning";  // info | warning | critical
    public decimal CurrentValue { get; set; }
    public decimal Threshold { get; set; }
    public string Message { get; set; } = "";
    public bool IsResolved { get; set; } = false;
    public DateTime CreateTime { get; set; } = DateTime.Now;
    public DateTime? ResolveTime { get; set; }

    /// <summary>
    /// The match is exact and case-sensitive. Any level other than "critical" or "warning" gets the
    /// blue icon, including "info", an empty string or an unexpected value.
    /// </summary>
    public string AlertIcon => AlertLevel switch
    {
        "critical" => "🔴",
        "warning"  => "🟡",
        _          => "🔵"
    };
}

/// <summary>
/// 报单风控审批结果
/// </summary>
public class OrderRiskCheckResult
{
    /// <summary>
    /// Passed starts as true, so a new instance means "allowed" until code sets it to false and
    /// fills BlockReason.
    /// </summary>
    public bool Passed { get; set; } = true;
    public string BlockReason { get; set; } = "";
}

/*
 * Per-strategy Greek totals plus narrative text fields for display, with text properties that
 * print every non-negative figure with an explicit plus sign.
 */
namespace Futures.Core.Models;

/// <summary>
/// 按策略组分类的 Greek 汇总
/// </summary>
public class PortfolioGreekStrategy
{
    public int StrategyId { get; set; }
    public string StrategyName { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Computed from ProductId on every read, so ProductName has no effect on what is shown.
    /// </summary>
    public string DisplayName => ProductChineseName.GetDisplayLabel(ProductId);
    public int LegCount { get; set; }
    public decimal Delta { get; set; }
    public decimal Gamma { get; set; }
    public decimal Theta { get; set; }
    public decimal Vega { get; set; }
    public decimal Rho { get; set; }

    /// <summary>该策略的总盈亏（合并全部腿的浮动 PnL + 已实现 PnL）</summary>
    public decimal PnL { get; set; }

    /// <summary>该策略的盈亏百分比（相对于入场成本），用于展示</summary>
    public decimal PnLPercent { get; set; }

    /// <summary>该策略的 Delta 贡献最大的变现希腊值（Delta 占比最大时 MonetizedGreek = "Delta"）</summary>
    public string MonetizedGreek { get; set; } = "";

    /// <summary>策略摘要（入场逻辑简述）</summary>
    public string EntryDescription { get; set; } = "";

    /// <summary>策略摘要（出场条件简述）</summary>
    public string ExitCondition { get; set; } = "";

    /// <summary>策略盈亏驱动因素（文本解释为什么赚/亏）</summary>
    public string PnLDriverText { get; set; } = "";

    /// <summary>观察指标（用户需要盯着看的，如"标的价格 vs 行权价"）</summary>
    public string RiskHint { get; set; } = "";

    /// <summary>
    /// N0 rounds to whole units with culture group separators, so a Delta of 1234.4 shows as +1,234
    /// and zero shows as +0.
    /// </summary>
    public string DeltaText => Delta >= 0 ? $"+{Delta:N0}" : $"{Delta:N0}";
    public string GammaText => Gamma >= 0 ? $"+{Gamma:N0}" : $"{Gamma:N0}";
    public string ThetaText => Theta >= 0 ? $"+{Theta:N0}" : $"{Theta:N0}";
    public string VegaText => Vega >= 0 ? $"+{Vega:N0}" : $"{Vega:N0}";
    public string PnLText => PnL >= 0 ? $"+{PnL:N0}" : $"{PnL:N0}";
    /// <summary>
    /// Zero PnL is grey rather than red or green, even though PnLText still shows it as +0.
    /// </summary>
    public string PnLColor => PnL > 0 ? "#F44336" : PnL < 0 ? "#4CAF50" : "#999";
    /// <summary>
    /// F1 keeps one decimal, so a PnLPercent of 12.345 shows as +12.3%.
    /// </summary>
    public string PnLPercentText => PnLPercent >= 0 ? $"+{PnLPercent:F1}%" : $"{PnLPercent:F1}%";
}

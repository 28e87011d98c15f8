/*
 * One improvement suggestion in a review report, with severity, category, title, supporting
 * evidence and the suggestion text.
 */
namespace Futures.Core.Models;

/// <summary>
/// 复盘报告改进建议（review_report_suggestion）
/// </summary>
public class ImprovementSuggestion
{
    /// <summary>高 / 中 / 低</summary>
    public string Severity { get; set; } = "";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Suggestion { get; set; } = "";
}

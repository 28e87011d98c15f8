/*
 * A dated macro event produced from a rule, with its importance, description, impact hint, data
 * source and the products it concerns.
 */
namespace Futures.Core.Models;

/// <summary>
/// 宏观日历事件（由规则表按日期生成）
/// </summary>
public class MacroCalendarEvent
{
    public string Title { get; set; } = "";
    public DateTime EventTime { get; set; }
    /// <summary>高 / 中 / 低</summary>
    public string Importance { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>相关品种（小写）；null 或空表示通用事件</summary>
    public HashSet<string>? RelevantTags { get; set; }
    public string ImpactHint { get; set; } = "";
    public string DataSource { get; set; } = "";
}

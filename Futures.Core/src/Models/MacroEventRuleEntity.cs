/*
 * Stored rule row from which macro calendar events are generated; DayRule is kept as raw text and
 * the related products as a JSON string.
 */
namespace Futures.Core.Models;

/// <summary>
/// 宏观事件规则（macro_event_rules）
/// </summary>
public class MacroEventRuleEntity
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string DayRule { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// New rules default to importance 中 and to active. RelevantProductsJson defaults to an empty
    /// JSON array but can still be set to null.
    /// </summary>
    public string Importance { get; set; } = "中";
    public string ImpactHint { get; set; } = "";
    public string DataSource { get; set; } = "";
    /// <summary>相关品种 JSON 数组，如 ["au","ag"]</summary>
    public string? RelevantProductsJson { get; set; } = "[]";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

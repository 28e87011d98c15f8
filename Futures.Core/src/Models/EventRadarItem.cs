namespace Futures.Core.Models;

/// <summary>
/// 事件雷达条目
/// </summary>
public class EventRadarItem
{
    public string Title { get; set; } = "";
    public DateTime EventTime { get; set; }
    /// <summary>高 / 中 / 低</summary>
    public string Importance { get; set; } = "";
    /// <summary>相关品种文本</summary>
    public string ProductText { get; set; } = "";
    /// <summary>方向解读（含 利多 / 利空）</summary>
    public string DirectionRead { get; set; } = "";
    public EventRadarStatus Status { get; set; }
    /// <summary>临近发布（紧急）</summary>
    public bool IsDueSoon { get; set; }
}

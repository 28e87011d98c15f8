/*
 * Plain data row for the to-do list of the macro entry page: an event's title, time, importance,
 * release time, entry status and an action tip. Nothing here computes on it.
 */
using Futures.Core.Models;

namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 待办宏观事件（宏观录入页的待录入一览中的一行）。
/// </summary>
public class UpcomingMacroTask
{
    public string Title { get; set; } = "";

    public DateTime EventTime { get; set; }

    /// <summary>高 / 中 / 低</summary>
    public string Importance { get; set; } = "";

    /// <summary>发布时间（HH:mm）</summary>
    public string ReleaseTime { get; set; } = "";

    public TaskEntryStatus Status { get; set; }

    /// <summary>操作提示</summary>
    public string ActionTip { get; set; } = "";
}

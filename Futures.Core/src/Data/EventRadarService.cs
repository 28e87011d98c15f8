using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 事件雷达：未来 N 天的宏观日历事件（IMacroCalendarService），逐条对照用户录入
/// （IUserMacroEntryService，按标题 + 日期匹配）得出录入状态、方向解读与紧急标记。
/// </summary>
public class EventRadarService : IEventRadarService
{
    /// <summary>未发布且在今天起 2 天内的事件标为紧急（与宏观录入页"即将发生"一致）</summary>
    private const int DueSoonDays = 2;

    private readonly IMacroCalendarService _calendar;
    private readonly IUserMacroEntryService _entries;

    public EventRadarService(IMacroCalendarService calendar, IUserMacroEntryService entries)
    {
        _calendar = calendar;
        _entries = entries;
    }

    public async Task<List<EventRadarItem>> GetRadarAsync(string? productFilter, int daysAhead = 7)
    {
        var today = DateTime.Today;
        var events = await _calendar.GetEventsByProductAsync(productFilter ?? "", daysAhead);
        var entries = await _entries.GetByDateRangeAsync(today, today.AddDays(daysAhead + 1));

        return events.OrderBy(e => e.EventTime).Select(evt =>
        {
            var entry = entries.FirstOrDefault(r => !r.IsDeleted && r.Title == evt.Title && r.EventTime.Date == evt.EventTime.Date);
            var status = entry?.HasActual == true ? EventRadarStatus.Released
                : entry?.HasForecast == true ? EventRadarStatus.Forecasted
                : EventRadarStatus.NotEntered;
            return new EventRadarItem
            {
                Title = evt.Title,
                EventTime = evt.EventTime,
                Importance = evt.Importance,
                ProductText = evt.RelevantTags is { Count: > 0 } tags
                    ? string.Join("、", tags.OrderBy(t => t).Select(ProductChineseName.GetDisplayLabel))
                    : "全品种",
                DirectionRead = BuildDirectionRead(evt, entry),
                Status = status,
                IsDueSoon = status != EventRadarStatus.Released && evt.EventTime.Date <= today.AddDays(DueSoonDays),
            };
        }).ToList();
    }

    /// <summary>已录入数值时先列 前值/预测/实际（及超预期分），再附事件的影响提示</summary>
    private static string BuildDirectionRead(MacroCalendarEvent evt, UserMacroEntryRecord? entry)
    {
        var parts = new List<string>();
        if (entry != null)
        {
            var values = new List<string>();
            if (!string.IsNullOrWhiteSpace(entry.PreviousValue)) values.Add($"前值 {entry.PreviousValue}");
            if (entry.HasForecast) values.Add($"预测 {entry.ForecastValue}");
            if (entry.HasActual) values.Add($"实际 {entry.ActualValue}");
            if (entry.SurpriseScore is { } surprise && entry.CanComputeSurprise)
                values.Add(surprise > 0 ? $"超预期 +{surprise:F1}" : surprise < 0 ? $"低于预期 {surprise:F1}" : "符合预期");
            if (values.Count > 0) parts.Add(string.Join(" / ", values));
        }
        if (!string.IsNullOrWhiteSpace(evt.ImpactHint)) parts.Add(evt.ImpactHint);
        return string.Join("；", parts);
    }
}

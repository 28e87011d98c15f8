/*
 * Builds a macro-economic event calendar from rules stored in the macro_event_rules table. Active
 * rows are read with Dapper, cached for five minutes, and on every call expanded into dated events
 * for the window from today to today plus daysAhead. Each calendar month the window touches is
 * expanded separately, and the fixed 2025 FOMC table is added alongside the database rules. Rule
 * text is parsed by regular expressions for day patterns and for month or season limits, and the
 * events can be filtered by product tag and then rendered as a one-line summary of the three
 * earliest.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;
using Futures.Core.Logging;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 宏观日历服务 — 数据库驱动的事件日历
/// 规则从 PostgreSQL macro_event_rules 表加载
/// 事件每次调用时动态生成（因为日期是相对的，如"每月13日"）
/// </summary>
public class DbMacroCalendarService : IMacroCalendarService
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger =
        LogManager.CreateLogger("DbMacroCalendar");

    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Rules from the last load, shared by all calls; null until the first load, and replaced as a
    /// whole on each reload.
    /// </summary>
    private List<MacroEventRule>? _cachedRules;
    /// <summary>
    /// Set from DateTime.UtcNow after each load; MinValue makes the first call go to the database.
    /// </summary>
    private DateTime _lastCacheTime = DateTime.MinValue;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    public DbMacroCalendarService(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>获取未来 N 天的宏观事件摘要</summary>
    public async Task<string> GetSummaryAsync(int daysAhead = 7)
    {
        // Returns events for every product, unfiltered; the summary lists only the three earliest
        // but counts high-impact events across all of them.
        var events = await GetOrGenerateEventsAsync(daysAhead);
        return FormatSummary(events, daysAhead);
    }

    /// <summary>获取特定品种的宏观事件摘要</summary>
    public async Task<string> GetProductSummaryAsync(string productId, int daysAhead = 7)
    {
        // Filters by product before formatting, so the high-impact count and the listed events
        // cover only that product's events plus the untagged ones.
        var events = await GetEventsByProductInternalAsync(productId, daysAhead);
        return FormatSummary(events, daysAhead, productId);
    }

    /// <summary>按品种获取事件列表</summary>
    public async Task<List<MacroCalendarEvent>> GetEventsByProductAsync(string productId, int daysAhead = 7)
    {
        return await GetEventsByProductInternalAsync(productId, daysAhead);
    }

    private async Task<List<MacroCalendarEvent>> GetEventsByProductInternalAsync(string productId, int daysAhead)
    {
        var allEvents = await GetOrGenerateEventsAsync(daysAhead);
        // A null or empty product id yields every event. Otherwise an event is kept when it has no
        // tags, which marks it as relevant to all products, or when its tags contain the
        // lowercased id.
        var productIdLower = productId?.ToLowerInvariant() ?? "";

        if (string.IsNullOrEmpty(productIdLower))
            return allEvents;

        return allEvents.Where(e =>
            e.RelevantTags == null ||
            e.RelevantTags.Count == 0 ||
            e.RelevantTags.Contains(productIdLower)
        ).ToList();
    }

    // ==================== 动态生成事件 ====================

    private async Task<List<MacroCalendarEvent>> GetOrGenerateEventsAsync(int daysAhead)
    {
        var rules = await GetCachedRulesAsync();

        var events = new List<MacroCalendarEvent>();
        // Today is local midnight, so with daysAhead 7 on the 10th the window runs from the 10th
        // 00:00 to the 17th 00:00; events earlier today still count.
        var now = DateTime.Today;
        var endDate = now.AddDays(daysAhead);

        // Distinct (year, month) pairs in the window, endDate's day included; a window from 30 Jan
        // to 6 Feb gives two months. A negative daysAhead leaves the set empty and yields no
        // events. The set is not in date order, so events come back unsorted and FormatSummary
        // sorts them.
        var monthSet = new HashSet<(int year, int month)>();
        for (var d = now; d <= endDate; d = d.AddDays(1))
        {
            monthSet.Add((d.Year, d.Month));
        }

        foreach (var (year, month) in monthSet)
        {
            var monthStart = new DateTime(year, month, 1);
            // monthEnd is midnight of the last day; the final check compares eventTime.Date
            // against it so later times that day still count.
            var monthEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            // FOMC 会议特殊处理
            foreach (var (fomcMonth, fomcDay) in FedMeetings)
            {
                // The table holds 2025's meetings alone, so other years list no FOMC decision.
                if (fomcMonth != month || year != FedMeetingsYear) continue;

                // The table holds the first day of each meeting; the decision time is the next day
                // at 02:00, e.g. (3, 18) gives 2025-03-19 02:00.
                var meetingDate = new DateTime(year, fomcMonth, fomcDay)
                    .AddDays(1)
                    .Add(new TimeSpan(2, 0, 0));

                // 边界检查：确保会议日期在请求范围内
                if (meetingDate >= now && meetingDate <= endDate)
                {
                    events.Add(new MacroCalendarEvent
                    {
                        Title = "美联储利率决议 (FOMC)",
                        EventTime = meetingDate,
                        Importance = "高",
                        Description = "美联储公布利率决议及经济预期",
                        RelevantTags = null,
                        ImpactHint = "若降息/偏鸽→利多贵金属/有色；若加息/偏鹰→利空",
                        DataSource = "美联储官网 federalreserve.gov 或 金十数据 jin10.com 中文解读"
                    });
                }
            }

            // 从数据库规则生成其他事件
            foreach (var rule in rules)
            {
                // The FOMC decision comes from FedMeetings, so a database rule with the same title
                // is skipped rather than listed twice.
                if (rule.Title == "美联储利率决议 (FOMC)") continue;

                // 每日事件特殊处理：每天生成一次
                // Weekly rules and day lists such as "每月1/5/10/15/20/25日" fall on several days a
                // month, so they take the same walk and keep each day that the rule resolves to.
                var severalDays = FallsOnSeveralDays(rule.DayRule);
                if (rule.DayRule.Contains("每日") || severalDays)
                {
                    // Daily rules expand over the part of the window in this month, so a window
                    // spanning two months adds each day once.
                    for (var day = now > monthStart ? now : monthStart; day <= endDate && day <= monthEnd; day = day.AddDays(1))
                    {
                        // 检查是否在当前季节内
                        if (!IsWithinSeason(rule.DayRule, day.Month))
                            continue;
                        // ResolveDayRule gives the first matching date on or after day, so
                        // equality means day itself matches. With "每月1/5/10日", day 5 resolves to 5
                        // and is kept; day 6 resolves to 10 and is skipped. For "1-2日/16-17日" only
                        // the start days 1 and 16 pass.
                        if (severalDays && ResolveDayRule(rule.DayRule, day, year, month) != day)
                            continue;

                        // Without a valid "HH:mm" release time the event stays at midnight. Here
                        // the window check came before the time is applied, so a daily event on
                        // endDate is listed even when its time is past midnight.
                        var dailyEventTime = day;
                        if (!string.IsNullOrEmpty(rule.ReleaseTime))
                        {
                            var timeParts = rule.ReleaseTime.Split(':');
                            if (timeParts.Length == 2 &&
                                int.TryParse(timeParts[0], out var hour) &&
                                int.TryParse(timeParts[1], out var minute))
                            {
                                dailyEventTime = day.Date + new TimeSpan(hour, minute, 0);
                            }
                        }

                        events.Add(new MacroCalendarEvent
                        {
                            Title = rule.Title,
                            EventTime = dailyEventTime,
                            Importance = rule.Importance,
                            Description = rule.Description,
                            RelevantTags = rule.RelevantProducts,
                            ImpactHint = rule.ImpactHint,
                            DataSource = rule.DataSource
                        });
                    }
                    // Expanded rules never reach the single-instance path below.
                    continue;
                }

                // Other rules yield at most one event per month; the season check uses the month
                // being expanded.
                if (!IsWithinSeason(rule.DayRule, month))
                    continue;

                // Resolving from the month's first day gives the rule's date for this month, e.g.
                // "每月13日" gives the 13th; whether it lies in the window is checked at the end.
                var eventTime = ResolveDayRule(rule.DayRule, monthStart, year, month);

                // 每周事件：确保在 now 之后找到下一个实例
                if (rule.DayRule.Contains("每周"))
                {
                    // Only "每周" rules that FallsOnSeveralDays did not match reach this; a date
                    // before today moves forward a week at a time until it reaches today or passes
                    // the month end, where the final check drops it.
                    while (eventTime < now && eventTime <= monthEnd)
                    {
                        eventTime = eventTime.AddDays(7);
                    }
                }

                // 应用具体发布时间
                if (!string.IsNullOrEmpty(rule.ReleaseTime))
                {
                    var timeParts = rule.ReleaseTime.Split(':');
                    if (timeParts.Length == 2 &&
                        int.TryParse(timeParts[0], out var hour) &&
                        int.TryParse(timeParts[1], out var minute))
                    {
                        eventTime = eventTime.Date + new TimeSpan(hour, minute, 0);
                    }
                }

                // 只保留在请求范围内且在当月内的事件
                if (eventTime >= now && eventTime <= endDate &&
                    eventTime >= monthStart && eventTime.Date <= monthEnd)
                {
                    // Here the range check follows the release time, so with daysAhead 7 a 20:30
                    // release on the seventh day is later than endDate's midnight and is dropped.
                    // A rule resolved to the month's first day is dropped once today is past it.
                    events.Add(new MacroCalendarEvent
                    {
                        Title = rule.Title,
                        EventTime = eventTime,
                        Importance = rule.Importance,
                        Description = rule.Description,
                        RelevantTags = rule.RelevantProducts,
                        ImpactHint = rule.ImpactHint,
                        DataSource = rule.DataSource
                    });
                }
            }
        }

        return events;
    }

    // ==================== DB 规则缓存 ====================

    private async Task<List<MacroEventRule>> GetCachedRulesAsync()
    {
        // Cached rules are reused for five minutes after the last load.
        if (_cachedRules != null && (DateTime.UtcNow - _lastCacheTime) < CacheDuration)
            return _cachedRules;

        _cachedRules = await LoadRulesFromDbAsync();

        // 重试机制：如果第一次加载返回 0 条，等待后重试
        if (_cachedRules.Count == 0)
        {
            // A load that fails or finds no active rows returns an empty list, so both lead to up
            // to three more tries 500 ms apart, about 1.5 seconds at most.
            for (int retry = 1; retry <= 3; retry++)
            {
                await Task.Delay(500);
                _cachedRules = await LoadRulesFromDbAsync();
                if (_cachedRules.Count > 0)
                {
                    _logger.LogWarning($"重试第{retry}次后成功加载 {_cachedRules.Count} 条规则");
                    break;
                }
                _logger.LogWarning($"重试第{retry}次后仍为 0 条");
            }
        }

        // The time is set even when every try came back empty, so an empty rule set is cached for
        // the full five minutes.
        _lastCacheTime = DateTime.UtcNow;
        _logger.LogInformation($"已从 DB 加载 {_cachedRules.Count} 条事件规则");
        return _cachedRules;
    }

    private async Task<List<MacroEventRule>> LoadRulesFromDbAsync()
    {
        var rules = new List<MacroEventRule>();
        try
        {
            // Any exception while opening, querying or mapping is logged and swallowed; rules
            // mapped before it are still returned.
            await using var conn = _connectionFactory.CreateConnection();
            await conn.OpenAsync();

            var rows = await conn.QueryAsync(
                "SELECT title, day_rule, description, importance, impact_hint, data_source, relevant_products_json, release_time FROM macro_event_rules WHERE is_active = TRUE");

            foreach (var row in rows)
            {
                // Null columns become empty strings, except importance, which defaults to "中".
                var rule = new MacroEventRule
                {
                    Title = (string)row.title ?? "",
                    DayRule = (string)row.day_rule ?? "",
                    Description = (string)row.description ?? "",
                    Importance = (string)row.importance ?? "中",
                    ImpactHint = (string)row.impact_hint ?? "",
                    DataSource = (string)row.data_source ?? "",
                    ReleaseTime = (string)row.release_time ?? "",
                };

                var productsJson = (string)row.relevant_products_json;
                // A blank or "[]" column, like empty or unparsable JSON in DeserializeProducts,
                // leaves RelevantProducts null, which the product filter treats as relevant to
                // every product.
                if (!string.IsNullOrWhiteSpace(productsJson) && productsJson != "[]")
                {
                    rule.RelevantProducts = DeserializeProducts(productsJson);
                }

                rules.Add(rule);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"从 DB 加载规则失败: {ex.Message}");
        }
        return rules;
    }

    // ==================== 辅助方法 ====================

    private static HashSet<string>? DeserializeProducts(string json)
    {
        try
        {
            // Tags go into a case-insensitive set; an empty list, JSON null or invalid JSON gives
            // null instead of an empty set.
            var list = JsonSerializer.Deserialize<List<string>>(json);
            return list != null && list.Count > 0
                ? new HashSet<string>(list, StringComparer.OrdinalIgnoreCase)
                : null;
        }
        catch { return null; }
    }

    /// <summary>格式化摘要输出，高影响事件放在最前面</summary>
    private static string FormatSummary(List<MacroCalendarEvent> events, int daysAhead, string? productId = null)
    {
        // This message speaks of the coming week whatever daysAhead is, and carries no product
        // label.
        if (events.Count == 0) return "未来一周暂无重要宏观事件";

        // Counted over all events, not just the three shown.
        var highImpact = events.Where(e => e.Importance == "高").ToList();
        // The label is added whenever productId is non-null, including an empty id.
        var productLabel = productId != null ? $"[{ProductChineseName.GetDisplayLabel(productId)}] " : "";

        // Only the three earliest events, each as icon, title, "MM-dd HH:mm" time, then impact
        // hint and source when present; 高 is red, 中 yellow, anything else green.
        var eventLines = events
            .OrderBy(e => e.EventTime)
            .Take(3)
            .Select(e =>
            {
                var icon = e.Importance == "高" ? "🔴" : e.Importance == "中" ? "🟡" : "🟢";
                var timeStr = e.EventTime.ToString("MM-dd HH:mm");
                var impact = !string.IsNullOrEmpty(e.ImpactHint) ? $" {e.ImpactHint}" : "";
                var source = !string.IsNullOrEmpty(e.DataSource) ? $" [{e.DataSource}]" : "";
                return $"{icon} {e.Title} ({timeStr}){impact}{source}";
            });

        var result = string.Join(" || ", eventLines);

        if (highImpact.Count > 0)
        {
            // E.g. five events with two marked 高 and daysAhead 7 give "⚠️ 未来7天内有2项高影响事件！ "
            // followed by the three earliest joined with " || ".
            result = $"⚠️ 未来{daysAhead}天内有{highImpact.Count}项高影响事件！ " + result;
        }

        return productLabel + result;
    }

    /// <summary>
    /// A weekly rule naming its weekday, a day list such as "每月1/5/10/15/20/25日", or two day ranges
    /// such as "1-2日/16-17日".
    /// </summary>
    internal static bool FallsOnSeveralDays(string rule) => Regex.IsMatch(rule, @"每周[一二三四五六日]|每月\d+(?:/\d+)+|\d+[-~]\d+日/\d+");

    /// <summary>
    /// A month list such as "(1/4/7/10月)" accepts only the listed months; null when the rule has
    /// none.
    /// </summary>
    internal static bool? IsInMonthList(string rule, int month)
    {
        // Only ASCII parentheses are matched, and a single month such as "(3月)" counts as a
        // one-item list.
        var listMatch = Regex.Match(rule, @"\((\d+(?:/\d+)*)\s*月\)");
        return listMatch.Success ? listMatch.Groups[1].Value.Split('/').Select(int.Parse).Contains(month) : null;
    }

    private static bool IsWithinSeason(string rule, int month)
    {
        // A month list decides on its own; only when there is none is a season range looked for.
        if (IsInMonthList(rule, month) is { } listed)
            return listed;

        // The first month needs its own 月, so "(5月-9月)" and "(5月~9月)" match, while "(5-9月)"
        // matches neither pattern and the rule counts as all-year.
        var seasonMatch = Regex.Match(rule, @"\((\d+)\s*月\s*[-~]\s*(\d+)\s*月?\)");
        if (!seasonMatch.Success) return true;

        var startMonth = int.Parse(seasonMatch.Groups[1].Value);
        var endMonth = int.Parse(seasonMatch.Groups[2].Value);

        // A start later than the end wraps over the new year: "(11月-3月)" admits months 11, 12, 1,
        // 2 and 3, and rejects 6.
        if (startMonth <= endMonth)
            return month >= startMonth && month <= endMonth;
        else
            return month >= startMonth || month <= endMonth;
    }

    /// <summary>
    /// The first matching pattern decides, in the order FOMC, month end, first Friday, first
    /// Monday, weekdays, 每月 day list, day range, single day, and otherwise fromDate. Computed dates
    /// are at midnight in fromDate's month; the month-end and first-weekday patterns ignore
    /// fromDate's day.
    /// </summary>
    private static DateTime ResolveDayRule(string rule, DateTime fromDate, int year, int month)
    {
        // FOMC 会议由 month+day 硬编码匹配，不走 ResolveDayRule
        if (rule.Contains("FOMC"))
            return fromDate;

        if (rule.Contains("月末"))
            return new DateTime(fromDate.Year, fromDate.Month, DateTime.DaysInMonth(fromDate.Year, fromDate.Month));

        if (rule.Contains("第一个周五"))
        {
            var first = new DateTime(fromDate.Year, fromDate.Month, 1);
            while (first.DayOfWeek != DayOfWeek.Friday) first = first.AddDays(1);
            return first;
        }

        if (rule.Contains("月初第一个周一"))
        {
            var first = new DateTime(fromDate.Year, fromDate.Month, 1);
            while (first.DayOfWeek != DayOfWeek.Monday) first = first.AddDays(1);
            return first;
        }

        var weekMatch = Regex.Match(rule, @"每周([一二三四五六日](?:/[一二三四五六日])*)");
        if (weekMatch.Success)
        {
            var dayMap = new Dictionary<string, DayOfWeek>
            {
                ["一"] = DayOfWeek.Monday, ["二"] = DayOfWeek.Tuesday,
                ["三"] = DayOfWeek.Wednesday, ["四"] = DayOfWeek.Thursday,
                ["五"] = DayOfWeek.Friday, ["六"] = DayOfWeek.Saturday,
                ["日"] = DayOfWeek.Sunday
            };
            // "每周一/四" names two weekdays; the one that comes first on or after fromDate is taken.
            var soonest = weekMatch.Groups[1].Value.Split('/').MinBy(w => ((int)dayMap[w] - (int)fromDate.DayOfWeek + 7) % 7)!;
            if (dayMap.TryGetValue(soonest, out var dow))
            {
                // Walks from the 1st to the first such weekday, then by weeks to the first one on
                // or after fromDate. With fromDate Wednesday the 10th and "每周一/四", 四 is one day
                // away and 一 five, so Thursday the 11th is returned. Near month end the result can
                // fall in the next month.
                var first = new DateTime(fromDate.Year, fromDate.Month, 1);
                while (first.DayOfWeek != dow) first = first.AddDays(1);
                while (first < fromDate) first = first.AddDays(7);
                return first;
            }
        }

        // Only gates the "每月" branch; any digit in the rule satisfies it. The day list itself
        // comes from the broader match below, on the rule without its "(…月)" month suffix.
        var dayListMatch = Regex.Match(rule, @"(\d+)(?:/(\d+))*");
        if (rule.Contains("每月") && dayListMatch.Success)
        {
            // Month suffixes in parentheses are removed first so their numbers are not read as
            // days: "每月1/15日 (1/4/7/10月)" yields [1, 15]. Numbers outside 1 to 31 are dropped.
            var days = Regex.Matches(Regex.Replace(rule, @"\([^)]*月[^)]*\)", ""), @"(\d+)日?")
                .Select(m => int.Parse(m.Groups[1].Value))
                .Where(d => d >= 1 && d <= 31)
                .OrderBy(d => d)
                .ToList();

            if (days.Count > 0)
            {
                // Picks the first listed day not before fromDate, or the smallest listed day when
                // none is left. Days beyond the month length are clamped, e.g. 31 in February
                // becomes 28 or 29.
                var day = days.FirstOrDefault(d => d >= fromDate.Day);
                // FirstOrDefault gives 0 when no listed day remains, as every kept day is at least
                // 1; with [1, 15] and fromDate the 20th the result is the 1st of the same month,
                // before fromDate.
                if (day == 0) day = days[0];
                return new DateTime(fromDate.Year, fromDate.Month,
                    Math.Min(day, DateTime.DaysInMonth(fromDate.Year, fromDate.Month)));
            }
        }

        // For a day range such as "10-15" the first day is used; of two ranges, as in "1-2日/16-17日",
        // the first not starting before fromDate.
        var rangeMatch = Regex.Match(rule, @"(\d+)[-~](\d+)");
        if (rangeMatch.Success)
        {
            while (int.Parse(rangeMatch.Groups[1].Value) < fromDate.Day && rangeMatch.NextMatch() is { Success: true } next) rangeMatch = next;
            // Moves on while a range starts before fromDate's day, keeping the last if all do.
            // With "1-2日/16-17日": the 1st gives 1, the 2nd to the 16th give 16, and the 17th also
            // gives 16.
            var day = int.Parse(rangeMatch.Groups[1].Value);
            return new DateTime(fromDate.Year, fromDate.Month,
                Math.Min(day, DateTime.DaysInMonth(fromDate.Year, fromDate.Month)));
        }

        var singleDayMatch = Regex.Match(rule, @"(\d+)日");
        if (singleDayMatch.Success)
        {
            // Clamped like the other branches: "31日" in April gives the 30th.
            var day = int.Parse(singleDayMatch.Groups[1].Value);
            return new DateTime(fromDate.Year, fromDate.Month,
                Math.Min(day, DateTime.DaysInMonth(fromDate.Year, fromDate.Month)));
        }

        // A rule with no recognised pattern resolves to fromDate, which is the month's first day
        // in the single-instance path.
        return fromDate;
    }

    // ==================== 规则缓存类型 ====================

    private class MacroEventRule
    {
        public string Title { get; set; } = "";
        public string DayRule { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// "中" matches the default used when the column is null; RelevantProducts stays null unless
        /// the JSON column lists at least one product.
        /// </summary>
        public string Importance { get; set; } = "中";
        public string ImpactHint { get; set; } = "";
        public string DataSource { get; set; } = "";
        public string ReleaseTime { get; set; } = "";
        public HashSet<string>? RelevantProducts { get; set; }
    }

    // ==================== 美联储议息会议日期 ====================

    /// <summary>
    /// 美联储议息会议日期（月, 日）of 2025, each the Tuesday a meeting opens; other years meet on other days.
    /// </summary>
    private const int FedMeetingsYear = 2025;
    /// <summary>
    /// Each entry must be a valid date in FedMeetingsYear, since the event loop builds a DateTime
    /// from it; entries are matched by month alone within that year.
    /// </summary>
    private static readonly (int month, int day)[] FedMeetings = new[]
    {
        (1, 28),    // 1月
        (3, 18),    // 3月
        (5, 6),     // 5月
        (6, 17),    // 6月
        (7, 29),    // 7月
        (9, 16),    // 9月
        (11, 4),    // 11月
        (12, 16),   // 12月
    };
}

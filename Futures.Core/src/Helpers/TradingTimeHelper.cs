/*
 * Decides whether a moment falls in the generic domestic futures sessions and where the current
 * trading day began. Only weekdays and fixed clock windows are considered, with no holiday
 * calendar. Minutes after midnight are attributed to the evening on which that night session
 * opened.
 */
namespace Futures.Core.Helpers;

/// <summary>
/// 国内期货通用交易时段（不区分品种、不查交易日历的硬编码回退口径）：
///   日盘 09:00–10:15、10:30–11:30、13:30–15:00（周一至周五）；
///   夜盘 21:00–次日 02:30（周一至周五晚间开盘，跨零点部分落在周二至周六凌晨）。
/// 品种级时段与交易日历由 ProductSessionService 负责，本类只做兜底。
/// </summary>
public static class TradingTimeHelper
{
    /// <summary>
    /// Each window includes its start and excludes its end, so 10:15:00 is outside and 10:30:00 is
    /// inside.
    /// </summary>
    private static readonly (TimeSpan Start, TimeSpan End)[] DaySessions =
    [
        (new TimeSpan(9, 0, 0), new TimeSpan(10, 15, 0)),
        (new TimeSpan(10, 30, 0), new TimeSpan(11, 30, 0)),
        (new TimeSpan(13, 30, 0), new TimeSpan(15, 0, 0)),
    ];

    private static readonly TimeSpan NightStart = new(21, 0, 0);
    private static readonly TimeSpan NightEnd = new(2, 30, 0);

    /// <summary>无夜盘品种清单（由 ProductSessionService 加载后同步覆盖）</summary>
    private static volatile HashSet<string> _productsWithoutNightSession = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>覆盖无夜盘品种清单（忽略大小写）。</summary>
    public static void SetProductsWithoutNightSession(HashSet<string> products) =>
        _productsWithoutNightSession = new HashSet<string>(products, StringComparer.OrdinalIgnoreCase);

    /// <summary>是否处于通用交易时段（日盘或夜盘，周末休市）。</summary>
    public static bool IsTradingTime(DateTime time)
    {
        var t = time.TimeOfDay;
        var day = time.DayOfWeek;
        // The night window is checked first and returns before the day sessions are examined. For
        // example, Saturday 01:00 counts as Friday night and is trading time, while Monday 01:00
        // counts as Sunday night and is not.
        if (IsNightWindow(t))
        {
            // 21:00 之后属于当晚开盘；02:30 之前属于前一晚开盘的夜盘
            var openDay = t >= NightStart ? day : time.AddDays(-1).DayOfWeek;
            return IsWeekday(openDay);
        }
        return IsWeekday(day) && DaySessions.Any(s => t >= s.Start && t < s.End);
    }

    /// <summary>是否处于夜盘时间窗（21:00–次日 02:30）。</summary>
    public static bool IsNightWindow(TimeSpan timeOfDay) => timeOfDay >= NightStart || timeOfDay < NightEnd;

    /// <summary>
    /// 当前交易日的起点：交易日从前一个工作日晚间 21:00 的夜盘开始。
    /// 例：周二 10:00 → 周一 21:00；周一 10:00 → 上周五 21:00；周三 22:00 → 周三 21:00；周六 01:00 → 周五 21:00。
    /// </summary>
    public static DateTime CurrentTradingDayStart(DateTime now)
    {
        // From 21:00 on, the trading day starts that same evening whatever the weekday, so
        // Saturday 22:00 returns Saturday 21:00.
        if (now.TimeOfDay >= NightStart)
            return now.Date + NightStart;
        var day = now.Date.AddDays(-1);
        // Weekend days are stepped over going backwards, so Sunday 10:00 goes to Saturday, then
        // Friday, and returns Friday 21:00.
        while (!IsWeekday(day.DayOfWeek))
            day = day.AddDays(-1);
        return day + NightStart;
    }

    private static bool IsWeekday(DayOfWeek d) => d is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
}

/*
 * Centralizes futures session timing on the local clock, where a session runs from 21:00 one
 * evening to 15:00 the next day. Its methods classify the current time, give the session's date
 * range, and map timestamps onto a chart X axis in seconds. The X-axis methods take the session
 * start and place the 10:15–10:30 break on the day after it. They therefore expect an evening-open
 * start such as the one GetSessionDataRange returns.
 */
using System;

namespace Futures.Module.Shared.Helpers
{
    /// <summary>
    /// 期货交易时段 Helper — 单一真相源
    /// 所有 DatePlot / Y-Zoom / YAxis 桥接逻辑统一从这里获取时段范围
    /// </summary>
    public static class TradingSessionHelper
    {
        private const int ClearAheadMinutes = 10;

        private static readonly TimeSpan NightStart = new(21, 0, 0);    // 夜盘 21:00
        private static readonly TimeSpan DayEnd = new(15, 0, 0);        // 日盘   15:00

        /// <summary>
        /// 返回当前交易时段的 (sessionStart, sessionEnd)
        /// 时段从夜盘 21:00 开始，到次日日盘 15:00 结束
        /// </summary>
        public static (DateTime start, DateTime end) GetSessionDataRange()
        {
            var now = DateTime.Now;
            var today = now.Date;
            var tod = now.TimeOfDay;

            // From 21:00, the session that has just opened runs until 15:00 tomorrow.
            if (tod >= NightStart)
            {
                // 21:00-23:59 夜盘
                return (today + NightStart,
                        today.AddDays(1) + DayEnd);
            }
            // Before 21:00 both remaining branches return the same range, from yesterday 21:00 to
            // today 15:00, so after the 15:00 close the finished session is still reported.
            if (tod >= new TimeSpan(9, 0, 0) && tod < DayEnd)
            {
                // 09:00-14:59 日盘
                return (today.AddDays(-1) + NightStart,
                        today + DayEnd);
            }
            // 00:00-08:59 夜盘（凌晨）及 15:00-20:59 收盘后
            return (today.AddDays(-1) + NightStart,
                    today + DayEnd);
        }

        /// <summary>判断当前是否在交易时段内</summary>
        public static bool IsInSession()
        {
            var tod = DateTime.Now.TimeOfDay;
            // Every time counts as in session except 15:00 to 20:59, so the early-morning hours
            // and 08:50–09:00 are treated as trading here.
            if (tod >= NightStart) return true; // 夜盘
            if (tod >= new TimeSpan(9, 0, 0) && tod < DayEnd) return true; // 日盘
            if (tod < new TimeSpan(9, 0, 0)) return true; // 夜盘凌晨
            return false; // 15:00-20:59 收盘
        }

        /// <summary>判断当前时间是否在清空窗口期内</summary>
        /// <remarks>清空窗口: 夜盘开盘前10分钟(20:50-21:00) + 日盘开盘前10分钟(08:50-09:00)</remarks>
        public static bool IsWithinClearWindow()
        {
            var tod = DateTime.Now.TimeOfDay;
            if (tod >= new TimeSpan(8, 50, 0) && tod < new TimeSpan(9, 0, 0)) return true;
            if (tod >= new TimeSpan(20, 50, 0) && tod < NightStart) return true;
            return false;
        }

        /// <summary>获取当前交易时段标签</summary>
        public static string GetSessionLabel()
        {
            // Checks the day session first, then labels both evening and early-morning times as
            // night, which leaves only 15:00–20:59 as closed.
            var tod = DateTime.Now.TimeOfDay;
            if (tod >= new TimeSpan(9, 0, 0) && tod < DayEnd) return "日盘";
            if (tod >= NightStart) return "夜盘";
            if (tod < new TimeSpan(9, 0, 0)) return "夜盘";
            return "收盘";
        }

        /// <summary>
        /// 将 DateTime 转换为 X 轴秒坐标(从 sessionStart 开始计，已排除休息时段)
        /// 休息结束(10:30)及之后的时间会减去休息时长
        /// </summary>
        public static double TimeToSessionX(DateTime time, DateTime sessionStart)
        {
            // E.g. with a 21:00 start and a time of 11:00 the next day, 14 hours is 50400 seconds,
            // and less the 900-second break it is 49500. Times inside the break are not shifted,
            // so they share X values with the 15 minutes after 10:30; ClampToTradingTime moves
            // them to 10:30 first.
            var x = (time - sessionStart).TotalSeconds;
            var restEnd = sessionStart.Date.AddDays(1) + RestEnd;
            if (time >= restEnd)
                x -= RestDurationSeconds;
            return x;
        }

        /// <summary>获取 session 总秒数(已排除休息时段)</summary>
        public static double GetSessionTotalSeconds(DateTime sessionStart)
        {
            var sessionEnd = sessionStart.Date.AddDays(1) + DayEnd;
            // From a 21:00 start, the span to 15:00 the next day is 18 hours, or 64800 seconds,
            // and minus 900 it is 63900.
            return (sessionEnd - sessionStart).TotalSeconds - RestDurationSeconds;
        }

        /// <summary>判断 time 是否在休息时段内</summary>
        public static bool IsInRestPeriod(DateTime time, DateTime sessionStart)
        {
            var nextDay = sessionStart.Date.AddDays(1);
            var restStart = nextDay + RestStart;
            var restEnd = nextDay + RestEnd;
            // The start is inclusive and the end exclusive, so 10:30 itself is trading time.
            return time >= restStart && time < restEnd;
        }

        /// <summary>将休息时段内的时间 clamp 到休息结束时间(10:30)</summary>
        public static DateTime ClampToTradingTime(DateTime time, DateTime sessionStart)
        {
            if (IsInRestPeriod(time, sessionStart))
            {
                var nextDay = sessionStart.Date.AddDays(1);
                // Moving a break time to 10:30 gives it the same X position as the first trade
                // after the break.
                return nextDay + RestEnd;
            }
            return time;
        }

        /// <summary>秒级常量：每天休息秒数(10:15~10:30)</summary>
        public const double RestDurationSeconds = 15 * 60;

        /// <summary>每天休息时段起（10:15）</summary>
        public static readonly TimeSpan RestStart = new(10, 15, 0);

        /// <summary>每天休息时段止（10:30）</summary>
        public static readonly TimeSpan RestEnd = new(10, 30, 0);

        /// <summary>
        /// 时间轴刻度 (label, timeOfDay)。顺序为夜盘 + 日盘上午/下午。
        /// </summary>
        public static readonly (string Label, TimeSpan Time)[] SessionTimeLabels = new[]
        {
            ("21:00", new TimeSpan(21, 0, 0)),
            ("22:00", new TimeSpan(22, 0, 0)),
            ("23:00", new TimeSpan(23, 0, 0)),
            ("0:00",  new TimeSpan(0, 0, 0)),
            ("1:00",  new TimeSpan(1, 0, 0)),
            ("9:00",  new TimeSpan(9, 0, 0)),
            ("10:00", new TimeSpan(10, 0, 0)),
            ("10:30", new TimeSpan(10, 30, 0)),
            ("11:00", new TimeSpan(11, 0, 0)),
            ("11:30", new TimeSpan(11, 30, 0)),
            ("13:30", new TimeSpan(13, 30, 0)),
            ("14:00", new TimeSpan(14, 0, 0)),
            ("15:00", new TimeSpan(15, 0, 0)),
        };
    }
}

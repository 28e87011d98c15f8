using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Core.Tests;

/// <summary>
/// The analysis screens through the core services their view-models call, with the
/// arguments they pass, on rows each test writes.
/// </summary>
public class AnalysisScreensTests
{
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// SHFE cu2703 (live price 70100, expiring in 90 days) with a call and a put at three strikes:
    /// live quotes now, yesterday and two days ago (IV 0.20 / 0.19 / 0.18 for calls, a point more
    /// for puts), and yesterday's daily open interest. Calls hold 120 lots (110 yesterday), puts
    /// 80 (70).
    /// </summary>
    private static async Task<IDbConnectionFactory> SeedCuOptionsAsync()
    {
        var db = await TestDb.CreateAsync();
        await using var conn = await db.CreateConnectionReadyAsync();
        await conn.ExecuteAsync(@"
            INSERT INTO futures (symbol, exchange_id, product_id, expiry_date) VALUES ('SHFE.cu2703', 'SHFE', 'cu', @expiry);
            INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.cu2703', @now, 70100)",
            new { expiry = Today.AddDays(90), now = DateTime.Now.AddMinutes(-1) });
        var options = new[] { 69000m, 70000m, 71000m }.SelectMany(k => new[] { 'C', 'P' }, (k, t) => new
        {
            symbol = $"cu2703-{t}-{k:0}", type = t.ToString(), strike = k, expiry = Today.AddDays(90),
            iv = t == 'C' ? 0.20m : 0.21m, oi = t == 'C' ? 120L : 80L, yesterday = Today.AddDays(-1),
            yesterdayAt = Today.AddDays(-1).AddHours(14), day2At = Today.AddDays(-2).AddHours(14), now = DateTime.Now.AddMinutes(-1),
        });
        await conn.ExecuteAsync(@"
            INSERT INTO options (symbol, exchange_id, underlying_symbol, product_id, option_type, strike_price, expiry_date, multiplier)
            VALUES (@symbol, 'SHFE', 'cu2703', 'cu', @type, @strike, @expiry, 5);
            INSERT INTO quotes_option_daily (symbol, trade_date, ""close"", open_interest) VALUES (@symbol, @yesterday, 100, @oi - 10);
            INSERT INTO quotes_option_realtime (symbol, datetime, last_price, open_interest, implied_volatility) VALUES
              (@symbol, @day2At, 100, @oi - 10, @iv - 0.02), (@symbol, @yesterdayAt, 100, @oi - 10, @iv - 0.01),
              (@symbol, @now, 110, @oi, @iv)", options);
        return db;
    }

    [Fact]
    public async Task CombinedAnalysis_IvLevelAndOpenInterestChangeOfAnUnderlying()
    {
        var db = await SeedCuOptionsAsync();
        var greeks = new GreekExposureService(db, new RealtimePriceCache(db));

        var vol = await greeks.GetVolRegimeAsync("cu");
        var oi = await greeks.GetOiChangeSignalsAsync("cu");

        // Mean of today's IVs 0.205, placed in the 30-day range 0.18–0.21.
        Assert.Equal((0.205m, 83.3m, "历史极高"), (vol.CurrentIv, vol.IvPercentile, vol.Regime));
        // 600 lots against yesterday's 540.
        Assert.Contains("期权总持仓大幅增加 11.1%", oi);
    }

    [Fact]
    public async Task VolatilityAnalysis_IvCurveCountsDaysToExpiry()
    {
        var db = await SeedCuOptionsAsync();

        var curve = Assert.Single(await new VolatilityAnalysisService(db, new RealtimePriceCache(db)).GetAllIvCurvesAsync("cu"));

        Assert.Equal(90, curve.DaysToExpiry);
        // With no trading calendar the days before today are calendar days: D-2 is two days ago.
        var atmCall = curve.Points.Single(p => p.StrikePrice == 70000m && p.OptionType == "C");
        Assert.Equal((20m, 19m, 18m), (atmCall.IvToday, atmCall.IvYesterday, atmCall.IvDay2));
    }

    [Fact]
    public async Task MacroCalendar_QuarterlyRuleOnlyInItsMonths()
    {
        var db = await TestDb.CreateAsync();
        await new MacroDbInitializer(db.CreateConnection().ConnectionString).InitializeAsync();
        await new DbMacroEventRuleService(db).CreateAsync(new MacroEventRuleEntity { Title = "测试季度GDP", DayRule = "15-18日(1/4/7/10月)", Importance = "高" });
        var calendar = new DbMacroCalendarService(db);

        // The calendar's daily view of the 15th of each of the next twelve months, asking as far
        // ahead as the view-model does.
        var months = new List<int>();
        foreach (var date in Enumerable.Range(1, 12).Select(i => new DateTime(Today.Year, Today.Month, 15).AddMonths(i)))
        {
            var events = await calendar.GetEventsByProductAsync("", Math.Max((date - Today).Days + 1, 1));
            if (events.Any(e => e.Title == "测试季度GDP" && e.EventTime.Date == date)) months.Add(date.Month);
        }

        Assert.Equal([1, 4, 7, 10], months.Order());
    }

    [Fact]
    public async Task MacroCalendar_MonthlyRuleTakesItsDaysWithoutTheMonthSuffix()
    {
        var db = await TestDb.CreateAsync();
        await new MacroDbInitializer(db.CreateConnection().ConnectionString).InitializeAsync();
        var rules = new DbMacroEventRuleService(db);
        await rules.CreateAsync(new MacroEventRuleEntity { Title = "测试月份列表", DayRule = "每月20日(1/7月)" });
        await rules.CreateAsync(new MacroEventRuleEntity { Title = "测试月份季节", DayRule = "每月20日(11月-3月)" });

        var events = await new DbMacroCalendarService(db).GetEventsByProductAsync("", 366);
        IEnumerable<string> Days(string title) => events.Where(e => e.Title == title).Select(e => e.EventTime.ToString("MM-dd")).Distinct().Order();

        Assert.Equal(["01-20", "07-20"], Days("测试月份列表"));
        Assert.Equal(["01-20", "02-20", "03-20", "11-20", "12-20"], Days("测试月份季节"));
    }

    [Fact]
    public async Task MacroCalendar_DayListAndWeeklyRulesOnEachOfTheirDays()
    {
        var db = await TestDb.CreateAsync();
        await new MacroDbInitializer(db.CreateConnection().ConnectionString).InitializeAsync();
        // The daily view of next month's 10th and 16th (the second range of "1-2日/16-17日"), of its
        // last Wednesday, never its first, and of the Thursday after it, the second weekday of "每周一/四".
        var tenth = new DateTime(Today.Year, Today.Month, 10).AddMonths(1);
        var wednesday = new DateTime(Today.Year, Today.Month, 1).AddMonths(2).AddDays(-1);
        while (wednesday.DayOfWeek != DayOfWeek.Wednesday) wednesday = wednesday.AddDays(-1);

        foreach (var calendar in new IMacroCalendarService[] { new DbMacroCalendarService(db), new MacroCalendarService() })
            foreach (var (date, title) in new[] { (tenth, "ITS/Amspec 船运数据"), (tenth.AddDays(6), "巴西 Unica 双周报"), (wednesday, "EIA 原油库存周报"), (wednesday.AddDays(1), "中国电解铝社会库存") })
                Assert.Contains(await calendar.GetEventsByProductAsync("", (date - Today).Days + 1), e => e.Title == title && e.EventTime.Date == date);
    }

    [Fact]
    public async Task MacroCalendar_FedMeetingDatesOnlyInTheirYear()
    {
        var db = await TestDb.CreateAsync();
        await new MacroDbInitializer(db.CreateConnection().ConnectionString).InitializeAsync();

        // The meeting table holds 2025's dates; a year ahead of today lists none of them in another year.
        foreach (var calendar in new IMacroCalendarService[] { new DbMacroCalendarService(db), new MacroCalendarService() })
            Assert.DoesNotContain(await calendar.GetEventsByProductAsync("", 366), e => e.Title == "美联储利率决议 (FOMC)" && e.EventTime.Year != 2025);
    }

    [Fact]
    public async Task MacroCalendar_MonthEndReleaseKeepsItsTime()
    {
        var db = await TestDb.CreateAsync();
        await new MacroDbInitializer(db.CreateConnection().ConnectionString).InitializeAsync();
        // The daily view of next month's last day; PCE comes out at 20:30.
        var lastDay = new DateTime(Today.Year, Today.Month, 1).AddMonths(2).AddDays(-1);

        var events = await new DbMacroCalendarService(db).GetEventsByProductAsync("", (lastDay - Today).Days + 1);

        Assert.Contains(events, e => e.Title == "美国 PCE (个人消费支出)" && e.EventTime == lastDay.AddHours(20.5));
    }
}

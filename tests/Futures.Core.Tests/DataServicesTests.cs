/*
 * Checks the data services behind the screens: contracts and quotes, saved option strategies and
 * their stop rules, main-contract mapping, the price cache, the event radar, strategy matching,
 * the data sync and browser, and the system monitor. Each test gets a fresh database through
 * DbAsync, which may run one seeding batch, and Exec adds more SQL later. Dates are counted from
 * today, so rows that are active, expired or new keep their meaning whenever the tests run.
 */
using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;

namespace Futures.Core.Tests;

/// <summary>The data services behind the screens, on rows each test writes.</summary>
public class DataServicesTests
{
    /// <summary>
    /// D1 is two days ago and D2 yesterday, both before today, so rows dated today stay separate
    /// from them.
    /// </summary>
    private static readonly DateTime D1 = DateTime.Today.AddDays(-2), D2 = DateTime.Today.AddDays(-1);

    private static async Task<IDbConnectionFactory> DbAsync(string sql = "", object? args = null)
    {
        var db = await TestDb.CreateAsync();
        // An empty string means no seeding batch is run.
        if (sql != "") await Exec(db, sql, args);
        return db;
    }

    private static async Task Exec(IDbConnectionFactory db, string sql, object? args = null)
    {
        await using var conn = db.CreateConnection();
        await conn.ExecuteAsync(sql, args);
    }

    /// <summary>
    /// FuturesDataService is built with a product parameter service on the same database.
    /// </summary>
    private static FuturesDataService Data(IDbConnectionFactory db) => new(db, new ProductParamService(db));

    private const string Contracts = @"
        INSERT INTO futures (symbol, exchange_id, product_id, product_name, expiry_date) VALUES
          ('SHFE.rb2601', 'SHFE', 'rb', '螺纹钢', @soon), ('SHFE.rb2605', 'SHFE', 'rb', '螺纹钢', @later),
          ('SHFE.rb2401', 'SHFE', 'rb', '螺纹钢', @past), ('DCE.m2601', 'DCE', 'm', '豆粕', @soon);";

    private static object ContractDates => new { soon = DateTime.Today.AddDays(30), later = DateTime.Today.AddDays(150), past = DateTime.Today.AddDays(-30) };

    [Fact]
    public async Task Dashboard_CountsActiveContracts()
    {
        var data = Data(await DbAsync(Contracts, ContractDates));

        // Only the expired rb2401 is left out of the active count, 3 of 4; all four rows were
        // inserted today, so all four count as new today.
        Assert.Equal(3, await data.GetActiveFuturesCountAsync());
        Assert.Equal(4, await data.GetTodayNewFuturesCountAsync());
    }

    [Fact]
    public async Task FuturesList_FiltersExchangeAndTakesNewerRealtimePrice()
    {
        var db = await DbAsync(Contracts + @"
            INSERT INTO quotes_daily (symbol, trade_date, ""close"", settlement, pre_settlement, open_interest, pre_open_interest) VALUES
              ('SHFE.rb2601', @d2, 3510, 3500, 3400, 900, 800), ('SHFE.rb2605', @d2, 3600, 3620, 3550, 500, 450);
            INSERT INTO quotes_realtime (symbol, datetime, last_price, open_interest) VALUES ('SHFE.rb2601', @now, 3535, 950);",
            new { soon = DateTime.Today.AddDays(30), later = DateTime.Today.AddDays(150), past = DateTime.Today.AddDays(-30), d2 = D2, now = D2.AddHours(21) });

        // Filters to SHFE with no product filter.
        var rows = await Data(db).GetFuturesListAsync("SHFE", null, false);

        // The expired rb2401 is not listed even though it is on SHFE.
        Assert.Equal(new[] { "SHFE.rb2601", "SHFE.rb2605" }, rows.Select(r => r.Symbol));
        var live = rows[0];
        // The realtime row at D2 21:00 is newer than the daily row, so rb2601 shows 3535 and open
        // interest 950, while the daily row's settlement 3500 becomes the pre-settlement and its
        // open interest 900 the previous open interest.
        Assert.Equal((3535m, 3500m, 950L, 900L), (live.LastPrice!.Value, live.PreSettlement!.Value, live.OpenInterest, live.PreOpenInterest));
        // (3535 − 3500) / 3500 = 0.01.
        Assert.Equal(0.01m, live.ChangePercent);
        // rb2605 has no realtime row, so it keeps its daily close 3600 and pre_settlement 3550.
        Assert.Equal((3600m, 3550m), (rows[1].LastPrice!.Value, rows[1].PreSettlement!.Value));
    }

    [Fact]
    public async Task DailyQuotes_SavedAndReadOverRange_EmptyRangeGivesNothing()
    {
        var data = Data(await DbAsync());
        // Closes 3500, 3501 and 3502 for D1, D2 and today; all three rows are saved.
        var saved = await data.SaveDailyQuotesAsync(new[] { D1, D2, DateTime.Today }.Select((d, i) =>
            new FuturesDailyQuote { Symbol = "SHFE.rb2601", TradeDate = d, Close = 3500 + i, Volume = 10, OpenInterest = 100 }));
        // Saving D2 again for the same symbol replaces its close with 3600 and adds no row.
        await data.SaveDailyQuotesAsync(new[] { new FuturesDailyQuote { Symbol = "SHFE.rb2601", TradeDate = D2, Close = 3600 } });

        var rows = await data.GetDailyQuotesAsync("SHFE.rb2601", D1, D2);

        Assert.Equal(3, saved);
        // The range D1 to D2 includes both ends and comes back in date order, giving 3500 and the
        // replaced 3600; today's 3502 falls outside it.
        Assert.Equal(new decimal?[] { 3500, 3600 }, rows.Select(r => r.Close));
        Assert.Equal(D1, rows[0].TradeDate);
        // A reversed range and an unknown symbol both give an empty list, not an error.
        Assert.Empty(await data.GetDailyQuotesAsync("SHFE.rb2601", D2, D1));
        Assert.Empty(await data.GetDailyQuotesAsync("SHFE.xx9999", D1, D2));
    }

    [Fact]
    public async Task DailyQuotes_ForProductId_FollowLargestOpenInterestContract()
    {
        // On D1 rb2601 leads on open interest, 900 to 500; on D2 rb2605 leads, 700 to 400.
        var db = await DbAsync(Contracts + @"
            INSERT INTO quotes_daily (symbol, trade_date, ""close"", open_interest) VALUES
              ('SHFE.rb2601', @d1, 100, 900), ('SHFE.rb2605', @d1, 200, 500),
              ('SHFE.rb2601', @d2, 110, 400), ('SHFE.rb2605', @d2, 210, 700);",
            new { soon = DateTime.Today, later = DateTime.Today, past = DateTime.Today, d1 = D1, d2 = D2 });

        // An upper-case product id instead of a symbol gives one row per day, from whichever
        // contract had the largest open interest that day.
        var rows = await Data(db).GetDailyQuotesAsync("RB", D1, D2);

        Assert.Equal(new[] { "SHFE.rb2601", "SHFE.rb2605" }, rows.Select(r => r.Symbol));
    }

    [Fact]
    public async Task Exchanges_AndProducts_ComeFromContracts()
    {
        var data = Data(await DbAsync(Contracts, ContractDates));

        var exchanges = await data.GetExchangesAsync();
        var products = await data.GetFuturesProductsByExchangeAsync("SHFE");

        // Exchanges come back sorted, DCE before SHFE, and SHFE carries its display name.
        Assert.Equal(new[] { "DCE", "SHFE" }, exchanges.Select(e => e.ExchangeId));
        Assert.Equal("上海期货交易所", exchanges[1].DisplayName);
        Assert.Equal(("rb", "螺纹钢"), (products.Single().ProductId, products.Single().ProductName));
        // Months are the symbols' four-digit suffixes; the expired rb2401 is left out.
        Assert.Equal(new[] { "2601", "2605" }, await data.GetFuturesContractMonthsByProductAsync("SHFE", "rb"));
    }

    [Fact]
    public async Task SavedStrategy_SavedUpdatedAndReadBack()
    {
        // A null price cache, since saving and reading back never look up prices.
        var svc = new SavedStrategyService(await DbAsync(), null!);
        var strategy = new SavedStrategy
        {
            Name = "牛市价差", ExchangeId = "SHFE", ProductId = "cu", ContractMonth = "2601",
            Legs = { new() { Symbol = "SHFE.cu2601C80000", OptionType = 'C', StrikePrice = 80000, EntryPrice = 500, Multiplier = 5 },
                     new() { Symbol = "SHFE.cu2601C82000", OptionType = 'C', Direction = "SELL", EntryPrice = 200, Multiplier = 5 } },
            StopLossSpec = new TypedRuleSpec { Condition = "premium_pct", Operator = "lte", Threshold = -30 },
        };

        // The first save gives a new id; saving the same object again updates that row and returns
        // the same id.
        var id = await svc.SaveAsync(strategy);
        // A futures leg has no option type set, which reads back as '\0'.
        strategy.Legs[1] = new() { Symbol = "SHFE.cu2601", Direction = "SELL", EntryPrice = 80500, Multiplier = 5 }; // a futures hedge leg
        Assert.Equal(id, await svc.SaveAsync(strategy));
        var back = await svc.GetByIdAsync(id);

        // The first leg never set Direction and reads back as "BUY".
        Assert.Equal(("牛市价差", "2601", 'C', '\0', "BUY", -30m), (back!.Name, back.ContractMonth, back.Legs[0].OptionType, back.Legs[1].OptionType, back.Legs[0].Direction, back.StopLossSpec.Threshold!.Value));
        // Still two legs after the update, so the replaced leg took the place of the old one.
        Assert.Equal(2, (await svc.GetAllSummariesAsync()).Single().LegCount);
        Assert.Null(await svc.GetByIdAsync(id + 1));
    }

    [Fact]
    public async Task SavedStrategy_PlacedThenClosedWithRealizedPnL()
    {
        var svc = new SavedStrategyService(await DbAsync(), null!);
        var id = await svc.SaveAsync(new SavedStrategy { Name = "a" });
        await svc.SaveAsync(new SavedStrategy { Name = "b" });

        // Only the first strategy is placed; its held fund is 5000.
        await svc.MarkPlacedAsync(id, 5000m);
        Assert.Equal(5000m, (await svc.GetOpenPlacedStrategiesAsync()).Single().HeldFund);
        await svc.CloseWithRealizedAsync(id, "manual", 320m);

        Assert.Empty(await svc.GetOpenPlacedStrategiesAsync());
        Assert.Equal("manual", (await svc.GetClosedPlacedStrategiesAsync()).Single().CloseReason);
        Assert.Equal(320m, await svc.GetClosedRealizedPnLAsync());
        // After the placed one closes, one strategy is still counted as open.
        Assert.Single(await svc.GetOpenStrategiesAsync());
    }

    [Fact]
    public async Task SavedStrategy_RefreshPricesComputesPnLAndTriggersStop()
    {
        var db = await DbAsync("INSERT INTO quotes_option_realtime (symbol, datetime, last_price) VALUES ('SHFE.cu2601C80000', @now, 70)",
            new { now = DateTime.Now });
        var svc = new SavedStrategyService(db, new RealtimePriceCache(db));
        await svc.SaveAsync(new SavedStrategy
        {
            Name = "买权", Legs = { new() { Symbol = "SHFE.cu2601C80000", OptionType = 'C', EntryPrice = 100, Multiplier = 10 } },
            StopLossSpec = new TypedRuleSpec { Condition = "premium_pct", Operator = "lte", Threshold = -20 },
        });
        var open = await svc.GetOpenStrategiesAsync();

        // RefreshPricesAsync returns 1, the one strategy it priced.
        Assert.Equal(1, await svc.RefreshPricesAsync(open));

        var s = (await svc.GetOpenStrategiesAsync()).Single();
        // (70 − 100) × 10 = −300, and −300 / (100 × 10) = −30 %; −30 is at or below the −20
        // threshold, so the stop loss fires.
        Assert.Equal((-300m, -30m, true), (s.PnLAbsolute, s.PnLPercent, s.IsStopLossTriggered));
    }

    [Fact]
    public async Task SavedStrategy_TrailingTakeProfitFiresWhenProfitFallsBelowActivation()
    {
        const string quote = "INSERT INTO quotes_option_realtime (symbol, datetime, last_price) VALUES ('SHFE.cu2601C80000', @now, @price)";
        // 130 a second ago gives +30 %, past the 20 % activation, so it becomes the peak; the
        // later quote is stamped later so it is the newest row.
        var db = await DbAsync(quote, new { now = DateTime.Now.AddSeconds(-1), price = 130m });
        var svc = new SavedStrategyService(db, new RealtimePriceCache(db));
        await svc.SaveAsync(new SavedStrategy
        {
            Name = "买权", Legs = { new() { Symbol = "SHFE.cu2601C80000", OptionType = 'C', EntryPrice = 100, Multiplier = 10 } },
            TakeProfitSpec = new TypedRuleSpec { Condition = "trailing_pnl_percent", TrailingActivation = 20, TrailingDistance = 5 },
        });
        await svc.RefreshPricesAsync(await svc.GetOpenStrategiesAsync());

        // Profit falls from the +30 % peak to +10 %: under the 20 % activation, 20 points off the peak.
        await Exec(db, quote, new { now = DateTime.Now, price = 110m });
        svc = new SavedStrategyService(db, new RealtimePriceCache(db)); // past the price cache's lifetime
        await svc.RefreshPricesAsync(await svc.GetOpenStrategiesAsync());

        var s = (await svc.GetOpenStrategiesAsync()).Single();
        // (110 − 100) × 10 / (100 × 10) = 10 %.
        Assert.Equal((10m, true), (s.PnLPercent, s.IsTakeProfitTriggered));
    }

    [Fact]
    public async Task MainContractMapping_LatestAndHistory_UnknownCodeIsNull()
    {
        var svc = new FuturesMappingPersistenceService(await DbAsync());
        // Two entries, D1 and D2, both mapping to au2602.
        await svc.SaveEntriesAsync(new List<FuturesMappingRecord>
        {
            new() { TsCode = "SHFE.au", TradeDate = D1, MappingTsCode = "SHFE.au2602" },
            new() { TsCode = "SHFE.au", TradeDate = D2, MappingTsCode = "SHFE.au2602" },
        });
        // A later save for D2 replaces that day's mapping with au2604 instead of adding a row.
        await svc.SaveEntriesAsync(new List<FuturesMappingRecord> { new() { TsCode = "SHFE.au", TradeDate = D2, MappingTsCode = "SHFE.au2604" } });

        Assert.Equal("SHFE.au2604", (await svc.GetLatestMappingAsync("SHFE.au"))!.MappingTsCode);
        // Null bounds return the whole history, oldest first, one row per date.
        Assert.Equal(new[] { D1, D2 }, (await svc.GetHistoryAsync("SHFE.au", null, null)).Select(m => m.TradeDate));
        // A start of D2 alone leaves only D2's row.
        Assert.Single(await svc.GetHistoryAsync("SHFE.au", D2));
        Assert.Null(await svc.GetLatestMappingAsync("SHFE.ag"));
    }

    [Fact]
    public async Task PriceCache_SkipsStaleOptionQuoteAndFallsBackToRealtimeTable()
    {
        // The option table holds only a ten-minute-old quote; the realtime table holds an old
        // quote and a current one.
        var db = await DbAsync(@"
            INSERT INTO quotes_option_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @old, 1);
            INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @old, 3500), ('SHFE.rb2601', @now, 3510);",
            new { old = DateTime.Now.AddMinutes(-10), now = DateTime.Now });
        var cache = new RealtimePriceCache(db);

        var prices = await cache.GetLastPricesAsync(new[] { "SHFE.rb2601", "SHFE.zz0000" });

        // The stale option price of 1 is passed over and the newest realtime price, 3510, is
        // taken.
        Assert.Equal(3510m, prices["SHFE.rb2601"]);
        // An unknown symbol still gets a key in the result, with a null price, so indexing it does
        // not throw.
        Assert.Null(prices["SHFE.zz0000"]);
    }

    [Fact]
    public async Task EventRadar_ProductEventCarriesEntryStatus()
    {
        var db = await DbAsync();
        // The macro tables are built by their own initializer before any rule is written.
        await new MacroDbInitializer(db.CreateConnection().ConnectionString).InitializeAsync();
        await new DbMacroEventRuleService(db).CreateAsync(new MacroEventRuleEntity
        {
            Title = "测试铜库存", DayRule = "每日", Importance = "高", ImpactHint = "库存下降→利多", RelevantProductsJson = "[\"cu\"]",
        });
        var calendar = new DbMacroCalendarService(db);
        var entries = new DbUserMacroEntryService(db, calendar);
        // An entry with a forecast for today's occurrence of the daily rule; later occurrences get
        // no entry.
        await entries.SaveAsync(new UserMacroEntryRecord { Title = "测试铜库存", EventTime = DateTime.Today, ForecastValue = "10" });

        var items = await new EventRadarService(calendar, entries).GetRadarAsync("cu", 3);
        var ruItems = await new EventRadarService(calendar, entries).GetRadarAsync("ru", 3);

        var today = items.First(i => i.Title == "测试铜库存" && i.EventTime == DateTime.Today);
        // Today's occurrence has a forecast, so it reads as Forecasted and due soon, and its
        // direction text quotes the forecast.
        Assert.Equal((EventRadarStatus.Forecasted, true), (today.Status, today.IsDueSoon));
        Assert.Contains("预测 10", today.DirectionRead);
        Assert.Equal(EventRadarStatus.NotEntered, items.First(i => i.Title == "测试铜库存" && i.EventTime > DateTime.Today).Status);
        // The rule lists only cu, so the ru radar leaves it out.
        Assert.DoesNotContain(ruItems, i => i.Title == "测试铜库存");
    }

    [Fact]
    public async Task FuturesStrategy_BullishSuggestionGivesLongPlans_NoPriceGivesNone()
    {
        var db = await DbAsync();
        var data = Data(db);
        var svc = new FuturesStrategyService(data, new PlanBacktestService(data, new ProductParamService(db)));
        // Every signal points up, in a strong trend.
        var bullish = new CombinedSuggestion { Direction = "看多", Confidence = "★★★", TermStructureSignal = 1, SeatSignal = 1, MarketRegime = "StrongTrend" };

        var plans = await svc.MatchAsync(bullish, null, "rb", 3500m);

        Assert.NotEmpty(plans);
        // Each plan is a long one: stop loss below the planned entry, first take-profit above it.
        Assert.All(plans, p => Assert.True(p.Strategy.BullishWeight > 0 && p.NumericStopLoss < p.PlannedEntryPrice && p.PlannedEntryPrice < p.NumericTakeProfit1));
        Assert.Equal("趋势跟踪-多头", plans[0].Strategy.Name);
        Assert.Equal(47, plans[0].SuggestedVolume);
        // With a price of 0, no plan is made.
        Assert.Empty(await svc.MatchAsync(bullish, null, "rb", 0m));
        // rb gives 10 and au 1000, whether from a full symbol or a product id; the unknown zz also
        // gives 10.
        Assert.Equal((10, 1000, 10), (FuturesStrategyService.GetContractMultiplier("SHFE.rb2601"), FuturesStrategyService.GetContractMultiplier("au"), FuturesStrategyService.GetContractMultiplier("zz")));
    }

    /// <summary>The export itself, against the data-server stand-in, is in DataSyncTests.</summary>
    [Fact]
    public async Task DataSync_WithNoDataServerSet_ReportsItNotConfigured()
    {
        // A new empty config folder holds no data server URL; the database factory is null!, so
        // nothing here may touch it.
        var sync = new DataSyncService(new ConfigService(Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N"))), null!);

        Assert.False(sync.IsEnabled);
        // Every result fails with a message starting "未配置" instead of throwing.
        Assert.All(await sync.SyncAllAsync(), r => Assert.True(!r.Success && r.Message.StartsWith("未配置")));
    }

    [Fact]
    public async Task DataBrowser_ListsTablesAndCapsRows_RefusesNonSelect()
    {
        var browser = new DataBrowserService(await DbAsync(Contracts, ContractDates));

        // A row cap of 2 on a four-row result.
        var (columns, rows, _) = await browser.QueryAsync("SELECT symbol, expiry_date FROM futures ORDER BY symbol;", 2);

        Assert.Contains("saved_strategies", await browser.GetTablesAsync());
        Assert.Equal(new[] { "symbol", "expiry_date" }, columns);
        // Only the first two symbols in sort order come back, showing the cap is applied.
        Assert.Equal(new[] { "DCE.m2601", "SHFE.rb2401" }, rows.Select(r => r[0]));
        // A statement that is not a SELECT is refused by the service with
        // InvalidOperationException before PostgreSQL sees it, unlike the read-only rejection in
        // DataCollectionTests.
        await Assert.ThrowsAsync<InvalidOperationException>(() => browser.QueryAsync("DELETE FROM futures"));
    }

    [Fact]
    public async Task SystemMonitor_DatabaseStatusFreshnessAndHeartbeat()
    {
        var now = DateTime.Now;
        // Two realtime rows, one now and one an hour old, and one DCE option row now.
        var monitor = new SystemMonitorService(await DbAsync(@"
            INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @now, 1), ('SHFE.rb2601', @old, 1);
            INSERT INTO quotes_option_realtime (symbol, datetime, last_price) VALUES ('DCE.m2601-C-3000', @now, 1);",
            new { now, old = now.AddHours(-1) }));

        var status = await monitor.GetDatabaseStatusAsync();
        var scripts = await monitor.GetHeartbeatStatusAsync(ScriptInfo.GetDefaultScripts());

        Assert.True(status.IsConnected);
        // Both realtime rows count toward the table's row count, whatever their age.
        Assert.Equal(2, status.Tables.Single(t => t.TableName == "quotes_realtime").RowCount);
        // Freshness is the newest realtime timestamp, within a millisecond.
        Assert.Equal(now, (await monitor.GetQuotesFreshnessAsync())!.Value, TimeSpan.FromMilliseconds(1));
        // The hour-old row is not counted as a recent write; of the three default scripts, the
        // second sees none.
        Assert.Equal(new[] { 1L, 0L, 1L }, scripts.Select(s => s.RecentWriteCount));
        // The only DCE row is the option row, which is what gives the third script its DCE
        // heartbeat.
        Assert.True(scripts[2].ThreadHeartbeats!.Single(t => t.ExchangeId == "DCE").HasHeartbeat);
    }

    [Fact]
    public async Task SystemMonitor_TailsLogAndStartsAndStopsCollector()
    {
        var dir = Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "a.log"), Enumerable.Range(1, 10).Select(i => "line " + i));
        // The script sleeps 60 seconds, so it is still running when its status is read.
        File.WriteAllText(Path.Combine(dir, "tq_futures_pg.py"), "import time\ntime.sleep(60)\n");
        // ScriptDirectory is set on the type, so the folder holds for every later use of
        // ScriptInfo in this process.
        ScriptInfo.ScriptDirectory = dir;
        // Tailing logs and running processes need no database, so it is null!.
        var monitor = new SystemMonitorService(null!);
        var script = ScriptInfo.GetDefaultScripts()[0];

        // The last two of the ten lines, in file order.
        Assert.Equal(new[] { "line 9", "line 10" }, await monitor.TailLogAsync(Path.Combine(dir, "a.log"), 2));
        Assert.True((await monitor.StartProcessAsync(script)).success);
        Assert.True((await monitor.GetScriptStatusAsync())[0].IsRunning);
        Assert.True(await monitor.StopProcessAsync(script));
        Assert.False((await monitor.GetScriptStatusAsync())[0].IsRunning);
        // Starting the second default script must fail here, while the first, backed by the
        // sleeping file, succeeded.
        Assert.False((await monitor.StartProcessAsync(ScriptInfo.GetDefaultScripts()[1])).success);
    }
}

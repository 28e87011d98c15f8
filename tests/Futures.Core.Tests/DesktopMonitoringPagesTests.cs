/*
 * Drives the core services behind the desktop monitoring pages against a fresh TestDb per test. It
 * covers risk reconciliation and alerts, position refresh and deletion, latest-price lookups, a
 * saved strategy's P&L curve, statistical tests on daily quotes and the scheduler's saved
 * settings. Rows go straight into the tables with Dapper through Exec, and services are wired by
 * hand in the order their constructors need. TradingPositionService comes from PositionsAsync,
 * which queries open positions once on the still-empty database before any test rows go in. One
 * test swaps in a database nobody listens on, to show the price cache carrying a refresh.
 */
using Dapper;
using Futures.Core.Data;
using Futures.Core.Data.Scheduling;
using Futures.Core.Models;
using Futures.Core.Services;
using Npgsql;

namespace Futures.Core.Tests;

/// <summary>
/// Desktop jobs: each through the core service its view-model calls, with
/// the arguments the view-model passes, on rows the test writes.
/// </summary>
public class DesktopMonitoringPagesTests
{
    /// <summary>
    /// Opens and disposes a connection per call. Given a sequence of argument objects, Dapper runs
    /// the statement once per element, which is how one call inserts several rows.
    /// </summary>
    private static async Task Exec(IDbConnectionFactory db, string sql, object? args = null)
    {
        await using var conn = db.CreateConnection();
        await conn.ExecuteAsync(sql, args);
    }

    private static async Task<TradingPositionService> PositionsAsync(IDbConnectionFactory db)
    {
        // A unique temp directory keeps one test's config file away from another's.
        var config = new ConfigService(Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N")));
        var svc = new TradingPositionService(new ProductParamService(db), config, db, new RealtimePriceCache(db));
        await svc.GetOpenPositionsAsync();
        return svc;
    }

    /// <summary>
    /// Every row is product rb on SHFE.rb2601 with multiplier 10, margin rate 0.12 and a stop at −2
    /// compared with lte. Only the name, direction, prices, volume, status, close fields and stop
    /// condition vary.
    /// </summary>
    private const string Position = @"INSERT INTO trading_positions
        (product_id, symbol, strategy_id, strategy_name, direction, entry_price, volume, multiplier, margin_rate, status, close_price, close_time, sl_condition, sl_operator, sl_threshold)
        VALUES ('rb', 'SHFE.rb2601', 0, @name, @dir, @entry, @vol, 10, 0.12, @status, @close, @closeTime, @sl, 'lte', -2)";

    [Fact]
    public async Task RiskDashboard_ReconciledAccountPositionsAndMaxLossAlert()
    {
        var db = await TestDb.CreateAsync();
        var positions = await PositionsAsync(db);
        await Exec(db, Position, new[]
        {
            new { name = "趋势", dir = "BUY", entry = 3500m, vol = 2, status = "open", close = (decimal?)null, closeTime = (DateTime?)null, sl = "none" },
            new { name = "趋势", dir = "BUY", entry = 3400m, vol = 1, status = "closed", close = (decimal?)3600m, closeTime = (DateTime?)DateTime.Now.AddDays(-1), sl = "none" },
        });
        // At 3000, the open long of 2 lots from 3500 stands at (3000 − 3500) × 10 × 2 = −10000.
        await Exec(db, "INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @now, 3000)", new { now = DateTime.Now });
        var pp = new ProductParamService(db);
        var saved = new SavedStrategyService(db, new RealtimePriceCache(db));
        var portfolio = new PortfolioService(positions, saved);
        // RiskControlService and SimulatedBrokerService each need the other. The lambda captures
        // this local, so risk reads broker only when called, after the lines below have assigned
        // it.
        SimulatedBrokerService broker = null!;
        var risk = new RiskControlService(portfolio, saved, () => broker, null!, db);
        broker = new SimulatedBrokerService(positions, risk, db, pp, new ContractParamService(db, pp), null!, saved);

        // The dashboard's refresh: reconcile, read the account, check the rules, then read.
        await broker.ReconcileFrozenMarginAsync();
        await broker.ReconcileAccountAsync();
        var account = await broker.GetAccountAsync();
        await risk.CheckRulesAsync(account.Id);
        var held = await portfolio.GetAllPositionsAsync();
        var alerts = await risk.GetActiveAlertsAsync();

        // Margin 3500 × 10 × 2 × 0.12 and the closed trade's 2000 are taken from the new account's 5,000,000.
        Assert.Equal((4_993_600m, 8400m, 2000m), (account.Balance, account.Margin, account.TotalPnL));
        var p = Assert.Single(held);
        // PnLAbsolute is (3000 − 3500) × 10 × 2 from the quote inserted above, and the closed row
        // is not among the held positions.
        Assert.Equal((AssetType.Futures, 2, 10m, 3500m, -10000m), (p.AssetType, p.Volume, p.Multiplier, p.EntryPrice, p.PnLAbsolute));
        // Of the four default rules only the loss against the 8400 entry cost is past its threshold.
        var alert = Assert.Single(alerts);
        // 119.0 is the 10000 loss against the 8400 entry cost: 10000 ÷ 8400 × 100 ≈ 119.048,
        // rounded to one place.
        Assert.Equal(("MaxLoss", 119.0m), (alert.RuleType, Math.Round(alert.CurrentValue, 1)));
    }

    [Fact]
    public async Task PositionMonitor_RefreshTriggersStop_ClosedRecordReadAndDeleted()
    {
        var db = await TestDb.CreateAsync();
        var positions = await PositionsAsync(db);
        // The short carries the pnl_percent stop, so its −2 threshold is checked. The closed long
        // is the record deleted later.
        await Exec(db, Position, new[]
        {
            new { name = "反转", dir = "SELL", entry = 3500m, vol = 2, status = "open", close = (decimal?)null, closeTime = (DateTime?)null, sl = "pnl_percent" },
            new { name = "趋势", dir = "BUY", entry = 3400m, vol = 1, status = "closed", close = (decimal?)3600m, closeTime = (DateTime?)DateTime.Now.AddDays(-1), sl = "none" },
        });
        await Exec(db, "INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @now, 3600)", new { now = DateTime.Now });

        // The refresh works on the list read first and updates those objects in place, so open[0]
        // carries the new price and P&L afterwards.
        var open = await positions.GetOpenPositionsAsync();
        await positions.RefreshPricesAsync(open);
        var closed = await positions.GetClosedPositionsAsync();
        // Deleting the open record is attempted too. The reads below show it survives while the
        // closed one is gone.
        await positions.DeletePositionAsync(open[0].Id);
        await positions.DeletePositionAsync(closed[0].Id);

        // Short 2 lots from 3500 at 3600: −2000, −2.86 %, past the −2 % stop.
        var pos = Assert.Single(open);
        Assert.Equal((-2000m, true), (pos.PnLAbsolute, pos.IsStopLossTriggered));
        // The closed long's 2000 is (3600 − 3400) × 10 × 1.
        Assert.Equal((2000m, "趋势"), (Assert.Single(closed).PnLAbsolute, closed[0].StrategyName));
        // Only the closed record can be deleted; the open one kept its refreshed price.
        Assert.Equal(3600m, Assert.Single(await positions.GetOpenPositionsAsync()).CurrentPrice);
        Assert.Empty(await positions.GetClosedPositionsAsync());
    }

    [Fact]
    public async Task LatestPrice_OptionQuotedTenMinutesAgo_ReadUnderItsOwnSymbol()
    {
        var db = await TestDb.CreateAsync();
        var positions = await PositionsAsync(db);
        // Older than the cache's five-minute option window.
        await Exec(db, "INSERT INTO quotes_option_realtime (symbol, datetime, last_price) VALUES ('SHFE.cu2601C80000', @t, 120)", new { t = DateTime.Now.AddMinutes(-10) });

        // Ten minutes is outside that window, yet 120 still comes back under the option's own
        // symbol.
        Assert.Equal(120m, await positions.GetLatestPriceAsync("SHFE.cu2601C80000"));
    }

    /// <summary>A database out of reach: nothing listens on port 1.</summary>
    private sealed class DownDb : IDbConnectionFactory
    {
        /// <summary>
        /// Port 1 with a 2-second connection timeout makes each attempt fail quickly instead of
        /// hanging.
        /// </summary>
        public NpgsqlConnection CreateConnection() => new("Host=127.0.0.1;Port=1;Username=postgres;Timeout=2");
        public Task<NpgsqlConnection> CreateConnectionReadyAsync() => Task.FromResult(CreateConnection());
    }

    [Fact]
    public async Task PositionRefresh_DatabaseDown_CachedPriceStillApplied()
    {
        var db = await TestDb.CreateAsync();
        await Exec(db, "INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @now, 3600)", new { now = DateTime.Now });
        var cache = new RealtimePriceCache(db);
        // This read, made while the real database answers, is what fills the cache with 3600.
        await cache.GetLastPriceAsync("SHFE.rb2601");
        // The cache holds 3600 for five seconds while the database is out of reach.
        var down = new DownDb();
        // Product params and positions go to DownDb; only the cache passed in was built on the
        // live database.
        var positions = new TradingPositionService(new ProductParamService(down), new ConfigService(Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N"))), down, cache);
        // An in-memory position with no database row: 2 lots bought at 3500 with multiplier 10.
        var p = new TradingPosition { Symbol = "SHFE.rb2601", Direction = "BUY", EntryPrice = 3500, Volume = 2, Multiplier = 10 };

        await positions.RefreshPricesAsync([p]);

        // The P&L is (3600 − 3500) × 10 × 2 = 2000.
        Assert.Equal((3600m, 2000m), (p.CurrentPrice, p.PnLAbsolute));
    }

    [Fact]
    public async Task StrategyPnL_OpenStrategyLegPricedAndChartedAtExpiry()
    {
        var db = await TestDb.CreateAsync();
        // The option has multiplier 5 and expires in 40 days. Its last price is 120, and its
        // underlying's is 80000.
        await Exec(db, @"
            INSERT INTO options (symbol, exchange_id, underlying_symbol, product_id, option_type, strike_price, expiry_date, multiplier)
              VALUES ('SHFE.cu2601C80000', 'SHFE', 'cu2601', 'cu', 'C', 80000, @exp, 5);
            INSERT INTO quotes_option_realtime (symbol, datetime, last_price) VALUES ('SHFE.cu2601C80000', @now, 120);
            INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.cu2601', @now, 80000);", new { now = DateTime.Now, exp = DateTime.Today.AddDays(40) });
        var saved = new SavedStrategyService(db, new RealtimePriceCache(db));
        var data = new FuturesDataService(db, new ProductParamService(db));
        // The leg's own Multiplier is 1, but the curve below uses the 5 read from the options
        // table.
        var leg = new SavedStrategyLeg { Symbol = "SHFE.cu2601C80000", ExchangeId = "SHFE", UnderlyingSymbol = "cu2601", OptionType = 'C', StrikePrice = 80000, EntryPrice = 100, Multiplier = 1 };
        await saved.SaveAsync(new SavedStrategy { Name = "买权", ExchangeId = "SHFE", ProductId = "cu", Legs = { leg } });
        // A second strategy, closed straight away, which the status filter must drop so that one
        // leg remains.
        var closedId = await saved.SaveAsync(new SavedStrategy { Name = "旧", Legs = { new() { Symbol = "SHFE.cu2601C80000", OptionType = 'C' } } });
        await saved.CloseWithRealizedAsync(closedId, "manual", 0m);

        // The page's refresh: every strategy with legs, the CLOSED ones skipped, then per leg.
        var active = (await saved.GetAllWithLegsAsync()).Where(s => s.Status != "CLOSED").ToList();
        var l = Assert.Single(Assert.Single(active).Legs);
        var multiplier = await data.GetOptionMultiplierAsync(l.Symbol);
        var last = (await data.GetLatestOptionQuoteAsync(l.Symbol))!.LastPrice;
        var underlying = await data.GetLatestFuturesPriceAsync($"{l.ExchangeId}.{l.UnderlyingSymbol}");
        // The chart window's curve, ±50 % around the underlying in 100 steps.
        var curve = OptionPricingService.GeneratePnLData(
            [new StrategyLeg { OptionType = 'C', StrikePrice = l.StrikePrice, Direction = l.Direction, Quantity = l.Quantity, EntryPrice = l.EntryPrice, Multiplier = (double)multiplier }],
            (double)underlying!.Value, DateTime.Now, 100, 50);

        Assert.Equal((5m, 120m, 80000m), (multiplier, last!.Value, underlying.Value));
        Assert.Equal((40000, -500), (curve[0].UnderlyingPrice, curve[0].PnL));
        Assert.Equal(39500, curve.Single(p => p.UnderlyingPrice == 88000).PnL);
    }

    [Fact]
    public async Task StatisticalTests_AdfSummaryAndCorrelation_MissingProductLeftEmpty()
    {
        var db = await TestDb.CreateAsync();
        var start = DateTime.Today.AddDays(-60);
        // A random walk from 3500.
        var noise = new Random(7);
        var level = 3500m;
        // The lambda adds a step to level and yields it, so the 40 closes are the running level.
        var rb = Enumerable.Range(0, 40).Select(_ => level += noise.Next(-50, 51)).ToList();
        await Exec(db, "INSERT INTO futures (symbol, exchange_id, product_id) VALUES ('SHFE.rb2705', 'SHFE', 'rb'), ('SHFE.hc2705', 'SHFE', 'hc')");
        // SelectMany emits one rb row and one hc row per day, with hc at 2 × close + 100. Dapper
        // inserts them one by one.
        await Exec(db, @"INSERT INTO quotes_daily (symbol, trade_date, ""close"", open_interest) VALUES (@s, @d, @c, 100)",
            rb.SelectMany((c, i) => new[] { new { s = "SHFE.rb2705", d = start.AddDays(i), c }, new { s = "SHFE.hc2705", d = start.AddDays(i), c = 2 * c + 100 } }));
        var data = new FuturesDataService(db, new ProductParamService(db));
        var stats = new StatisticalTestingService(data, new FuturesMappingPersistenceService(db));
        // The page's default range and its product ids.
        var (from, to) = (DateTime.Now.AddMonths(-12), DateTime.Now);

        var quotes = await data.GetDailyQuotesAsync("rb", from, to);
        var adf = await stats.RunAdfTestAsync(quotes);
        var summary = await stats.ComputeSummaryStatsAsync(quotes);
        // zz has no contracts or quotes; its key is still present, holding an empty series.
        var aligned = await stats.FetchAlignedQuotesAsync(["rb", "hc", "zz"], from, to);
        // Only rb and hc go into the matrix; the empty zz series is left out.
        var matrix = await stats.ComputeCorrelationMatrixAsync(new() { ["rb"] = aligned["rb"], ["hc"] = aligned["hc"] });
        var season = await stats.DecomposeSeasonalAsync(quotes, 5);

        // A random walk is not stationary; hc = 2 × rb + 100 correlates fully.
        Assert.False(adf.IsStationary, adf.Summary);
        // A series flipping around zero is as stationary as can be: its p-value must be small.
        var flips = Enumerable.Range(0, 40).Select(i => (i % 2 == 0 ? 10 : -10) + noise.Next(-3, 4)).ToList();
        // The flips become daily quotes on the same dates, so the same ADF path runs on them.
        var flip = await stats.RunAdfTestAsync(flips.Select((c, i) => new FuturesDailyQuote { TradeDate = start.AddDays(i), Close = c }).ToList());
        Assert.True(flip.IsStationary && flip.PValue < 0.05 && adf.PValue > flip.PValue, flip.Summary);
        // The same flips around 3500 test the same: the regression has its constant.
        var flip3500 = await stats.RunAdfTestAsync(flips.Select((c, i) => new FuturesDailyQuote { TradeDate = start.AddDays(i), Close = 3500 + c }).ToList());
        Assert.Equal(flip.TestStatistic, flip3500.TestStatistic, 6);
        // A SampleSize of 40 shows the 12-month default range took every inserted day; Min and Max
        // are the walk's extremes.
        Assert.Equal((40, (double)rb.Min(), (double)rb.Max()), (summary.SampleSize, summary.Min, summary.Max));
        Assert.Empty(aligned["zz"]);
        Assert.Equal(1.0, matrix.Single(c => c.ProductIdA == "rb" && c.ProductIdB == "hc").Correlation, 9);
        // A random walk is mostly trend, with no weekly pattern to speak of.
        Assert.True(season.TrendStrength > 0.9 && season.SeasonalityStrength < 0.5, $"{season.TrendStrength} {season.SeasonalityStrength}");
    }

    [Fact]
    public void SchedulerConfig_SavedSwitchAndTaskReadBack_MissingDefaultsFilledIn()
    {
        // CreateDefaultConfig supplies the full task list, and the page edits one task from it.
        var svc = new SchedulerConfigService();
        var task = svc.CreateDefaultConfig().Tasks.Single(t => t.Id == "FuturesMapping");
        // As the page saves a row: disabled, times and days parsed, the rest as loaded.
        task.Enabled = false;
        task.RunTimes = ["09:05", "21:30"];
        task.RunDays = [1, 3, 5];

        // Only the edited task is saved, with the scheduler switched off.
        svc.SaveConfig(new SchedulerConfigRoot { SchedulerEnabled = false, Tasks = [task] });
        // A new service instance reads back what the first one saved, so nothing carries over in
        // memory.
        var back = new SchedulerConfigService().LoadConfig();

        Assert.False(back.SchedulerEnabled);
        var read = back.Tasks[0];
        // RunTimes and RunDays are joined for comparison. TimeoutSeconds is not touched by the
        // test and reads back as 600.
        Assert.Equal(("FuturesMapping", false, "09:05,21:30", "1,3,5", 600), (read.Id, read.Enabled, string.Join(",", read.RunTimes), string.Join(",", read.RunDays), read.TimeoutSeconds));
        // The loaded list holds every default task id although only one task was saved. Order()
        // makes the comparison ignore sequence.
        Assert.Equal(svc.CreateDefaultConfig().Tasks.Select(t => t.Id).Order(), back.Tasks.Select(t => t.Id).Order());
    }
}

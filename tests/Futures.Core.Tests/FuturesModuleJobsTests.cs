/*
 * Integration tests for the futures module's jobs. Each test gets its own freshly created test
 * database from DbAsync and often seeds it with SQL through Dapper. It then builds the core
 * services a view-model would build and checks what their calls return. Several tests share one rb
 * curve, written by RbCurve with the dates from RbDates: term structure, sectors, the opportunity
 * scan and the heatmap. Every factory DbAsync hands out is recorded, so Dispose can clear its
 * connection pool once the test ends.
 */
using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;

namespace Futures.Core.Tests;

/// <summary>
/// The futures module's jobs through the core services its view-models call, with the
/// arguments they pass, on rows each test writes.
/// </summary>
public class FuturesModuleJobsTests : IDisposable
{
    /// <summary>
    /// Read once per run, so RbDates and every row-building helper take their day offsets from the
    /// same date.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    /// <summary>
    /// Filled only by DbAsync, one entry per database; Dispose walks it to clear each pool.
    /// </summary>
    private readonly List<IDbConnectionFactory> _dbs = new();

    /// <summary>Closes this test's idle pooled connections, so the suite stays under the server's connection limit.</summary>
    public void Dispose() => _dbs.ForEach(db => Npgsql.NpgsqlConnection.ClearPool(db.CreateConnection()));

    private async Task<IDbConnectionFactory> DbAsync(string sql = "", object? args = null)
    {
        var db = await TestDb.CreateAsync();
        _dbs.Add(db);
        if (sql != "")
        {
            // The seeding connection is disposed as soon as the insert runs, which returns it to
            // the pool that Dispose later clears.
            await using var conn = db.CreateConnection();
            await conn.ExecuteAsync(sql, args);
        }
        return db;
    }

    /// <summary>
    /// Binds FuturesDataService and its ProductParamService to the same database, so both read the
    /// rows the test wrote.
    /// </summary>
    private static FuturesDataService Data(IDbConnectionFactory db) => new(db, new ProductParamService(db));

    /// <summary>rb main contract mapped to rb2601, with daily settlements for rb2601 and rb2602.</summary>
    private const string RbCurve = @"
        INSERT INTO futures (symbol, exchange_id, product_id, product_name, expiry_date) VALUES
          ('SHFE.rb2601', 'SHFE', 'rb', '螺纹钢', @exp), ('SHFE.rb2602', 'SHFE', 'rb', '螺纹钢', @exp2);
        INSERT INTO fut_mappings (ts_code, trade_date, mapping_ts_code) VALUES ('SHFE.rb', @d1, 'SHFE.rb2601');
        INSERT INTO quotes_daily (symbol, trade_date, ""close"", settlement, pre_settlement) VALUES
          ('SHFE.rb2601', @d2, 3590, 3600, 3500), ('SHFE.rb2602', @d2, 3510, 3500, 3450),
          ('SHFE.rb2601', @d1, 3600, 3650, 3600), ('SHFE.rb2602', @d1, 3500, 3520, 3500);
        INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @now, 3570);";

    /// <summary>
    /// A property, so each read builds new values. now is one minute ago, which makes the 3570 live
    /// quote newer than yesterday's (d1) daily rows. The expiries 40 and 70 days ahead keep both
    /// contracts unexpired.
    /// </summary>
    private static object RbDates => new
    {
        exp = Today.AddDays(40), exp2 = Today.AddDays(70), d1 = Today.AddDays(-1), d2 = Today.AddDays(-2), now = DateTime.Now.AddMinutes(-1),
    };

    [Fact]
    public async Task FuturesList_TermStructureOfCardIsBackwardation()
    {
        // The rb main mapping points at rb2601, which makes rb2602 the next contract on the curve.
        var db = await DbAsync(RbCurve, RbDates);

        var ts = await new TermStructureService(Data(db), new FuturesMappingPersistenceService(db)).AnalyzeAsync("rb");

        // The latest (d1) settlements are 3650 for main and 3520 for sub; main above sub is
        // expected as backwardation.
        Assert.Equal(("SHFE.rb2601", "SHFE.rb2602", "Backwardation (贴水)"), (ts.MainContract, ts.SubContract, ts.Regime));
        // (3650 − 3520) / 3650 × 100 = 3.5616…, so 3.56 after rounding to two places.
        Assert.Equal(Math.Round((3650m - 3520m) / 3650m * 100, 2), ts.SpreadPercent);
    }

    [Fact]
    public async Task FuturesAnalysis_PendingOrderKeepsPlanAndRules()
    {
        var db = await DbAsync();
        var pp = new ProductParamService(db);
        // Only the database argument is a real object here; every other dependency is passed as a
        // null-forgiven null.
        var risk = new RiskControlService(null!, null!, () => null!, null!, db);
        var broker = new SimulatedBrokerService(null!, risk, db, pp, new ContractParamService(db, pp), null!, null!);

        // No quotes are seeded, and a 3500 limit buy is expected to stay Pending with its plan
        // text and rules stored as given.
        var order = await broker.PlaceOrderAsync(
            symbol: "SHFE.rb2601", productId: "rb", side: BrokerOrderSide.BUY, type: BrokerOrderType.Limit, volume: 2,
            price: 3500m, direction: "看多", strategyName: "趋势跟踪-多头", entryDescription: "3480-3520",
            slippageTicks: 1m, takeProfitRule: "止盈 3700", stopLossRule: "止损 3400");

        Assert.Equal(BrokerOrderStatus.Pending, order!.Status);
        var active = Assert.Single(await broker.GetActiveOrdersAsync());
        Assert.Equal(("SHFE.rb2601", 2, 3500m, "止盈 3700", "止损 3400"), (active.Symbol, active.Volume, active.Price!.Value, active.TakeProfitRule, active.StopLossRule));
    }

    [Fact]
    public async Task RankingQuery_ProductsInstrumentsAndRanksOfTheDay()
    {
        var db = await DbAsync();
        var date = DateOnly.FromDateTime(Today.AddDays(-1));
        // Vol is long plus short; trade dates are yesterday as yyyyMMdd strings, and the exchange
        // defaults to SHFE.
        FutHoldingRecord Row(string sym, string broker, long lng, long sht, string exchange = "SHFE") => new()
        {
            TradeDate = date.ToString("yyyyMMdd"), Symbol = sym, Broker = broker, Exchange = exchange, Vol = lng + sht, LongHld = lng, ShortHld = sht,
        };
        // Two brokers on CU2601 and one on CU2602, all on SHFE, give one product with two
        // instruments.
        await new FutHoldingPersistenceService(db).SaveAsync([Row("CU2601", "甲期货", 900, 100), Row("CU2601", "乙期货", 300, 800), Row("CU2602", "甲期货", 50, 10)]);
        // P2601 and PP2601 share a leading letter, so the DCE query for P must not pick up PP.
        await new FutHoldingPersistenceService(db).SaveAsync([Row("P2601", "甲期货", 10, 5, "DCE"), Row("PP2601", "甲期货", 20, 5, "DCE")]);
        var svc = new TushareExchangeRankingService(new RankingPersistenceService(db));

        var exchanges = await svc.GetExchangesByAssetAsync(AssetType.Futures);
        var products = await svc.GetProductsAsync("SHFE", date, isFutures: true);
        // products[0] is already "CU" per the assert below; ToUpper makes no change to it.
        var instruments = await svc.GetInstrumentsAsync("SHFE", date, products[0].ToUpper(), isFutures: true);
        // Rankings are narrowed to the first instrument, CU2601, where both brokers appear.
        var ranks = (await svc.GetRankingsAsync("SHFE", date, "CU", isFutures: true)).Where(e => e.InstrumentId == instruments[0]).ToList();

        Assert.Contains(exchanges, e => e.ExchangeId == "SHFE");
        Assert.Equal(["CU"], products);
        Assert.Equal(["CU2601", "CU2602"], instruments);
        // Only P2601 comes back, which shows the product match is not a prefix match.
        Assert.Equal(["P2601"], await svc.GetInstrumentsAsync("DCE", date, "P", isFutures: true));
        // Data types 1 and 2 are expected to rank the same two brokers in opposite orders.
        Assert.Equal(["甲期货", "乙期货"], ranks.Where(e => e.DataTypeId == 1).OrderBy(e => e.RankNo).Select(e => e.ShortName));
        Assert.Equal(["乙期货", "甲期货"], ranks.Where(e => e.DataTypeId == 2).OrderBy(e => e.RankNo).Select(e => e.ShortName));
    }

    [Fact]
    public async Task SeatTrend_SeatMissingFromAnEarlierRankingIsNoSwing()
    {
        var db = await DbAsync();
        // Every row is net long, with ShortHld 0 and Vol equal to the long holding.
        FutHoldingRecord Row(int daysAgo, string broker, long lng) => new()
        {
            TradeDate = Today.AddDays(-daysAgo).ToString("yyyyMMdd"), Symbol = "RB2601", Broker = broker, Exchange = "SHFE", Vol = lng, LongHld = lng, ShortHld = 0,
        };
        // 甲 is out of the ranking three days ago, then holds 2000 and 2010 net long: no trend.
        await new FutHoldingPersistenceService(db).SaveAsync([Row(3, "乙期货", 500), Row(2, "乙期货", 500), Row(1, "乙期货", 500), Row(2, "甲期货", 2000), Row(1, "甲期货", 2010)]);

        // The product is asked for in lower case while the stored symbol is RB2601.
        var signal = await new SeatTrendService(db).GetTrendSignalAsync("rb");

        // Rows exist, so HasData is true, yet the signal stays neutral at 0.
        Assert.Equal((0, true), (signal.Signal, signal.HasData));
    }

    [Fact]
    public async Task WarehouseReceipts_DailyTotalsAndPilingUpIsBearish()
    {
        var db = await DbAsync();
        WarehouseReceiptRecord Entry(int daysAgo, string wh, long vol, long chg) => new()
        {
            TradeDate = Today.AddDays(-daysAgo), Symbol = "CU", Warehouse = wh, WhId = wh, Vol = vol, VolChg = chg, Unit = "吨",
        };
        // Daily totals are 1500 three days ago, 1100 two days ago (W1 alone) and 1800 yesterday,
        // with yesterday's changes 100 + 100 = 200.
        await new WarehouseReceiptPersistenceService(db).SaveEntriesAsync([
            Entry(3, "W1", 1000, 0), Entry(3, "W2", 500, 0), Entry(2, "W1", 1100, 100), Entry(1, "W1", 1200, 100), Entry(1, "W2", 600, 100)]);
        var svc = new WarehouseReceiptService(new WarehouseReceiptPersistenceService(db));

        var signal = await svc.GetSignalAsync("cu");
        var history = await svc.GetHistoryAsync("cu");

        // The latest day's 1800 total and 200 rise are expected to give a bearish −1.
        Assert.Equal((-1, 1800m, 200m), (signal.Signal, signal.TotalVol, signal.TotalChange));
        // History runs oldest first, one summed total per day.
        Assert.Equal([1500L, 1100L, 1800L], history.Select(r => r.Vol));
    }

    [Fact]
    public async Task MacroManualEntry_GeneratedRowFilledSavedAndScored()
    {
        var db = await DbAsync();
        // Builds the macro tables from the connection string before any macro service writes to
        // them.
        await new MacroDbInitializer(db.CreateConnection().ConnectionString).InitializeAsync();
        // A daily rule tied only to au, so it yields a pending entry for today.
        await new DbMacroEventRuleService(db).CreateAsync(new MacroEventRuleEntity { Title = "测试金价指标", DayRule = "每日", Importance = "高", RelevantProductsJson = "[\"au\"]" });
        var entries = new DbUserMacroEntryService(db, new DbMacroCalendarService(db));
        // A new temp directory gives the config service no settings from earlier runs.
        var weights = new DbProductMacroWeightService(db, new ConfigService(Directory.CreateTempSubdirectory("cfg_").FullName));
        await weights.SaveAsync(new ProductMacroWeight { EventTitle = "测试金价指标", ProductId = "au", Direction = 1, Weight = 1 });

        // Single also checks that generation for today yields exactly one row with this title.
        var pending = (await entries.GeneratePendingFromBuiltInAsync(Today)).Single(e => e.Title == "测试金价指标");
        (pending.PreviousValue, pending.ForecastValue, pending.ActualValue) = ("2.0", "2.0", "2.2");
        await entries.SaveBatchAsync([pending]);
        // The actual 2.2 beats the 2.0 forecast, and the asserts expect one bullish count and a
        // total of 3.0.
        var score = await new MacroScoreEngine(entries, weights).EvaluateAsync("au", 7, 7);

        Assert.Single(await entries.GetByProductAndDateAsync("au", Today.AddDays(-3), Today.AddDays(3)), e => e.Title == "测试金价指标" && e.HasActual);
        // The rule lists only au, so cu gets nothing in the same window.
        Assert.Empty(await entries.GetByProductAndDateAsync("cu", Today.AddDays(-3), Today.AddDays(3)));
        Assert.Equal((3.0, 1, 0), (score.TotalScore, score.BullishCount, score.BearishCount));
    }

    [Fact]
    public async Task MacroEventRules_EditedToggledAndListedActiveFirst()
    {
        var db = await DbAsync();
        await new MacroDbInitializer(db.CreateConnection().ConnectionString).InitializeAsync();
        var svc = new DbMacroEventRuleService(db);
        var a = await svc.CreateAsync(new MacroEventRuleEntity { Title = "规则A", DayRule = "每月1日" });
        var b = await svc.CreateAsync(new MacroEventRuleEntity { Title = "规则B", DayRule = "每月2日" });

        var edit = (await svc.GetByIdAsync(a))!;
        edit.ImpactHint = "利多";
        await svc.UpdateAsync(edit);
        // After the edit is saved, the toggle turns rule A off; IsActive false is asserted below.
        await svc.ToggleActiveAsync(a);

        // Narrowed to the two rules created here before checking their order.
        var all = (await svc.GetAllAsync()).Where(r => r.Id == a || r.Id == b).ToList();
        // Inactive A is expected after active B, though A was created first.
        Assert.Equal([b, a], all.Select(r => r.Id));
        Assert.Equal(("利多", false), (all[1].ImpactHint, all[1].IsActive));
        Assert.DoesNotContain(await svc.GetActiveAsync(), r => r.Id == a);
    }

    [Fact]
    public async Task ProductNames_OverrideSavedThenRestored()
    {
        // A bare contract row with no product name, so zq starts with a default display name.
        var db = await DbAsync("INSERT INTO futures (symbol, exchange_id, product_id) VALUES ('DCE.zq2601', 'DCE', 'zq')");
        var svc = new ProductNameService(db);

        // The display name has padding that is expected to be trimmed on save.
        await svc.SaveAsync([new ProductNameRecord { ProductId = "zq", DisplayName = " 测试品种 ", ShortName = "测" }]);
        var saved = (await svc.GetAllProductsAsync()).Single(r => r.ProductId == "zq");
        // Deleting with "ZQ" is expected to remove the override stored under "zq".
        await svc.DeleteAsync("ZQ");
        var restored = (await svc.GetAllProductsAsync()).Single(r => r.ProductId == "zq");

        Assert.Equal(("DCE", "测试品种", "测", true), (saved.ExchangeId, saved.DisplayName, saved.ShortName, saved.IsOverridden));
        Assert.False(restored.IsOverridden);
        // Once the override is gone, the name no longer comes from it.
        Assert.NotEqual("测试品种", restored.DisplayName);
    }

    [Fact]
    public async Task Sectors_ManagedThenAnalysedOverOneDay()
    {
        var db = await DbAsync(RbCurve, RbDates);
        var sectors = new SectorService(db);
        var id = await sectors.CreateSectorAsync("测试黑色", "", 0, "Futures");
        // rb must be unassigned before it is added, or Single fails.
        var unassigned = await sectors.GetUnassignedProductsAsync("Futures");
        var rb = unassigned.Single(p => p.productId == "rb");
        await sectors.AddProductToSectorAsync(id, rb.productId, rb.exchangeId);

        // Over one day the rb change is (3650 − 3600) / 3600 × 100 ≈ 1.39 %, the value asserted
        // below.
        var perf = await new SectorPerformanceService(sectors, Data(db), new FuturesMappingPersistenceService(db)).GetPerformanceAsync(1, "Futures");

        Assert.DoesNotContain(await sectors.GetUnassignedProductsAsync("Futures"), p => p.productId == "rb");
        var item = Assert.Single(perf.Sectors);
        Assert.Equal(("测试黑色", 1), (item.SectorName, item.ProductCount));
        Assert.Equal((3650m - 3600m) / 3600m * 100m, item.Products.Single().ChangePct);
    }

    [Fact]
    public async Task SignalHistory_ClosedByHandAndCounted()
    {
        var db = await DbAsync();
        // Signals carry no exit until CloseSignalAsync fills it.
        var svc = new SignalHistoryService(db, new ContractParamService(db, new ProductParamService(db)));
        var up = await svc.RecordSignalAsync(new SignalHistoryRecord { ProductId = "rb", Direction = "看多", Source = "交易机会", EntryPrice = 3500 });
        await svc.RecordSignalAsync(new SignalHistoryRecord { ProductId = "rb", Direction = "看多", Source = "交易机会", EntryPrice = 3510 });
        var down = await svc.RecordSignalAsync(new SignalHistoryRecord { ProductId = "m", Direction = "看空", Source = "期货研判", EntryPrice = 3000 });

        // A long from 3500 closed at 3580.2; the assert expects PnLPercent to be exactly 2 and the
        // trade to count as a win.
        await svc.CloseSignalAsync(up.Id, 3580.2m, "manual");
        // A short from 3000 closed at 3060 moves against the position, so it does not count as a
        // win; one win in two closed trades gives 50 %.
        await svc.CloseSignalAsync(down.Id, 3060m, "stop_loss");
        var records = await svc.GetRecordsAsync(null, null, null, 1000);
        var stats = svc.ComputeStats(records);

        // Three calls record signals, yet two records are expected back.
        Assert.Equal(2, records.Count);
        Assert.Equal((2, 1, 50.0), (stats.ClosedCount, stats.WinCount, stats.WinRate));
        Assert.Equal((true, 2m), (records.Single(r => r.Id == up.Id).IsWin, records.Single(r => r.Id == up.Id).PnLPercent));
        // Filtering on the 看空 direction leaves only the m signal.
        Assert.Single(await svc.GetRecordsAsync(null, "看空", null, 1000));
    }

    [Fact]
    public async Task SpreadPairs_AddedPairLeavesTheActiveMapWhenSwitchedOff()
    {
        // Built without a database argument, unlike the other services here.
        var svc = new SpreadPairConfigService();
        await svc.GetAllAsync();
        await svc.AddAsync(new SpreadPairConfig { ProductId = "zx", PairProductId = "zy", TsCodeA = "SHFE.zx", TsCodeB = "SHFE.zy" });
        var added = (await svc.GetAllAsync()).Single(p => p.ProductId == "zx");

        Assert.True((await svc.GetActivePairMapAsync()).ContainsKey("zx"));
        // Switched off, the pair stays in the list but leaves the active map; DeleteAsync then
        // removes it outright.
        await svc.SetActiveAsync(added.Id, false);
        Assert.False((await svc.GetActivePairMapAsync()).ContainsKey("zx"));
        await svc.DeleteAsync(added.Id);
        Assert.DoesNotContain(await svc.GetAllAsync(), p => p.ProductId == "zx");
    }

    [Fact]
    public async Task TradingOpportunities_ScanFindsThePricedProduct()
    {
        // Adds an m contract with no quotes at all, next to the priced rb curve.
        var db = await DbAsync(RbCurve + "INSERT INTO futures (symbol, exchange_id, product_id, expiry_date) VALUES ('DCE.m2601', 'DCE', 'm', @exp);", RbDates);
        var data = Data(db);
        var pp = new ProductParamService(db);
        var map = new FuturesMappingPersistenceService(db);
        // One price cache is shared by the greek exposure and volatility cloud services.
        var cache = new RealtimePriceCache(db);
        var greek = new GreekExposureService(db, cache);
        var term = new TermStructureService(data, map);
        var wr = new WarehouseReceiptService(new WarehouseReceiptPersistenceService(db));
        var seat = new SeatTrendService(db);
        var basis = new SpotBasisService(data, map);
        var sr = new TechnicalSrService(data, map);
        var calendar = new MacroCalendarService();
        var svc = new TradingOpportunityService(data, greek, new RankingAnalysisService(db), term, wr,
            new SpreadAnalysisService(data, map, new SpreadPairConfigService()), calendar,
            new MacroScoreEngine(new UserMacroEntryService(calendar), new ProductMacroWeightService()), basis, seat,
            new FuturesStrategyService(data, new PlanBacktestService(data, pp)), new VolatilityCloudService(new SectorService(db), db, cache),
            new OptionsStrategyMatcher(), new OptionsLegResolver(greek, data, pp, db), sr,
            new SignalHistoryService(db, new ContractParamService(db, pp)), map, new MidTermSignalService(term, wr, seat, basis, sr, data, map));

        var found = await svc.ScanAsync();

        // Only rb has prices, so it is expected to be the single result, at the live 3570.
        var rb = Assert.Single(found);
        Assert.Equal(("rb", 3570m), (rb.ProductId, rb.UnderlyingPrice));
    }

    [Fact]
    public async Task Heatmap_ContractsWithALivePriceCarryChangeAndSector()
    {
        var db = await DbAsync(RbCurve, RbDates);
        var sectors = new SectorService(db);
        // The sector is created with just a name, and rb is added to it by product and exchange.
        await sectors.AddProductToSectorAsync(await sectors.CreateSectorAsync("测试黑色"), "rb", "SHFE");

        // Only rb2601 has a live quote, so it is the only heatmap item.
        var items = await new VolatilityHeatmapService(sectors, db).GetHeatmapDataAsync();
        var listed = (await Data(db).GetFuturesListAsync("SHFE", null, false)).Single(r => r.Symbol == "SHFE.rb2601");

        var rb = Assert.Single(items);
        // As in the futures list: the live 3570 is newer than yesterday's row, so it is set against
        // that row's settlement 3650 (−2.19 %), not its pre-settlement.
        Assert.Equal(("SHFE.rb2601", "测试黑色", -2.19, 21.92), (rb.Symbol, rb.Sector, rb.ChangeRate, Math.Round(rb.ColorStrength, 2)));
        // The futures list keeps its change as a fraction, so ×100 and rounding to two places must
        // equal the heatmap's percent rate.
        Assert.Equal(Math.Round(listed.ChangePercent!.Value * 100, 2), (decimal)rb.ChangeRate);
    }
}

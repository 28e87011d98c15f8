/*
 * Runs the core services behind the desktop tool pages on fresh TestDb databases. It covers a
 * futures moving-average backtest, an options buy-call backtest held to expiry, and the product
 * and contract parameter pages. It also covers database cleanup, structure backup, SQL export and
 * data packages, the log centre and camp-analysis holdings. Tests seed rows with Exec and check
 * exact numbers traced from those rows. The export and package tests write a file under a unique
 * temp path from a source database. They then load that file into a second database, or into the
 * same one for the structure backup, and query the outcome.
 */
using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Core.Tests;

/// <summary>
/// Desktop jobs: each through the core service its view-model calls, with
/// the arguments the view-model passes, on rows the test writes.
/// </summary>
public class DesktopToolPagesTests
{
    /// <summary>
    /// Same per-call connection as elsewhere; a sequence of argument objects runs the statement
    /// once for each.
    /// </summary>
    private static async Task Exec(IDbConnectionFactory db, string sql, object? args = null)
    {
        await using var conn = db.CreateConnection();
        await conn.ExecuteAsync(sql, args);
    }

    [Fact]
    public async Task Backtest_MaCrossoverOnProductQuotes_BuysOnTheCrossAndClosesAtTheEnd()
    {
        var db = await TestDb.CreateAsync();
        var start = DateTime.Today.AddDays(-60);
        // 25 days down 10 a day, then up 20 a day: MA5 crosses above MA20 once, on day 30 at 3880.
        var closes = Enumerable.Range(0, 40).Select(i => i < 25 ? 4000m - 10 * i : 3760m + 20 * (i - 24));
        // The futures row maps the contract to product rb, which is how quotes are found by
        // product id.
        await Exec(db, "INSERT INTO futures (symbol, exchange_id, product_id) VALUES ('SHFE.rb2705', 'SHFE', 'rb')");
        // Day i closes at 4000 − 10i up to day 24 (3760), then at 3760 + 20(i − 24). That puts day
        // 30 at 3880 and the last day, day 39, at 4060.
        await Exec(db, @"INSERT INTO quotes_daily (symbol, trade_date, ""close"", open_interest) VALUES ('SHFE.rb2705', @d, @c, 100)",
            closes.Select((c, i) => new { d = start.AddDays(i), c }));
        var products = new ProductParamService(db);
        // Multiplier 10 and a fixed fee of 3 per lot are what the trade's P&L below is built from.
        await products.SaveAsync(new ProductParam { ProductId = "rb", ProductName = "螺纹钢", Multiplier = 10, FeeType = "fixed", FeeFixed = 3 });
        var svc = new StrategyBacktestService(new FuturesDataService(db, products), null!, new ContractParamService(db, products));
        // The template's SignalType doubles as the StrategyName the backtest is given.
        var template = (await svc.GetStrategyTemplatesAsync()).First(t => t.SignalType == "ma_crossover");

        var result = await svc.RunBacktestAsync(new BacktestConfig
        {
            ProductId = "rb", StartDate = start, EndDate = DateTime.Today, StrategyName = template.SignalType,
            InitialCapital = 100000m, PositionSizeFraction = 0.2m, CommissionRate = 0.0003m,
        });

        var trade = Assert.Single(result.Trades);
        // (4060 − 3880) × 10 = 1800, less 3 at entry and 3 at exit, gives the 1794 below. The
        // 0.0003 CommissionRate leaves no trace in it.
        Assert.Equal((start.AddDays(30), 3880m, 4060m, 1), (trade.EntryTime, trade.EntryPrice, trade.ExitPrice, trade.Volume));
        // One lot (20000 of capital is half of one lot's 38800): 180 × the multiplier 10 less the
        // product's fixed fee of 3 on entry and exit.
        Assert.Equal((1794m, "end_of_data"), (trade.PnL, trade.ExitReason));
    }

    [Fact]
    public async Task OptionsBacktest_BuyCallHeldToExpiry_SettlesAtIntrinsicValue()
    {
        var db = await TestDb.CreateAsync();
        // The options expire at e, 45 days after the start, and month is e as yyMM, which goes
        // into every contract symbol.
        var s = DateTime.Today.AddDays(-60);
        var e = s.AddDays(45);
        var month = e.ToString("yyMM");
        // The underlying closes at 80000 at the start and 83000 at expiry. unnest makes three
        // calls, at 79000, 80000 and 81000, and only the 81000 call has a daily close: 600 on the
        // start day.
        await Exec(db, @"
            INSERT INTO futures (symbol, exchange_id, product_id) VALUES (@f, 'SHFE', 'cu');
            INSERT INTO quotes_daily (symbol, trade_date, ""close"") VALUES (@f, @s, 80000), (@f, @mid, 81000), (@f, @e, 83000);
            INSERT INTO options (symbol, exchange_id, underlying_symbol, product_id, option_type, strike_price, expiry_date, multiplier)
              SELECT 'SHFE.cu' || @month || 'C' || k, 'SHFE', 'cu' || @month, 'cu', 'C', k, @e, 5 FROM unnest(ARRAY[79000, 80000, 81000]) k;
            INSERT INTO quotes_option_daily (symbol, trade_date, ""close"") VALUES ('SHFE.cu' || @month || 'C81000', @s, 600);",
            new { f = "SHFE.cu" + month, s, mid = s.AddDays(10), e, month });
        var svc = new OptionsBacktestService(new FuturesDataService(db, new ProductParamService(db)));
        // The template is chosen by its display name; only its Id goes into the config.
        var template = (await svc.GetStrategyTemplatesAsync()).Single(t => t.Name == "买入看涨期权");

        // The view-model's defaults but two lots; the second monthly entry finds no expiry 30 days out.
        var result = await svc.RunBacktestAsync(new OptionsBacktestConfig
        {
            ProductId = "cu", StrategyId = template.Id, StartDate = s, EndDate = DateTime.Today,
            InitialCapital = 1000000m, Volume = 2, MinDaysToExpiry = 30, PositionSizeFraction = 0.10m,
            CommissionPerLot = 10m, SlippagePerLot = 0.2m, EntryFrequency = "monthly", HoldingMode = "hold_to_expiry",
            StopLossPct = 0.30m, TakeProfitPct = 0.70m,
        });

        // The single trade enters at the start, when the 45 days to expiry clear the 30-day
        // minimum.
        var trade = Assert.Single(result.OptionsTrades);
        Assert.Equal(("expiry_settle", "买Call@81000.00"), (trade.ExitReason, trade.LegsDisplay));
        // Paid (600 + 0.2 slippage) × 5; at expiry the 81000 call is worth 83000 − 81000, × 5.
        Assert.Equal((3001m, 10000m, 1), (trade.EntryPremium, trade.ExitPremium, result.ExpirySettledCount));
        // Per lot, both ways: commission 10 and slippage 0.2.
        Assert.Equal(2 * (10000m - 3001m) - 2 * 2 * 10.2m, trade.PnL);
    }

    [Fact]
    public async Task ParamPages_ContractOverrideTakesFeeTypeAndFallsBackToProduct_ThenIsDeleted()
    {
        var db = await TestDb.CreateAsync();
        var products = new ProductParamService(db);
        var contracts = new ContractParamService(db, products);
        // Product zz gives multiplier 7, a rate of 0.0001 and a minimum fee of 2. The contract row
        // below sets none of these.
        await products.SaveAsync(new ProductParam { ProductId = "zz", ProductName = "自定义", Exchange = "DCE", Multiplier = 7, FeeRate = 0.0001m, FeeMin = 2 });
        // As the contract page's new row saves it: only the fee type and fixed fee given.
        await contracts.SaveAsync(new ContractParam { ContractId = "DCE.zz2705", ProductId = "zz", FeeType = "fixed", FeeFixed = 4 });

        var all = await products.GetAllAsync();
        // The merged fee takes type fixed and 4 from the contract, and the minimum of 2 from the
        // product.
        var fee = await contracts.GetFeeAsync("DCE.zz2705");

        // rb with multiplier 10 is not saved by this test, so GetAllAsync returns rows already
        // present in a new TestDb alongside zz.
        Assert.Contains(all, p => p.ProductId == "rb" && p.Multiplier == 10);
        Assert.Equal(7, all.Single(p => p.ProductId == "zz").Multiplier);
        Assert.Equal("DCE.zz2705", Assert.Single(await contracts.GetAllAsync()).ContractId);
        Assert.Equal(("fixed", 4m, 2m), (fee.FeeType, fee.FeeFixed, fee.FeeMin));
        // No multiplier was given for the contract, so 7 comes from its product.
        Assert.Equal(7, await contracts.GetMultiplierAsync("DCE.zz2705"));
        await contracts.DeleteAsync("DCE.zz2705");
        Assert.Empty(await contracts.GetAllAsync());
    }

    [Fact]
    public async Task ParamPages_SeededIndexFuturesFee_IsChargedPerLot()
    {
        var db = await TestDb.CreateAsync();
        // At 23 basis points, the 1,200,000 contract value would cost 2760; the result of 23 is a
        // flat per-lot charge.
        var fee = await new ProductParamService(db).GetFeeAsync("if");
        // The default 沪深300 fee is 23 yuan a lot, not 23 basis points of a 4000 × 300 contract.
        Assert.Equal(23m, fee!.CalculateFeePerLot(4000m * 300));
    }

    [Fact]
    public async Task Maintenance_CleanupPreviewCountsRowsPastKeepDays_ExecuteDeletesThem()
    {
        var db = await TestDb.CreateAsync();
        // These rows are 120, 95 and 5 days old, with prices 1, 2 and 3. With 90 days kept, the
        // first two are past the cutoff.
        await Exec(db, "INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2705', @a, 1), ('SHFE.rb2705', @b, 2), ('SHFE.rb2705', @c, 3)",
            new { a = DateTime.Now.AddDays(-120), b = DateTime.Now.AddDays(-95), c = DateTime.Now.AddDays(-5) });
        var svc = new DatabaseMaintenanceService(db);

        // The preview returns the count and a DELETE text with the table and column quoted.
        // ExecuteCleanupAsync then removes the rows.
        var preview = await svc.PreviewCleanupAsync("quotes_realtime", "datetime", 90);
        var done = await svc.ExecuteCleanupAsync("quotes_realtime", "datetime", 90);

        Assert.True(preview.Success, preview.Error);
        Assert.Equal(2, preview.AffectedRows);
        Assert.StartsWith("DELETE FROM \"quotes_realtime\" WHERE \"datetime\" < ", preview.DeleteSql);
        Assert.True(done.Success, done.Error);
        await using var conn = db.CreateConnection();
        // Only the 5-day-old row, with price 3, is left, so the sum is 3.
        Assert.Equal(3m, await conn.ExecuteScalarAsync<decimal>("SELECT SUM(last_price) FROM quotes_realtime"));
    }

    [Fact]
    public async Task Maintenance_StructureBackupRestoresArrayAndEnumColumnsAndUniqueIndexes()
    {
        var db = await TestDb.CreateAsync();
        // Adds an enum type, an array column and a unique index to the table, so the backup has to
        // carry all three.
        await Exec(db, "CREATE TYPE memo_kind AS ENUM ('plan', 'review'); ALTER TABLE calendar_memos ADD COLUMN tags TEXT[], ADD COLUMN kind memo_kind; CREATE UNIQUE INDEX ux_calendar_memos_text ON calendar_memos (memo_text)");
        var backup = await new DatabaseMaintenanceService(db).BackupStructureAsync(Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N")));

        // The backup script runs on the very database it came from, with every object still in
        // place, and must complete.
        await Exec(db, await File.ReadAllTextAsync(backup.FilePath));

        await Exec(db, "INSERT INTO calendar_memos (memo_date, memo_text, tags, kind) VALUES ('2026-01-05', 'a', '{x}', 'plan')");
        // A second 'a' in memo_text must fail on the restored unique index.
        await Assert.ThrowsAsync<Npgsql.PostgresException>(() => Exec(db, "INSERT INTO calendar_memos (memo_date, memo_text) VALUES ('2026-01-06', 'a')"));
    }

    [Fact]
    public async Task Maintenance_SqlExportRestoresTimestampsAtTheirInstant()
    {
        var source = await TestDb.CreateAsync();
        // Microseconds and a +08 offset: the check after import compares the same instant to the
        // microsecond.
        await Exec(source, "INSERT INTO system_logs (ts, message) VALUES ('2026-01-05 09:30:15.123456+08', 'x')");
        var export = await new DatabaseMaintenanceService(source).ExportTableAsync("system_logs", Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N")));
        var target = await TestDb.CreateAsync();

        // The exported SQL runs on a second, separately created database.
        await Exec(target, await File.ReadAllTextAsync(export.FilePath));

        await using var conn = target.CreateConnection();
        Assert.True(await conn.ExecuteScalarAsync<bool>("SELECT ts = '2026-01-05 09:30:15.123456+08' FROM system_logs"));
    }

    /// <summary>A data package of one table of the source, as the maintenance page writes it.</summary>
    private static async Task<string> PackageAsync(IDbConnectionFactory source, string table) =>
        (await new DatabaseMaintenanceService(source).CreateDataPackageAsync(
            Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N")), [new DataPackageSelectionItem { TableName = table, IsSelected = true }])).FilePath;

    [Fact]
    public async Task DataPackage_EmptyStringInANotNullColumnImportsAsEmptyString()
    {
        var source = await TestDb.CreateAsync();
        // An empty ContractName, not null, in a column that must not be null on import.
        await new ContractParamService(source, new ProductParamService(source)).SaveAsync(new ContractParam { ContractId = "DCE.zz2705", ProductId = "zz", ContractName = "" });
        var package = await PackageAsync(source, "contract_params");
        var target = await TestDb.CreateAsync();

        var imported = await new DatabaseMaintenanceService(target).ImportDataPackageAsync(package);

        // There are no warnings, and the empty string comes back as itself rather than as null.
        Assert.Empty(imported.Warnings);
        await using var conn = target.CreateConnection();
        Assert.Equal("", await conn.ExecuteScalarAsync<string>("SELECT contract_name FROM contract_params WHERE contract_id = 'DCE.zz2705'"));
    }

    [Fact]
    public async Task DataPackage_EmptyAndMultiLineStringsImportIntact_WhenTheTargetLacksAPackagedColumn()
    {
        var source = await TestDb.CreateAsync();
        // The source gains a note column the target lacks. E'a\\nb' stores a real line break, and
        // the first memo is empty.
        await Exec(source, "ALTER TABLE calendar_memos ADD COLUMN note TEXT; INSERT INTO calendar_memos (memo_date, memo_text) VALUES ('2026-01-05', ''), ('2026-01-06', E'a\\nb')");
        var package = await PackageAsync(source, "calendar_memos");
        var target = await TestDb.CreateAsync();

        var imported = await new DatabaseMaintenanceService(target).ImportDataPackageAsync(package);

        // The unmatched column is dropped without warnings, and neither the empty nor the two-line
        // string is altered.
        Assert.Empty(imported.Warnings);
        await using var conn = target.CreateConnection();
        Assert.Equal("", await conn.ExecuteScalarAsync<string>("SELECT memo_text FROM calendar_memos WHERE memo_date = '2026-01-05'"));
        Assert.Equal("a\nb", await conn.ExecuteScalarAsync<string>("SELECT memo_text FROM calendar_memos WHERE memo_date = '2026-01-06'"));
    }

    [Fact]
    public async Task DataPackage_ATableWhoseExportFailsMidwayIsNotImported()
    {
        var source = await TestDb.CreateAsync();
        // The 1e30 in the second row makes this table's export fail partway through.
        await Exec(source, "ALTER TABLE calendar_memos ADD COLUMN amount NUMERIC; INSERT INTO calendar_memos (memo_date, memo_text, amount) VALUES ('2026-01-05', 'a', 1), ('2026-01-06', 'b', 1e30)");
        var package = await PackageAsync(source, "calendar_memos");
        var target = await TestDb.CreateAsync();

        var imported = await new DatabaseMaintenanceService(target).ImportDataPackageAsync(package);

        // The partial table is not loaded: the import reports failure with zero tables.
        Assert.False(imported.Success);
        Assert.Equal(0, imported.TablesImported);
    }

    [Fact]
    public async Task DataPackage_TimestampsKeepTheirInstantAndMilliseconds()
    {
        var source = await TestDb.CreateAsync();
        // Half a second past the minute with a +08 offset; the check after import compares the
        // same instant and fraction.
        await Exec(source, "INSERT INTO system_logs (ts, message) VALUES ('2026-01-05 09:30:15.5+08', 'x')");
        var package = await PackageAsync(source, "system_logs");
        var target = await TestDb.CreateAsync();

        var imported = await new DatabaseMaintenanceService(target).ImportDataPackageAsync(package);

        Assert.Empty(imported.Warnings);
        await using var conn = target.CreateConnection();
        Assert.True(await conn.ExecuteScalarAsync<bool>("SELECT ts = '2026-01-05 09:30:15.5+08' FROM system_logs"));
    }

    [Fact]
    public async Task DataPackage_IntoADatabaseWithoutTheTable_CreatesItAndNewRowsFollowTheImportedIds()
    {
        var source = await TestDb.CreateAsync();
        await Exec(source, "INSERT INTO calendar_memos (memo_date, memo_text) VALUES ('2026-01-05', 'a'), ('2026-01-06', 'b')");
        var package = await PackageAsync(source, "calendar_memos");
        var target = await TestDb.CreateAsync();
        // The target has no calendar_memos at all, so the import has to create it.
        await Exec(target, "DROP TABLE calendar_memos");

        var imported = await new DatabaseMaintenanceService(target).ImportDataPackageAsync(package);

        Assert.Empty(imported.Warnings);
        await using var conn = target.CreateConnection();
        Assert.Equal(2, await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM calendar_memos"));
        // The imported ids 1 and 2 are past the new table's sequence; the next memo takes 3.
        Assert.Equal(3, await conn.ExecuteScalarAsync<int>("INSERT INTO calendar_memos (memo_date, memo_text) VALUES ('2026-01-07', 'c') RETURNING id"));
    }

    [Fact]
    public async Task LogCentre_QueriesLocalDayRangeBySourceAndLevel()
    {
        var db = await TestDb.CreateAsync();
        // Two rows at the current time come from different sources and levels, plus an ERROR from
        // 10 days ago that falls outside the range.
        await Exec(db, @"INSERT INTO system_logs (ts, source, level, category, message) VALUES
            (@now, 'desktop', 'ERROR', 'DB', 'boom'), (@now, 'collector', 'INFO', 'Q', 'ok'), (@old, 'desktop', 'ERROR', 'DB', 'old')",
            new { now = DateTime.UtcNow, old = DateTime.UtcNow.AddDays(-10) });
        var svc = new SystemLogService(db);
        // As the log centre passes them: local midnights of the last seven days through today, in UTC.
        DateTime Utc(DateTime local) => new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).UtcDateTime;
        // The range runs seven days back through the end of today, which leaves out the 10-day-old
        // row.
        var (from, to) = (Utc(DateTime.Today.AddDays(-7)), Utc(DateTime.Today.AddDays(1)));

        // With no source or level filter, both recent rows come back.
        Assert.Equal(2, (await svc.QueryAsync(from, to, null, null, 1000)).Count);
        var error = Assert.Single(await svc.QueryAsync(from, to, null, "ERROR", 1000));
        Assert.Equal(("desktop", "boom"), (error.Source, error.Message));
        Assert.Equal("ok", Assert.Single(await svc.QueryAsync(from, to, "collector", null, 1000)).Message);
        // The two desktop rows yield one entry: sources come back without duplicates, collector
        // first.
        Assert.Equal(new[] { "collector", "desktop" }, await svc.GetSourcesAsync());
    }

    [Fact]
    public async Task CampAnalysis_ReadsTheHoldingsOfTheChosenDays()
    {
        var holdings = new FutHoldingPersistenceService(await TestDb.CreateAsync());
        Assert.Empty(await holdings.GetByDateRangeAsync(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 2))); // nothing synced yet
        // TradeDate is a yyyyMMdd string, while the query takes DateOnly bounds.
        FutHoldingRecord Row(string date, string broker) =>
            new() { TradeDate = date, Symbol = "rb2705", Broker = broker, Exchange = "SHFE", LongChg = 100, ShortChg = 40 };
        await holdings.SaveAsync([Row("20261130", "中信期货"), Row("20261201", "中信期货"), Row("20261202", "摩根大通")]);

        // 1 to 2 December inclusive: the 30 November row is left out, and both boundary days come
        // back in date order.
        var rows = await holdings.GetByDateRangeAsync(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 2));

        Assert.Equal(new[] { ("20261201", "中信期货"), ("20261202", "摩根大通") }, rows.Select(r => (r.TradeDate, r.Broker)));
        Assert.Equal((100L, 40L), (rows[0].LongChg!.Value, rows[0].ShortChg!.Value));
    }
}

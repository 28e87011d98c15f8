/*
 * Runs the collection tasks and the scheduler against a local Tushare server on a loopback port,
 * which answers each API with the JSON file named after it in a temp folder, then reads the
 * results back through the services the pages use. Each test writes the rows an API should return
 * with Data, then builds a client with Client, which points TushareApiClient at the server through
 * the proxy settings and the shared token. Later tests cover the stock financials, the data export
 * to a local data server, and the data browser's guard against writes. xUnit builds a new instance
 * per test, so each test gets its own server and folder, and Dispose stops the server.
 */
using System.Net;
using System.Text.Json;
using Futures.Core.Data;
using Futures.Core.Data.Scheduling;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Core.Tushare;
using Futures.Stubs.DataServer;
using Futures.Stubs.Tushare;
using Npgsql;

namespace Futures.Core.Tests;

/// <summary>The data jobs: the futures collection tasks and the scheduler against the Tushare stand-in, the stock
/// financials, the data export and the data browser on fresh databases.</summary>
public class DataCollectionTests : IDisposable
{
    private const string Token = "test-token";
    /// <summary>
    /// One temp folder per test instance; the server is built over it and reads its API responses
    /// from it.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("tushare_").FullName;
    private readonly TushareStubServer _server;

    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Client then reads back from
    /// _server.Port.
    /// </summary>
    public DataCollectionTests() => _server = new TushareStubServer(_dataDir, Token, IPAddress.Loopback, 0);

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Dates in yyyyMMdd, the form the rows carry trade_date in: Day(0) is today, Day(1) yesterday.
    /// </summary>
    private static string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyyMMdd");

    /// <summary>
    /// Replaces the whole response file for apiName; rows are serialized as given, so anonymous
    /// property names become the JSON field names the task reads.
    /// </summary>
    private void Data(string apiName, params object[] rows) =>
        File.WriteAllText(Path.Combine(_dataDir, apiName + ".json"), JsonSerializer.Serialize(rows));

    private TushareApiClient Client()
    {
        // Each client gets its own config folder, so saved settings never carry over between
        // clients.
        var config = new ConfigService(Directory.CreateTempSubdirectory("cfg_").FullName);
        // The proxy URL is how the client reaches the local server; the token must match the one
        // the server was built with.
        config.Save(new AppConfig { TushareToken = Token, TushareProxyEnabled = true, TushareProxyUrl = $"http://127.0.0.1:{_server.Port}/" });
        return new TushareApiClient(config);
    }

    /// <summary>The scheduler settings as the settings page saved them (the real file lives beside the test binaries).</summary>
    private sealed class SavedSchedulerConfig(SchedulerConfigRoot root) : ISchedulerConfigService
    {
        /// <summary>
        /// RunOnce_SkipsADisabledTask relies on LoadConfig; the other five members throw, so any
        /// call to them fails the test loudly.
        /// </summary>
        public SchedulerConfigRoot LoadConfig() => root;
        public void SaveConfig(SchedulerConfigRoot config) => throw new NotSupportedException();
        public ScheduledTaskConfig? GetTaskConfig(string taskId) => throw new NotSupportedException();
        public List<ScheduledTaskConfig> GetAllTaskConfigs() => throw new NotSupportedException();
        public void UpdateTaskConfig(ScheduledTaskConfig updated) => throw new NotSupportedException();
        public SchedulerConfigRoot CreateDefaultConfig() => throw new NotSupportedException();
    }

    [Fact]
    public async Task WarehouseReceipt_SavesTodaysReceipts_ShownOnTheReceiptPage()
    {
        var db = await TestDb.CreateAsync();
        // Two rows for today and one for yesterday; only today's two are saved, and the page sums
        // them into one day: 120 + 45 = 165 and 20 + (−5) = 15.
        Data("fut_wsr",
            new { trade_date = Day(0), symbol = "CU", fut_name = "铜", warehouse = "上海仓库", wh_id = "W1", pre_vol = 100, vol = 120, vol_chg = 20, unit = "吨", exchange = "SHFE" },
            new { trade_date = Day(0), symbol = "CU", fut_name = "铜", warehouse = "宁波仓库", wh_id = "W2", pre_vol = 50, vol = 45, vol_chg = -5, unit = "吨", exchange = "SHFE" },
            new { trade_date = Day(1), symbol = "CU", fut_name = "铜", warehouse = "上海仓库", wh_id = "W1", pre_vol = 90, vol = 100, vol_chg = 10, unit = "吨", exchange = "SHFE" });

        var (saved, error) = await new WarehouseReceiptCollectionTask(Client(), new WarehouseReceiptPersistenceService(db)).ExecuteAsync();

        Assert.Null(error);
        Assert.Equal(2, saved);
        var day = Assert.Single(await new WarehouseReceiptService(new WarehouseReceiptPersistenceService(db)).GetHistoryAsync("cu"));
        Assert.Equal((DateTime.Today, 165L, 15L, "铜", "吨"), (day.TradeDate, day.Vol, day.VolChg, day.FutName, day.Unit));
    }

    [Fact]
    public async Task FutHolding_SavesEachExchangesRanking_ShownOnTheRankingPage()
    {
        var db = await TestDb.CreateAsync();
        // Three rows for today across SHFE and DCE and one for yesterday; the second SHFE row has
        // null short figures.
        Data("fut_holding",
            new { trade_date = Day(0), symbol = "cu2609", broker = "中信期货", vol = 900, vol_chg = 50, long_hld = 3000, long_chg = 100, short_hld = (int?)2000, short_chg = (int?)-40, exchange = "SHFE" },
            new { trade_date = Day(0), symbol = "cu2609", broker = "国泰君安", vol = 800, vol_chg = -20, long_hld = 3500, long_chg = 200, short_hld = (int?)null, short_chg = (int?)null, exchange = "SHFE" },
            new { trade_date = Day(0), symbol = "m2609", broker = "永安期货", vol = 700, vol_chg = 10, long_hld = 1500, long_chg = 5, short_hld = (int?)1600, short_chg = (int?)7, exchange = "DCE" },
            new { trade_date = Day(1), symbol = "cu2609", broker = "中信期货", vol = 850, vol_chg = 30, long_hld = 2900, long_chg = 60, short_hld = (int?)2040, short_chg = (int?)12, exchange = "SHFE" });

        var (saved, error) = await new FutHoldingCollectionTask(Client(), new FutHoldingPersistenceService(db)).ExecuteAsync();

        Assert.Null(error);
        // Yesterday's row is left out, so three of the four rows are saved.
        Assert.Equal(3, saved);
        var rankings = new TushareExchangeRankingService(new RankingPersistenceService(db));
        var shfe = await rankings.GetRankingsAsync("SHFE", DateOnly.FromDateTime(DateTime.Today));
        // DataTypeId 1 ranks long holdings, 3500 ahead of 3000; DataTypeId 2 ranks short holdings
        // and holds only the row that has a short figure, so a null short_hld adds no entry.
        Assert.Equal([("国泰君安", 3500L), ("中信期货", 3000L)], shfe.Where(e => e.DataTypeId == 1).OrderBy(e => e.RankNo).Select(e => (e.ShortName, e.Volume)));
        Assert.Equal([("中信期货", 2000L)], shfe.Where(e => e.DataTypeId == 2).Select(e => (e.ShortName, e.Volume)));
        // DCE's ranking holds only its own contract, so rows are kept apart by exchange.
        Assert.Equal(["m2609"], (await rankings.GetRankingsAsync("DCE", DateOnly.FromDateTime(DateTime.Today))).Select(e => e.InstrumentId).Distinct());
    }

    [Fact]
    public async Task RunOnce_SkipsADisabledTask()
    {
        var stocks = new StockService(await TestDb.CreateAsync());
        Data("stock_basic", new { ts_code = "000001.SZ", symbol = "000001", name = "平安银行", list_status = "L" });
        Data("index_daily", new { ts_code = "000001.SH", trade_date = Day(1), close = 3010.2m });
        // Both APIs have data waiting, so the check is that only the enabled StockBasic task
        // writes anything and the disabled StockIndex task is passed over.
        var config = new SchedulerConfigRoot { Tasks = [new() { Id = "StockIndex", Enabled = false }, new() { Id = "StockBasic", Enabled = true }] };
        var scheduler = new DataCollectionSchedulerService(
            [new StockIndexCollectionTask(Client(), stocks), new StockBasicCollectionTask(Client(), stocks)],
            new SavedSchedulerConfig(config), new SchedulerLogService());

        await scheduler.RunOnceAsync();

        Assert.Single(await stocks.GetAllStocksAsync());
        // index_daily has a row, yet no index is stored, because its task never ran.
        Assert.Null(await stocks.GetLatestIndexAsync("000001.SH"));
    }

    [Fact]
    public async Task StockDaily_AStockSavedUpToYesterday_GetsTodaysBar()
    {
        var stocks = new StockService(await TestDb.CreateAsync());
        await stocks.SaveStocksAsync([new StockInfo { TsCode = "000001.SZ", Symbol = "000001", Name = "平安银行", ListStatus = "L" }]);
        // The stock already has yesterday's bar, and the API holds only today's, so exactly one
        // new bar is saved.
        await stocks.SaveStockDailyAsync([new StockDailyRecord { TsCode = "000001.SZ", TradeDate = Day(1), Close = 10.1m }]);
        Data("daily", new { ts_code = "000001.SZ", trade_date = Day(0), close = 10.5m });

        var (saved, error) = await new StockDailyCollectionTask(Client(), stocks).ExecuteAsync();

        Assert.Null(error);
        Assert.Equal(1, saved);
        // Max over (date, close) tuples compares the date first, and yyyyMMdd strings sort in date
        // order, so this picks today's bar with close 10.5.
        Assert.Equal((Day(0), 10.5m), (await stocks.GetStockDailyAsync("000001.SZ")).Select(d => (d.TradeDate, d.Close)).Max());
    }

    [Fact]
    public async Task StockFinancial_OnAFreshDatabase_SavesEveryStockWithTheDocumentedFields()
    {
        string[] codes = ["000001.SZ", "000002.SZ", "000004.SZ", "000005.SZ", "000006.SZ"];
        var stocks = new StockService(await TestDb.CreateAsync());
        await stocks.SaveStocksAsync(codes.Select(c => new StockInfo { TsCode = c, Symbol = c[..6], Name = c, ListStatus = "L" }));
        // gross_margin is the gross profit amount; the margin is grossprofit_margin.
        Data("fina_indicator", codes.Select(c => (object)new
        {
            // The gross_margin value is set far from grossprofit_margin, so reading the wrong
            // field would show at once in the GrossMargin check of 30.5.
            ts_code = c, end_date = "20240331", ann_date = "20240420", gross_margin = 1.23e10m, grossprofit_margin = 30.5m,
            netprofit_margin = 12.1m, or_yoy = 8.2m, netprofit_yoy = -3.4m, dt_eps = 0.41m, ebit_of_gr = 15.6m,
            assets_turn = 0.7m, inv_turn = 5.5m, ocf_to_or = 0.9m, debt_to_eqt = 1.8m, ocf_to_shortdebt = 0.35m,
        }).ToArray());

        var (saved, error) = await new StockFinancialCollectionTask(Client(), stocks).ExecuteAsync();

        Assert.Null(error);
        Assert.Equal(5, saved);
        foreach (var code in codes)
        {
            var r = Assert.Single(await stocks.GetFinancialAsync(code));
            // Mapping checked: grossprofit_margin to GrossMargin, netprofit_margin to
            // NetProfitMargin, or_yoy to RevenueYoy, netprofit_yoy to ProfitYoy, dt_eps to
            // EpsDiluted, ebit_of_gr to EbitMargin.
            Assert.Equal((30.5m, 12.1m, 8.2m, -3.4m, 0.41m, 15.6m), (r.GrossMargin, r.NetProfitMargin, r.RevenueYoy, r.ProfitYoy, r.EpsDiluted, r.EbitMargin));
            // Then assets_turn to AssetTurnover, inv_turn to InventoryTurnover, ocf_to_or to
            // OcfToRevenue, debt_to_eqt to DebtToEquity and ocf_to_shortdebt to CfRatio.
            Assert.Equal((0.7m, 5.5m, 0.9m, 1.8m, 0.35m), (r.AssetTurnover, r.InventoryTurnover, r.OcfToRevenue, r.DebtToEquity, r.CfRatio));
        }
    }

    [Fact]
    public async Task SyncAll_OnAFreshDatabase_ExportsEveryTable()
    {
        using var server = new DataStubServer("member-key", null, IPAddress.Loopback, 0);
        var config = new ConfigService(Directory.CreateTempSubdirectory("cfg_").FullName);
        // The API key saved here must match the key the data server was started with.
        config.Save(new AppConfig { DataServerUrl = $"http://127.0.0.1:{server.Port}", DataServerApiKey = "member-key" });

        var results = await new DataSyncService(config, await TestDb.CreateAsync()).SyncAllAsync();

        // SyncAllAsync returns six results, all of which must succeed; each result's message
        // becomes the failure text if one does not.
        Assert.Equal(6, results.Count);
        Assert.All(results, r => Assert.True(r.Success, r.Message));
    }

    [Fact]
    public async Task DataBrowser_Query_RefusesAWrite()
    {
        var browser = new DataBrowserService(await TestDb.CreateAsync());

        // The DELETE follows a SELECT in one string; PostgreSQL itself refuses it because the
        // browser runs the text in a read-only transaction.
        var ex = await Assert.ThrowsAsync<PostgresException>(() => browser.QueryAsync("SELECT 1; DELETE FROM trading_calendar"));

        Assert.Equal(PostgresErrorCodes.ReadOnlySqlTransaction, ex.SqlState);
    }
}

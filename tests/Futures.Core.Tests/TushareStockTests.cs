/*
 * Each test writes the rows one Tushare API should return as a JSON file named after that API. A
 * local server that checks the token serves those files, and a client is configured to reach it
 * through the proxy URL. A collection job is then run; it returns a count and an error text, and
 * the saved rows are read back through StockService on a fresh database. Per-stock jobs are seeded
 * first with listed stocks, so they have codes to iterate.
 */
using System.Net;
using System.Text.Json;
using Futures.Core.Data;
using Futures.Core.Data.Scheduling;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Core.Tushare;
using Futures.Stubs.Tushare;

namespace Futures.Core.Tests;

/// <summary>The stock jobs against the Tushare stand-in (stubs/tushare), with the rows each test writes.</summary>
public class TushareStockTests : IDisposable
{
    /// <summary>
    /// The server accepts only this token, so a client built with any other value is refused.
    /// </summary>
    private const string Token = "test-token";
    /// <summary>
    /// The server reads the files that Data writes into this directory.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("tushare_").FullName;
    private readonly TushareStubServer _server;

    /// <summary>
    /// Port 0 lets the OS choose a free port, which Client reads back through _server.Port.
    /// </summary>
    public TushareStockTests() => _server = new TushareStubServer(_dataDir, Token, IPAddress.Loopback, 0);

    public void Dispose() => _server.Dispose();

    private static string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyyMMdd");

    /// <summary>
    /// The file name is the API name, such as daily or fina_indicator, and the anonymous objects
    /// serialize with the snake_case field names given here.
    /// </summary>
    private void Data(string apiName, params object[] rows) =>
        File.WriteAllText(Path.Combine(_dataDir, apiName + ".json"), JsonSerializer.Serialize(rows));

    /// <summary>
    /// The token parameter lets a test swap in a wrong token while still reaching the same server.
    /// </summary>
    private TushareApiClient Client(string token = Token)
    {
        var config = new ConfigService(Directory.CreateTempSubdirectory("cfg_").FullName);
        // With the proxy enabled, every request goes to the local server instead of the public
        // endpoint.
        config.Save(new AppConfig { TushareToken = token, TushareProxyEnabled = true, TushareProxyUrl = $"http://127.0.0.1:{_server.Port}/" });
        return new TushareApiClient(config);
    }

    private async Task<StockService> StocksAsync(params string[] listed)
    {
        var stocks = new StockService(await TestDb.CreateAsync());
        // Symbol is the first six characters of the code, so 000001.SZ gives 000001, and every
        // stock is saved as listed, L.
        await stocks.SaveStocksAsync(listed.Select(c => new StockInfo { TsCode = c, Symbol = c[..6], Name = c, ListStatus = "L" }));
        return stocks;
    }

    [Fact]
    public async Task StockBasic_SavesTheListedStocks()
    {
        // One row is listed (L) and one delisted (D); a saved count of 1 shows that only the
        // listed row is kept.
        Data("stock_basic",
            new { ts_code = "000001.SZ", symbol = "000001", name = "平安银行", industry = "银行", exchange = "SZSE", list_status = "L", list_date = "19910403" },
            new { ts_code = "600001.SH", symbol = "600001", name = "邯郸钢铁", industry = "钢铁", exchange = "SSE", list_status = "D", list_date = "19980122" });
        var stocks = new StockService(await TestDb.CreateAsync());

        var (saved, error) = await new StockBasicCollectionTask(Client(), stocks).ExecuteAsync();

        Assert.Null(error);
        Assert.Equal(1, saved);
        var stock = Assert.Single(await stocks.GetAllStocksAsync());
        Assert.Equal(("000001.SZ", "000001", "平安银行", "银行"), (stock.TsCode, stock.Symbol, stock.Name, stock.Industry));
    }

    [Fact]
    public async Task StockBasic_WithAWrongToken_ReportsTheRefusal()
    {
        Data("stock_basic", new { ts_code = "000001.SZ", symbol = "000001", list_status = "L" });

        // The token is wrong, so nothing is saved and the error is expected to mention the token.
        var (saved, error) = await new StockBasicCollectionTask(Client("wrong"), new StockService(await TestDb.CreateAsync())).ExecuteAsync();

        Assert.Equal(0, saved);
        Assert.Contains("token", error);
    }

    [Fact]
    public async Task StockDaily_FetchesOnlyTheDaysAfterTheLatestSaved()
    {
        var stocks = await StocksAsync("000001.SZ");
        // Day(5) is the latest saved bar. Of the served Day(6), Day(4) and Day(2), only the two
        // later days are new, giving a count of 2.
        await stocks.SaveStockDailyAsync([new StockDailyRecord { TsCode = "000001.SZ", TradeDate = Day(5), Close = 10m }]);
        Data("daily",
            new { ts_code = "000001.SZ", trade_date = Day(6), close = 9.5m, vol = 100m, pe_ttm = 5.1m },
            new { ts_code = "000001.SZ", trade_date = Day(4), close = 10.4m, vol = 120m, pe_ttm = 5.2m },
            new { ts_code = "000001.SZ", trade_date = Day(2), close = 10.8m, vol = 130m, pe_ttm = 5.3m });

        var (saved, error) = await new StockDailyCollectionTask(Client(), stocks).ExecuteAsync();

        Assert.Null(error);
        Assert.Equal(2, saved);
        var rows = await stocks.GetStockDailyAsync("000001.SZ");
        // Rows are read back oldest first, and the older Day(6) row is absent.
        Assert.Equal([Day(5), Day(4), Day(2)], rows.Select(r => r.TradeDate));
        // rows[2] is the Day(2) bar, with its close and PE both saved.
        Assert.Equal((10.8m, 5.3m), (rows[2].Close, rows[2].PeTtm));
    }

    [Fact]
    public async Task StockIndex_SavesTheMajorIndices()
    {
        var stocks = new StockService(await TestDb.CreateAsync());
        // 000300.SH is served but expected to be left out, so three of the four rows are saved.
        Data("index_daily",
            new { ts_code = "000001.SH", trade_date = Day(3), close = 3000.5m, pct_chg = 0.5m },
            new { ts_code = "000001.SH", trade_date = Day(1), close = 3010.2m, pct_chg = 0.3m },
            new { ts_code = "399006.SZ", trade_date = Day(1), close = 1800m, pct_chg = -1.2m },
            new { ts_code = "000300.SH", trade_date = Day(1), close = 3500m, pct_chg = 0.1m });

        var (saved, error) = await new StockIndexCollectionTask(Client(), stocks).ExecuteAsync();

        Assert.Null(error);
        Assert.Equal(3, saved);
        var sh = await stocks.GetStockIndexDailyAsync("000001.SH");
        // Both 000001.SH days are kept, in ascending date order.
        Assert.Equal([3000.5m, 3010.2m], sh.Select(r => r.Close));
        // GetLatestIndexAsync returns the newest row, with its percent change.
        Assert.Equal(-1.2m, (await stocks.GetLatestIndexAsync("399006.SZ"))!.PctChg);
    }

    [Fact]
    public async Task StockFinancial_SavesTheLatestFourPeriods()
    {
        var stocks = await StocksAsync("000001.SZ");
        // There are five quarters, with eps of 0.5 + i. Only the four latest are kept, and
        // 20240331, at i = 4, has eps 4.5.
        Data("fina_indicator", new[] { "20230331", "20230630", "20230930", "20231231", "20240331" }
            .Select((end, i) => (object)new { ts_code = "000001.SZ", end_date = end, ann_date = end, eps = 0.5m + i, roe = 2.5m + i }).ToArray());

        var (saved, error) = await new StockFinancialCollectionTask(Client(), stocks).ExecuteAsync();

        Assert.Null(error);
        Assert.Equal(4, saved);
        var reports = await stocks.GetFinancialAsync("000001.SZ", 10);
        // Financial reports come back newest first, unlike daily bars, and the oldest quarter,
        // 20230331, is dropped.
        Assert.Equal(["20240331", "20231231", "20230930", "20230630"], reports.Select(r => r.EndDate));
        Assert.Equal(4.5m, reports[0].Eps);
    }

    [Fact]
    public async Task StockSuspend_FlagsTodaysHaltsAndClearsTodaysResumptions()
    {
        var stocks = await StocksAsync("000001.SZ", "000002.SZ", "600000.SH");
        // 600000.SH starts out suspended as of Day(3).
        await stocks.UpdateSuspendStatusAsync([("600000.SH", "S", Day(3))]);
        // Only today's rows count: the S for 000001.SZ flags it and the R for 600000.SH clears it,
        // while yesterday's S for 000002.SZ is ignored, which makes 2 updates.
        Data("suspend_d",
            new { ts_code = "000001.SZ", trade_date = Day(0), suspend_type = "S" },
            new { ts_code = "600000.SH", trade_date = Day(0), suspend_type = "R" },
            new { ts_code = "000002.SZ", trade_date = Day(1), suspend_type = "S" });

        var (updated, error) = await new StockSuspendCollectionTask(Client(), stocks).ExecuteAsync();

        Assert.Null(error);
        Assert.Equal(2, updated);
        Assert.Equal(["000001.SZ"], (await stocks.GetSuspendedStocksAsync()).Select(s => s.TsCode));
    }

    [Fact]
    public async Task StockMarket_FetchesIndexWindowAndLatestReport()
    {
        // The database is empty, so the market service must fetch both results from the server.
        var market = new StockMarketService(Client(), new StockService(await TestDb.CreateAsync()));
        Data("index_daily",
            new { ts_code = "000001.SH", trade_date = Day(30), close = 2900m },
            new { ts_code = "000001.SH", trade_date = Day(1), close = 3010m },
            new { ts_code = "000001.SH", trade_date = Day(3), close = 3000m });
        Data("fina_indicator",
            new { ts_code = "000001.SZ", end_date = "20231231", ann_date = "20240320", roe = 9.1m },
            new { ts_code = "000001.SZ", end_date = "20240331", ann_date = "20240420", roe = 2.4m });

        var index = await market.GetIndexDailyAsync("000001.SH", 5);
        var report = await market.GetLatestFinancialAsync("000001.SZ");

        // The 5 passed here leaves out the Day(30) bar, and the served order Day(1), Day(3) comes
        // back sorted ascending.
        Assert.Equal([Day(3), Day(1)], index.Select(r => r.TradeDate));
        // The latest report is chosen by the later end date, 20240331, not by its position in the
        // file.
        Assert.Equal(("20240331", 2.4m), (report!.EndDate, report.Roe));
    }
}

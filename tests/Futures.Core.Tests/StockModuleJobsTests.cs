/*
 * Each test opens its own fresh database, writes the rows it needs through StockService, and
 * drives the services the stock views use: listing and filtering, indicators on daily bars, the
 * watchlist, price alerts and the index overview. Market services get a Tushare client whose proxy
 * points at a closed port, so their results must come from the saved rows. Dates are built
 * relative to today, so the rows are always recent.
 */
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Core.Tushare;

namespace Futures.Core.Tests;

/// <summary>The stock module's jobs through the core services its view-models call, on rows each test writes.</summary>
public class StockModuleJobsTests
{
    /// <summary>
    /// Gives the yyyyMMdd date daysAgo days before today, so Day(1) is yesterday; a negative value
    /// gives a future day, as in the alert test that appends later bars.
    /// </summary>
    private static string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyyMMdd");

    /// <summary>Tushare is asked only when the database holds too few rows; here it points at a closed local port.</summary>
    private static StockMarketService Market(IStockService stocks)
    {
        // A throwaway config directory per call keeps these settings away from the user's own.
        var config = new ConfigService(Directory.CreateTempSubdirectory("cfg_").FullName);
        config.Save(new AppConfig { TushareProxyEnabled = true, TushareProxyUrl = "http://127.0.0.1:9/" });
        return new StockMarketService(new TushareApiClient(config), stocks);
    }

    [Fact]
    public async Task StockList_FiltersByExchangeAndWatchlist()
    {
        // The stock list and the watchlist share one database.
        var db = await TestDb.CreateAsync();
        var stocks = new StockService(db);
        var watchlist = new StockWatchlistService(db);
        await stocks.SaveStocksAsync([
            new StockInfo { TsCode = "600000.SH", Symbol = "600000", Name = "浦发银行", Exchange = "SSE", Market = "主板" },
            new StockInfo { TsCode = "000001.SZ", Symbol = "000001", Name = "平安银行", Exchange = "SZSE", Market = "主板" },
            new StockInfo { TsCode = "300750.SZ", Symbol = "300750", Name = "宁德时代", Exchange = "SZSE", Market = "创业板" }]);
        await watchlist.AddAsync("300750.SZ", "宁德时代");

        var all = await stocks.GetAllStocksAsync();
        var watched = (await watchlist.GetAllAsync()).Select(w => w.TsCode).ToHashSet();

        // The expected order is ascending by TsCode, not the order the three rows were saved in.
        Assert.Equal(["000001.SZ", "300750.SZ", "600000.SH"], all.Select(s => s.TsCode));
        // This is the combined exchange and watchlist filter: 300750.SZ is the only row that is
        // both SZSE and watched, while 000001.SZ is SZSE but not watched.
        Assert.Equal(["300750.SZ"], all.Where(s => s.Exchange == "SZSE" && watched.Contains(s.TsCode)).Select(s => s.TsCode));
    }

    [Fact]
    public async Task StockDetail_DailyBarsGiveIndicatorsSignalsAndValuation()
    {
        var stocks = new StockService(await TestDb.CreateAsync());
        // 60 rising closes 10.0 … 15.9, written newest first.
        await stocks.SaveStockDailyAsync(Enumerable.Range(0, 60).Reverse().Select(i => new StockDailyRecord
            { TsCode = "600000.SH", TradeDate = Day(60 - i), Close = 10m + i * 0.1m, PeTtm = 12m, Pb = 0.8m }).ToList());

        // Rows run i = 59 down to 0 with date Day(60 - i), so Day(60) closes at 10.0 and Day(1) at
        // 10.0 + 59 × 0.1 = 15.9.
        var bars = await Market(stocks).GetStockDailyAsync("600000.SH", 60);
        // The indicator calculator takes doubles, so the decimal closes are converted here.
        var closes = bars.Select(b => (double)b.Close).ToList();

        // Bars come back oldest first, Day(60) to Day(1), even though they were written newest
        // first.
        Assert.Equal((Day(60), Day(1)), (bars[0].TradeDate, bars[^1].TradeDate));
        // The last 5-day average is the mean of 15.5, 15.6, 15.7, 15.8 and 15.9, which is 15.7,
        // checked to six decimals.
        Assert.Equal(15.7, StockIndicatorCalculator.MovingAverages(closes).Ma5[^1], 6);
        // Every close rises, so there are no losses and RSI reaches its ceiling of 100.
        Assert.Equal(100, StockIndicatorCalculator.RSI(closes)[^1]);
        // A steadily rising series is expected to report this moving-average alignment signal.
        Assert.Contains("均线多头排列", StockIndicatorCalculator.DetectSignals(closes));
        // The label is judged from the latest bar's PeTtm of 12 and Pb of 0.8.
        Assert.Equal("PE低估·PB破净", StockIndicatorCalculator.JudgeValuation(bars[^1].PeTtm, bars[^1].Pb));
    }

    [Fact]
    public async Task Watchlist_AddThenRemove()
    {
        var watchlist = new StockWatchlistService(await TestDb.CreateAsync());

        await watchlist.AddAsync("600000.SH", "浦发银行");
        Assert.True(await watchlist.IsInWatchlistAsync("600000.SH"));
        // The name given to AddAsync is stored and returned by GetAllAsync.
        Assert.Equal("浦发银行", Assert.Single(await watchlist.GetAllAsync()).Name);

        await watchlist.RemoveAsync("600000.SH");
        Assert.False(await watchlist.IsInWatchlistAsync("600000.SH"));
        Assert.Empty(await watchlist.GetAllAsync());
    }

    [Fact]
    public async Task PriceAlert_FiresOnlyOnACrossing()
    {
        var db = await TestDb.CreateAsync();
        var stocks = new StockService(db);
        await stocks.SaveStockDailyAsync([
            new StockDailyRecord { TsCode = "600000.SH", TradeDate = Day(2), Close = 9.8m },
            new StockDailyRecord { TsCode = "600000.SH", TradeDate = Day(1), Close = 10.2m }]);
        // The alert service is disposable, so using releases it at the end of the test.
        using var alerts = new StockPriceAlertService(db, stocks);
        // The returned alert carries the Id that the trigger is matched against. The close moves
        // from 9.8 to 10.2, so an above-10 alert crosses.
        var crossed = await alerts.AddAlertAsync(new StockPriceAlert { TsCode = "600000.SH", Name = "浦发银行", Direction = "above", ThresholdPrice = 10m });
        // Already above the day before, and the wrong direction: neither fires.
        await alerts.AddAlertAsync(new StockPriceAlert { TsCode = "600000.SH", Direction = "above", ThresholdPrice = 9.5m });
        // The 9.5 alert was already exceeded at 9.8, and a below-10 alert sees a rise, so only the
        // first alert should fire.
        await alerts.AddAlertAsync(new StockPriceAlert { TsCode = "600000.SH", Direction = "below", ThresholdPrice = 10m });

        var trigger = Assert.Single(await alerts.CheckAndTriggerAsync());

        Assert.Equal((crossed.Id, 10.2m), (trigger.AlertId, trigger.CurrentPrice));
        // The firing alert keeps the price it fired at, 10.2.
        Assert.Equal(10.2m, (await alerts.GetAlertsAsync("600000.SH")).Single(a => a.Id == crossed.Id).LastTriggerPrice);
    }

    [Fact]
    public async Task PriceAlert_FiresOncePerCrossingBar()
    {
        var db = await TestDb.CreateAsync();
        var stocks = new StockService(db);
        StockDailyRecord Bar(int daysAgo, decimal close) => new() { TsCode = "600000.SH", TradeDate = Day(daysAgo), Close = close };
        // Day(2) closes at 9.8 and Day(1) at 10.2, a crossing of the 10 threshold on the latest
        // bar.
        await stocks.SaveStockDailyAsync([Bar(2, 9.8m), Bar(1, 10.2m)]);
        using var alerts = new StockPriceAlertService(db, stocks);
        await alerts.AddAlertAsync(new StockPriceAlert { TsCode = "600000.SH", Direction = "above", ThresholdPrice = 10m });

        Assert.Single(await alerts.CheckAndTriggerAsync());
        Assert.Empty(await alerts.CheckAndTriggerAsync()); // the next check, no new bar
        // Later bars fall back below and cross again, closing at the same price.
        await stocks.SaveStockDailyAsync([Bar(-1, 9.9m), Bar(-2, 10.2m)]);
        // The new latest bar, Day(-2), closes at 10.2, the same price as the first trigger, yet it
        // fires again because it is a fresh crossing bar after 9.9.
        Assert.Single(await alerts.CheckAndTriggerAsync());
    }

    [Fact]
    public async Task MarketOverview_ShowsTheLatestDayOfEachIndex()
    {
        var stocks = new StockService(await TestDb.CreateAsync());
        var codes = new[] { "000001.SH", "399001.SZ", "399006.SZ", "000688.SH" };
        // Index i closes at 1000 × (i + 1) on Day(2) and 10 higher on Day(1); for 000688.SH, i =
        // 3, which gives 4000 and then 4010.
        await stocks.SaveStockIndexDailyAsync(codes.SelectMany((c, i) => new[]
        {
            new StockIndexRecord { TsCode = c, TradeDate = Day(2), Close = 1000m * (i + 1) },
            new StockIndexRecord { TsCode = c, TradeDate = Day(1), Close = 1000m * (i + 1) + 10m },
        }).ToList());

        // Only database rows are available here, since the Tushare proxy is unreachable.
        var indices = await Market(stocks).GetLatestIndicesAsync();

        // The keys are display names and come back in the same order as the codes list.
        Assert.Equal(["上证指数", "深证成指", "创业板指", "科创50"], indices.Keys);
        // The latest day is picked for each index, so the last index shows Day(1) and 4010.
        Assert.Equal((Day(1), 4010m), (indices["科创50"].TradeDate, indices["科创50"].Close));
    }
}

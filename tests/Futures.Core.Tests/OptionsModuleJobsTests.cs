using System.Text.RegularExpressions;
using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Core.Tests;

/// <summary>
/// The options module's jobs through the core services its view-models call, with the arguments
/// they pass, on rows each test writes.
/// </summary>
public class OptionsModuleJobsTests
{
    private static readonly decimal[] CuStrikes = [68000m, 69000m, 70000m, 71000m, 72000m];

    /// <summary>
    /// One futures contract (live price, yesterday's close) and a call and a put at each strike:
    /// yesterday's daily bar and live quote, and today's live quote with greeks. Today's IV is
    /// 0.20 for calls and 0.21 for puts, one point up on yesterday; calls hold 120 lots (110
    /// yesterday), puts 80 (70).
    /// </summary>
    private static async Task SeedAsync(IDbConnectionFactory db, string exchange, string underlying, decimal price, decimal[] strikes)
    {
        var product = new string(underlying.TakeWhile(char.IsLetter).ToArray());
        var fut = $"{exchange}.{underlying}";
        var (today, yesterday) = (DateTime.Today, DateTime.Today.AddDays(-1));
        await using var conn = await db.CreateConnectionReadyAsync();
        await conn.ExecuteAsync(@"
            INSERT INTO futures (symbol, exchange_id, product_id, expiry_date) VALUES (@fut, @exchange, @product, @expiry);
            INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES (@fut, @now, @price);
            INSERT INTO quotes_daily (symbol, trade_date, ""close"") VALUES (@fut, @yesterday, @prev)",
            new { fut, exchange, product, expiry = today.AddDays(90), now = DateTime.Now, price, yesterday, prev = price - 700 });
        var options = strikes.SelectMany(k => new[] { 'C', 'P' }, (k, t) => new
        {
            symbol = $"{underlying}-{t}-{k:0}", exchange, underlying, product, type = t.ToString(), strike = k,
            expiry = today.AddDays(90), iv = t == 'C' ? 0.20m : 0.21m, delta = t == 'C' ? 0.5m : -0.5m,
            oi = t == 'C' ? 120L : 80L, yesterdayAt = yesterday.AddHours(14), now = DateTime.Now.AddMinutes(-1), yesterday,
        }).ToList();
        await conn.ExecuteAsync(@"
            INSERT INTO options (symbol, exchange_id, underlying_symbol, product_id, option_type, strike_price, expiry_date, multiplier)
            VALUES (@symbol, @exchange, @underlying, @product, @type, @strike, @expiry, 5);
            INSERT INTO quotes_option_daily (symbol, trade_date, ""close"", open_interest) VALUES (@symbol, @yesterday, 100, @oi - 10);
            INSERT INTO quotes_option_realtime (symbol, datetime, last_price, open_interest, implied_volatility)
            VALUES (@symbol, @yesterdayAt, 100, @oi - 10, @iv - 0.01);
            INSERT INTO quotes_option_realtime (symbol, datetime, last_price, volume, open_interest, bid_price1, ask_price1,
                                                implied_volatility, greeks_delta, greeks_gamma, greeks_theta, greeks_vega)
            VALUES (@symbol, @now, 110, 30, @oi, 109, 111, @iv, @delta, 0.001, -2, 10)", options);
    }

    [Fact]
    public async Task OptionsList_ChainOfAnExchangesUnderlyingWithGreeksAndOiChange()
    {
        var db = await TestDb.CreateAsync();
        await SeedAsync(db, "SHFE", "cu2703", 70100m, CuStrikes);
        await SeedAsync(db, "DCE", "m2705", 3000m, [2950m, 3000m, 3050m]);
        var data = new FuturesDataService(db, new ProductParamService(db));

        var underlying = Assert.Single(await data.GetOptionsUnderlyingSymbolsAsync("SHFE"));
        var rows = await data.GetOptionsListAsync("SHFE", underlying, null, false);
        var calls = await data.GetOptionsListAsync("SHFE", underlying, "C", false);

        Assert.Equal("cu2703", underlying);
        Assert.Equal(10, rows.Count);
        Assert.Equal(5, calls.Count(r => r.OptionType == 'C'));
        var atmPut = rows.Single(r => r.StrikePrice == 70000m && r.OptionType == 'P');
        Assert.Equal((110m, 0.21m, -0.5m, 80L, 10L, 10m), (atmPut.LastPrice, atmPut.ImpliedVolatility, atmPut.GreeksDelta,
            atmPut.OpenInterest, atmPut.DailyOiChange, atmPut.ChangePercent));
    }

    [Fact]
    public async Task VolatilityAnalysis_RowPerContractMonthAndItsIvCurve()
    {
        var db = await TestDb.CreateAsync();
        await SeedAsync(db, "SHFE", "cu2703", 70100m, CuStrikes);
        var svc = new VolatilityAnalysisService(db, new RealtimePriceCache(db));

        var product = Assert.Single(await svc.GetProductIdsAsync());
        var row = Assert.Single(await svc.GetAnalysisAsync(product));
        var curve = Assert.Single(await svc.GetAllIvCurvesAsync(product));

        Assert.Equal("cu", product);
        Assert.Equal(("2703", "SHFE.cu2703", 70100m, 1.01m), (row.ContractMonth, row.UnderlyingSymbol, row.FuturesPrice, row.FuturesChangePercent));
        // ATM 70000: (20 + 21) / 2 = 20.5, against yesterday's (19 + 20) / 2 = 19.5.
        Assert.Equal((20.5m, 1.0m), (row.AtmIv, row.IvDailyChange));
        // The view-model finds the curve of a row by its contract month.
        Assert.Equal(row.ContractMonth, curve.ContractMonth);
        var atmCall = curve.Points.Single(p => p.StrikePrice == 70000m && p.OptionType == "C");
        Assert.Equal((20m, 19m, 120L, 10L), (atmCall.IvToday, atmCall.IvYesterday, atmCall.OpenInterest, atmCall.OpenInterestChange));
    }

    [Fact]
    public async Task VolatilityCloudAndHeatmap_ProductsGroupedBySectorWithDeltaBucketCells()
    {
        var db = await TestDb.CreateAsync();
        await SeedAsync(db, "SHFE", "cu2703", 70100m, CuStrikes);
        await SeedAsync(db, "DCE", "m2705", 3000m, [2950m, 3000m, 3050m]);
        var sectors = new SectorService(db);

        var cloud = await new VolatilityCloudService(sectors, db, new RealtimePriceCache(db)).GetCloudDataAsync();

        Assert.Equal(["金属", "农副"], cloud.Select(s => s.SectorName));
        Assert.Equal(["cu", "m"], cloud.Select(s => Assert.Single(s.Products).ProductId));
        var month = Assert.Single(cloud[0].Products[0].Months);
        Assert.Equal(["30P", "40P", "50", "40C", "30C"], month.Cells.Select(c => c.Label));
        var atm = month.Cells.Single(c => c.Label == "50");
        // The ATM cell averages call and put and adds their open interest.
        Assert.Equal((70000m, 20.5m, 1.0m, 200L, 20L), (atm.StrikePrice, atm.IvToday, atm.DeltaIv, atm.OpenInterest, atm.OpenInterestChange));
        // The options heatmap lays out the same data: a sector's area on 800 × 600 is its share of open interest.
        var layout = TreemapHelper.Squarify(cloud.Select(s => ($"sector:{s.SectorName}",
            (double)s.Products.Sum(p => p.Months.Sum(m => m.Cells.Sum(c => c.OpenInterest))))).ToList(), 800, 600);
        Assert.Equal([("sector:金属", 600.0), ("sector:农副", 400.0)], layout.Select(r => (r.Id, Math.Round(r.Width * r.Height / 480, 3))));
    }

    [Fact]
    public async Task CombinedAnalysis_GreekExposureScoresStrategiesAndLegsResolveToListedOptions()
    {
        var db = await TestDb.CreateAsync();
        await SeedAsync(db, "SHFE", "cu2703", 70100m, CuStrikes);
        var greeks = new GreekExposureService(db, new RealtimePriceCache(db));
        var matcher = new OptionsStrategyMatcher();

        // Products come with their exchange, which the one-click backtest request carries.
        Assert.Equal([("cu", "SHFE")], await greeks.GetOptionProductsAsync());
        var month = Assert.Single(await greeks.GetContractMonthsAsync("cu")).MonthCode;
        var data = await greeks.GetGreekExposureAsync("cu", month);
        var condition = new MarketCondition
        {
            Direction = "看多", ConfidenceLevel = 3,
            NetGEX = data.TotalNetGEX, NetDEX = data.TotalNetDEX, NetTEX = data.TotalNetTEX, NetVEX = data.TotalNetVEX,
        };
        var best = matcher.Match(condition, 5);
        var plan = matcher.GenerateExecutionPlan(best[0].Strategy, data, condition);

        Assert.Equal(("2703", 70100m, 5), (month, data.UnderlyingPrice, data.Rows.Count));
        // Net GEX per strike: gamma 0.001 × (120 − 80) lots × multiplier 5 = 0.2; five strikes.
        Assert.Equal(0.2m * 5, data.TotalNetGEX);
        Assert.Equal([1, 2, 3, 4, 5], best.Select(s => s.Rank));
        Assert.True(best.Zip(best.Skip(1)).All(p => p.First.Score >= p.Second.Score));
        // A bullish view ranks 买入看涨期权 first; its leg is one 1000 step above ATM 70000.
        Assert.Equal((1, "71000.00 (虚值看涨)"), (best[0].Strategy.Id, plan.StrikeLeg1));
        // The leg resolves, as the view-model does it, to the listed call at that strike.
        var strike = decimal.Parse(Regex.Match(plan.StrikeLeg1, @"(\d+\.?\d*)").Groups[1].Value);
        Assert.Equal(["cu2703-C-71000"], await greeks.GetOptionSymbolsForStrikeAsync("cu", strike, 'C'));
    }
}

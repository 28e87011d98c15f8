using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Core.Tests;

/// <summary>
/// Backtests: futures templates through IStrategyBacktestService with the
/// config the Backtest page builds, and the options backtest, on daily quotes the test writes.
/// </summary>
public class BacktestTests
{
    private static readonly DateTime Start = DateTime.Today.AddDays(-100);

    private static async Task<StrategyBacktestService> FuturesAsync(string product, int multiplier, Func<int, decimal> close, int days)
    {
        var db = await TestDb.CreateAsync();
        await using (var conn = db.CreateConnection())
        {
            await conn.ExecuteAsync("INSERT INTO futures (symbol, exchange_id, product_id) VALUES (@s, 'SHFE', @product)", new { s = $"SHFE.{product}2705", product });
            await conn.ExecuteAsync(@"INSERT INTO quotes_daily (symbol, trade_date, ""close"", open_interest) VALUES (@s, @d, @c, @oi)",
                Enumerable.Range(0, days).Select(i => new { s = $"SHFE.{product}2705", d = Start.AddDays(i), c = close(i), oi = 1000 + 10 * i }));
        }
        var products = new ProductParamService(db);
        await products.SaveAsync(new ProductParam { ProductId = product, ProductName = product, Multiplier = multiplier, FeeType = "fixed", FeeFixed = 3 });
        return new StrategyBacktestService(new FuturesDataService(db, products), null!, new ContractParamService(db, products));
    }

    /// <summary>The config as BacktestViewModel builds it from the selected template, the page's other fields at their defaults.</summary>
    private static BacktestConfig Config(string product, BacktestStrategyTemplate template) => new()
    {
        ProductId = product, StartDate = Start, EndDate = DateTime.Today, StrategyName = template.SignalType,
        StrategyId = template.Parameters.TryGetValue("strategyId", out var sid) && sid is int id ? id : 0,
        Parameters = template.Parameters,
    };

    /// <summary>The single trade of a monthly buy-call backtest held to expiry, the page's other fields at their defaults.</summary>
    private static async Task<OptionsBacktestTrade> BuyCallAsync(IDbConnectionFactory db, string product, DateTime start)
    {
        var svc = new OptionsBacktestService(new FuturesDataService(db, new ProductParamService(db)));
        var template = (await svc.GetStrategyTemplatesAsync()).Single(t => t.Name == "买入看涨期权");
        var result = await svc.RunBacktestAsync(new OptionsBacktestConfig
        {
            ProductId = product, StrategyId = template.Id, StartDate = start, EndDate = DateTime.Today,
            InitialCapital = 1000000m, Volume = 1, MinDaysToExpiry = 30, PositionSizeFraction = 0.10m,
            CommissionPerLot = 10m, SlippagePerLot = 0.2m, EntryFrequency = "monthly", HoldingMode = "hold_to_expiry",
            StopLossPct = 0.30m, TakeProfitPct = 0.70m,
        });
        return Assert.Single(result.OptionsTrades);
    }

    [Fact]
    public async Task ShortTrade_GainsWhenPriceFalls_InMoney()
    {
        // cu falls 200 a day with open interest rising; multiplier 5, fixed fee 3 a lot each way.
        var svc = await FuturesAsync("cu", 5, i => 70000m - 200 * i, 80);
        var template = (await svc.GetStrategyTemplatesAsync()).Single(t => t.Name == "趋势跟踪-空头");
        var config = Config("cu", template);
        // The page's score threshold set to 6: the short template scores about 6.4 on this fall.
        config.MultiFactorThreshold = 6;

        var result = await svc.RunBacktestAsync(config);

        var first = result.Trades[0];
        Assert.Equal(("看空", 62000m, 57000m, "take_profit"), (first.Direction, first.EntryPrice, first.ExitPrice, first.ExitReason));
        // One lot: (62000 - 57000) × 5 less 6 of fees.
        Assert.Equal((24994m, 8.06m), (first.PnL, Math.Round(first.PnLPercent, 2)));
        // The second short, 56800 to 54200 at the end, adds 13000 gross.
        Assert.Equal(100000m + 25000m + 13000m, result.FinalCapital);
    }

    [Fact]
    public async Task RunOfLosses_DrawsDownEquity()
    {
        // rb sawtooth on a fall: each MA(5,20) buy is sold 135 lower, one lot × 10 plus 6 of fees.
        var svc = await FuturesAsync("rb", 10, i => 4000m - 5 * i + 20 * Math.Min(i % 20, 20 - i % 20), 80);
        var template = (await svc.GetStrategyTemplatesAsync()).Single(t => t.Name == "MA Crossover (5,20)");

        var result = await svc.RunBacktestAsync(Config("rb", template));

        Assert.Equal(new[] { -1356m, -1356m, -1356m }, result.Trades.Select(t => t.PnL));
        Assert.Equal(3 * 1356m / 100000m, result.MaxDrawdown);
        // Average trade return, about -3.432 %, × 252 over the drawdown in percent, 4.068.
        Assert.Equal(-212.62, Math.Round(result.CalmarRatio, 2));
    }

    [Fact]
    public async Task MaTemplates_UseTheirOwnPeriods()
    {
        var svc = await FuturesAsync("rb", 10, i => 4000m + (decimal)Math.Round(200 * Math.Sin(i / 8.0)), 80);
        var templates = await svc.GetStrategyTemplatesAsync();

        var fast = await svc.RunBacktestAsync(Config("rb", templates.Single(t => t.Name == "MA Crossover (5,20)")));
        var slow = await svc.RunBacktestAsync(Config("rb", templates.Single(t => t.Name == "MA Crossover (10,30)")));

        Assert.Equal(("MA Crossover (5,20)", Start.AddDays(46)), (fast.Trades.Single().StrategyName, fast.Trades.Single().EntryTime));
        Assert.Equal(("MA Crossover (10,30)", Start.AddDays(51)), (slow.Trades.Single().StrategyName, slow.Trades.Single().EntryTime));
    }

    [Fact]
    public async Task OptionsBacktest_ExpiredMonth_SettlesAgainstItsOwnFuture()
    {
        var db = await TestDb.CreateAsync();
        var s = DateTime.Today.AddDays(-60);
        var e = s.AddDays(45);
        var month = e.ToString("yyMM");
        // The month's own future has expired (83000 at expiry); a live month stays at 79000.
        await using (var conn = db.CreateConnection())
            await conn.ExecuteAsync(@"
                INSERT INTO futures (symbol, exchange_id, product_id, expiry_date) VALUES (@f, 'SHFE', 'cu', @e), ('SHFE.cu2705', 'SHFE', 'cu', @live);
                INSERT INTO quotes_daily (symbol, trade_date, ""close"") VALUES (@f, @s, 79000), (@f, @e, 83000), ('SHFE.cu2705', @s, 79000), ('SHFE.cu2705', @e, 79000);
                INSERT INTO options (symbol, exchange_id, underlying_symbol, product_id, option_type, strike_price, expiry_date, multiplier)
                  SELECT 'SHFE.cu' || @month || 'C' || k, 'SHFE', 'cu' || @month, 'cu', 'C', k, @e, 5 FROM unnest(ARRAY[78000, 79000, 80000]) k;
                INSERT INTO quotes_option_daily (symbol, trade_date, ""close"") VALUES ('SHFE.cu' || @month || 'C80000', @s, 600);",
                new { f = "SHFE.cu" + month, s, e, live = DateTime.Today.AddDays(200), month });

        var trade = await BuyCallAsync(db, "cu", s);

        Assert.Equal(("expiry_settle", "买Call@80000.00", 83000m), (trade.ExitReason, trade.LegsDisplay, trade.ExitUnderlying));
        // The 80000 call is worth 83000 − 80000 at expiry, × 5.
        Assert.Equal(15000m, trade.ExitPremium);
    }

    [Fact]
    public async Task OptionsBacktest_CzceOptionSettlesAgainstItsUnderlying_NotTheExpiryMonth()
    {
        var db = await TestDb.CreateAsync();
        var s = DateTime.Today.AddDays(-60);
        var e = s.AddDays(45);
        // As on CZCE: the options expire the month before their future's (SR611 options expire in
        // October), and months have three digits; the expiry month's future stays at 6000.
        var own = e.AddMonths(1).ToString("yyMM")[1..];
        var other = e.ToString("yyMM")[1..];
        await using (var conn = db.CreateConnection())
            await conn.ExecuteAsync(@"
                INSERT INTO futures (symbol, exchange_id, product_id, expiry_date) VALUES (@o, 'CZCE', 'SR', @e), (@f, 'CZCE', 'SR', @fe);
                INSERT INTO quotes_daily (symbol, trade_date, ""close"") VALUES (@o, @s, 6000), (@o, @e, 6000), (@f, @s, 6000), (@f, @e, 6400);
                INSERT INTO options (symbol, exchange_id, underlying_symbol, product_id, option_type, strike_price, expiry_date, multiplier)
                  SELECT 'CZCE.SR' || @own || 'C' || k, 'CZCE', 'SR' || @own, 'SR', 'C', k, @e, 10 FROM unnest(ARRAY[5900, 6000, 6100]) k;
                INSERT INTO quotes_option_daily (symbol, trade_date, ""close"") VALUES ('CZCE.SR' || @own || 'C6100', @s, 80);",
                new { o = "CZCE.SR" + other, f = "CZCE.SR" + own, s, e, fe = e.AddDays(30), own });

        var trade = await BuyCallAsync(db, "SR", s);

        Assert.Equal(("expiry_settle", "买Call@6100.00", 6400m), (trade.ExitReason, trade.LegsDisplay, trade.ExitUnderlying));
        // The 6100 call is worth 6400 − 6100 at expiry, × 10.
        Assert.Equal(3000m, trade.ExitPremium);
    }

    [Fact]
    public async Task Lots_SizedOnNotionalWithMultiplier_CapitalGivenBackAsTaken()
    {
        // rb falls 10 a day to 3810, then rises 20 a day: RSI(14) buys at 3860 and sells at 3970.
        var svc = await FuturesAsync("rb", 10, i => i < 20 ? 4000m - 10 * i : 3810m + 20 * (i - 19), 40);
        var template = (await svc.GetStrategyTemplatesAsync()).Single(t => t.Name == "RSI 超买超卖 (14)");
        var config = Config("rb", template);
        config.InitialCapital = 1000000m;

        var result = await svc.RunBacktestAsync(config);

        // 1,000,000 × 0.2 / (3860 × 10) = 5.2: 5 lots; 110 × 5 × 10 less 3 a lot each way.
        var trade = Assert.Single(result.Trades);
        Assert.Equal((3860m, 3970m, 5, 5470m), (trade.EntryPrice, trade.ExitPrice, trade.Volume, trade.PnL));
        // What the entry took from capital comes back at the exit, with the gross P&L.
        Assert.Equal(1000000m + 5500m, result.FinalCapital);
    }
}

using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;

namespace Futures.Core.Tests;

/// <summary>
/// The simulated broker's account figures through fills, a cancel and a close, the daily
/// settlement that follows them, and the max daily loss rule that reads the settlements.
/// </summary>
public class BrokerSettlementTests
{
    /// <summary>The market open at any hour, so fills and closes don't depend on when the test runs.</summary>
    internal sealed class OpenMarket : IProductSessionService
    {
        public Task<bool> IsTradingTimeAsync(DateTime time, string productId) => Task.FromResult(true);
        public Task<bool> HasNightSessionAsync(string productId) => Task.FromResult(true);
        public Task RefreshAsync() => Task.CompletedTask;
    }

    private static async Task Exec(IDbConnectionFactory db, string sql, object? args = null)
    {
        await using var conn = db.CreateConnection();
        await conn.ExecuteAsync(sql, args);
    }

    private static TradingPositionService Positions(IDbConnectionFactory db) =>
        new(new ProductParamService(db), new ConfigService(Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N"))), db, new RealtimePriceCache(db));

    private static SimulatedBrokerService Broker(IDbConnectionFactory db, TradingPositionService positions)
    {
        var pp = new ProductParamService(db);
        var risk = new RiskControlService(null!, null!, () => null!, null!, db);
        return new SimulatedBrokerService(positions, risk, db, pp, new ContractParamService(db, pp), new OpenMarket(),
            new SavedStrategyService(db, new RealtimePriceCache(db)));
    }

    private const string OpenPosition = @"INSERT INTO trading_positions
        (product_id, symbol, strategy_id, strategy_name, direction, entry_price, volume, multiplier, margin_rate, status)
        VALUES ('rb', 'SHFE.rb2601', 0, '趋势', 'BUY', 3500, @vol, 10, 0.10, 'open')";

    /// <summary>m bought at 2751 and sold at 2789 at @t: +380, commission 3.</summary>
    private const string NightTrade = @"
        INSERT INTO broker_orders (symbol, product_id, side, type, volume, filled_volume, filled_price, commission, status, fill_time)
          VALUES ('DCE.m2605', 'm', 'SELL', 'Market', 1, 1, 2789, 3, 'Filled', @t);
        INSERT INTO trading_positions (product_id, symbol, strategy_id, strategy_name, direction, entry_price, volume, multiplier, status, entry_time, close_time, close_price)
          VALUES ('m', 'DCE.m2605', 0, '趋势', 'BUY', 2751, 1, 10, 'closed', @t, @t, 2789)";

    private const string Quote = "INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @now, @price)";

    [Fact]
    public async Task FillLimitCancelClose_AccountAddsUp_SettlementCountsCloseCommission()
    {
        var db = await TestDb.CreateAsync();
        await Exec(db, "INSERT INTO latest_market_data (symbol, price) VALUES ('SHFE.rb2601', 3600), ('DCE.m2605', 3100)");
        var positions = Positions(db);
        var broker = Broker(db, positions);

        var fill = await broker.PlaceOrderAsync("SHFE.rb2601", "rb", BrokerOrderSide.BUY, BrokerOrderType.Market, 2, 3500m, "看多", "趋势");
        var afterFill = await broker.GetAccountAsync();
        var limit = await broker.PlaceOrderAsync("DCE.m2605", "m", BrokerOrderSide.BUY, BrokerOrderType.Limit, 1, 3000m, "看多", "趋势");
        var afterLimit = await broker.GetAccountAsync();
        await broker.CancelOrderAsync(limit.Id);
        var afterCancel = await broker.GetAccountAsync();
        var close = await broker.ClosePositionAsync(Assert.Single(await positions.GetOpenPositionsAsync()));
        var account = await broker.GetAccountAsync();
        var settled = await new DailySettlementService(positions, broker, db, new OpenMarket()).SettleAsync(DateTime.Today, account.Id);

        // Filled at 3501: margin 3501 × 10 × 0.10 × 2 = 7002 and the commission leave the
        // 5,000,000 once; what is left is available.
        Assert.Equal(BrokerOrderStatus.Filled, fill.Status);
        Assert.Equal(5_000_000m - 7002m - fill.Commission, afterFill.Available);
        // The limit order freezes 3000 × 10 × 0.10 = 3000 when placed; its cancel gives it back.
        Assert.Equal((3000m, afterFill.Available - 3000m), (afterLimit.Frozen, afterLimit.Available));
        Assert.Equal((0m, afterFill.Available), (afterCancel.Frozen, afterCancel.Available));
        // The close's commission is booked by the account and counted by the settlement.
        Assert.True(close.Commission > 0);
        Assert.Equal(fill.Commission + close.Commission, account.TotalCommission);
        Assert.Equal(account.TotalCommission, settled.Commission);
        // A first settlement closes at the account's equity, not at the day's PnL on top of it.
        Assert.Equal(account.Balance + account.Margin + account.Frozen, settled.ClosingEquity);
    }

    [Fact]
    public async Task CloseWhosePositionFailsToClose_RejectedNoFilledOrderKept()
    {
        var db = await TestDb.CreateAsync();
        await Exec(db, "INSERT INTO latest_market_data (symbol, price) VALUES ('SHFE.rb2601', 3600)");
        // The position table is made by the position service's first read: before it, closing throws.
        var broker = Broker(db, Positions(db));

        var close = await broker.ClosePositionAsync(new TradingPosition
            { Id = 1, Symbol = "SHFE.rb2601", ProductId = "rb", Direction = "BUY", Volume = 2, EntryPrice = 3500, Multiplier = 10, MarginRate = 0.10m });

        Assert.Equal(BrokerOrderStatus.Rejected, close!.Status);
        Assert.Empty(await broker.GetOrdersAsync(BrokerOrderStatus.Filled));
    }

    [Fact]
    public async Task MarketOrder_PriceOnlyInRealtimeQuotes_FillsAtIt()
    {
        var db = await TestDb.CreateAsync();
        await Exec(db, Quote, new { now = DateTime.Now, price = 3600m });
        var broker = Broker(db, Positions(db));

        var order = await broker.PlaceOrderAsync("SHFE.rb2601", "rb", BrokerOrderSide.BUY, BrokerOrderType.Market, 1, null, "看多", "趋势");

        // Bought one tick above the quote.
        Assert.Equal((BrokerOrderStatus.Filled, (decimal?)3601m), (order.Status, order.FilledPrice));
    }

    [Fact]
    public async Task TwoSettlements_FirstFromAccountEquity_HeldPositionAddsNothingOnSecond()
    {
        var db = await TestDb.CreateAsync();
        var positions = Positions(db);
        await positions.GetOpenPositionsAsync();
        await Exec(db, OpenPosition, new { vol = 2 });
        await Exec(db, Quote, new { now = DateTime.Now, price = 3600m });
        var broker = Broker(db, positions);
        // The margin 3500 × 10 × 0.10 × 2 = 7000 moves from the balance: equity stays 5,000,000.
        await broker.ReconcileAccountAsync();
        var account = await broker.GetAccountAsync();
        var settlement = new DailySettlementService(positions, broker, db, new OpenMarket());

        var thursday = await settlement.SettleAsync(new DateTime(2025, 3, 6), account.Id);
        var friday = await settlement.SettleAsync(new DateTime(2025, 3, 7), account.Id);
        var again = await settlement.SettleAsync(new DateTime(2025, 3, 7), account.Id);

        // Floating +2000; the position was not opened on Thursday, so no commission is estimated.
        Assert.Equal((4_993_000m, 7000m), (account.Balance, account.Margin));
        Assert.Equal((5_000_000m, 0m, 5_002_000m), (thursday.OpeningEquity, thursday.Commission, thursday.ClosingEquity));
        // No price move: Friday adds nothing and closes at the account's equity again; its figures add up.
        Assert.Equal((5_002_000m, 0m, 5_002_000m), (friday.OpeningEquity, friday.PositionPnL, friday.ClosingEquity));
        Assert.Equal(friday.OpeningEquity + friday.TotalPnL - friday.Commission, friday.ClosingEquity);
        // Settling a settled day again gives back its record.
        Assert.Equal(friday.Id, again.Id);
    }

    [Fact]
    public async Task Start_SettlesTheEndedDay_WithItsNightFill()
    {
        var db = await TestDb.CreateAsync();
        var positions = Positions(db);
        await positions.GetOpenPositionsAsync();
        // Last night at 21:30.
        var night = DateTime.Today.AddDays(-1).AddHours(21.5);
        await Exec(db, NightTrade, new { t = night });
        var broker = Broker(db, positions);
        var account = await broker.GetAccountAsync();
        var settlement = new DailySettlementService(positions, broker, db, new OpenMarket());

        settlement.Start();
        SettlementRecord? settled = null;
        for (var i = 0; i < 300 && (settled = await settlement.GetSettlementAsync(night, account.Id)) == null; i++)
            await Task.Delay(100);

        // Yesterday, ended, holds its night fill; today, whose night is still to come, is not settled.
        Assert.Equal((380m, 3m), (settled?.TradingPnL, settled?.Commission));
        Assert.Null(await settlement.GetSettlementAsync(DateTime.Today, account.Id));
    }

    [Fact]
    public async Task NightTradeAfterFridayMidnight_InMondaySettlement()
    {
        var db = await TestDb.CreateAsync();
        var positions = Positions(db);
        await positions.GetOpenPositionsAsync();
        var broker = Broker(db, positions);
        var account = await broker.GetAccountAsync();
        var settlement = new DailySettlementService(positions, broker, db, new OpenMarket());
        await settlement.SettleAsync(new DateTime(2025, 3, 7), account.Id);
        // Friday's night session goes on to Saturday 00:30, a day with no settlement of its own.
        await Exec(db, NightTrade, new { t = new DateTime(2025, 3, 8, 0, 30, 0) });

        var monday = await settlement.SettleAsync(new DateTime(2025, 3, 10), account.Id);

        Assert.Equal((380m, 3m), (monday.TradingPnL, monday.Commission));
    }

    [Fact]
    public async Task DayWithoutFillsOrCloses_ChargedNoCommission()
    {
        var db = await TestDb.CreateAsync();
        var positions = Positions(db);
        await positions.GetOpenPositionsAsync();
        // Both opened on Thursday, one closed then: Friday has no fill and no close.
        await Exec(db, @"INSERT INTO trading_positions (product_id, symbol, strategy_id, strategy_name, direction, entry_price, volume, multiplier, status, entry_time, close_time, close_price)
            VALUES ('rb', 'SHFE.rb2601', 0, '趋势', 'BUY', 3500, 1, 10, 'open', @thu, NULL, NULL),
                   ('rb', 'SHFE.rb2601', 0, '趋势', 'BUY', 3500, 1, 10, 'closed', @thu, @thu, 3600)", new { thu = new DateTime(2025, 3, 6, 10, 0, 0) });
        var broker = Broker(db, positions);
        var account = await broker.GetAccountAsync();

        var friday = await new DailySettlementService(positions, broker, db, new OpenMarket()).SettleAsync(new DateTime(2025, 3, 7), account.Id);

        Assert.Equal(0m, friday.Commission);
    }

    [Fact]
    public async Task MaxLossPerDay_AfterWeekend_MeasuredFromFridaySettlement()
    {
        var db = await TestDb.CreateAsync();
        var positions = Positions(db);
        await positions.GetOpenPositionsAsync();
        await Exec(db, OpenPosition, new { vol = 100 });
        await Exec(db, Quote, new { now = DateTime.Now.AddMinutes(-1), price = 4100m });
        var friday = DateTime.Today.AddDays(-2);
        while (friday.DayOfWeek != DayOfWeek.Friday) friday = friday.AddDays(-1);
        var broker = Broker(db, positions);
        var account = await broker.GetAccountAsync();
        // Friday closes 100 lots 600 above entry: 5,000,000 + 600,000, no fill and so no commission.
        var settled = await new DailySettlementService(positions, broker, db, new OpenMarket()).SettleAsync(friday, account.Id);

        // By today the price is back at entry: equity 5,000,000, 10.7 % below Friday's close.
        await Exec(db, Quote, new { now = DateTime.Now, price = 3500m });
        var portfolio = new PortfolioService(Positions(db), new SavedStrategyService(db, new RealtimePriceCache(db)));
        var risk = new RiskControlService(portfolio, null!, () => broker, null!, db);
        var alerts = await risk.CheckRulesAsync(account.Id);

        Assert.Equal(5_600_000m, settled.ClosingEquity);
        var alert = Assert.Single(alerts);
        Assert.Equal(("MaxLossPerDay", 10.71m), (alert.RuleType, Math.Round(alert.CurrentValue, 2)));
    }
}

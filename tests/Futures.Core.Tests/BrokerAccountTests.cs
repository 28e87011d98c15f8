using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Core.Tests;

/// <summary>
/// The simulated broker's account figures (balance, frozen, margin) around a pending order, with the
/// broker built as the desktop builds it: funds frozen for the order leave the balance, and a
/// cancel gives them back.
/// </summary>
public class BrokerAccountTests
{
    private static async Task<SimulatedBrokerService> BrokerAsync(string sql = "")
    {
        var db = await TestDb.CreateAsync();
        if (sql != "")
        {
            await using var conn = db.CreateConnection();
            await conn.ExecuteAsync(sql);
        }
        var pp = new ProductParamService(db);
        var risk = new RiskControlService(null!, null!, () => null!, null!, db);
        return new SimulatedBrokerService(null!, risk, db, pp, new ContractParamService(db, pp), new ProductSessionService(db), null!);
    }

    private static async Task<(decimal, decimal, decimal)> FiguresAsync(SimulatedBrokerService broker)
    {
        var a = await broker.GetAccountAsync();
        return (a.Balance, a.Frozen, a.Margin);
    }

    [Fact]
    public async Task MarketOrderOutsideSession_FrozenOutOfBalance_CancelGivesItBack()
    {
        // rb's only session is empty, so the market order meets a closed market at any time of day.
        var broker = await BrokerAsync(@"INSERT INTO product_trading_hours (product_id, exchange_id, session_type_id, start_time, end_time)
            VALUES ('rb', 'SHFE', 1, '00:00', '00:00')");

        var order = await broker.PlaceOrderAsync("SHFE.rb2601", "rb", BrokerOrderSide.BUY, BrokerOrderType.Market, 2, 3500m, "看多", "趋势");
        var held = await FiguresAsync(broker);
        await broker.CancelOrderAsync(order.Id);

        // 3500 × 10 × 0.10 × 2 = 7000 moves from the balance into frozen, and back.
        Assert.Equal(BrokerOrderStatus.Pending, order.Status);
        Assert.Equal((4_993_000m, 7000m, 0m), held);
        Assert.Equal((5_000_000m, 0m, 0m), await FiguresAsync(broker));
    }

    [Fact]
    public async Task LimitOrderFrozenByReconcile_CancelGivesItBack()
    {
        var broker = await BrokerAsync();

        // The risk dashboard's refresh freezes the limit order's 3400 × 10 × 0.10 × 2, then its
        // cancel button releases it.
        var order = await broker.PlaceOrderAsync("SHFE.rb2601", "rb", BrokerOrderSide.BUY, BrokerOrderType.Limit, 2, 3400m, "看多", "趋势");
        await broker.ReconcileFrozenMarginAsync();
        var held = await FiguresAsync(broker);
        await broker.CancelOrderAsync(order.Id);

        Assert.Equal((4_993_200m, 6800m, 0m), held);
        Assert.Equal((5_000_000m, 0m, 0m), await FiguresAsync(broker));
    }

    [Fact]
    public async Task SubmittedLimitOrderWithoutRules_PendingAndFrozen()
    {
        var broker = await BrokerAsync();

        var order = await broker.SubmitOrderAsync("SHFE.rb2601", "rb", BrokerOrderSide.BUY, BrokerOrderType.Limit, 2, 3400m, "看多", "趋势");

        // 3400 × 10 × 0.10 × 2 = 6800 moves from the balance into frozen.
        Assert.Equal(BrokerOrderStatus.Pending, order.Status);
        Assert.Equal((4_993_200m, 6800m, 0m), await FiguresAsync(broker));
    }

    [Fact]
    public async Task OrdersBeyondTheBalance_Rejected_NothingFrozen()
    {
        // rb closed at any hour and quoted at 3500.
        var broker = await BrokerAsync(@"INSERT INTO product_trading_hours (product_id, exchange_id, session_type_id, start_time, end_time)
            VALUES ('rb', 'SHFE', 1, '00:00', '00:00');
            INSERT INTO latest_market_data (symbol, price) VALUES ('SHFE.rb2601', 3500)");

        // 3500 × 10 × 0.10 × 2000 = 7,000,000 is more than the 5,000,000 balance.
        var market = await broker.PlaceOrderAsync("SHFE.rb2601", "rb", BrokerOrderSide.BUY, BrokerOrderType.Market, 2000, null, "看多", "趋势");
        var limit = await broker.SubmitOrderAsync("SHFE.rb2601", "rb", BrokerOrderSide.BUY, BrokerOrderType.Limit, 2000, 3500m, "看多", "趋势");

        Assert.Equal((BrokerOrderStatus.Rejected, BrokerOrderStatus.Rejected), (market.Status, limit.Status));
        Assert.Equal((5_000_000m, 0m, 0m), await FiguresAsync(broker));
    }
}

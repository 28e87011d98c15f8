/*
 * Both tests run AutoStopService against a SimulatedBrokerService and a RiskControlService, linked
 * through factory lambdas, on rows each test writes into a fresh test database. Each test starts
 * the background services, waits at most 30 seconds for the first event they raise, stops them,
 * and then checks what was reported. The first test checks that a stop met while the session is
 * shut is reported as a failed close and leaves the position open. The second checks that a
 * futures stop is logged as a futures exit even when an auto options strategy has the same id.
 */
using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;

namespace Futures.Core.Tests;

/// <summary>
/// AutoStop with the simulated broker and the risk control joined as the desktop joins them.
/// </summary>
public class AutoStopTests
{
    [Fact]
    public async Task StopTriggeredWhileSessionShut_CloseRejected_NotReportedClosed()
    {
        var db = await TestDb.CreateAsync();
        // The config path ends in a new GUID, so no two runs share its files.
        var config = new ConfigService(Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N")));
        var pp = new ProductParamService(db);
        var positions = new TradingPositionService(pp, config, db, new RealtimePriceCache(db));
        // The position table is the service's own; its first read creates it.
        await positions.GetOpenPositionsAsync();
        await using (var conn = db.CreateConnection())
            await conn.ExecuteAsync(@"
                INSERT INTO product_trading_hours (product_id, exchange_id, session_type_id, start_time, end_time)
                  VALUES ('rb', 'SHFE', 1, '00:00', '00:00');
                INSERT INTO trading_positions (product_id, symbol, strategy_id, strategy_name, direction, entry_price, volume, multiplier, margin_rate, status, sl_condition, sl_operator, sl_threshold)
                  VALUES ('rb', 'SHFE.rb2601', 0, '反转', 'SELL', 3500, 2, 10, 0.12, 'open', 'pnl_percent', 'lte', -2);
                INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @now, 3600);", new { now = DateTime.Now });
        var saved = new SavedStrategyService(db, new RealtimePriceCache(db));
        // The broker starts as null because the risk control and the broker each need the other.
        // The lambda captures the variable, so the risk control gets the broker assigned two lines
        // down whenever it calls the factory.
        IBrokerService broker = null!;
        var risk = new RiskControlService(new PortfolioService(positions, saved), saved, () => broker, null!, db);
        broker = new SimulatedBrokerService(positions, risk, db, pp, new ContractParamService(db, pp), new ProductSessionService(db), saved);
        var autoStop = new AutoStopService(positions, saved, () => broker, () => risk);

        // rb's only session is empty, so the −2.86 % stop meets a shut market.
        var closes = new TaskCompletionSource<(string, bool)>();
        // TrySetResult keeps the first report and ignores any later one, where SetResult would
        // throw on a second.
        autoStop.OnAutoClose += (_, reason, success, _) => closes.TrySetResult((reason, success));
        autoStop.Start();
        // The 30-second bound makes a stop that never fires fail with a TimeoutException instead
        // of hanging the test run.
        var reported = await closes.Task.WaitAsync(TimeSpan.FromSeconds(30));
        autoStop.Stop();

        Assert.Equal(("stop_loss", false), reported);
        // The rejected close must leave the position in the open list as its only row.
        Assert.Single(await positions.GetOpenPositionsAsync());
    }

    [Fact]
    public async Task FuturesStopBesideAutoOptionsStrategyOfSameId_LoggedAsFuturesExit()
    {
        var db = await TestDb.CreateAsync();
        var pp = new ProductParamService(db);
        var positions = new TradingPositionService(pp, new ConfigService(Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N"))), db, new RealtimePriceCache(db));
        // As in the first test, this read creates the position table before the inserts below use
        // it.
        await positions.GetOpenPositionsAsync();
        // Auto futures position #1 meets its stop; auto options strategy #1 is open, untriggered.
        await using (var conn = db.CreateConnection())
            await conn.ExecuteAsync(@"
                INSERT INTO trading_positions (product_id, symbol, strategy_id, strategy_name, direction, entry_price, volume, multiplier, margin_rate, status, sl_condition, sl_operator, sl_threshold)
                  VALUES ('rb', 'SHFE.rb2601', 0, '反转·AUTO', 'SELL', 3500, 2, 10, 0.12, 'open', 'pnl_percent', 'lte', -2);
                INSERT INTO quotes_realtime (symbol, datetime, last_price) VALUES ('SHFE.rb2601', @now, 3600);
                INSERT INTO saved_strategies (name, product_id) VALUES ('铜 牛市价差·期权AUTO', 'cu');", new { now = DateTime.Now });
        var saved = new SavedStrategyService(db, new RealtimePriceCache(db));
        IBrokerService broker = null!;
        var risk = new RiskControlService(new PortfolioService(positions, saved), saved, () => broker, null!, db);
        broker = new SimulatedBrokerService(positions, risk, db, pp, new ContractParamService(db, pp), new BrokerSettlementTests.OpenMarket(), saved);
        var autoStop = new AutoStopService(positions, saved, () => broker, () => risk);
        var auto = new AutoTradeExecutionService(db, broker, positions, autoStop, new FuturesMappingPersistenceService(db),
            new SignalHistoryService(db, new ContractParamService(db, pp)), new BrokerSettlementTests.OpenMarket(), saved) { IsEnabled = true };

        // Only the first log entry the auto service raises is checked.
        var logged = new TaskCompletionSource<AutoTradeLogEntry>();
        auto.OnExecutionLogAdded += e => logged.TrySetResult(e);
        auto.Start();
        autoStop.Start();
        var exit = await logged.Task.WaitAsync(TimeSpan.FromSeconds(30));
        autoStop.Stop();
        auto.Stop();

        // The futures position and the options strategy both have id 1, so the asset type and
        // action show which of the two was exited.
        Assert.Equal(("futures", 1, "sl_exit", "成功"), (exit.AssetType, exit.PositionId, exit.Action, exit.Status));
    }
}

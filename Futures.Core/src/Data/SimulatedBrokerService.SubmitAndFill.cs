/*
 * Places simulated futures orders and fills them against a PostgreSQL-backed account.
 * SubmitOrderAsync loads or creates the single simulated account, asks risk control whether to
 * refuse, and fixes a reference price from the given price or the live market. It then prices the
 * margin from multiplier and margin rate. Market orders fill at once with tick slippage, charge
 * commission and open a position, while limit orders and off-hours market orders only freeze
 * margin and are stored Pending. SimulateFillAsync applies the same market-fill steps to an order
 * that is already stored, updating its row and the in-memory object together.
 */
using System.Data;
using System.Diagnostics;
using Futures.Core.Models;
using Npgsql;
using NpgsqlTypes;

namespace Futures.Core.Data;

/// <summary>
/// Simulated broker service backed by PostgreSQL; account and order persistence uses the database.
/// </summary>
public partial class SimulatedBrokerService : IBrokerService
{
    public async Task<BrokerOrder> SubmitOrderAsync(
        string symbol, string productId,
        BrokerOrderSide side, BrokerOrderType type, int volume,
        decimal? price = null,
        string direction = "0", string strategyName = "ManualTest",
        string? takeProfitRule = null, string? stopLossRule = null,
        decimal? slippageTicks = null, string? entryDescription = null)
    {
        // Each call opens its own connection and makes sure the tables exist before any query runs
        // against them.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // 获取或创建账户
        var sql = "SELECT id, account_id, account_name, balance, frozen, margin, total_pnl, total_commission, status FROM broker_account LIMIT 1";
        await using var cmd = new NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        BrokerAccount? account = null;
        if (await reader.ReadAsync())
        {
            account = new BrokerAccount
            {
                Id = reader.GetInt64(0),
                AccountId = reader.GetString(1),
                AccountName = reader.GetString(2),
                Balance = reader.GetDecimal(3),
                Frozen = reader.GetDecimal(4),
                Margin = reader.GetDecimal(5),
                TotalPnL = reader.GetDecimal(6),
                TotalCommission = reader.IsDBNull(7) ? 0 : reader.GetDecimal(7),
                Status = reader.GetString(8)
            };
        }
        // The reader is closed before any other command runs, because an open reader on this
        // connection would block the INSERT and the later queries.
        await reader.CloseAsync();

        // On an empty table a default account is inserted with a balance of 5,000,000 and zero
        // frozen, margin and PnL.
        if (account == null)
        {
            // Create default simulated account
            var insertSql = @"
                INSERT INTO broker_account (account_id, account_name, balance, frozen, margin, total_pnl, status)
                VALUES ('SimNow-001', '仿真账户', 5000000, 0, 0, 0, 'connected')
                RETURNING id";
            await using var icmd = new NpgsqlCommand(insertSql, conn);
            // ExecuteScalarAsync yields the id from RETURNING, which becomes the new account's
            // key.
            var id = (long)(await icmd.ExecuteScalarAsync()!)!;
            account = new BrokerAccount
            {
                Id = id, AccountId = "SimNow-001", AccountName = "仿真账户",
                Balance = 5000000m, Frozen = 0, Margin = 0, TotalPnL = 0, Status = "connected"
            };
        }

        // Risk control check
        var shouldReject = await _riskControlService.ShouldRejectOrderAsync();
        // A risk-control refusal comes after the account lookup, so the default account may
        // already have been created. The refusal is returned, not stored.
        if (shouldReject)
        {
            return new BrokerOrder
            {
                Symbol = symbol, ProductId = productId, Side = side, Type = type, Volume = volume,
                Price = price, Direction = direction, StrategyName = strategyName,
                Status = BrokerOrderStatus.Rejected, RejectReason = "风控规则触发，系统已禁止报单",
                CreateTime = DateTime.Now
            };
        }

        // Determine fill price
        var mult = await GetMultiplierAsync(symbol, productId);
        // Products missing from TickSizes use a tick of 1.
        var tick = TickSizes.GetValueOrDefault(productId, 1m);
        var fillPrice = price;
        if (fillPrice == null)
        {
            // With no explicit price, the current market price is looked up on the same
            // connection. For limit orders this value only sizes the frozen margin, and the stored
            // order keeps the original null price.
            fillPrice = await GetMarketPriceAsync(conn, symbol);
        }

        // A missing or non-positive reference price rejects the order before any account change.
        if (fillPrice == null || fillPrice <= 0)
        {
            return new BrokerOrder
            {
                Symbol = symbol, ProductId = productId, Side = side, Type = type, Volume = volume,
                Direction = direction, StrategyName = strategyName,
                Status = BrokerOrderStatus.Rejected, RejectReason = $"无法获取 {symbol} 当日实时行情，拒绝成交",
                CreateTime = DateTime.Now
            };
        }

        // Contract value of one lot is price times multiplier, e.g. 4000 × 10 = 40000.
        var value = fillPrice.Value * mult;
        var marginRate = await GetMarginRateAsync(symbol, productId);
        var lotMargin = value * marginRate;
        // The margin for the whole order: with price 4000, multiplier 10 and rate 0.1, each lot
        // needs 4000 and 5 lots need 20000.
        var estimatedMargin = lotMargin * volume;
        // The fee config is fetched up front but is only used on the immediate-fill market path.
        var feeConfig = await GetFeeConfigAsync(symbol, productId);

        // Market orders are rejected when the simulated account cannot cover the required margin.
        if (type == BrokerOrderType.Market && account.Available < estimatedMargin)
        {
            return new BrokerOrder
            {
                Symbol = symbol, ProductId = productId, Side = side, Type = type, Volume = volume,
                Price = fillPrice.Value, Direction = direction, StrategyName = strategyName,
                Status = BrokerOrderStatus.Rejected,
                RejectReason = $"可用资金不足: 需 {estimatedMargin:N2}, 可用 {account.Available:N2}",
                CreateTime = DateTime.Now
            };
        }

        // Slippage
        var ticksBuffer = slippageTicks ?? 1m;
        // Slippage defaults to one tick, e.g. null ticks with a 0.2 tick size gives a 0.2 price
        // buffer.
        var bufferPrice = ticksBuffer * tick;

        if (type == BrokerOrderType.Market)
        {
            // Market order immediate fill with slippage
            if (!await _sessionService.IsTradingTimeAsync(DateTime.Now, productId))
            {
                // Outside trading hours a market order is stored as pending at the reference
                // price: the third argument moves estimatedMargin into the frozen amount, and the
                // second adds nothing to margin.
                await UpdateAccountMarginAsync(conn, account.Id, 0m, estimatedMargin);
                var pendingOrder = await InsertOrderAsync(
                    conn, symbol, productId, side, type, volume, 0, fillPrice.Value, 0m,
                    direction, strategyName, BrokerOrderStatus.Pending, takeProfitRule, stopLossRule, 0m,
                    estimatedMargin, 0m);
                Trace.WriteLine($"[SimulatedBroker] 非交易时段市价单转挂单 #{pendingOrder.Id} {productId} {side} ×{volume}手 @{fillPrice:N2}");
                return pendingOrder;
            }

            // Buys fill above and sells below the reference. With a reference price of 4000, 2
            // ticks and a tick of 1, a buy fills at 4002 and a sell at 3998.
            var fillPriceValue = side == BrokerOrderSide.BUY
                ? fillPrice.Value + bufferPrice
                : fillPrice.Value - bufferPrice;
            // A sell whose slipped price would be zero or negative falls back to the unslipped
            // reference price.
            if (fillPriceValue <= 0)
                fillPriceValue = fillPrice.Value;

            var actualValue = fillPriceValue * mult;
            // Margin is recomputed at the slipped price, so a buy can need more than
            // estimatedMargin. For example, 4002 × 10 × 0.1 × 5 = 20010 against 20000, hence the
            // second funds check.
            var actualMargin = actualValue * marginRate * volume;

            // Check fund (with slippage)
            if (account.Available < actualMargin)
            {
                return new BrokerOrder
                {
                    Symbol = symbol, ProductId = productId, Side = side, Type = type, Volume = volume,
                    Price = fillPriceValue, Direction = direction, StrategyName = strategyName,
                    Status = BrokerOrderStatus.Rejected,
                    RejectReason = $"可用资金不足(含滑点): 需 {actualMargin:N2}, 可用 {account.Available:N2}",
                    CreateTime = DateTime.Now
                };
            }

            // Margin is booked directly, with nothing frozen, because the order fills now; the
            // account has already passed the Available check.
            await UpdateAccountMarginAsync(conn, account.Id, actualMargin, 0m);
            var commission = await ComputeFeeAsync(feeConfig, fillPriceValue, mult, volume);
            // Commission is deducted only when the fee computation returns a positive amount.
            if (commission > 0)
                await DeductCommissionAsync(conn, account.Id, commission, null);

            // The stored order carries the full volume as filled, the slipped price, the slippage
            // ticks used and the commission, with no frozen margin.
            var order = await InsertOrderAsync(
                conn, symbol, productId, side, type, volume, volume, fillPriceValue,
                ticksBuffer, direction, strategyName, BrokerOrderStatus.Filled,
                takeProfitRule, stopLossRule, commission, 0m, 0m);

            // Also create/update position in trading service
            try
            {
                var entryPlan = new StrategyExecutionPlan
                {
                    EntryDescription = entryDescription,
                    StopLossRule = stopLossRule,
                    TakeProfitRule = takeProfitRule
                };
                await _positionService.OpenPositionAsync(
                    productId,
                    productId,
                    symbol,
                    direction,
                    fillPriceValue,
                    volume,
                    strategyName,
                    0,
                    entryDescription,
                    entryPlan,
                    "BUY",
                    0m,
                    mult,
                    marginRate,
                    commission);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SimulatedBroker] Position creation failed: {ex.Message}");
            }

            return order;
        }
        else
        {
            // Limit orders are persisted only as pending simulated orders; one the balance cannot
            // freeze for is rejected, unstored.
            if (!await UpdateAccountMarginAsync(conn, account.Id, 0m, estimatedMargin))
                return new BrokerOrder
                {
                    Symbol = symbol, ProductId = productId, Side = side, Type = type, Volume = volume,
                    Price = price, Direction = direction, StrategyName = strategyName,
                    Status = BrokerOrderStatus.Rejected,
                    RejectReason = $"可用资金不足: 需 {estimatedMargin:N2}, 可用 {account.Available:N2}",
                    CreateTime = DateTime.Now
                };
            // The pending limit order keeps filled volume 0 and the caller's price, and records
            // estimatedMargin as the amount frozen for it.
            return await InsertOrderAsync(
                conn, symbol, productId, side, type, volume, 0, price,
                0m, direction, strategyName, BrokerOrderStatus.Pending, takeProfitRule, stopLossRule, 0m,
                estimatedMargin, 0m);
        }
    }

    /// <summary>
    /// Fills a market order that PlaceOrderAsync has already stored as Pending, the same way the
    /// market branch of SubmitOrderAsync does: the order price (or the live price) moved by the
    /// slippage ticks, margin booked, commission deducted, a position opened. The stored row and
    /// the given order are updated in place. Outside trading hours the order stays Pending with
    /// its margin frozen, for RefreshAsync to match; without a price or funds it is Rejected.
    /// </summary>
    private async Task SimulateFillAsync(BrokerOrder order, BrokerAccount account)
    {
        // A separate connection is opened here, so this method does not share the caller's
        // connection or reader.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The local helper captures the connection and order, so each rejection writes through
        // RejectOrderAsync on this connection.
        Task RejectAsync(string reason) => RejectOrderAsync(conn, order, reason);

        // A stored order price takes precedence; the live market price is used only when the order
        // has none.
        var refPrice = order.Price ?? await GetMarketPriceAsync(conn, order.Symbol);
        if (refPrice == null || refPrice <= 0)
        {
            await RejectAsync($"无法获取 {order.Symbol} 当日实时行情，拒绝成交");
            return;
        }

        var mult = await GetMultiplierAsync(order.Symbol, order.ProductId);
        var marginRate = await GetMarginRateAsync(order.Symbol, order.ProductId);

        // The trading-hours check decides between freezing margin for a later match and filling
        // now.
        if (!await _sessionService.IsTradingTimeAsync(DateTime.Now, order.ProductId))
        {
            // Frozen margin uses the unslipped reference price, e.g. 4000 × 10 × 0.1 × 2 lots =
            // 8000.
            var frozen = refPrice.Value * mult * marginRate * order.Volume;
            if (!await UpdateAccountMarginAsync(conn, account.Id, 0m, frozen))
            {
                await RejectAsync($"可用资金不足: 需 {frozen:N2}, 可用 {account.Available:N2}");
                return;
            }
            // The reference price is written back to the row so a later match works from a
            // concrete price even if the order was stored without one.
            await using var pendCmd = new NpgsqlCommand(@"
                UPDATE broker_orders SET price = @price, frozen_margin = @fm, update_time = CURRENT_TIMESTAMP
                WHERE id = @id", conn);
            pendCmd.Parameters.AddWithValue("@price", refPrice.Value);
            pendCmd.Parameters.AddWithValue("@fm", frozen);
            pendCmd.Parameters.AddWithValue("@id", order.Id);
            await pendCmd.ExecuteNonQueryAsync();
            order.Price = refPrice.Value;
            order.FrozenMargin = frozen;
            Trace.WriteLine($"[SimulatedBroker] 非交易时段市价单转挂单 #{order.Id} {order.ProductId} {order.Side} ×{order.Volume}手 @{refPrice:N2}");
            return;
        }

        // Slippage falls back to one tick, and an unknown product to a tick of 1, exactly as in
        // SubmitOrderAsync.
        var ticksBuffer = order.SlippageTicks ?? 1m;
        var bufferPrice = ticksBuffer * TickSizes.GetValueOrDefault(order.ProductId, 1m);
        var fillPrice = order.Side == BrokerOrderSide.BUY
            ? refPrice.Value + bufferPrice
            : refPrice.Value - bufferPrice;
        if (fillPrice <= 0)
            fillPrice = refPrice.Value;

        var margin = fillPrice * mult * marginRate * order.Volume;
        // Funds are checked against the account object the caller passed in, not a fresh read from
        // the table.
        if (account.Available < margin)
        {
            await RejectAsync($"可用资金不足(含滑点): 需 {margin:N2}, 可用 {account.Available:N2}");
            return;
        }

        // Margin is booked at the slipped price with nothing frozen, mirroring the immediate-fill
        // branch.
        await UpdateAccountMarginAsync(conn, account.Id, margin, 0m);
        var commission = await ComputeFeeAsync(await GetFeeConfigAsync(order.Symbol, order.ProductId), fillPrice, mult, order.Volume);
        if (commission > 0)
            await DeductCommissionAsync(conn, account.Id, commission, null);

        // filled_volume is set from the row's own volume column, so the whole order fills in one
        // step.
        await using (var fillCmd = new NpgsqlCommand(@"
            UPDATE broker_orders
            SET status = @status, filled_volume = volume, filled_price = @fp, slippage_ticks = @slip,
                commission = @comm, fill_time = CURRENT_TIMESTAMP, update_time = CURRENT_TIMESTAMP
            WHERE id = @id", conn))
        {
            // The status is stored as the enum member's name text.
            fillCmd.Parameters.AddWithValue("@status", BrokerOrderStatus.Filled.ToString());
            fillCmd.Parameters.AddWithValue("@fp", fillPrice);
            fillCmd.Parameters.AddWithValue("@slip", ticksBuffer);
            fillCmd.Parameters.AddWithValue("@comm", commission);
            fillCmd.Parameters.AddWithValue("@id", order.Id);
            await fillCmd.ExecuteNonQueryAsync();
        }
        // The in-memory order is updated to match the row so the caller sees the fill without
        // re-reading. FillTime comes from the local clock, while the row uses the database's
        // CURRENT_TIMESTAMP.
        order.Status = BrokerOrderStatus.Filled;
        order.FilledVolume = order.Volume;
        order.FilledPrice = fillPrice;
        order.SlippageTicks = ticksBuffer;
        order.Commission = commission;
        order.FillTime = DateTime.Now;

        try
        {
            var entryPlan = new StrategyExecutionPlan
            {
                EntryDescription = order.EntryDescription,
                StopLossRule = order.StopLossRule,
                TakeProfitRule = order.TakeProfitRule
            };
            // The position is opened with the same arguments as the immediate-fill path, with the
            // order's own fields supplying symbol, direction, strategy and rules.
            await _positionService.OpenPositionAsync(
                order.ProductId, order.ProductId, order.Symbol,
                order.Direction, fillPrice, order.Volume,
                order.StrategyName, 0, order.EntryDescription,
                entryPlan, "BUY", 0m, mult, marginRate, commission);
        }
        catch (Exception ex)
        {
            // As in SubmitOrderAsync, a failure here only traces, and the order stays Filled with
            // the account already charged.
            Trace.WriteLine($"[SimulatedBroker] Position creation failed: {ex.Message}");
        }
    }
}

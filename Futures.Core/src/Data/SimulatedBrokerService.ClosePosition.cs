/*
 * Simulates closing a futures position against a simulated broker account. Outside trading hours
 * it returns an in-memory rejected order. Otherwise it prices the fill one tick worse than the
 * market and works out the fee. It then records a filled close order and asks the position service
 * to close the position. Only when that close reports at least one position does it release margin
 * and post profit, loss and commission to broker_account. A single opened connection carries the
 * order insert, any rejection and the account update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Futures.Core.Helpers;
using Futures.Core.Models;
using Npgsql;

namespace Futures.Core.Data
{
    public partial class SimulatedBrokerService : IBrokerService
    {
        /// <summary>
        /// 仿真平仓：按市价±最小变动单位成交，记录平仓委托，释放保证金并结算盈亏与手续费。
        /// 非交易时段直接返回拒绝单。
        /// </summary>
        public async Task<BrokerOrder> SimulateCloseAsync(TradingPosition position)
        {
            var symbol = position.Symbol;
            var productId = position.ProductId;
            var volume = position.Volume;
            var direction = position.Direction;
            // A 看多 or BUY (long) position closes by selling; every other direction closes by buying.
            var side = direction is "看多" or "BUY" ? BrokerOrderSide.SELL : BrokerOrderSide.BUY;

            //是否在交易时段(休市/无夜盘时段不允许平仓)
            if (!await _sessionService.IsTradingTimeAsync(DateTime.Now, productId))
            {
                Trace.WriteLine($"[SimulatedBroker] 非交易时段禁止平仓 {productId} #{position.Id} {direction} ×{volume}手");
                // The rejected order is only built in memory: nothing is written to the database
                // and the account is not touched.
                return new BrokerOrder
                {
                    Symbol = symbol,
                    ProductId = productId,
                    Side = side,
                    Type = BrokerOrderType.Market,
                    Volume = volume,
                    Direction = direction,
                    StrategyName = position.StrategyName + "-平仓",
                    Status = BrokerOrderStatus.Rejected,
                    RejectReason = "非交易时段，禁止平仓（休市或该品种无夜盘）",
                    CreateTime = DateTime.Now
                };
            }

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // The tables are ensured before any query on this connection.
            await EnsureTablesAsync(conn);

            var marketPrice = await GetMarketPriceAsync(symbol);
            // The price falls back from the market price to the position's CurrentPrice, then to
            // EntryPrice if still not positive.
            var price = marketPrice ?? position.CurrentPrice;
            if (price <= 0)
                price = position.EntryPrice;

            //买卖价=成交价±最小变动单位
            var tick = TickSizes.GetValueOrDefault(productId, 1m);
            // The fill is shifted one tick against the closer. For example, a long at 3500 with
            // tick 1 sells at 3499, while a short buys at 3501.
            price = price + (side == BrokerOrderSide.SELL ? -tick : tick);
            if (price <= 0)
                price = position.CurrentPrice;

            var multiplier = position.Multiplier > 0 ? position.Multiplier : await GetMultiplierAsync(symbol, productId);
            // The multiplier is cut to an int, and that value drives the fee, margin and notional
            // amounts below.
            var feeMultiplier = (int)multiplier;
            var marginRate = position.MarginRate > 0 ? position.MarginRate : await GetMarginRateAsync(symbol, productId);

            // 平仓手续费，计入 total_commission
            var config = await GetFeeConfigAsync(symbol, productId);
            var fee = await ComputeFeeAsync(config, price, feeMultiplier, volume);

            // The filled close order is written before the position is closed, so it stays
            // recorded and is returned even when closing closes nothing; when closing fails it is
            // turned into a rejected order.
            var order = await InsertOrderAsync(conn,
                symbol, productId, side, BrokerOrderType.Market,
                volume, volume, price,
                1m, direction,
                position.StrategyName + "-平仓",
                BrokerOrderStatus.Filled, "",
                "", fee, 0, 0);

            int closed;
            try
            {
                // The returned count decides whether the account is settled; the close price and
                // fee are passed along with the reason "broker_close".
                closed = await _positionService.ClosePositionAsync(position.Id, "broker_close", price, fee);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SimulatedBroker] Close position failed: {ex.Message}");
                // A failing close hands the recorded order and the exception message to
                // RejectOrderAsync and returns that order, leaving the account unchanged.
                await RejectOrderAsync(conn, order, ex.Message);
                return order;
            }
            // When nothing was closed, the filled order is returned and the account stays as it
            // was.
            if (closed <= 0)
                return order;

            // 平仓盈亏：(平仓价 - 开仓价) × 手数 × 乘数 × 方向；保证金按开仓价释放，口径见 BrokerMarginAccounting。
            var posEntryPrice = position.EntryPrice > 0 ? position.EntryPrice : price;
            // The margin to release is based on the entry price: 3400 × 10 × 0.1 gives 3400 per
            // lot, or 6800 for 2 lots.
            var lotMarginToRelease = posEntryPrice * feeMultiplier * marginRate;
            var marginToRelease = lotMarginToRelease * volume;
            var entryNotional = position.EntryPrice * feeMultiplier * volume;
            var exitNotional = price * feeMultiplier * volume;
            var directionSign = direction is "看多" or "BUY" ? 1m : -1m;
            // With entry 3400, exit 3499, multiplier 10 and 2 lots, the notionals are 68000 and
            // 69980, giving +1980 for a long and −1980 for a short.
            var accountPnl = (exitNotional - entryNotional) * directionSign;

            var acct = await GetAccountAsync();
            decimal currentMargin;
            await using (var deductCmd = new NpgsqlCommand(
                "SELECT margin FROM broker_account WHERE id = @aid FOR UPDATE", conn))
            {
                deductCmd.Parameters.AddWithValue("@aid", acct.Id);
                // A null or non-decimal result counts as zero margin.
                currentMargin = (await deductCmd.ExecuteScalarAsync()) switch { decimal d => d, _ => 0m };
            }
            var (newMargin, effectiveDeduct) =
                BrokerMarginAccounting.ReleaseMargin(currentMargin, marginToRelease);

            // The two values from ReleaseMargin feed @md and @mc. The balance gains the PnL and
            // @mc and loses the fee, while the margin is floored at zero.
            await using var cmd = new NpgsqlCommand(@"
            UPDATE broker_account
            SET margin = GREATEST(margin + @md, 0),
                balance = balance + @pnl + @mc - @cfee,
                total_pnl = total_pnl + @pnl,
                total_commission = COALESCE(total_commission, 0) + @cfee,
                update_time = CURRENT_TIMESTAMP
            WHERE id = @aid", conn);
            cmd.Parameters.AddWithValue("@md", newMargin);
            cmd.Parameters.AddWithValue("@mc", effectiveDeduct);
            cmd.Parameters.AddWithValue("@pnl", accountPnl);
            cmd.Parameters.AddWithValue("@cfee", fee);
            cmd.Parameters.AddWithValue("@aid", acct.Id);
            await cmd.ExecuteNonQueryAsync();

            return order;
        }
    }
}

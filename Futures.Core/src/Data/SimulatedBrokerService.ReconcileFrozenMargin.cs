/*
 * Rebuilds the simulated account's frozen margin from its pending orders. Orders with no positive
 * recorded margin get one computed from price, multiplier, margin rate and unfilled volume, which
 * is saved. All order margins are summed, and the account is set to that sum when it differs by
 * more than 0.005. The difference moves into balance, floored at zero. The method returns rows
 * updated, or 0 when nothing changed or a backfill failed.
 */
using Futures.Core.Models;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 模拟交易柜台服务实现
/// </summary>
public partial class SimulatedBrokerService : IBrokerService
{
    public async Task<int> ReconcileFrozenMarginAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        var account = await GetAccountAsync();
        var openOrders = await GetPendingOrdersAsync(conn);

        // 1. 回填 frozen_margin=0 的订单（全额冻结，与 SubmitOrderAsync 一致）
        var ordersTotalFrozen = 0m;
        foreach (var order in openOrders)
        {
            var frozenMargin = order.FrozenMargin;
            if (frozenMargin <= 0)
            {
                try
                {
                    var mult = await GetMultiplierAsync(order.Symbol, order.ProductId);
                    var rate = await GetMarginRateAsync(order.Symbol, order.ProductId);
                    // The price is the order's own price, then the market price, then 1000.
                    var price = order.Price ?? await GetMarketPriceAsync(conn, order.Symbol) ?? 1000m;

                    // Example: price 3500, multiplier 10, rate 0.1, volume 5 with 2 filled gives
                    // 3500 × 10 × 0.1 × 3 = 10500.
                    frozenMargin = price * mult * rate * (order.Volume - order.FilledVolume);

                    // A non-positive result is not written back, but it is still added to the
                    // total below.
                    if (frozenMargin > 0)
                    {
                        await using var cmd = new NpgsqlCommand(@"
                            UPDATE broker_orders SET frozen_margin = @fm, update_time = CURRENT_TIMESTAMP
                            WHERE id = @id", conn);
                        cmd.Parameters.AddWithValue("@fm", frozenMargin);
                        cmd.Parameters.AddWithValue("@id", order.Id);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    // A failed backfill is logged and the reconciliation is abandoned, since the
                    // order total cannot be known.
                    System.Diagnostics.Trace.WriteLine($"[SimulatedBroker] 回填订单 #{order.Id} 冻结保证金失败: {ex.Message}");
                    return 0;
                }
            }

            ordersTotalFrozen += frozenMargin;
        }

        // 2. 用实际订单合计覆盖 account.frozen（修正可能的累计偏差）
        var frozenDelta = account.Frozen - ordersTotalFrozen;
        // Differences within 0.005 are treated as rounding noise.
        if (Math.Abs(frozenDelta) <= 0.005m)
            return 0;

        // Example: frozen 12000 against an order total of 10500 gives a delta of 1500, which is
        // returned to balance.
        await using var updateCmd = new NpgsqlCommand(@"
            UPDATE broker_account
            SET frozen = @tf,
                balance = GREATEST(balance + @delta, 0),
                update_time = CURRENT_TIMESTAMP
            WHERE id = @aid AND frozen = @old", conn);
        updateCmd.Parameters.AddWithValue("@tf", ordersTotalFrozen);
        updateCmd.Parameters.AddWithValue("@delta", frozenDelta);
        updateCmd.Parameters.AddWithValue("@aid", account.Id);
        updateCmd.Parameters.AddWithValue("@old", account.Frozen);

        var affected = await updateCmd.ExecuteNonQueryAsync();
        if (affected > 0)
            System.Diagnostics.Trace.WriteLine(
                $"[SimulatedBroker] 冻结保证金对账: frozen {account.Frozen:N2} → {ordersTotalFrozen:N2} (差额 {frozenDelta:N2} 调整余额)");

        return affected;
    }
}

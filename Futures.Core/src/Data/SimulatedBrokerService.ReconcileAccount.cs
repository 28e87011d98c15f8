/*
 * Recomputes the simulated account's realized PnL and margin from trading_positions and the
 * option-strategy ledger, then writes them to broker_account only when they changed. The account
 * is snapshotted first, and that snapshot serves both as the baseline for the deltas and as the
 * optimistic-lock condition in the final UPDATE. Closed rows are read and summed into PnL, open
 * rows are summed into margin, and then the strategy amounts are added. A failure in any of the
 * three reads returns 0 without writing anything.
 */
using System.Diagnostics;
using System.Text;
using Npgsql;
using Futures.Core.Helpers;
using Futures.Core.Models;

namespace Futures.Core.Data;

public partial class SimulatedBrokerService : IBrokerService
{
    // ═══ 账户对账:从 trading_positions 算真相并写回 broker_account ═══
    //
    // 账户 PnL = Σ 全部 closed 持仓的平仓毛盈亏 + 期权策略已平仓 PnL。
    // margin = Σ open 持仓 volume × entry_price × multiplier × margin_rate
    //          + 未平期权策略占用资金(HeldFund)。
    // 返回 broker_account 被更新的行数;无实质变化或读取失败时返回 0。
    public async Task<int> ReconcileAccountAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // Read once before the positions; the TotalPnL and Margin read here are compared against
        // the new values and reused as the WHERE guard.
        var account = await GetAccountAsync();

        // ── 平仓:trading_positions(status='closed') 中的 close_price - entry_price ──
        var closedRows = new List<(string symbol, string productId, decimal entryPrice, decimal closePrice, decimal multiplier, int volume, string direction)>();
        try
        {
            // close_price falls back to current_price and then to 0. A missing multiplier becomes
            // 0, which triggers the lookup in the loop below.
            await using var cmd = new NpgsqlCommand(@"
                SELECT symbol, product_id,
                       COALESCE(entry_price, 0),
                       COALESCE(close_price, current_price, 0),
                       COALESCE(multiplier, 0),
                       volume,
                       COALESCE(direction, '')
                FROM trading_positions WHERE status = 'closed'", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL product_id becomes an empty string before it is passed to
                // GetMultiplierAsync; symbol is read without a NULL check.
                closedRows.Add((
                    symbol:      reader.GetString(0),
                    productId:   reader.IsDBNull(1) ? "" : reader.GetString(1),
                    entryPrice:  reader.GetDecimal(2),
                    closePrice:  reader.GetDecimal(3),
                    multiplier:  reader.GetDecimal(4),
                    volume:      reader.GetInt32(5),
                    direction:   reader.GetString(6)
                ));
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SimulatedBroker] 账户对账: 读取已平仓持仓失败: {ex.Message}");
            return 0;
        }

        decimal newTotal = 0m;
        foreach (var row in closedRows)
        {
            // ★ 期权跳过:期权合约不参与期货持仓盈亏。
            if (TradingPositionService.IsOptionSymbol(row.symbol)) continue;

            // Any stored multiplier that is not positive is replaced by a lookup, which is one
            // awaited call per such row.
            decimal effectiveMult = row.multiplier > 0
                ? row.multiplier
                : await GetMultiplierAsync(row.symbol, row.productId);

            // 用 trading_positions 中记录的交易方向识别多空。
            newTotal += BrokerMarginAccounting.PositionGrossPnl(
                row.entryPrice, row.closePrice, effectiveMult, row.volume, row.direction);
        }
        newTotal = Math.Round(newTotal, 2);

        // ── 未平仓持仓:用于保证金重算 ──
        var openRows = new List<(string symbol, string productId, decimal avgCost, decimal multiplierOpen, int volume, decimal marginRate)>();
        try
        {
            await using var cmd = new NpgsqlCommand(@"
                SELECT symbol, product_id,
                       COALESCE(entry_price, 0),
                       COALESCE(multiplier, 0),
                       volume,
                       COALESCE(margin_rate, 0)
                FROM trading_positions WHERE status = 'open'", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                openRows.Add((
                    symbol:         reader.GetString(0),
                    productId:      reader.IsDBNull(1) ? "" : reader.GetString(1),
                    avgCost:        reader.GetDecimal(2),
                    multiplierOpen: reader.GetDecimal(3),
                    volume:         reader.GetInt32(4),
                    marginRate:     reader.GetDecimal(5)
                ));
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SimulatedBroker] 账户对账: 读取未平仓持仓失败: {ex.Message}");
            return 0;
        }

        // Margin 重算:open 期货保证金求和
        decimal newMargin = 0m;
        foreach (var row in openRows)
        {
            if (TradingPositionService.IsOptionSymbol(row.symbol)) continue;

            decimal effectiveMult = row.multiplierOpen > 0
                ? row.multiplierOpen
                : await GetMultiplierAsync(row.symbol, row.productId);
            decimal marginRate = row.marginRate > 0
                ? row.marginRate
                : await GetMarginRateAsync(row.symbol, row.productId);
            // Margin is based on entry price, not current price. For example, 3500 × multiplier 10
            // × volume 2 × rate 0.1 gives 7000.
            newMargin += row.avgCost * effectiveMult * row.volume * marginRate;
        }

        // ── 期权策略:未平策略占用资金计入 margin,已平权利金 PnL 计入 total_pnl ──
        // 异常处理:策略服务挂掉时放弃本次对账,不写入缺少策略金额的账户数据。
        try
        {
            // A failure here aborts the reconciliation rather than writing margin and PnL
            // without the strategy amounts.
            var openStrategies = await _savedStrategyService.GetOpenPlacedStrategiesAsync();
            // An empty strategy list adds 0.
            newMargin += openStrategies.Sum(s => s.HeldFund);
            newTotal += await _savedStrategyService.GetClosedRealizedPnLAsync();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SimulatedBroker] 账户对账: 读取期权策略资金台账失败: {ex.Message}");
            return 0;
        }

        newTotal = Math.Round(newTotal, 2);
        newMargin = Math.Round(newMargin, 2);

        // The deltas are taken from the snapshot and the newly rounded totals; how balanceDelta is
        // derived is decided inside BrokerMarginAccounting.
        var (pnlDelta, marginDelta, balanceDelta) = BrokerMarginAccounting.ComputeAccountAdjustments(
            account.TotalPnL, account.Margin, newTotal, newMargin);

        // 只在金额有实质性变化时写入。
        if (Math.Abs(pnlDelta) <= 0.005m && Math.Abs(marginDelta) <= 0.005m)
        {
            // If both deltas are within 0.005, nothing is written. For example, an old PnL of
            // 120.00 and a new PnL of 120.00 returns 0, while 120.00 versus 120.01 proceeds to the
            // UPDATE.
            return 0;
        }

        // 用 oldPnl/oldMargin(读取时值)做乐观锁条件 — 并发写入时第二个 UPDATE
        // 因 WHERE 不匹配 0 行而静默丢失,避免 lost-update。
        await using var upd = new NpgsqlCommand(@"
            UPDATE broker_account
            SET total_pnl = @tp,
                margin = @tm,
                balance = GREATEST(balance + @bd, 0),
                update_time = CURRENT_TIMESTAMP
            WHERE id = @aid AND total_pnl = @oldPnl AND margin = @oldMargin", conn);
        // These values are already rounded to two decimals, so stored totals match what was
        // compared above.
        upd.Parameters.AddWithValue("@tp", newTotal);
        upd.Parameters.AddWithValue("@tm", newMargin);
        // GREATEST keeps the balance from going negative; for example, a balance of 50 with a
        // delta of -80 is stored as 0.
        upd.Parameters.AddWithValue("@bd", balanceDelta);
        upd.Parameters.AddWithValue("@aid", account.Id);
        // If another writer changed total_pnl or margin after the snapshot, the WHERE clause
        // matches no row and the update is skipped.
        upd.Parameters.AddWithValue("@oldPnl", account.TotalPnL);
        upd.Parameters.AddWithValue("@oldMargin", account.Margin);
        int rows = await upd.ExecuteNonQueryAsync();
        if (rows > 0)
        {
            Trace.WriteLine($"[SimulatedBroker] 账户对账: total_pnl {account.TotalPnL:N2} → {newTotal:N2}, margin {account.Margin:N2} → {newMargin:N2} (余额调整 {balanceDelta:N2})");
        }
        // The result is 0 both when nothing changed and when the lock condition failed, and it is
        // 1 or more when the row was rewritten.
        return rows;
    }
}

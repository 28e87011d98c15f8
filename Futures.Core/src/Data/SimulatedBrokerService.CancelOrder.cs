/*
 * Cancels a simulated order in PostgreSQL and, in one transaction, moves that order's share of
 * frozen margin from the account's frozen funds back to its balance. The account row is locked
 * with FOR UPDATE before anything else happens. The order is then set to Cancelled only if it is
 * still Pending or PartiallyFilled. After that, the order is read again so BrokerMarginAccounting
 * can work out the amount to release. It returns false when the order is missing, inactive or no
 * longer in one of those statuses.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Helpers;
using Futures.Core.Models;
using Npgsql;

namespace Futures.Core.Data
{
    /// <summary>
    /// 模拟的期货经纪服务，基于数据库实现
    /// </summary>
    public partial class SimulatedBrokerService : IBrokerService
    {
        /// <summary>
        /// 撤单操作 - 原子事务保证账户冻结资金释放与订单状态更新一致性
        /// </summary>
        public async Task<bool> CancelOrderAsync(long orderId)
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);
            var order = await GetOrderByIdAsync(conn, orderId);
            // A missing or inactive order returns false before any transaction is opened.
            if (order == null || !order.IsActive) return false;
            var account = await GetAccountAsync();
            // The unfilled volume is taken again inside the transaction once the order row is locked.
            int remainVolume = order.Volume - order.FilledVolume;
            await using var tx = await conn.BeginTransactionAsync();

            // 行级锁读取账户当前冻结资金
            decimal currentFrozen = 0m;
            await using (var checkCmd = new NpgsqlCommand("SELECT frozen FROM broker_account WHERE id = @aid FOR UPDATE", conn, tx))
            {
                checkCmd.Parameters.AddWithValue("@aid", account.Id);
                var frozenValue = await checkCmd.ExecuteScalarAsync();
                // A null or non-decimal result, for example when no account row matches, is
                // treated as zero frozen.
                currentFrozen = frozenValue is decimal v ? v : 0m;
            }
            const string updateOrderSql = @"
            UPDATE broker_orders SET status = 'Cancelled', update_time = CURRENT_TIMESTAMP
            WHERE id = @id AND status IN ('Pending', 'PartiallyFilled')";
            await using var updateOrderCmd = new NpgsqlCommand(updateOrderSql, conn, tx);
            updateOrderCmd.Parameters.AddWithValue("@id", orderId);
            int rows = await updateOrderCmd.ExecuteNonQueryAsync();
            // Zero rows means the order left the active statuses after the first read. Rolling
            // back releases the account lock without changing anything.
            if (rows <= 0) { await tx.RollbackAsync(); return false; }
            // The update holds the order row lock, so this read sees the final filled volume.
            order = await GetOrderByIdAsync(conn, orderId);
            remainVolume = order.Volume - order.FilledVolume;

            decimal releaseAmount = BrokerMarginAccounting.ReleaseFrozenOnCancel(
                currentFrozen, order.FrozenMargin, remainVolume, order.Volume);
            // A zero or negative amount skips the account update, but the order is still committed
            // as Cancelled.
            if (releaseAmount > 0)
            {
                // The same amount is subtracted from frozen and added to balance, so their sum
                // stays the same.
                const string updateAccountSql = "UPDATE broker_account SET frozen = frozen - @amt, balance = balance + @amt, update_time = CURRENT_TIMESTAMP WHERE id = @aid";
                await using var updateAccountCmd = new NpgsqlCommand(updateAccountSql, conn, tx);
                updateAccountCmd.Parameters.AddWithValue("@amt", releaseAmount);
                updateAccountCmd.Parameters.AddWithValue("@aid", account.Id);
                await updateAccountCmd.ExecuteNonQueryAsync();
            }
            // Committing makes both updates visible together and releases the row locks.
            await tx.CommitAsync();
            return true;
        }
    }
}

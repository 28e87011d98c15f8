/*
 * Keeps a watchlist of stock codes in a PostgreSQL table and lets callers list, check, add and
 * remove entries. Each public method opens its own connection from the injected factory, creates
 * the table if it is missing, then runs one parameterised statement. No call order is needed, and
 * the factory is the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using Futures.Core.Models;

namespace Futures.Core.Data
{
    public class StockWatchlistService : IStockWatchlistService
    {
        private readonly IDbConnectionFactory _db;
        public StockWatchlistService(IDbConnectionFactory db) { _db = db; }
        public async Task<List<StockWatchItem>> GetAllAsync()
        {
            var list = new List<StockWatchItem>();
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);
            // Newest entries come first, and a NULL name is read back as an empty string.
            await using var cmd = new NpgsqlCommand("SELECT ts_code, name, create_time FROM stock_watchlist ORDER BY create_time DESC", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new StockWatchItem { TsCode = reader.GetString(0), Name = reader.IsDBNull(1) ? "" : reader.GetString(1), CreateTime = reader.GetDateTime(2) });
            }
            return list;
        }
        public async Task<bool> IsInWatchlistAsync(string tsCode)
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);
            await using var cmd = new NpgsqlCommand("SELECT COUNT(1) FROM stock_watchlist WHERE ts_code = @ts", conn);
            cmd.Parameters.AddWithValue("@ts", tsCode);
            // PostgreSQL returns COUNT as bigint, hence the cast to long. Because ts_code is the
            // primary key, the count is only 0 or 1.
            var count = (long)(await cmd.ExecuteScalarAsync() ?? 0);
            return count > 0;
        }
        public async Task AddAsync(string tsCode, string name)
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);
            // Adding a code that is already present keeps the existing row and its old name
            // instead of raising a key violation. The timestamp comes from the database clock.
            await using var cmd = new NpgsqlCommand(@"
            INSERT INTO stock_watchlist (ts_code, name, create_time)
            VALUES (@ts, @name, CURRENT_TIMESTAMP)
            ON CONFLICT (ts_code) DO NOTHING", conn);
            cmd.Parameters.AddWithValue("@ts", tsCode);
            // A null name is stored as SQL NULL.
            cmd.Parameters.AddWithValue("@name", (object?)name ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        public async Task RemoveAsync(string tsCode)
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);
            await using var cmd = new NpgsqlCommand("DELETE FROM stock_watchlist WHERE ts_code = @ts", conn);
            cmd.Parameters.AddWithValue("@ts", tsCode);
            // Removing a code that is not present affects no rows and raises no error.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Needs an already opened connection. It runs before every statement, so whichever method
        /// is called first creates the table.
        /// </summary>
        private static async Task EnsureTableAsync(NpgsqlConnection conn)
        {
            await using var cmd = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS stock_watchlist (
                ts_code VARCHAR(20) PRIMARY KEY,
                name VARCHAR(50),
                create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )", conn);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}

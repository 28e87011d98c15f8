/*
 * Stores and reads futures holding rows in a PostgreSQL table through Dapper. Each public method
 * opens its own connection from the factory and runs the table DDL before touching the table, so
 * the methods need no call order. Trade dates are kept as yyyyMMdd text. Saving inserts a whole
 * batch inside one transaction.
 */
using System.Data;
using Dapper;
using Futures.Core.Models;

namespace Futures.Core.Data;

public class FutHoldingPersistenceService : IFutHoldingPersistenceService
{
    private readonly IDbConnectionFactory _db;

    public FutHoldingPersistenceService(IDbConnectionFactory db)
    {
        _db = db;
    }

    public async Task SaveAsync(IEnumerable<FutHoldingRecord> rows)
    {
        // The input is enumerated once here. Empty input returns before any connection opens, so
        // the table is not created either.
        var list = rows.ToList();
        if (list.Count == 0) return;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            await EnsureTableAsync(conn);

            var sql = @"INSERT INTO fut_holding_records 
                            (trade_date, symbol, broker, exchange, vol, vol_chg, long_hld, long_chg, short_hld, short_chg, created_at)
                            VALUES (@trade_date, @symbol, @broker, @exchange, @vol, @vol_chg, @long_hld, @long_chg, @short_hld, @short_chg, NOW())
                            ON CONFLICT DO NOTHING";

            // Dapper runs the insert once per element. Null values go in as DBNull, and ON
            // CONFLICT DO NOTHING keeps an existing row with the same date, symbol, broker and
            // exchange unchanged.
            await conn.ExecuteAsync(sql, list.Select(r => new
            {
                trade_date = r.TradeDate,
                symbol = r.Symbol,
                broker = r.Broker,
                exchange = r.Exchange,
                vol = (object?)r.Vol ?? DBNull.Value,
                vol_chg = (object?)r.VolChg ?? DBNull.Value,
                long_hld = (object?)r.LongHld ?? DBNull.Value,
                long_chg = (object?)r.LongChg ?? DBNull.Value,
                short_hld = (object?)r.ShortHld ?? DBNull.Value,
                short_chg = (object?)r.ShortChg ?? DBNull.Value
            }));

            await tx.CommitAsync();
        }
        catch
        {
            // Any failure, in the DDL or in any insert, undoes every row of the batch before the
            // original exception is rethrown.
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task<List<FutHoldingRecord>> GetByDateRangeAsync(DateOnly startDate, DateOnly endDate, string? exchange = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        var sql = @"SELECT trade_date, symbol, broker, exchange, vol, vol_chg, long_hld, long_chg, short_hld, short_chg
                     FROM fut_holding_records
                     WHERE trade_date >= @start AND trade_date <= @end";

        // A null or empty exchange means no exchange filter; the parameter is still passed but not
        // referenced.
        if (!string.IsNullOrEmpty(exchange))
            sql += " AND exchange = @exchange";

        sql += " ORDER BY trade_date, symbol, broker";

        var rows = await conn.QueryAsync(sql, new
        {
            start = startDate.ToString("yyyyMMdd"),
            end = endDate.ToString("yyyyMMdd"),
            exchange
        });

        // Absent values in the nullable BIGINT columns read back as null through the as long?
        // casts.
        return rows.Select(r => new FutHoldingRecord
        {
            TradeDate = (string)r.trade_date,
            Symbol = (string)r.symbol,
            Broker = (string)r.broker,
            Exchange = (string)r.exchange,
            Vol = r.vol as long?,
            VolChg = r.vol_chg as long?,
            LongHld = r.long_hld as long?,
            LongChg = r.long_chg as long?,
            ShortHld = r.short_hld as long?,
            ShortChg = r.short_chg as long?
        }).ToList();
    }

    public async Task<DateOnly?> GetLatestTradeDateBeforeAsync(DateOnly date)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Only dates strictly earlier than the argument count. MAX over no rows yields NULL, which
        // becomes a null result.
        var latest = await conn.ExecuteScalarAsync<string?>(
            "SELECT MAX(trade_date) FROM fut_holding_records WHERE trade_date < @date",
            new { date = date.ToString("yyyyMMdd") });
        return latest == null ? null : DateOnly.ParseExact(latest, "yyyyMMdd");
    }

    /// <summary>The table's DDL, also run by the core schema.</summary>
    internal const string TableDdl = @"CREATE TABLE IF NOT EXISTS fut_holding_records (
            id SERIAL PRIMARY KEY,
            trade_date VARCHAR(20) NOT NULL,
            symbol VARCHAR(50) NOT NULL,
            broker VARCHAR(200) NOT NULL,
            exchange VARCHAR(20) NOT NULL,
            vol BIGINT,
            vol_chg BIGINT,
            long_hld BIGINT,
            long_chg BIGINT,
            short_hld BIGINT,
            short_chg BIGINT,
            created_at TIMESTAMP DEFAULT NOW(),
            UNIQUE(trade_date, symbol, broker, exchange)
        )";

    /// <summary>
    /// Because of IF NOT EXISTS, this has no effect once the table exists, so running it on every
    /// call is harmless.
    /// </summary>
    private static async Task EnsureTableAsync(Npgsql.NpgsqlConnection conn)
    {
        await conn.ExecuteAsync(TableDdl);
    }
}

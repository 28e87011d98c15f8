/*
 * Stores and reads daily implied-volatility and greeks snapshots for option contracts in a
 * PostgreSQL table keyed by symbol and trade date. Each public path opens its own connection and
 * calls EnsureTablesAsync first, so the table and its trade-date index exist before any SQL runs.
 * A single save wraps one row and reuses the batch save, which upserts row by row. The realtime
 * aggregation reads the newest positive IV per symbol for a date and feeds those rows into the
 * same batch save.
 */
using Dapper;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 期权隐波快照服务
/// </summary>
public interface IOptionIvSnapshotService
{
    /// <summary>落盘一个合约的 IV 快照</summary>
    Task SaveSnapshotAsync(string symbol, DateOnly tradeDate, decimal? iv,
        decimal? delta, decimal? gamma, decimal? theta, decimal? vega,
        decimal? lastPrice, decimal? underlyingPrice, string source = "tq");

    /// <summary>批量落盘 IV 快照</summary>
    Task SaveSnapshotsAsync(IEnumerable<IvSnapshotRow> rows);

    /// <summary>
    /// 从 quotes_option_realtime 聚合当日 IV 写入 option_iv_daily
    /// </summary>
    Task<int> SnapshotFromRealtimeAsync(DateOnly tradeDate);

    /// <summary>
    /// 取某合约的 IV 历史（最近 N 天）
    /// </summary>
    Task<List<(DateOnly Date, decimal Iv)>> GetIvHistoryAsync(string symbol, int days = 30);
}

public class OptionIvSnapshotService : IOptionIvSnapshotService
{
    /// <summary>
    /// Static, so every instance writes through one shared logger category.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("OptionIvSnapshot");
    private readonly IDbConnectionFactory _db;

    /// <summary>
    /// Static flag shared by all instances, so the table creation runs at most once per process.
    /// </summary>
    private static bool _tablesInitialized;
    private static readonly object _initLock = new();

    public OptionIvSnapshotService(IDbConnectionFactory db)
    {
        _db = db;
    }

    private static async Task EnsureTablesAsync(Npgsql.NpgsqlConnection conn)
    {
        // Fast check without the lock once the flag is set; the re-check inside the lock lets only
        // one thread flip the flag and go on to issue the CREATE statement.
        if (_tablesInitialized) return;
        lock (_initLock) { if (_tablesInitialized) return; _tablesInitialized = true; }

        // IF NOT EXISTS makes this harmless when the table or index already exists. The (symbol,
        // trade_date) primary key is the conflict target that the upsert in SaveSnapshotsAsync
        // relies on.
        await using var createCmd = new Npgsql.NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS option_iv_daily (
                symbol VARCHAR(50) NOT NULL,
                trade_date DATE NOT NULL,
                implied_volatility DECIMAL(20,4),
                greeks_delta DECIMAL(20,4),
                greeks_gamma DECIMAL(20,4),
                greeks_theta DECIMAL(20,4),
                greeks_vega DECIMAL(20,4),
                last_price DECIMAL(20,4),
                underlying_price DECIMAL(20,4),
                source VARCHAR(20) DEFAULT 'tq',
                created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                PRIMARY KEY (symbol, trade_date)
            );
            CREATE INDEX IF NOT EXISTS idx_option_iv_daily_trade_date ON option_iv_daily (trade_date);", conn);
        await createCmd.ExecuteNonQueryAsync();
    }
    public async Task SaveSnapshotAsync(string symbol, DateOnly tradeDate, decimal? iv,
        decimal? delta, decimal? gamma, decimal? theta, decimal? vega,
        decimal? lastPrice, decimal? underlyingPrice, string source = "tq")
    {
        // Sends one row through the batch path so it gets the same filtering, table check and
        // upsert; a null or empty symbol means nothing is written.
        await SaveSnapshotsAsync(new[]
        {
            new IvSnapshotRow
            {
                Symbol = symbol, TradeDate = tradeDate,
                Iv = iv, Delta = delta, Gamma = gamma, Theta = theta, Vega = vega,
                LastPrice = lastPrice, UnderlyingPrice = underlyingPrice, Source = source
            }
        });
    }
    public async Task SaveSnapshotsAsync(IEnumerable<IvSnapshotRow> rows)
    {
        // Rows with a null or empty Symbol are dropped before any connection opens, and if none
        // remain the method returns without touching the database.
        var rowList = rows.Where(r => !string.IsNullOrEmpty(r.Symbol)).ToList();
        if (rowList.Count == 0) return;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // 确保表结构
        await EnsureTablesAsync(conn);

        // Each row runs as its own statement, so a failing row is logged and skipped while the
        // remaining rows still run and earlier rows stay written.
        foreach (var r in rowList)
        {
            try
            {
                // Upsert: saving IV 0.25 and then 0.30 for the same symbol and date leaves 0.30,
                // with every value column and source replaced; created_at is not in the update
                // list, so it keeps the first insert's time.
                await using var cmd = new Npgsql.NpgsqlCommand(@"
                    INSERT INTO option_iv_daily
                        (symbol, trade_date, implied_volatility, greeks_delta, greeks_gamma,
                         greeks_theta, greeks_vega, last_price, underlying_price, source)
                    VALUES
                        (@sym, @d, @iv, @delta, @gamma, @theta, @vega, @lp, @up, @src)
                    ON CONFLICT (symbol, trade_date)
                    DO UPDATE SET
                        implied_volatility = EXCLUDED.implied_volatility,
                        greeks_delta = EXCLUDED.greeks_delta,
                        greeks_gamma = EXCLUDED.greeks_gamma,
                        greeks_theta = EXCLUDED.greeks_theta,
                        greeks_vega = EXCLUDED.greeks_vega,
                        last_price = EXCLUDED.last_price,
                        underlying_price = EXCLUDED.underlying_price,
                        source = EXCLUDED.source", conn);

                cmd.Parameters.AddWithValue("@sym", r.Symbol);
                // The DateOnly becomes a DateTime at 00:00 of that day to bind to the DATE column.
                cmd.Parameters.AddWithValue("@d", r.TradeDate.ToDateTime(TimeOnly.MinValue));
                // A null value is sent as DBNull so the column stores NULL; the cast to object
                // gives both sides of ?? a common type.
                cmd.Parameters.AddWithValue("@iv", r.Iv ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@delta", r.Delta ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@gamma", r.Gamma ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@theta", r.Theta ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@vega", r.Vega ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@lp", r.LastPrice ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@up", r.UnderlyingPrice ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@src", r.Source);

                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "IV 快照保存失败 {Symbol} {Date}: {Msg}", r.Symbol, r.TradeDate, ex.Message);
            }
        }
    }
    /// <summary>
    /// Returns the number of rows read from the realtime table, not the number written, because
    /// failed upserts are only logged.
    /// </summary>
    public async Task<int> SnapshotFromRealtimeAsync(DateOnly tradeDate)
    {
        var rows = new List<IvSnapshotRow>();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // 从 quotes_option_realtime 取每个合约当日最后一条有效 IV
        await using var cmd = new Npgsql.NpgsqlCommand(@"
            WITH latest AS (
                SELECT DISTINCT ON (symbol)
                    symbol, last_price, greeks_delta, greeks_gamma, greeks_theta, greeks_vega,
                    implied_volatility
                FROM quotes_option_realtime
                WHERE trade_date(datetime) = @d
                  AND implied_volatility IS NOT NULL AND implied_volatility > 0
                ORDER BY symbol, datetime DESC
            )
            SELECT symbol, last_price, greeks_delta, greeks_gamma, greeks_theta, greeks_vega, implied_volatility
            FROM latest", conn);

        // The date is bound as midnight of tradeDate. DISTINCT ON (symbol) with ORDER BY symbol,
        // datetime DESC keeps, for each symbol, only its newest row that has a positive IV on that
        // date.
        cmd.Parameters.AddWithValue("@d", tradeDate.ToDateTime(TimeOnly.MinValue));
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Ordinals follow the SELECT column order, so reordering the query means changing
            // these indexes. The WHERE clause already excludes null IV, but Iv is still read
            // null-safely like the other columns.
            rows.Add(new IvSnapshotRow
            {
                Symbol = r.GetString(0),
                LastPrice = r.IsDBNull(1) ? null : r.GetDecimal(1),
                Delta     = r.IsDBNull(2) ? null : r.GetDecimal(2),
                Gamma     = r.IsDBNull(3) ? null : r.GetDecimal(3),
                Theta     = r.IsDBNull(4) ? null : r.GetDecimal(4),
                Vega      = r.IsDBNull(5) ? null : r.GetDecimal(5),
                Iv        = r.IsDBNull(6) ? null : r.GetDecimal(6),
                TradeDate = tradeDate,
                Source    = "tq"
            });
        }
        // Closes the result set before the save, which opens a connection of its own.
        await r.CloseAsync();

        // With no rows the save returns early, and 0 is logged and returned.
        await SaveSnapshotsAsync(rows);
        _logger.LogInformation("IV 快照（天勤聚合）落盘 {count} 行 @ {date}", rows.Count, tradeDate);
        return rows.Count;
    }

    /// <summary>
    /// Returns up to days of the most recent dates with a positive IV, newest first; with 45 stored
    /// dates and days = 30, only the latest 30 come back. Any error is logged and the list is
    /// returned as filled so far, possibly empty, instead of throwing.
    /// </summary>
    public async Task<List<(DateOnly Date, decimal Iv)>> GetIvHistoryAsync(string symbol, int days = 30)
    {
        var result = new List<(DateOnly, decimal)>();
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);

            await using var cmd = new Npgsql.NpgsqlCommand(@"
                SELECT trade_date, implied_volatility
                FROM option_iv_daily
                WHERE symbol = @sym AND implied_volatility > 0
                ORDER BY trade_date DESC LIMIT @days", conn);
            cmd.Parameters.AddWithValue("@sym", symbol);
            cmd.Parameters.AddWithValue("@days", days);
            await using var r = await cmd.ExecuteReaderAsync();
            // DateOnly.FromDateTime drops the time part that Npgsql gives when it reads a DATE
            // column as a DateTime.
            while (await r.ReadAsync())
                result.Add((DateOnly.FromDateTime(r.GetDateTime(0)), r.GetDecimal(1)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "IV 历史读取失败 {Symbol}: {Msg}", symbol, ex.Message);
        }
        return result;
    }
}

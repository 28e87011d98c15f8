/*
 * Stores one text memo per calendar day in a PostgreSQL table through Dapper, and each call opens
 * its own connection from the injected factory and disposes it on return. The two read methods
 * first run EnsureTableAsync, so the first read creates the table if it is absent. Saving is an
 * upsert keyed on the date, and deletion goes by row id.
 */
using Dapper;
using Npgsql;
using Futures.Core.Models;

namespace Futures.Core.Data;


public class CalendarMemoService : ICalendarMemoService
{
    private readonly IDbConnectionFactory _db;

    public CalendarMemoService(IDbConnectionFactory db)
    {
        _db = db;
    }

    public async Task<CalendarMemo?> GetByDateAsync(DateTime date)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // The column aliases match CalendarMemo property names so Dapper can map them. Because
        // memo_date is unique, at most one row matches, and null comes back when that day has no
        // memo.
        return await conn.QueryFirstOrDefaultAsync<CalendarMemo>(
            "SELECT id, memo_date AS Date, memo_text AS MemoText, created_at AS CreatedAt, updated_at AS UpdatedAt " +
            "FROM calendar_memos WHERE memo_date = @date LIMIT 1", new { date });
    }

    public async Task<List<CalendarMemo>> GetByMonthAsync(int year, int month)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Matches on the year and month parts of memo_date. For example, month 2 returns every
        // February memo of the given year, ordered by day, and no match gives an empty list.
        var rows = await conn.QueryAsync<CalendarMemo>(
            "SELECT id, memo_date AS Date, memo_text AS MemoText, created_at AS CreatedAt, updated_at AS UpdatedAt " +
            "FROM calendar_memos WHERE EXTRACT(YEAR FROM memo_date) = @year AND EXTRACT(MONTH FROM memo_date) = @month " +
            "ORDER BY memo_date", new { year, month });

        return rows.AsList();
    }

    private static async Task EnsureTableAsync(NpgsqlConnection conn)
    {
        // IF NOT EXISTS turns this into a no-op after the first call, and the upsert's ON CONFLICT
        // (memo_date) target depends on the UNIQUE constraint on memo_date.
        await using var cmd = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS calendar_memos (
                id SERIAL PRIMARY KEY,
                memo_date DATE NOT NULL UNIQUE,
                memo_text TEXT NOT NULL DEFAULT '',
                created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                updated_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )", conn);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SaveAsync(CalendarMemo memo)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // If a row already exists for the date, it keeps its id and created_at and gets the new
        // text and a fresh updated_at. RETURNING yields the id on both insert and update, and that
        // id is copied onto memo.
        var newId = await conn.ExecuteScalarAsync<int?>(@"
            INSERT INTO calendar_memos (memo_date, memo_text)
            VALUES (@date, @text)
            ON CONFLICT (memo_date) DO UPDATE SET
                memo_text = @text,
                updated_at = NOW()
            RETURNING id",
            new { date = memo.Date, text = memo.MemoText });
        if (newId.HasValue) memo.Id = newId.Value;
    }

    public async Task DeleteAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // An id with no matching row deletes nothing and raises no error.
        await conn.ExecuteAsync("DELETE FROM calendar_memos WHERE id = @id", new { id });
    }
}

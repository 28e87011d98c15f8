/*
 * Stores user-entered macro economic events in the PostgreSQL table macro_user_entries through
 * Dapper, and reads them back as UserMacroEntryRecord objects. Every public method opens its own
 * connection from the factory and disposes it on return. Rows pass through MapToRecord, which
 * turns the JSON product list into a case-insensitive set and event times into local time. Writes
 * use an existence check to choose UPDATE or INSERT, and compute a surprise score from the
 * forecast and actual strings before storing. Deletion only flags rows, and every read except the
 * save existence check skips flagged rows; GeneratePendingFromBuiltInAsync builds candidate
 * entries from the macro calendar service without writing them.
 */
using Dapper;
using Futures.Core.Models;
using System.Text.Json;

namespace Futures.Core.Data;

/// <summary>用户宏观历史事件服务（PostgreSQL 实现）。</summary>
public class DbUserMacroEntryService : IUserMacroEntryService
{
    /// <summary>
    /// Produces a fresh connection for each call; no connection or transaction is kept between
    /// methods.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Used only by GeneratePendingFromBuiltInAsync as the source of calendar events.
    /// </summary>
    private readonly IMacroCalendarService _macroCalendarService;

    public DbUserMacroEntryService(IDbConnectionFactory connectionFactory, IMacroCalendarService macroCalendarService)
    {
        _connectionFactory = connectionFactory;
        _macroCalendarService = macroCalendarService;
    }

    /// <summary>
    /// Returns every non-deleted entry, newest event first; an empty table yields an empty list.
    /// </summary>
    public async Task<List<UserMacroEntryRecord>> GetAllAsync()
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, title, event_time, importance, previous_value, forecast_value, actual_value, surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted FROM macro_user_entries WHERE NOT is_deleted ORDER BY event_time DESC");

        return rows.Select(MapToRecord).ToList();
    }

    /// <summary>
    /// Loads all non-deleted rows and matches products in memory rather than in SQL, so the cost
    /// grows with the whole table.
    /// </summary>
    public async Task<List<UserMacroEntryRecord>> GetByProductAsync(string productId)
    {
        // A null productId throws here before any database work.
        var p = productId.ToLowerInvariant();

        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, title, event_time, importance, previous_value, forecast_value, actual_value, surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted FROM macro_user_entries WHERE NOT is_deleted ORDER BY event_time DESC");

        // Entries without products match every product id; DeserializeProducts gives null for both
        // a missing and an empty list, so both land in the first branch.
        return rows.Select(MapToRecord).Where(r => r.RelevantProductIds == null || r.RelevantProductIds.Count == 0 || r.RelevantProductIds.Contains(p)).ToList();
    }

    /// <summary>
    /// Both bounds are inclusive and results run oldest first, the reverse of GetAllAsync.
    /// </summary>
    public async Task<List<UserMacroEntryRecord>> GetByDateRangeAsync(DateTime start, DateTime end)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, title, event_time, importance, previous_value, forecast_value, actual_value, surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted FROM macro_user_entries WHERE NOT is_deleted AND event_time >= @Start AND event_time <= @End ORDER BY event_time",
            new { Start = start, End = end });

        return rows.Select(MapToRecord).ToList();
    }

    /// <summary>
    /// Combines the SQL date window of GetByDateRangeAsync with the in-memory product rule of
    /// GetByProductAsync, so the date filter narrows rows before the product match is applied.
    /// </summary>
    public async Task<List<UserMacroEntryRecord>> GetByProductAndDateAsync(string productId, DateTime start, DateTime end)
    {
        var p = productId.ToLowerInvariant();

        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, title, event_time, importance, previous_value, forecast_value, actual_value, surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted FROM macro_user_entries WHERE NOT is_deleted AND event_time >= @Start AND event_time <= @End ORDER BY event_time",
            new { Start = start, End = end });

        return rows.Select(MapToRecord)
            .Where(r => r.RelevantProductIds == null || r.RelevantProductIds.Count == 0 || r.RelevantProductIds.Contains(p))
            .ToList();
    }

    /// <summary>
    /// Returns null both for an unknown id and for a soft-deleted row.
    /// </summary>
    public async Task<UserMacroEntryRecord?> GetByIdAsync(string id)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT id, title, event_time, importance, previous_value, forecast_value, actual_value, surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted FROM macro_user_entries WHERE id = @Id AND NOT is_deleted", new { Id = id });

        return row == null ? null : MapToRecord(row);
    }

    /// <summary>
    /// Mutates the passed record: ModifiedAt always, SurpriseScore when CanComputeSurprise holds,
    /// and CreatedAt only on insert, so the caller sees the stored timestamps afterwards. When
    /// CanComputeSurprise is false, the record's existing SurpriseScore is written unchanged.
    /// </summary>
    public async Task SaveAsync(UserMacroEntryRecord record)
    {
        record.ModifiedAt = DateTime.Now;

        if (record.CanComputeSurprise)
            record.SurpriseScore = ComputeSurpriseScore(record.PreviousValue, record.ForecastValue, record.ActualValue);

        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // The check ignores is_deleted, so saving with the id of a soft-deleted row updates that
        // row, and writing IsDeleted false makes it visible to reads again.
        var exists = await conn.QueryFirstOrDefaultAsync<int?>("SELECT 1 FROM macro_user_entries WHERE id = @Id", new { Id = record.Id });
        var productsJson = SerializeProducts(record.RelevantProductIds);

        if (exists != null)
        {
            // created_at is left out of the update so the first creation time survives; null
            // optional values are passed as DBNull so the columns receive SQL NULL.
            await conn.ExecuteAsync(@"
UPDATE macro_user_entries SET
    title = @Title, event_time = @EventTime, importance = @Importance,
    previous_value = @PreviousValue, forecast_value = @ForecastValue, actual_value = @ActualValue,
    surprise_score = @SurpriseScore, relevant_products_json = @ProductsJson,
    source_note = @SourceNote, remark = @Remark, modified_at = @ModifiedAt, is_deleted = @IsDeleted
WHERE id = @Id",
                new
                {
                    record.Id,
                    record.Title,
                    record.EventTime,
                    record.Importance,
                    PreviousValue = record.PreviousValue ?? (object)DBNull.Value,
                    ForecastValue = record.ForecastValue ?? (object)DBNull.Value,
                    ActualValue = record.ActualValue ?? (object)DBNull.Value,
                    SurpriseScore = record.SurpriseScore ?? (object)DBNull.Value,
                    ProductsJson = productsJson,
                    record.SourceNote,
                    record.Remark,
                    record.ModifiedAt,
                    record.IsDeleted
                });
        }
        else
        {
            // CreatedAt is set only on this branch, so it reflects the first save of the id.
            record.CreatedAt = DateTime.Now;
            await conn.ExecuteAsync(@"
INSERT INTO macro_user_entries (id, title, event_time, importance, previous_value, forecast_value, actual_value,
    surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted)
VALUES (@Id, @Title, @EventTime, @Importance, @PreviousValue, @ForecastValue, @ActualValue,
    @SurpriseScore, @ProductsJson, @SourceNote, @Remark, @CreatedAt, @ModifiedAt, @IsDeleted)",
                new
                {
                    record.Id,
                    record.Title,
                    record.EventTime,
                    record.Importance,
                    PreviousValue = record.PreviousValue ?? (object)DBNull.Value,
                    ForecastValue = record.ForecastValue ?? (object)DBNull.Value,
                    ActualValue = record.ActualValue ?? (object)DBNull.Value,
                    SurpriseScore = record.SurpriseScore ?? (object)DBNull.Value,
                    ProductsJson = productsJson,
                    record.SourceNote,
                    record.Remark,
                    record.CreatedAt,
                    record.ModifiedAt,
                    record.IsDeleted
                });
        }
    }

    /// <summary>
    /// Runs every upsert inside one transaction on one connection and gives all records the same
    /// ModifiedAt, and the same CreatedAt for inserts. If any statement throws, CommitAsync is
    /// never reached and disposing the transaction rolls the whole batch back. An empty sequence
    /// commits an empty transaction.
    /// </summary>
    public async Task SaveBatchAsync(IEnumerable<UserMacroEntryRecord> records)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        var now = DateTime.Now;
        foreach (var record in records)
        {
            record.ModifiedAt = now;
            if (record.CanComputeSurprise)
                record.SurpriseScore = ComputeSurpriseScore(record.PreviousValue, record.ForecastValue, record.ActualValue);

            // The check passes tx so it sees rows inserted earlier in the same batch; an id
            // repeated in the batch is inserted once and then updated by its later occurrence.
            var exists = await conn.QueryFirstOrDefaultAsync<int?>("SELECT 1 FROM macro_user_entries WHERE id = @Id", new { Id = record.Id }, transaction: tx);
            var productsJson = SerializeProducts(record.RelevantProductIds);

            if (exists != null)
            {
                await conn.ExecuteAsync(@"
UPDATE macro_user_entries SET
    title = @Title, event_time = @EventTime, importance = @Importance,
    previous_value = @PreviousValue, forecast_value = @ForecastValue, actual_value = @ActualValue,
    surprise_score = @SurpriseScore, relevant_products_json = @ProductsJson,
    source_note = @SourceNote, remark = @Remark, modified_at = @ModifiedAt, is_deleted = @IsDeleted
WHERE id = @Id",
                    new
                    {
                        record.Id,
                        record.Title,
                        record.EventTime,
                        record.Importance,
                        PreviousValue = record.PreviousValue ?? (object)DBNull.Value,
                        ForecastValue = record.ForecastValue ?? (object)DBNull.Value,
                        ActualValue = record.ActualValue ?? (object)DBNull.Value,
                        SurpriseScore = record.SurpriseScore ?? (object)DBNull.Value,
                        ProductsJson = productsJson,
                        record.SourceNote,
                        record.Remark,
                        record.ModifiedAt,
                        record.IsDeleted
                    }, tx);
            }
            else
            {
                record.CreatedAt = now;
                await conn.ExecuteAsync(@"
INSERT INTO macro_user_entries (id, title, event_time, importance, previous_value, forecast_value, actual_value,
    surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted)
VALUES (@Id, @Title, @EventTime, @Importance, @PreviousValue, @ForecastValue, @ActualValue,
    @SurpriseScore, @ProductsJson, @SourceNote, @Remark, @CreatedAt, @ModifiedAt, @IsDeleted)",
                    new
                    {
                        record.Id,
                        record.Title,
                        record.EventTime,
                        record.Importance,
                        PreviousValue = record.PreviousValue ?? (object)DBNull.Value,
                        ForecastValue = record.ForecastValue ?? (object)DBNull.Value,
                        ActualValue = record.ActualValue ?? (object)DBNull.Value,
                        SurpriseScore = record.SurpriseScore ?? (object)DBNull.Value,
                        ProductsJson = productsJson,
                        record.SourceNote,
                        record.Remark,
                        record.CreatedAt,
                        record.ModifiedAt,
                        record.IsDeleted
                    }, tx);
            }
        }
        // Nothing from the batch is durable until this commit.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Soft delete: the row stays in the table with is_deleted set, and a later SaveAsync with the
    /// same id updates that row. An unknown id updates zero rows without error.
    /// </summary>
    public async Task DeleteAsync(string id)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        await conn.ExecuteAsync("UPDATE macro_user_entries SET is_deleted = TRUE, modified_at = @Now WHERE id = @Id",
            new { Id = id, Now = DateTime.Now });
    }

    public async Task<List<UserMacroEntryRecord>> GetRecentWithActualAsync(int daysBack = 7)
    {
        // The window runs from daysBack days before now with no upper limit, so future-dated
        // entries that already carry an actual value are included; at noon with the default of 7,
        // the cutoff is noon seven days earlier.
        var cutoff = DateTime.Now.AddDays(-daysBack);

        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, title, event_time, importance, previous_value, forecast_value, actual_value, surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted FROM macro_user_entries WHERE NOT is_deleted AND actual_value IS NOT NULL AND event_time >= @Cutoff ORDER BY event_time DESC",
            new { Cutoff = cutoff });

        return rows.Select(MapToRecord).ToList();
    }

    public async Task<List<UserMacroEntryRecord>> GetPendingForecastAsync(int daysAhead = 7)
    {
        // The window starts at the current moment, so events earlier today that still lack an
        // actual value are no longer listed.
        var now = DateTime.Now;
        var end = now.AddDays(daysAhead);

        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, title, event_time, importance, previous_value, forecast_value, actual_value, surprise_score, relevant_products_json, source_note, remark, created_at, modified_at, is_deleted FROM macro_user_entries WHERE NOT is_deleted AND forecast_value IS NOT NULL AND actual_value IS NULL AND event_time >= @Now AND event_time <= @End ORDER BY event_time",
            new { Now = now, End = end });

        return rows.Select(MapToRecord).ToList();
    }

    public async Task<List<UserMacroEntryRecord>> GeneratePendingFromBuiltInAsync(DateTime date)
    {
        // Adds one so the calendar window reaches the target day: a date two days ahead gives 3,
        // today gives 1, and past dates give zero or less, which Math.Max lifts to 1.
        var daysAhead = (date.Date - DateTime.Today).Days + 1;
        // An empty product id is passed, and the result is then narrowed to events on the single
        // requested day.
        var allEvents = await _macroCalendarService.GetEventsByProductAsync("", Math.Max(daysAhead, 1));
        var todayEvents = allEvents.Where(e => e.EventTime.Date == date.Date).ToList();

        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // Titles already stored for that day, compared case-insensitively, decide which calendar
        // events are skipped; the comparison is by title only, not by time.
        var existing = await conn.QueryAsync<string>(
            "SELECT title FROM macro_user_entries WHERE NOT is_deleted AND event_time::date = @Date",
            new { Date = date.Date });
        var existingSet = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

        var result = new List<UserMacroEntryRecord>();
        foreach (var evt in todayEvents)
        {
            if (existingSet.Contains(evt.Title)) continue;

            // Records are returned but not written; Id, values and score stay at the record type's
            // defaults until a later save. Calendar tags become the product set, the data source
            // becomes the source note and the impact hint becomes the remark.
            result.Add(new UserMacroEntryRecord
            {
                Title = evt.Title,
                EventTime = evt.EventTime,
                Importance = evt.Importance,
                RelevantProductIds = evt.RelevantTags,
                SourceNote = evt.DataSource,
                Remark = evt.ImpactHint
            });
        }

        return result;
    }

    /// <summary>
    /// Compact output for the product list column.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Maps a Dapper dynamic row: null text columns become empty strings and a null importance
    /// becomes "中". Previous, forecast and actual stay as raw strings, so they are parsed only in
    /// ComputeSurpriseScore.
    /// </summary>
    private static UserMacroEntryRecord MapToRecord(dynamic row)
    {
        return new UserMacroEntryRecord
        {
            Id = row.id,
            Title = row.title ?? "",
            // timestamptz reads back as UTC; entries are matched to events by local date.
            EventTime = ((DateTime)row.event_time).ToLocalTime(),
            Importance = row.importance ?? "中",
            PreviousValue = row.previous_value as string,
            ForecastValue = row.forecast_value as string,
            ActualValue = row.actual_value as string,
            SurpriseScore = row.surprise_score as double?,
            RelevantProductIds = DeserializeProducts(row.relevant_products_json as string),
            SourceNote = row.source_note ?? "",
            Remark = row.remark ?? "",
            CreatedAt = row.created_at,
            ModifiedAt = row.modified_at,
            IsDeleted = row.is_deleted
        };
    }

    /// <summary>
    /// Returns null for blank text, "[]", an empty list or JSON that fails to parse, so callers see
    /// a single value meaning no products. The set uses OrdinalIgnoreCase, so product lookups
    /// ignore case.
    /// </summary>
    private static HashSet<string>? DeserializeProducts(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return null;
        try
        {
            var list = JsonSerializer.Deserialize<List<string>>(json);
            return list != null && list.Count > 0 ? new HashSet<string>(list, StringComparer.OrdinalIgnoreCase) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Inverse of DeserializeProducts: null and empty both store "[]", which reads back as null.
    /// </summary>
    private static string SerializeProducts(HashSet<string>? products)
    {
        if (products == null || products.Count == 0) return "[]";
        return JsonSerializer.Serialize(products.ToList(), JsonOptions);
    }

    /// <summary>
    /// Scores how far the actual lands from the forecast as a signed level from -3 to 3, using the
    /// difference as a percent of the forecast. Example: forecast "2.0%" and actual "2.3%" give
    /// |0.3 / 2.0 * 100| = 15, above 5, so +3; forecast 100 and actual 99 give 1, so -1. A missing
    /// or unparseable forecast or actual yields null.
    /// </summary>
    private static double? ComputeSurpriseScore(string? previous, string? forecast, string? actual)
    {
        if (string.IsNullOrEmpty(forecast) || string.IsNullOrEmpty(actual))
            return null;
        if (!TryParseNumeric(forecast, out var f) || !TryParseNumeric(actual, out var a))
            return null;
        // A zero forecast cannot be divided by, so only the sign of the actual counts, giving 2,
        // -2 or 0.
        if (f == 0) return a > 0 ? 2.0 : (a < 0 ? -2.0 : 0.0);
        var diff = Math.Abs((a - f) / f * 100);
        // Bands are checked from largest down; a difference of exactly 5 falls to the next band
        // and scores 2.
        if (diff > 5) return Math.Sign(a - f) * 3;
        if (diff > 2) return Math.Sign(a - f) * 2;
        if (diff > 0.5) return Math.Sign(a - f) * 1;
        return 0;
    }

    /// <summary>
    /// Strips %, $, 亿, 万, commas and spaces before parsing with the invariant culture, so "1,234万"
    /// parses as 1234; unit characters are dropped, not applied as multipliers. A null value
    /// becomes an empty string and fails to parse.
    /// </summary>
    private static bool TryParseNumeric(string? value, out double result)
    {
        return double.TryParse(value?.Trim().Replace("%", "").Replace("$", "").Replace("亿", "").Replace("万", "").Replace(",", "").Replace(" ", "") ?? "",
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result);
    }
}

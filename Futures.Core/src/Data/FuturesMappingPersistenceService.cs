/*
 * Stores and reads, in PostgreSQL through Dapper, the per-trading-day dominant contract of a
 * continuous code. Each method opens its own connection from the injected factory. Writes are
 * batched upserts in one transaction, and reads return either the newest row or an ordered history
 * that can be bounded by date.
 */
using Dapper;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 主力合约映射持久化（fut_mappings：主连代码 ts_code + 交易日 → 当日主力合约 mapping_ts_code）
/// </summary>
public class FuturesMappingPersistenceService : IFuturesMappingPersistenceService
{
    private readonly IDbConnectionFactory _db;

    public FuturesMappingPersistenceService(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>批量 UPSERT，同一主连同一交易日以后写入者为准</summary>
    public async Task SaveEntriesAsync(List<FuturesMappingRecord> entries)
    {
        if (entries.Count == 0) return;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // Dapper runs the statement once per element inside tx. Trade dates are cut to their date
        // part, so each day maps to one key. If any row fails, the uncommitted transaction is
        // disposed and the batch is rolled back.
        await conn.ExecuteAsync(@"
            INSERT INTO fut_mappings (ts_code, trade_date, mapping_ts_code)
            VALUES (@TsCode, @TradeDate, @MappingTsCode)
            ON CONFLICT (ts_code, trade_date) DO UPDATE SET mapping_ts_code = EXCLUDED.mapping_ts_code",
            entries.Select(e => new { e.TsCode, TradeDate = e.TradeDate.Date, e.MappingTsCode }), tx);
        await tx.CommitAsync();
    }

    public async Task<FuturesMappingRecord?> GetLatestMappingAsync(string tsCode)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<FuturesMappingRecord>(@"
            SELECT ts_code AS TsCode, trade_date AS TradeDate, mapping_ts_code AS MappingTsCode
            FROM fut_mappings WHERE ts_code = @tsCode ORDER BY trade_date DESC LIMIT 1", new { tsCode });
    }

    public async Task<List<FuturesMappingRecord>> GetHistoryAsync(string tsCode, DateTime? startDate = null, DateTime? endDate = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The ::date casts give the possibly null parameters a type that PostgreSQL accepts. A
        // null bound drops that filter, and both bounds are inclusive.
        var rows = await conn.QueryAsync<FuturesMappingRecord>(@"
            SELECT ts_code AS TsCode, trade_date AS TradeDate, mapping_ts_code AS MappingTsCode
            FROM fut_mappings
            WHERE ts_code = @tsCode
              AND (@start::date IS NULL OR trade_date >= @start)
              AND (@end::date IS NULL OR trade_date <= @end)
            ORDER BY trade_date", new { tsCode, start = startDate?.Date, end = endDate?.Date });
        return rows.AsList();
    }
}

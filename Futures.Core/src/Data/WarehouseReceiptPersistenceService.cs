/*
 * Stores and reads daily warehouse receipt rows in the PostgreSQL table fut_wsr through Dapper.
 * Each public method opens its own connection from the injected factory and disposes it on return,
 * so the factory is the only state the methods share. Saving upserts rows on the key (trade_date,
 * symbol, warehouse, wh_id) and writes empty text as NULL. The read methods match the symbol
 * case-insensitively and pass rows through MapFromDynamic, which turns those NULLs back into empty
 * strings.
 */
using System.Data;
using Dapper;
using Futures.Core.Models;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 仓单数据持久化服务 - PostgreSQL 读写
/// </summary>
public class WarehouseReceiptPersistenceService : IWarehouseReceiptPersistenceService
{
    /// <summary>
    /// Supplies a new connection for every call; no connection is kept between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public WarehouseReceiptPersistenceService(IDbConnectionFactory db)
    {
        _db = db;
    }

    public async Task SaveEntriesAsync(List<WarehouseReceiptRecord> entries)
    {
        // An empty list returns before any connection is created, so nothing is sent to the
        // database.
        if (entries.Count == 0) return;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();
        // ON CONFLICT needs a unique constraint on exactly these four columns; on a clash every
        // other column is overwritten, except id and created_at, so saving the same day twice
        // updates the row instead of adding one.
        const string sql = @"
            INSERT INTO fut_wsr
                (trade_date, symbol, fut_name, warehouse, wh_id, pre_vol, vol, vol_chg,
                 area, year, grade, brand, place, pd, is_ct, unit, exchange)
            VALUES
                (@trade_date, @symbol, @fut_name, @warehouse, @wh_id, @pre_vol, @vol, @vol_chg,
                 @area, @year, @grade, @brand, @place, @pd, @is_ct, @unit, @exchange)
            ON CONFLICT (trade_date, symbol, warehouse, wh_id)
            DO UPDATE SET
                fut_name = EXCLUDED.fut_name,
                pre_vol = EXCLUDED.pre_vol,
                vol = EXCLUDED.vol,
                vol_chg = EXCLUDED.vol_chg,
                area = EXCLUDED.area,
                year = EXCLUDED.year,
                grade = EXCLUDED.grade,
                brand = EXCLUDED.brand,
                place = EXCLUDED.place,
                pd = EXCLUDED.pd,
                is_ct = EXCLUDED.is_ct,
                unit = EXCLUDED.unit,
                exchange = EXCLUDED.exchange";

        // Dapper runs the statement once per element of the sequence. Empty strings are sent as
        // NULL, except warehouse and wh_id, which store "" so that a repeated key still conflicts.
        await conn.ExecuteAsync(sql, entries.Select(e => new
        {
            trade_date = e.TradeDate,
            symbol = e.Symbol,
            fut_name = string.IsNullOrEmpty(e.FutName) ? null : e.FutName,
            warehouse = e.Warehouse ?? "",
            wh_id = e.WhId ?? "",
            pre_vol = e.PreVol,
            vol = e.Vol,
            vol_chg = e.VolChg,
            area = string.IsNullOrEmpty(e.Area) ? null : e.Area,
            year = string.IsNullOrEmpty(e.Year) ? null : e.Year,
            grade = string.IsNullOrEmpty(e.Grade) ? null : e.Grade,
            brand = string.IsNullOrEmpty(e.Brand) ? null : e.Brand,
            place = string.IsNullOrEmpty(e.Place) ? null : e.Place,
            pd = e.Pd,
            is_ct = string.IsNullOrEmpty(e.IsCt) ? null : e.IsCt,
            unit = string.IsNullOrEmpty(e.Unit) ? null : e.Unit,
            exchange = string.IsNullOrEmpty(e.Exchange) ? null : e.Exchange
        }));

        // An exception from any row skips this commit, and the transaction is disposed uncommitted
        // at the end of the scope.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Both bounds are inclusive, so a start and end on the same date return that single day;
    /// results are ordered by date, then by warehouse.
    /// </summary>
    public async Task<List<WarehouseReceiptRecord>> GetHistoryAsync(string symbol, DateTime startDate, DateTime endDate)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        const string sql = @"
            SELECT id, trade_date, symbol, fut_name, warehouse, wh_id,
                   pre_vol, vol, vol_chg, area, year, grade, brand, place,
                   pd, is_ct, unit, exchange, created_at
            FROM fut_wsr
            WHERE LOWER(symbol) = LOWER(@symbol)
              AND trade_date >= @start_date
              AND trade_date <= @end_date
            ORDER BY trade_date, warehouse";

        // The anonymous object's property names must match the @symbol, @start_date and @end_date
        // placeholders in the SQL.
        var rows = await conn.QueryAsync(sql, new { symbol, start_date = startDate, end_date = endDate });
        // No matching rows gives an empty list, not null.
        return rows.Select(MapFromDynamic).ToList();
    }

    public async Task<WarehouseReceiptRecord?> GetEntryAsync(string symbol, string warehouse, string whId, DateTime tradeDate)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Only the symbol is compared case-insensitively. Warehouse and wh_id must match exactly,
        // with NULL treated as "".
        const string sql = @"
            SELECT id, trade_date, symbol, fut_name, warehouse, wh_id,
                   pre_vol, vol, vol_chg, area, year, grade, brand, place,
                   pd, is_ct, unit, exchange, created_at
            FROM fut_wsr
            WHERE LOWER(symbol) = LOWER(@symbol)
              AND COALESCE(warehouse, '') = COALESCE(@warehouse, '')
              AND COALESCE(wh_id, '') = COALESCE(@wh_id, '')
              AND trade_date = @trade_date";

        // If no row matches, row is null; if several match, the first is taken, and with no ORDER
        // BY which one that is is not fixed.
        var row = await conn.QueryFirstOrDefaultAsync(sql,
            new { symbol, warehouse, wh_id = whId, trade_date = tradeDate });
        return row != null ? MapFromDynamic(row) : null;
    }

    /// <summary>
    /// Returns each distinct trade date for the symbol once, in ascending order.
    /// </summary>
    public async Task<List<DateTime>> GetAvailableDatesAsync(string symbol)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        const string sql = @"
            SELECT DISTINCT trade_date
            FROM fut_wsr
            WHERE LOWER(symbol) = LOWER(@symbol)
            ORDER BY trade_date";

        // trade_date is read as DateOnly, and each value is converted below to a DateTime at
        // midnight, e.g. a stored date becomes that day at 00:00:00.
        var dates = await conn.QueryAsync<DateOnly>(sql, new { symbol });
        return dates.Select(d => d.ToDateTime(TimeOnly.MinValue)).ToList();
    }

    /// <summary>
    /// Turns NULL text columns back into "" and a NULL pd into 0. This mirrors the save path, which
    /// writes "" as NULL except in warehouse and wh_id. The id and volume columns are cast straight to long, so a NULL in any of
    /// them throws. trade_date may arrive as DateOnly or DateTime, and both are accepted. A missing
    /// created_at becomes DateTime's default value.
    /// </summary>
    private static WarehouseReceiptRecord MapFromDynamic(dynamic r) => new()
    {
        Id = (long)r.id,
        TradeDate = r.trade_date is DateOnly dd ? dd.ToDateTime(TimeOnly.MinValue) : (DateTime)r.trade_date,
        Symbol = r.symbol ?? "",
        FutName = r.fut_name ?? "",
        Warehouse = r.warehouse ?? "",
        WhId = r.wh_id ?? "",
        PreVol = (long)r.pre_vol,
        Vol = (long)r.vol,
        VolChg = (long)r.vol_chg,
        Area = r.area ?? "",
        Year = r.year ?? "",
        Grade = r.grade ?? "",
        Brand = r.brand ?? "",
        Place = r.place ?? "",
        Pd = r.pd ?? 0,
        IsCt = r.is_ct ?? "",
        Unit = r.unit ?? "",
        Exchange = r.exchange ?? "",
        CreatedAt = r.created_at ?? default(DateTime)
    };
}

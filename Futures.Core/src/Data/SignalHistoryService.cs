/*
 * Stores trading-signal records in a PostgreSQL signal_history table through Npgsql and derives
 * win/loss, edge, reliability and plan-versus-fill statistics from them. Every method that touches
 * the database opens its own connection and calls EnsureTableAsync first, so the schema DDL runs
 * once per process, guarded by a static flag. A record is written at entry by RecordSignalAsync or
 * RecordAsync. FindSignalIdAsync lets a caller look up a signal ID for LinkPositionAsync and
 * BackfillActualEntryAsync, which only fill empty fields, and CloseSignalAsync later writes
 * percent, absolute and fee-adjusted PnL. Reporting methods load up to 100000 rows via
 * GetRecordsAsync and pass them to static, database-free calculators (ComputeStats with
 * GroupStats, ComputeEdgeMetrics, ComputeReliabilityFactor, ComputeReconciliationCore), while
 * ReadRecord maps rows and tolerates tables that lack later-added columns.
 */
using System.Linq;
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 信号历史记录服务 — 实现闭环机制
/// 记录每次交易信号的完整上下文，支持平仓后自动更新胜负统计。
/// 所有 SQL 均使用参数化查询，防止 SQL 注入。
/// </summary>
public class SignalHistoryService : ISignalHistoryService
{
    /// <summary>
    /// Connection source; each public database method creates, opens and disposes its own
    /// connection from it, so no connection is shared between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Used only by CloseSignalAsync to fetch the contract multiplier and fee model for the net PnL
    /// figure.
    /// </summary>
    private readonly IContractParamService _contractParamService;

    /// <summary>
    /// signal_history 表结构保障只需执行一次（进程级）。
    /// 建表/加列/建索引是 DDL，首次访问执行一次，之后完全跳过。
    /// </summary>
    private static volatile bool _schemaReady;

    /// <summary>
    /// Static logger shared by every instance; it records closes, position links, fill backfills
    /// and the warnings swallowed by the best-effort methods.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("SignalHistory");

    /// <summary>
    /// Stores both dependencies without touching the database; the schema check is deferred to the
    /// first data call.
    /// </summary>
    public SignalHistoryService(IDbConnectionFactory db, IContractParamService contractParamService)
    {
        _db = db;
        _contractParamService = contractParamService;
    }

    // ==================== 记录信号 ====================

    /// <summary>记录一条信号入场</summary>
    public async Task<SignalHistoryRecord> RecordAsync(SignalHistoryRecord record)
    {
        // Await-using disposes the connection when the method returns, including on exceptions
        // from the insert.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // is_closed, is_win, PnL, position and actual-fill columns are not inserted, so a new row
        // takes the table defaults and starts open with zero PnL.
        await using var cmd = new NpgsqlCommand(@"
            INSERT INTO signal_history
                (product_id, product_name, direction, source, strategy_name,
                 total_score, signal_detail, entry_price, entry_time,
                 stop_loss_rule, take_profit_rule, entry_zone_low, entry_zone_high,
                 plan_entry_price, numeric_stop_loss, numeric_take_profit1,
                 mid_term_direction, mid_term_score, mid_term_confidence)
            VALUES
                (@pid, @pname, @dir, @src, @sname,
                 @score, @detail, @eprice, @etime,
                 @slr, @tpr, @zlow, @zhigh,
                 @plan_ep, @plan_sl, @plan_tp1,
                 @mt_dir, @mt_score, @mt_conf)
            RETURNING id, entry_time", conn);

        // Direction, source and score are bound as given, while name, strategy and detail map null
        // to SQL NULL and the rule and mid-term text fields map null to an empty string.
        cmd.Parameters.AddWithValue("@pid", record.ProductId);
        cmd.Parameters.AddWithValue("@pname", record.ProductName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@dir", record.Direction);
        cmd.Parameters.AddWithValue("@src", record.Source);
        cmd.Parameters.AddWithValue("@sname", record.StrategyName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@score", record.TotalScore);
        cmd.Parameters.AddWithValue("@detail", record.SignalDetail ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@eprice", record.EntryPrice);
        cmd.Parameters.AddWithValue("@etime", record.EntryTime);
        cmd.Parameters.AddWithValue("@slr", record.StopLossRule ?? "");
        cmd.Parameters.AddWithValue("@tpr", record.TakeProfitRule ?? "");
        cmd.Parameters.AddWithValue("@zlow", record.EntryZoneLow);
        cmd.Parameters.AddWithValue("@zhigh", record.EntryZoneHigh);
        cmd.Parameters.AddWithValue("@plan_ep", record.PlanEntryPrice);
        cmd.Parameters.AddWithValue("@plan_sl", record.NumericStopLoss);
        cmd.Parameters.AddWithValue("@plan_tp1", record.NumericTakeProfit1);
        cmd.Parameters.AddWithValue("@mt_dir", record.MidTermDirection ?? "");
        cmd.Parameters.AddWithValue("@mt_score", record.MidTermScore);
        cmd.Parameters.AddWithValue("@mt_conf", record.MidTermConfidence ?? "");

        // RETURNING makes the insert produce one row carrying the generated id and the stored
        // entry_time, read here as a result set.
        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();

        // The caller's record object is updated in place with the new id and the stored entry
        // time, and the same instance is returned.
        record.Id = reader.GetInt64(0);
        record.EntryTime = reader.GetDateTime(1);
        await reader.CloseAsync();

        return record;
    }

    // ==================== 记录进场信号 ====================

    /// <summary>
    /// 记录进场信号 — 去重模式
    /// 先查同一合约同一天是否已有同向信号记录，有则更新，无则新建。
    /// 进场评分检查页刷新时调用，不会重复生成记录。
    /// </summary>
    public async Task<SignalHistoryRecord> RecordSignalAsync(SignalHistoryRecord record)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Only the calendar date of EntryTime forms the dedupe key, so two signals at 09:05 and
        // 14:30 on the same day for the same product, source and direction share one row.
        var day = record.EntryTime.Date;

        // 查同一合约同一天是否已有同向信号
        long? existingId = null;
        // This lookup uses the same key as FindSignalIdAsync: day, product, source and direction,
        // but it only matches records that are not yet closed.
        // ORDER BY id picks the earliest row when duplicates exist.
        await using var qCmd = new NpgsqlCommand(@"
            SELECT id FROM signal_history
            WHERE entry_time::date = @day AND product_id = @pid
              AND source = @src AND direction = @dir
              AND is_closed = false
            ORDER BY id LIMIT 1", conn);
        qCmd.Parameters.AddWithValue("@day", day);
        qCmd.Parameters.AddWithValue("@pid", record.ProductId);
        qCmd.Parameters.AddWithValue("@src", record.Source);
        qCmd.Parameters.AddWithValue("@dir", record.Direction);
        // ExecuteScalarAsync returns null when no row matches, so both null and DBNull mean there
        // is no open row to reuse.
        var existingObj = await qCmd.ExecuteScalarAsync();
        if (existingObj != null && existingObj is not DBNull)
            existingId = Convert.ToInt64(existingObj);

        // On a match the existing row is overwritten with the latest values; the key columns,
        // closing fields, position link and actual-fill columns are left untouched. Because the
        // new entry_time comes from the same date as the lookup key, the row still matches on the
        // next refresh that day.
        if (existingId.HasValue)
        {
            // 更新已有记录 — 刷新最新评分/入场价/入场时间/交易计划
            await using var cmd = new NpgsqlCommand(@"
                UPDATE signal_history SET
                    product_name = @pname,
                    strategy_name = @sname,
                    total_score = @score,
                    signal_detail = @detail,
                    entry_price = @eprice,
                    entry_time = @etime,
                    stop_loss_rule = @slr,
                    take_profit_rule = @tpr,
                    entry_zone_low = @zlow,
                    entry_zone_high = @zhigh,
                    plan_entry_price = @plan_ep,
                    numeric_stop_loss = @plan_sl,
                    numeric_take_profit1 = @plan_tp1,
                    mid_term_direction = @mt_dir,
                    mid_term_score = @mt_score,
                    mid_term_confidence = @mt_conf
                WHERE id = @id", conn);

            cmd.Parameters.AddWithValue("@pname", record.ProductName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sname", record.StrategyName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@score", record.TotalScore);
            cmd.Parameters.AddWithValue("@detail", record.SignalDetail ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@eprice", record.EntryPrice);
            cmd.Parameters.AddWithValue("@etime", record.EntryTime);
            cmd.Parameters.AddWithValue("@slr", record.StopLossRule ?? "");
            cmd.Parameters.AddWithValue("@tpr", record.TakeProfitRule ?? "");
            cmd.Parameters.AddWithValue("@zlow", record.EntryZoneLow);
            cmd.Parameters.AddWithValue("@zhigh", record.EntryZoneHigh);
            cmd.Parameters.AddWithValue("@plan_ep", record.PlanEntryPrice);
            cmd.Parameters.AddWithValue("@plan_sl", record.NumericStopLoss);
            cmd.Parameters.AddWithValue("@plan_tp1", record.NumericTakeProfit1);
            cmd.Parameters.AddWithValue("@mt_dir", record.MidTermDirection ?? "");
            cmd.Parameters.AddWithValue("@mt_score", record.MidTermScore);
            cmd.Parameters.AddWithValue("@mt_conf", record.MidTermConfidence ?? "");
            // The UPDATE is addressed by primary key, so at most one row changes.
            cmd.Parameters.AddWithValue("@id", existingId.Value);

            await cmd.ExecuteNonQueryAsync();
            // The returned record gets the reused id, but its EntryTime stays the caller's value
            // rather than being re-read as RecordAsync does.
            record.Id = existingId.Value;
            return record;
        }

        // 没有已有记录 → 新建
        return await RecordAsync(record);
    }

    // ==================== 查询 ====================

    /// <summary>获取所有信号记录（按时间倒序）</summary>
    public async Task<List<SignalHistoryRecord>> GetRecordsAsync(string? productId = null, string? direction = null,
        string? source = null, int limit = 500)
    {
        var list = new List<SignalHistoryRecord>();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // The query is assembled only from fixed clause text; the filter values themselves always
        // travel as parameters.
        var sql = "SELECT * FROM signal_history";
        var wheres = new List<string>();
        if (!string.IsNullOrEmpty(productId)) wheres.Add("product_id = @pid");
        if (!string.IsNullOrEmpty(direction)) wheres.Add("direction = @dir");
        if (!string.IsNullOrEmpty(source)) wheres.Add("source = @src");
        // Null or empty filters add no clause, so an empty string means "no filter" rather than
        // "match empty". With only a product and a source given the SQL reads WHERE product_id =
        // @pid AND source = @src.
        if (wheres.Count > 0) sql += " WHERE " + string.Join(" AND ", wheres);
        sql += " ORDER BY entry_time DESC LIMIT @lim";

        await using var cmd = new NpgsqlCommand(sql, conn);
        // Parameters are added under the same conditions as their clauses, so the command never
        // carries a parameter its SQL does not reference.
        if (!string.IsNullOrEmpty(productId)) cmd.Parameters.AddWithValue("@pid", productId);
        if (!string.IsNullOrEmpty(direction)) cmd.Parameters.AddWithValue("@dir", direction);
        if (!string.IsNullOrEmpty(source)) cmd.Parameters.AddWithValue("@src", source);
        // The limit applies after sorting by entry_time descending, so the newest rows are the
        // ones kept.
        cmd.Parameters.AddWithValue("@lim", limit);

        await using var reader = await cmd.ExecuteReaderAsync();
        // Every row is mapped by ReadRecord and buffered in memory before the list is returned.
        while (await reader.ReadAsync())
            list.Add(ReadRecord(reader));

        return list;
    }

    /// <summary>获取统计概览</summary>
    public async Task<SignalStats> GetStatsAsync(string? productId = null, string? direction = null, string? source = null)
    {
        // The 100000 cap means the statistics cover at most the newest 100000 matching records.
        var records = await GetRecordsAsync(productId, direction, source, 100000);
        return ComputeStats(records);
    }

    /// <summary>
    /// 统计概览计算 — 纯函数，不依赖数据库。
    /// GetStatsAsync 的过滤在 SQL 层做。
    /// </summary>
    public SignalStats ComputeStats(List<SignalHistoryRecord> records)
    {
        // Counts cover all records passed in; a closed record with IsWin false counts as a loss,
        // and since CloseSignalAsync sets IsWin when PnL is zero or above, a flat trade counts as
        // a win.
        var stats = new SignalStats
        {
            TotalCount = records.Count,
            ClosedCount = records.Count(r => r.IsClosed),
            OpenCount = records.Count(r => !r.IsClosed),
            WinCount = records.Count(r => r.IsClosed && r.IsWin),
            LossCount = records.Count(r => r.IsClosed && !r.IsWin),
        };

        // Average, Max and Min throw on an empty sequence, so the PnL aggregates are filled only
        // when there is at least one closed record and otherwise keep their defaults.
        var closed = records.Where(r => r.IsClosed).ToList();
        if (closed.Count > 0)
        {
            stats.AvgPnLPercent = closed.Average(r => r.PnLPercent);
            stats.TotalPnLPercent = closed.Sum(r => r.PnLPercent);
            stats.MaxWinPercent = closed.Max(r => r.PnLPercent);
            stats.MaxLossPercent = closed.Min(r => r.PnLPercent);
            var wins = closed.Where(r => r.IsWin).ToList();
            var losses = closed.Where(r => !r.IsWin).ToList();
            // Win and loss averages fall back to 0 when a side has no records; ComputeEdgeMetrics
            // handles those zero averages without dividing by zero.
            stats.AvgWinPnLPercent = wins.Count > 0 ? wins.Average(r => r.PnLPercent) : 0;
            stats.AvgLossPnLPercent = losses.Count > 0 ? losses.Average(r => r.PnLPercent) : 0;
            (stats.ProfitFactor, stats.ExpectedValue, stats.BreakevenWinRate)
                = ComputeEdgeMetrics(wins.Count, losses.Count, stats.AvgWinPnLPercent, stats.AvgLossPnLPercent);
        }

        // 按方向统计
        stats.ByDirection = GroupStats(records, r => r.Direction);
        // 按策略名称统计
        stats.ByStrategy = GroupStats(records, r => string.IsNullOrEmpty(r.StrategyName) ? "未指定策略" : r.StrategyName);
        // 按数据来源统计
        stats.BySource = GroupStats(records, r => r.Source);
        // 按止损方式统计
        stats.ByStopLossRule = GroupStats(records, r => string.IsNullOrEmpty(r.StopLossRule) ? "未设置止损" : r.StopLossRule);
        // 按止盈方式统计
        stats.ByTakeProfitRule = GroupStats(records, r => string.IsNullOrEmpty(r.TakeProfitRule) ? "未设置止盈" : r.TakeProfitRule);

        // ★ 新增：按中线方向对比
        stats.ByMidTermDirection = GroupStats(records, r =>
        {
            // Records without a mid-term direction, which ReadRecord reads as an empty string, all
            // fall into one labelled bucket instead of an empty key.
            if (string.IsNullOrEmpty(r.MidTermDirection)) return "无中线数据";
            return r.MidTermDirection;
        });

        return stats;
    }

    // ==================== 平仓 ====================

    /// <summary>平仓并计算盈亏（单笔报告 & 手动平仓按钮用）</summary>
    public async Task<SignalHistoryRecord> CloseSignalAsync(long id, decimal closePrice,
        string exitReason = "manual")
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // 1. 读取原始记录
        SignalHistoryRecord? record = null;
        {
            // The inner block disposes this reader before the UPDATE below runs, since the
            // connection cannot run a second command while a reader is open on it.
            await using var sel = new NpgsqlCommand("SELECT * FROM signal_history WHERE id = @id", conn);
            sel.Parameters.AddWithValue("@id", id);
            await using var reader = await sel.ExecuteReaderAsync();
            if (await reader.ReadAsync()) record = ReadRecord(reader);
        }
        // An unknown id throws instead of returning null, so callers must be ready for
        // InvalidOperationException.
        if (record == null) throw new InvalidOperationException($"信号记录不存在: #{id}");
        // An already closed record is returned as stored, so repeat calls never overwrite the
        // first close price or PnL.
        if (record.IsClosed) return record;

        // 2. 计算盈亏
        // 优先使用实际成交价计算（executor 通过 BackfillActualEntryAsync 写入）
        // 实际成交价为 0 时 fallback 到记录的入场价
        var refPrice = record.ActualEntryPrice > 0 ? record.ActualEntryPrice : record.EntryPrice;
        // The reference price is the backfilled fill price when positive, otherwise the recorded
        // entry price; for example actual 101 with entry 100 uses 101.
        decimal entryPrice = refPrice;
        decimal pnlPercent = 0, pnlAbsolute = 0;

        // Direction "看空" reverses the sign, and any other direction is treated as long. Long 100
        // to 105 gives +5%; short 100 to 105 gives (100-105)/100*100 = -5%. If either price is
        // zero or negative the percent stays 0.
        if (entryPrice > 0 && closePrice > 0)
        {
            // 优先用实际成交价做盈亏计算（实盘交易核心准则：以实际成交价算盈亏）
            pnlPercent = record.Direction == "看空"
                ? (entryPrice - closePrice) / entryPrice * 100
                : (closePrice - entryPrice) / entryPrice * 100;
        }
        // 盈亏金额按参考价（成交价优先，入场价兜底）计算
        pnlAbsolute = entryPrice > 0 ? pnlPercent / 100 * entryPrice : 0;
        // Zero counts as a win, so a trade closed at its entry price, or one where a price was
        // non-positive and the percent stayed 0, is stored with is_win true.
        bool isWin = pnlPercent >= 0;

        // ===== 净盈亏（扣手续费）— 复盘 / 闭环统计的核心指标 =====
        decimal netPnL = 0;
        // Net PnL is best effort: any exception from the contract-parameter lookups or the fee
        // calculation is logged, and the close still proceeds with net PnL 0.
        try
        {
            var mult = await _contractParamService.GetMultiplierAsync(record.ProductId);
            var fee = await _contractParamService.GetFeeAsync(record.ProductId);
            // 按 1 手估算
            if (mult > 0 && entryPrice > 0 && closePrice > 0)
            {
                // Net PnL is for one lot. With multiplier 10, long from 100 to 105, gross =
                // (105-100)*10*1 = 50, and fees are then taken on the turnovers of 1000 at open
                // and 1050 at close.
                var pnlDir = record.Direction == "看空" ? -1m : 1m;
                decimal gross = (closePrice - entryPrice) * mult * pnlDir;
                // Open and close fees are computed separately on each side's turnover (price times
                // multiplier) and both are subtracted from gross.
                decimal openFee = fee.CalculateFeePerLot(entryPrice * mult);
                decimal closeFee = fee.CalculateFeePerLot(closePrice * mult);
                netPnL = gross - openFee - closeFee;
            }
        }
        catch (Exception ex)
        {
            // The exception is only logged here; netPnL keeps the 0 it started with.
            _logger.LogWarning(ex, $"净盈亏计算失败 #{id}: {ex.Message}");
        }

        // 3. 更新平仓记录
        await using var cmd = new NpgsqlCommand(@"
            UPDATE signal_history
            SET is_closed = true, close_price = @cp, close_time = CURRENT_TIMESTAMP,
                exit_reason = @reason, pnl_percent = @pnl, pnl_absolute = @abs,
                net_pnl = @net, is_win = @win
            WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@cp", closePrice);
        cmd.Parameters.AddWithValue("@reason", exitReason);
        cmd.Parameters.AddWithValue("@pnl", pnlPercent);
        cmd.Parameters.AddWithValue("@abs", pnlAbsolute);
        cmd.Parameters.AddWithValue("@net", netPnL);
        cmd.Parameters.AddWithValue("@win", isWin);
        cmd.Parameters.AddWithValue("@id", id);
        // close_time is set by the database clock via CURRENT_TIMESTAMP, not by the application.
        await cmd.ExecuteNonQueryAsync();

        // 4. 更新局部内存
        record.IsClosed = true;
        // The in-memory record is brought in line with the update so the caller does not need to
        // reload it.
        record.ClosePrice = closePrice;
        // The local clock is used here, so this value can differ slightly from the close_time the
        // database stored.
        record.CloseTime = DateTime.Now;
        record.ExitReason = exitReason;
        record.PnLPercent = pnlPercent;
        record.PnLAbsolute = pnlAbsolute;
        record.NetPnL = netPnL;
        record.IsWin = isWin;

        // Net PnL is logged with N0 formatting, so it is rounded to whole units.
        _logger.LogInformation($"平仓 #{id} {record.ProductId} {record.Direction} 盈亏={pnlPercent:F2}% 净盈亏={netPnL:N0}元 ({exitReason})");
        return record;
    }

    /// <summary>删除记录</summary>
    public async Task DeleteAsync(long id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        // Deleting by id is unconditional; open and closed records alike are removed, and an
        // unknown id changes nothing without raising an error.
        await using var cmd = new NpgsqlCommand("DELETE FROM signal_history WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ==================== 持仓关联 (信号→持仓单向反查) ====================

    /// <summary>
    /// 按 产品+方向+入场交易日+来源 反查当天第一条信号 ID，
    /// 供持仓刷新端导入时把信号与持仓绑定。找不到返回 0（向后兼容已有数据）。
    /// </summary>
    public async Task<long> FindSignalIdAsync(string productId, string direction, DateTime day, string? source)
    {
        // Missing product or direction returns 0 at once without opening a connection; 0 is the
        // "not found" value throughout, since generated ids start above zero.
        if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(direction)) return 0;
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);
            // Unlike the dedupe lookup in RecordSignalAsync, this query also matches closed rows
            // and returns the lowest id for that day.
            await using var cmd = new NpgsqlCommand(@"
                SELECT id FROM signal_history
                WHERE entry_time::date = @day AND product_id = @pid
                  AND source = @src AND direction = @dir
                ORDER BY id LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@day", day.Date);
            cmd.Parameters.AddWithValue("@pid", productId);
            // A null source is sent as an empty string, so it only matches rows whose stored
            // source is exactly empty, not NULL.
            cmd.Parameters.AddWithValue("@src", source ?? "");
            cmd.Parameters.AddWithValue("@dir", direction);
            var obj = await cmd.ExecuteScalarAsync();
            // A missing row yields 0 rather than an exception, and a database error is also turned
            // into 0 by the catch below.
            return obj == null || obj is DBNull ? 0 : Convert.ToInt64(obj);
        }
        catch (Exception ex)
        {
            // The error is logged at warning level and swallowed, so a caller cannot tell a lookup
            // failure from "no signal".
            _logger.LogWarning(ex, $"信号反查失败 {productId}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>把信号记录与持仓单绑定（仅当信号尚未关联）。</summary>
    public async Task<int> LinkPositionAsync(long signalId, int positionId)
    {
        // Non-positive IDs are rejected before touching the database and report 0 affected rows.
        if (signalId <= 0 || positionId <= 0) return 0;
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);
            // The guard on position_id means the first link wins: a later call for the same signal
            // with another position updates nothing and returns 0.
            await using var cmd = new NpgsqlCommand(@"
                UPDATE signal_history SET position_id = @pid
                WHERE id = @sid AND (position_id IS NULL OR position_id = 0)", conn);
            cmd.Parameters.AddWithValue("@pid", positionId);
            cmd.Parameters.AddWithValue("@sid", signalId);
            // Because id is the primary key the count is 0 or 1, and a link is only logged when a
            // row actually changed.
            var n = await cmd.ExecuteNonQueryAsync();
            if (n > 0) _logger.LogInformation($"信号 #{signalId} ↔ 持仓 #{positionId} 关联已回填");
            return n;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"持仓关联失败 #{signalId}→#{positionId}: {ex.Message}");
            return 0;
        }
    }

    // ==================== 实际成交回填 (实盘交易核心准则) ====================

    /// <summary>
    /// 把实际成交价/时间/手数回写到信号记录。仅当实际成交价尚未回填（旧=0）时才覆盖，
    /// 避免多个成交回报单相互覆盖。实际成交价是信号复盘 / 盈亏统计 / 止盈移位的真实基础。
    /// </summary>
    public async Task<int> BackfillActualEntryAsync(long signalId, decimal price, DateTime? time, int volume)
    {
        // A non-positive price is never written, which keeps 0 reserved for "not yet backfilled"
        // as the WHERE clause below expects.
        if (signalId <= 0 || price <= 0) return 0;
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);
            // Only the first fill is stored: once actual_entry_price is positive, further reports
            // for the same signal update nothing and return 0. COALESCE keeps the stored time when
            // no time is given, and a volume of 0 or less keeps the stored volume.
            await using var cmd = new NpgsqlCommand(@"
                UPDATE signal_history SET
                    actual_entry_price = @price,
                    actual_entry_time = COALESCE(@time, actual_entry_time),
                    actual_volume = CASE WHEN @vol > 0 THEN @vol ELSE actual_volume END
                WHERE id = @sid AND (actual_entry_price IS NULL OR actual_entry_price = 0)", conn);
            cmd.Parameters.AddWithValue("@price", price);
            // A null time is bound as SQL NULL so that COALESCE falls back to the existing column
            // value.
            cmd.Parameters.AddWithValue("@time", (object?)time ?? DBNull.Value);
            // The same @vol parameter is used both in the CASE test and as the written value.
            cmd.Parameters.AddWithValue("@vol", volume);
            cmd.Parameters.AddWithValue("@sid", signalId);
            // Returns 1 when the fill was recorded and 0 when the row already had a fill, did not
            // exist, or the update failed.
            var n = await cmd.ExecuteNonQueryAsync();
            if (n > 0) _logger.LogInformation($"信号 #{signalId} 实际成交回填 {price:N2} ×{volume}手 @ {time:yyyy-MM-dd HH:mm}");
            return n;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"实际成交回填失败 #{signalId}: {ex.Message}");
            return 0;
        }
    }

    // ==================== 私有 ====================

    private static List<SignalGroupStats> GroupStats(List<SignalHistoryRecord> records, Func<SignalHistoryRecord, string> groupBy) =>
        records.GroupBy(groupBy).Select(g =>
        {
            // Each group's record count includes open records, but every PnL figure comes only
            // from that group's closed records.
            var closed = g.Where(r => r.IsClosed).ToList();
            var wins = closed.Where(r => r.IsWin).ToList();
            var losses = closed.Where(r => !r.IsWin).ToList();
            var avgWin = wins.Count > 0 ? wins.Average(r => r.PnLPercent) : 0m;
            var avgLoss = losses.Count > 0 ? losses.Average(r => r.PnLPercent) : 0m;
            // The edge metrics are computed per group with the same rules as the overall figures
            // in ComputeStats.
            var (pf, ev, bew) = ComputeEdgeMetrics(wins.Count, losses.Count, avgWin, avgLoss);
            // Groups are ordered by closed count, most first, so buckets with the most settled
            // evidence come first.
            return new SignalGroupStats
            {
                Group = g.Key,
                TotalCount = g.Count(),
                ClosedCount = closed.Count,
                WinCount = wins.Count,
                AvgPnLPercent = closed.Count > 0 ? closed.Average(r => r.PnLPercent) : 0,
                TotalPnLPercent = closed.Sum(r => r.PnLPercent),
                AvgWinPnLPercent = avgWin,
                AvgLossPnLPercent = avgLoss,
                ProfitFactor = pf,
                ExpectedValue = ev,
                BreakevenWinRate = bew,
            };
        }).OrderByDescending(s => s.ClosedCount).ToList();

    /// <summary>
    /// 交易优势三联指标 — 纯函数，便于单元测试。
    /// 盈利因子 = 总盈利 / |总亏损|（无亏损时有盈利为 999，否则 0）；期望值 EV = WinRate×AvgWin − LossRate×|AvgLoss|；
    /// 保本胜率(%) = 1 / (1 + R:R)，R:R = AvgWin / |AvgLoss|（R:R 非正时：无亏损为 0，否则 100%）。
    /// 样本量由调用方决定，本函数对空 / 仅 1 笔样本均安全返回。
    /// </summary>
    internal static (decimal ProfitFactor, decimal ExpectedValue, double BreakevenWinRate) ComputeEdgeMetrics(
        int winCount, int lossCount, decimal avgWin, decimal avgLoss)
    {
        // Worked example: 3 wins averaging +2% and 2 losses averaging -1% give absLoss 1,
        // reward-to-risk 2, breakeven rate 1/(1+2), about 33.3%, profit factor 6/2 = 3, and EV
        // 0.6*2 - 0.4*1 = 0.8.
        var absLoss = Math.Abs(avgLoss);
        var total = winCount + lossCount;
        // With no closed trades all three metrics are 0.
        if (total <= 0) return (0m, 0m, 0);
        // This local is the reward-to-risk ratio of the averages, used only for the breakeven
        // rate; the profit factor that is returned is pf below.
        var profitFactor = absLoss > 0 ? avgWin / absLoss : 0m;
        // A positive ratio gives 1/(1+R:R). Otherwise the rate is 0 when there are no losses, and
        // 1 (100% after scaling) when losses exist but the average win is not positive, for
        // example a loss-only sample.
        var breakevenWinRate = profitFactor > 0 ? 1d / (1d + (double)profitFactor) : (absLoss <= 0 ? 0d : 1d);
        var bigWins = avgWin * winCount;
        var bigLosses = absLoss * lossCount;
        // Totals are rebuilt as average times count; with no losses, any positive winnings give
        // the sentinel 999 instead of dividing by zero.
        var pf = bigLosses > 0 ? bigWins / bigLosses : (bigWins > 0 ? 999m : 0m);
        var winRate = (double)winCount / total;
        // The loss side uses the absolute average loss, so EV is win rate times average win minus
        // loss rate times the size of the average loss, in percent.
        var ev = (decimal)winRate * avgWin - (decimal)(1d - winRate) * absLoss;
        return (pf, ev, breakevenWinRate * 100d);
    }

    // ==================== 策略可靠性闭环 ====================

    /// <summary>按策略聚合计算实战可靠性因子，供 v2 评分系统使用。</summary>
    public async Task<List<StrategyReliability>> GetStrategyReliabilityAsync()
    {
        // The stats come from unfiltered data, so every strategy bucket from ComputeStats,
        // including the one for records without a strategy name, gets a factor.
        var stats = await GetStatsAsync();
        var result = new List<StrategyReliability>();
        foreach (var g in stats.ByStrategy)
        {
            // Factors depend only on the bucket's closed count and EV; see
            // ComputeReliabilityFactor for the bounds.
            double factor = ComputeReliabilityFactor(g.ClosedCount, g.ExpectedValue);
            // The 0.999 and 1.001 thresholds keep a factor of exactly 1.0 (fewer than 5 closed
            // trades, or EV of 0) from producing a note, so neutral buckets get an empty string.
            result.Add(new StrategyReliability
            {
                StrategyName = g.Group,
                ClosedCount = g.ClosedCount,
                WinRate = g.WinRate,
                ExpectedValue = g.ExpectedValue,
                BreakevenWinRate = g.BreakevenWinRate,
                ReliabilityFactor = factor,
                ReliabilityNote = factor < 0.999
                    ? $"历史期望值{g.ExpectedValue:F2}% 为负, 评分下调 (胜率{g.WinRate:F0}% < 保本{g.BreakevenWinRate:F0}%)"
                    : factor > 1.001
                    ? $"历史期望值{g.ExpectedValue:F2}% 为正, 评分上调 (胜率{g.WinRate:F0}% > 保本{g.BreakevenWinRate:F0}%)"
                    : "",
            });
        }
        return result;
    }

    // ==================== 计划 vs 实际执行对账 ====================

    /// <summary>
    /// 从数据库拉取信号记录后做【按计划价 vs 实际成交价】执行对账
    /// （实盘交易核心准则：以实际成交计算盈亏，复盘按计划价 vs 实际成交价的偏离）。
    /// GetStatsAsync 的过滤器透传进 SQL 层。
    /// </summary>
    public async Task<ExecutionReconciliationStats> GetExecutionReconciliationAsync(
        string? productId = null, string? direction = null, string? source = null)
    {
        // Same 100000-row cap as GetStatsAsync, so reconciliation only covers the newest 100000
        // matching records.
        var records = await GetRecordsAsync(productId, direction, source, 100000);
        return ComputeReconciliation(records);
    }

    /// <summary>对已加载的记录集做执行对账（实例方法，保持 API ergonomics）。</summary>
    public ExecutionReconciliationStats ComputeReconciliation(List<SignalHistoryRecord> records)
        => ComputeReconciliationCore(records);

    /// <summary>
    /// 计划 vs 实际执行对账 — 纯函数，不依赖数据库，便于单元测试。
    /// 仅统计回填了 PlanEntryPrice 的记录（计划数据积累完后该指标才有意义）。
    /// </summary>
    public static ExecutionReconciliationStats ComputeReconciliationCore(List<SignalHistoryRecord> records)
    {
        // Null or empty input returns a fresh stats object with default counts and rates.
        var stats = new ExecutionReconciliationStats();
        if (records == null || records.Count == 0)
            return stats;

        // Records with PlanEntryPrice 0 have no plan snapshot and are left out of every count and
        // rate below.
        var planned = records.Where(r => r.PlanEntryPrice > 0).ToList();
        stats.TotalPlanned = planned.Count;
        var closed = planned.Where(r => r.IsClosed).ToList();
        stats.PlannedClosed = closed.Count;

        // 逐笔归类执行方式
        foreach (var r in planned)
        {
            // Each planned record is counted in at most one of the three tallies; any other class
            // is counted only in TotalPlanned.
            var cls = ExecutionClassifier.Classify(r);
            switch (cls)
            {
                case ExecutionClassKind.Chased:     stats.ChasedCount++; break;
                case ExecutionClassKind.OnPlan:     stats.OnPlanCount++; break;
                case ExecutionClassKind.BetterPrice: stats.BetterPriceCount++; break;
                // 其他分类不计入任何执行方式计数
            }
        }
        // Chase rate is a percentage of all planned records: 6 chased out of 20 planned gives 30.
        stats.ChasedRate = stats.TotalPlanned > 0 ? (decimal)stats.ChasedCount * 100 / stats.TotalPlanned : 0;

        // 按方式分层 — 仅对已平仓记录计算胜率/EV
        stats.EarlyStopOutCount = closed.Count(r => r.ExitReason == "stop_loss" && r.HoldingDays <= 3);
        // Only closed planned records are grouped here, so TotalCount and ClosedCount are equal
        // and Average cannot meet an empty group.
        stats.ByExecutionClass = closed.GroupBy(ExecutionClassifier.Classify).Select(g =>
        {
            var wins = g.Where(r => r.IsWin).ToList();
            var losses = g.Where(r => !r.IsWin).ToList();
            var avgWin = wins.Count > 0 ? wins.Average(r => r.PnLPercent) : 0m;
            var avgLoss = losses.Count > 0 ? losses.Average(r => r.PnLPercent) : 0m;
            var (pf, ev, bew) = ComputeEdgeMetrics(wins.Count, losses.Count, avgWin, avgLoss);
            // Classes outside the three named kinds share the fallback label from ClassName.
            return new SignalGroupStats
            {
                Group = ClassName(g.Key),
                TotalCount = g.Count(),
                ClosedCount = g.Count(),
                WinCount = wins.Count,
                AvgPnLPercent = g.Average(r => r.PnLPercent),
                TotalPnLPercent = g.Sum(r => r.PnLPercent),
                AvgWinPnLPercent = avgWin,
                AvgLossPnLPercent = avgLoss,
                ProfitFactor = pf,
                ExpectedValue = ev,
                BreakevenWinRate = bew,
            };
        }).OrderByDescending(s => s.ClosedCount).ToList();

        // 便捷胜率字段
        stats.OnPlanWinRate = ClosedWinRate(closed, ExecutionClassKind.OnPlan);
        // Each rate reclassifies the closed list, and returns 0 for a class with no closed
        // records.
        stats.ChasedWinRate = ClosedWinRate(closed, ExecutionClassKind.Chased);
        stats.BetterPriceWinRate = ClosedWinRate(closed, ExecutionClassKind.BetterPrice);

        // The average deviation keeps its sign across all planned records, so good and bad fills
        // can offset each other.
        if (planned.Count > 0)
            stats.AvgDeviationPercent = (decimal)planned.Average(r => ExecutionClassifier.DeviationPercent(r));
        // The chase deviation averages absolute values over chased records only, so it reports the
        // size of the slippage whatever its sign.
        var chasedOnly = planned.Where(r => ExecutionClassifier.Classify(r) == ExecutionClassKind.Chased).ToList();
        if (chasedOnly.Count > 0)
            stats.AvgChaseDeviationPercent = (decimal)chasedOnly.Average(r => Math.Abs(ExecutionClassifier.DeviationPercent(r)));

        stats.Conclusion = BuildReconciliationConclusion(stats);
        return stats;
    }

    /// <summary>已平仓记录中指定「执行方式」的胜率（无样本时返回 0）。</summary>
    private static double ClosedWinRate(List<SignalHistoryRecord> closed, ExecutionClassKind kind)
    {
        // Example: 4 closed records of the kind with 3 wins give 3*100/4 = 75.
        var g = closed.Where(r => ExecutionClassifier.Classify(r) == kind).ToList();
        return g.Count <= 0 ? 0d : g.Count(x => x.IsWin) * 100d / g.Count;
    }

    /// <summary>执行方式枚举 → 中文短标签（对账分层展示用）。</summary>
    private static string ClassName(ExecutionClassKind kind) => kind switch
    {
        ExecutionClassKind.OnPlan => "按计划",
        ExecutionClassKind.Chased => "追价",
        ExecutionClassKind.BetterPrice => "更好价格",
        _ => "无计划",
    };

    /// <summary>
    /// 执行对账复盘结论 — 纯函数。
    /// </summary>
    internal static string BuildReconciliationConclusion(ExecutionReconciliationStats s)
    {
        // Checks run in order and the first match wins; fewer than 10 planned records always
        // yields the insufficient-sample message regardless of the other figures.
        if (s.TotalPlanned < 10)
            return $"计划快照样本不足（{s.TotalPlanned}条 &lt; 10），执行时按计划价记录后继续积累，再评估执行纪律";
        // Example: 12 chased out of 20 planned is a chase rate of 60, above 50, so this branch is
        // chosen.
        if (s.ChasedRate > 50)
            return $"追价率 {s.ChasedRate:F0}%（{s.ChasedCount}/{s.TotalPlanned}），追价平均偏离 {s.AvgChaseDeviationPercent:F2}% — 存在系统性追价，建议挂计划价/等回调再入场";
        // Reached only when chasing is at or below half; it needs at least one chased record and a
        // positive (adverse) average deviation.
        if (s.ChasedCount > 0 && s.AvgDeviationPercent > 0)
            return $"整体入场偏离 +{s.AvgDeviationPercent:F2}%（不利方向），追价未过半但仍有损耗，建议贴近计划价挂单";
        // A zero or negative average deviation means fills were at or better than plan overall.
        if (s.AvgDeviationPercent <= 0 && s.TotalPlanned > 0)
            return $"入场整体好于/贴近计划（平均偏离 {s.AvgDeviationPercent:F2}%），执行纪律良好，按计划价执行有效";
        // Fallback, reached for instance when nothing was chased yet the average deviation is
        // positive.
        return $"样本有限，继续按计划价执行并记录快照";
    }

    /// <summary>
    /// 可靠性因子计算 — 纯函数，便于单元测试。
    ///  • 样本不足 5 笔已平仓 → 1.0（证据不足，不调整）
    ///  • 期望值为正 → min(1 + EV*0.1, 1.15) — 经验越好评分越高、最多 +15%
    ///  • 期望值为负 → max(1 + EV*0.15, 0.70) — 经验不好评分越低、最多 -30%
    /// </summary>
    internal static double ComputeReliabilityFactor(int closedCount, decimal expectedValue)
    {
        // Below 5 closed trades the factor stays 1.0 whatever the EV.
        if (closedCount < 5) return 1.0;
        var ev = (double)expectedValue;
        // Positive EV: EV 0.8 gives 1.08, and EV 2 gives 1.2, which is capped at 1.15.
        if (ev >= 0)
            return Math.Min(1.15, 1.0 + ev * 0.1);
        // Negative EV: EV -1 gives 0.85, and EV -3 gives 0.55, which is floored at 0.7.
        return Math.Max(0.7, 1.0 + ev * 0.15);
    }

    /// <summary>
    /// Columns are looked up by name, so the mapping does not depend on the column order that
    /// SELECT * returns.
    /// </summary>
    private static SignalHistoryRecord ReadRecord(NpgsqlDataReader reader)
    {
        // Columns from the original CREATE TABLE are read directly, while later-added ones go
        // through HasColumn. Nullable text reads as an empty string and nullable numbers as 0,
        // except close price and time, which stay null, and a null is_win reads as false.
        return new SignalHistoryRecord
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            ProductId = reader.GetString(reader.GetOrdinal("product_id")),
            ProductName = reader.IsDBNull(reader.GetOrdinal("product_name")) ? "" : reader.GetString(reader.GetOrdinal("product_name")),
            Direction = reader.GetString(reader.GetOrdinal("direction")),
            Source = reader.IsDBNull(reader.GetOrdinal("source")) ? "" : reader.GetString(reader.GetOrdinal("source")),
            StrategyName = reader.IsDBNull(reader.GetOrdinal("strategy_name")) ? "" : reader.GetString(reader.GetOrdinal("strategy_name")),
            TotalScore = reader.IsDBNull(reader.GetOrdinal("total_score")) ? 0 : (double)reader.GetDecimal(reader.GetOrdinal("total_score")),
            SignalDetail = reader.IsDBNull(reader.GetOrdinal("signal_detail")) ? "" : reader.GetString(reader.GetOrdinal("signal_detail")),
            EntryPrice = reader.IsDBNull(reader.GetOrdinal("entry_price")) ? 0 : reader.GetDecimal(reader.GetOrdinal("entry_price")),
            EntryTime = reader.GetDateTime(reader.GetOrdinal("entry_time")),
            // 新增列 — 用 HasColumn 兼容旧表结构
            StopLossRule = HasColumn(reader, "stop_loss_rule") && !reader.IsDBNull(reader.GetOrdinal("stop_loss_rule")) ? reader.GetString(reader.GetOrdinal("stop_loss_rule")) : "",
            TakeProfitRule = HasColumn(reader, "take_profit_rule") && !reader.IsDBNull(reader.GetOrdinal("take_profit_rule")) ? reader.GetString(reader.GetOrdinal("take_profit_rule")) : "",
            EntryZoneLow = HasColumn(reader, "entry_zone_low") && !reader.IsDBNull(reader.GetOrdinal("entry_zone_low")) ? reader.GetDecimal(reader.GetOrdinal("entry_zone_low")) : 0,
            EntryZoneHigh = HasColumn(reader, "entry_zone_high") && !reader.IsDBNull(reader.GetOrdinal("entry_zone_high")) ? reader.GetDecimal(reader.GetOrdinal("entry_zone_high")) : 0,
            // 交易计划 — 执行对账用（PlanEntryPrice 为 0 表示旧记录无计划快照）
            PlanEntryPrice = HasColumn(reader, "plan_entry_price") && !reader.IsDBNull(reader.GetOrdinal("plan_entry_price")) ? reader.GetDecimal(reader.GetOrdinal("plan_entry_price")) : 0,
            NumericStopLoss = HasColumn(reader, "numeric_stop_loss") && !reader.IsDBNull(reader.GetOrdinal("numeric_stop_loss")) ? reader.GetDecimal(reader.GetOrdinal("numeric_stop_loss")) : 0,
            NumericTakeProfit1 = HasColumn(reader, "numeric_take_profit1") && !reader.IsDBNull(reader.GetOrdinal("numeric_take_profit1")) ? reader.GetDecimal(reader.GetOrdinal("numeric_take_profit1")) : 0,
            MidTermDirection = HasColumn(reader, "mid_term_direction") && !reader.IsDBNull(reader.GetOrdinal("mid_term_direction")) ? reader.GetString(reader.GetOrdinal("mid_term_direction")) : "",
            MidTermScore = HasColumn(reader, "mid_term_score") && !reader.IsDBNull(reader.GetOrdinal("mid_term_score")) ? reader.GetDecimal(reader.GetOrdinal("mid_term_score")) : 0,
            MidTermConfidence = HasColumn(reader, "mid_term_confidence") && !reader.IsDBNull(reader.GetOrdinal("mid_term_confidence")) ? reader.GetString(reader.GetOrdinal("mid_term_confidence")) : "",
            IsClosed = reader.GetBoolean(reader.GetOrdinal("is_closed")),
            ClosePrice = reader.IsDBNull(reader.GetOrdinal("close_price")) ? null : reader.GetDecimal(reader.GetOrdinal("close_price")),
            CloseTime = reader.IsDBNull(reader.GetOrdinal("close_time")) ? null : reader.GetDateTime(reader.GetOrdinal("close_time")),
            ExitReason = reader.IsDBNull(reader.GetOrdinal("exit_reason")) ? "" : reader.GetString(reader.GetOrdinal("exit_reason")),
            PnLPercent = reader.IsDBNull(reader.GetOrdinal("pnl_percent")) ? 0 : reader.GetDecimal(reader.GetOrdinal("pnl_percent")),
            PnLAbsolute = reader.IsDBNull(reader.GetOrdinal("pnl_absolute")) ? 0 : reader.GetDecimal(reader.GetOrdinal("pnl_absolute")),
            NetPnL = HasColumn(reader, "net_pnl") && !reader.IsDBNull(reader.GetOrdinal("net_pnl")) ? reader.GetDecimal(reader.GetOrdinal("net_pnl")) : 0,
            IsWin = !reader.IsDBNull(reader.GetOrdinal("is_win")) && reader.GetBoolean(reader.GetOrdinal("is_win")),
            PositionId = HasColumn(reader, "position_id") && !reader.IsDBNull(reader.GetOrdinal("position_id")) ? reader.GetInt32(reader.GetOrdinal("position_id")) : 0,
            // 实际成交回填列 — 旧库无列时 HasColumn 返回 false，整段为默认值 0
            ActualEntryPrice = HasColumn(reader, "actual_entry_price") && !reader.IsDBNull(reader.GetOrdinal("actual_entry_price"))
                ? reader.GetDecimal(reader.GetOrdinal("actual_entry_price")) : 0,
            ActualEntryTime = HasColumn(reader, "actual_entry_time") && !reader.IsDBNull(reader.GetOrdinal("actual_entry_time"))
                ? reader.GetDateTime(reader.GetOrdinal("actual_entry_time")) : null,
            ActualVolume = HasColumn(reader, "actual_volume") && !reader.IsDBNull(reader.GetOrdinal("actual_volume"))
                ? reader.GetInt32(reader.GetOrdinal("actual_volume")) : 0,
        };
    }

    /// <summary>
    /// 确保 signal_history 表结构已就绪（仅首次实际执行）。
    /// 建表/补列/建索引均为 IF NOT EXISTS，可安全重复。
    /// </summary>
    private static async Task EnsureTableAsync(NpgsqlConnection conn)
    {
        // The flag is static, so one successful run covers every instance and connection in the
        // process.
        if (_schemaReady) return;
        // If the DDL throws, the flag is not set and the next call runs the whole schema step
        // again.
        await EnsureTableCoreAsync(conn);
        // Set only after every statement succeeded; because all statements use IF NOT EXISTS,
        // running them twice from overlapping first calls does no harm.
        _schemaReady = true;
    }

    private static async Task EnsureTableCoreAsync(NpgsqlConnection conn)
    {
        // A freshly created table already contains exit_reason, net_pnl and position_id; the ALTER
        // statements below matter for tables created with fewer columns.
        await using var cmd = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS signal_history (
                id BIGSERIAL PRIMARY KEY,
                product_id VARCHAR(20) NOT NULL,
                product_name VARCHAR(50) DEFAULT '',
                direction VARCHAR(10) NOT NULL,
                source VARCHAR(20) DEFAULT '手动记录',
                strategy_name VARCHAR(100) DEFAULT '',
                total_score DECIMAL(10,2) DEFAULT 0,
                signal_detail TEXT DEFAULT '',
                entry_price DECIMAL(20,4) DEFAULT 0,
                entry_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                is_closed BOOLEAN DEFAULT false,
                close_price DECIMAL(20,4),
                close_time TIMESTAMP,
                exit_reason VARCHAR(20) DEFAULT '',
                pnl_percent DECIMAL(20,4) DEFAULT 0,
                pnl_absolute DECIMAL(20,4) DEFAULT 0,
                net_pnl DECIMAL(20,4) DEFAULT 0,
                is_win BOOLEAN DEFAULT false,
                position_id INT DEFAULT 0
            )", conn);
        await cmd.ExecuteNonQueryAsync();

        // 兼容旧表：补 exit_reason 列（已有表）
        await using var colCmd = new NpgsqlCommand(
            "ALTER TABLE signal_history ADD COLUMN IF NOT EXISTS exit_reason VARCHAR(20) DEFAULT ''", conn);
        // Already-present columns are skipped by IF NOT EXISTS, so this ALTER changes nothing on a
        // table created by the statement above.
        await colCmd.ExecuteNonQueryAsync();

        // 兼容旧表：补充新增列
        foreach (var addCol in new[] {
            "ADD COLUMN IF NOT EXISTS stop_loss_rule TEXT DEFAULT ''",
            "ADD COLUMN IF NOT EXISTS take_profit_rule TEXT DEFAULT ''",
            "ADD COLUMN IF NOT EXISTS entry_zone_low DECIMAL(20,4) DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS entry_zone_high DECIMAL(20,4) DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS plan_entry_price DECIMAL(20,4) DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS numeric_stop_loss DECIMAL(20,4) DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS numeric_take_profit1 DECIMAL(20,4) DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS mid_term_direction VARCHAR(10) DEFAULT ''",
            "ADD COLUMN IF NOT EXISTS mid_term_score DECIMAL(5,1) DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS mid_term_confidence VARCHAR(4) DEFAULT ''",
            "ADD COLUMN IF NOT EXISTS position_id INT DEFAULT 0",
            // 实盘交易核心准则：实际成交价 = 盈亏计算/统计/止盈移位/持仓引用的真实基础
            "ADD COLUMN IF NOT EXISTS actual_entry_price DECIMAL(20,4) DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS actual_entry_time TIMESTAMP",
            "ADD COLUMN IF NOT EXISTS actual_volume INT DEFAULT 0",
            // 净盈亏（扣手续费后的真实收益，复盘 / 闭环统计使用）
            "ADD COLUMN IF NOT EXISTS net_pnl DECIMAL(20,4) DEFAULT 0"
        })
        {
            // Each column is added with its own statement, so the table is altered one column at a
            // time and a failure stops at that column.
            await using var c = new NpgsqlCommand("ALTER TABLE signal_history " + addCol, conn);
            await c.ExecuteNonQueryAsync();
        }

        // Indexes on entry_time, product_id, direction and source match the ORDER BY and filter
        // columns used by GetRecordsAsync and the lookups.
        await using var idx1 = new NpgsqlCommand(
            "CREATE INDEX IF NOT EXISTS idx_signal_history_entry_time ON signal_history(entry_time DESC)", conn);
        await idx1.ExecuteNonQueryAsync();
        await using var idx2 = new NpgsqlCommand(
            "CREATE INDEX IF NOT EXISTS idx_signal_history_product ON signal_history(product_id)", conn);
        await idx2.ExecuteNonQueryAsync();
        await using var idx3 = new NpgsqlCommand(
            "CREATE INDEX IF NOT EXISTS idx_signal_history_direction ON signal_history(direction)", conn);
        await idx3.ExecuteNonQueryAsync();
        await using var idx4 = new NpgsqlCommand(
            "CREATE INDEX IF NOT EXISTS idx_signal_history_source ON signal_history(source)", conn);
        await idx4.ExecuteNonQueryAsync();
    }

    /// <summary>检查结果集中是否包含指定列</summary>
    private static bool HasColumn(NpgsqlDataReader reader, string name)
    {
        // A case-insensitive linear scan over the result's fields; ReadRecord calls it for every
        // guarded column of every row.
        for (int i = 0; i < reader.FieldCount; i++)
            if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}

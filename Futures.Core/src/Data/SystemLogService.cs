/*
 * Reads log entries from the system_logs table and lists the distinct log sources in it. The
 * time-window query adds optional source and level filters and a capped row count, and returns the
 * newest entries first. Each method opens its own connection per call. Each method catches any
 * failure, logs a warning and returns what it has instead of throwing.
 */
using Dapper;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 系统日志查询服务。
/// 支持按日期/来源/级别筛选，限制返回条数。
/// </summary>
public class SystemLogService : ISystemLogService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SystemLog");

    /// <summary>日志级别显示选项（UI下拉用）</summary>
    public static string[] LevelOptions { get; } =
        ["全部级别", "INFO", "WARNING", "ERROR", "CRITICAL", "DEBUG", "TRACE"];

    private readonly IDbConnectionFactory _db;

    public SystemLogService(IDbConnectionFactory db) => _db = db;

    /// <summary>按条件查询系统日志</summary>
    public async Task<List<SystemLogEntry>> QueryAsync(
        DateTime startUtc, DateTime endUtc, string? source, string? level, int limit = 1000)
    {
        var results = new List<SystemLogEntry>();
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // The window is half-open: an entry exactly at endUtc is excluded, so consecutive
            // windows never return it twice.
            var sql = @"
                SELECT id, ts, source, level, category, message, exception
                FROM system_logs
                WHERE ts >= @start AND ts < @end";
            var p = new DynamicParameters();
            p.Add("start", startUtc);
            p.Add("end", endUtc);

            // A null, empty or whitespace source or level means no filter; given values are always
            // bound as parameters.
            if (!string.IsNullOrWhiteSpace(source))
            {
                sql += " AND source = @source";
                p.Add("source", source);
            }
            if (!string.IsNullOrWhiteSpace(level))
            {
                sql += " AND level = @level";
                p.Add("level", level);
            }
            sql += " ORDER BY ts DESC LIMIT @limit";
            // The limit is clamped to 1..5000: a limit of 0 becomes 1, 10000 becomes 5000, and the
            // default 1000 passes unchanged.
            p.Add("limit", Math.Max(1, Math.Min(limit, 5000)));

            var rows = await conn.QueryAsync(sql, p);
            foreach (var row in rows)
            {
                // Null columns fall back to defaults: source "desktop", level "INFO", empty
                // category and message; exception stays null.
                results.Add(new SystemLogEntry
                {
                    Id = (long)row.id,
                    Ts = (DateTime)row.ts,
                    Source = (string)(row.source ?? "desktop"),
                    Level = (string)(row.level ?? "INFO"),
                    Category = (string)(row.category ?? ""),
                    Message = (string)(row.message ?? ""),
                    Exception = row.exception as string
                });
            }
        }
        catch (Exception ex)
        {
            // If mapping fails midway, the rows already added are still returned.
            _logger.LogWarning(ex, "查询系统日志失败: {Msg}", ex.Message);
        }
        return results;
    }

    /// <summary>获取所有不重复的来源名（UI下拉）</summary>
    public async Task<List<string>> GetSourcesAsync()
    {
        var results = new List<string>();
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            var rows = await conn.QueryAsync<string>(
                "SELECT DISTINCT source FROM system_logs ORDER BY source");
            results = rows.AsList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "查询日志来源失败: {Msg}", ex.Message);
        }
        return results;
    }
}

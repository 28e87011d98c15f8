/*
 * Holds a read-only log record shaped for table display, and the contract for fetching such
 * records by a UTC time window, optional source and level filters and a row cap, plus listing
 * known sources. The record's computed properties turn its stored fields into local time text,
 * error and warning flags, and a labelled level badge, which falls back to the info label for any
 * unrecognised level.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using Npgsql;
using Dapper;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Threading.Channels;

namespace Futures.Core.Data
{
    /// <summary>
    /// 系统日志条目
    /// </summary>
    public sealed class SystemLogEntry
    {
        public long Id { get; init; }
        public DateTime Ts { get; init; }
        public string Source { get; init; } = "";
        public string Level { get; init; } = "";       // TRACE / DEBUG / INFO / WARNING / ERROR / CRITICAL
        public string Category { get; init; } = "";
        public string Message { get; init; } = "";
        public string? Exception { get; init; }

        /// <summary>表格列1：时间字符串</summary>
        public string TimeText => Ts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// ERROR and CRITICAL both count as errors; matching is exact and case-sensitive, so
        /// "error" counts as neither.
        /// </summary>
        public bool IsError => Level is "ERROR" or "CRITICAL";
        public bool IsWarning => Level == "WARNING";

        /// <summary>带 emoji 的级别显示</summary>
        public string LevelBadge => Level switch
        {
            "TRACE"   => "🔍 跟踪",
            "DEBUG"   => "🐞 调试",
            "WARNING" => "⚠ 警告",
            "ERROR"   => "❌ 错误",
            "CRITICAL"=> "🚨 严重",
            _         => "ℹ 信息",
        };

        /// <summary>
        /// Gives an empty string for both a null and an empty Exception, so display code never
        /// receives null.
        /// </summary>
        public string ExceptionText => !string.IsNullOrEmpty(Exception) ? Exception! : "";
        public bool HasException => !string.IsNullOrEmpty(Exception);
    }

    public interface ISystemLogService
    {
        Task<List<SystemLogEntry>> QueryAsync(DateTime startUtc, DateTime endUtc,
            string? source, string? level, int limit = 1000);
        Task<List<string>> GetSourcesAsync();
        /// <summary>
        /// The first entry is an all-levels label rather than a stored Level value.
        /// </summary>
        static string[] LevelOptions { get; } = new[] { "全部级别", "INFO", "WARNING", "ERROR", "CRITICAL", "DEBUG", "TRACE" };
    }
}

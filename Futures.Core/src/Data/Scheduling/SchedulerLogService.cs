/*
 * Appends scheduler run records to one JSON file per calendar day under config/scheduler_logs and
 * reads them back. Log rewrites the whole day file under _lock: it loads the existing
 * SchedulerLogDay for the entry's date, appends the entry and serializes everything again. GetLogs
 * returns the entries of a single day. GetAvailableDates lists the days that have a file, newest
 * first. Both turn any failure into an empty list.
 */
namespace Futures.Core.Data.Scheduling;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

/// <summary>调度器执行日志条目</summary>
public class SchedulerLogEntry
{
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonPropertyName("taskName")]
    public string TaskName { get; set; } = "";

    [JsonPropertyName("level")]
    public string Level { get; set; } = "Info";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("durationSeconds")]
    public double? DurationSeconds { get; set; }

    [JsonPropertyName("savedCount")]
    public int? SavedCount { get; set; }

    [JsonPropertyName("isSuccess")]
    public bool? IsSuccess { get; set; }
}

/// <summary>每日日志文件结构</summary>
public class SchedulerLogDay
{
    [JsonPropertyName("date")]
    public string Date { get; set; } = ""; // yyyy-MM-dd

    [JsonPropertyName("entries")]
    public List<SchedulerLogEntry> Entries { get; set; } = new();
}

/// <summary>
/// 调度器日志服务 - 按天存储执行日志到 config/scheduler_logs/ 目录
/// 文件格式: {yyyy-MM-dd}.json
/// </summary>
public class SchedulerLogService : ISchedulerLogService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SchedulerLog");
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _logDir;
    private readonly object _lock = new();

    public SchedulerLogService()
    {
        // The directory is created eagerly, so a failure to create it surfaces from the
        // constructor rather than from Log.
        _logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "scheduler_logs");
        if (!Directory.Exists(_logDir))
            Directory.CreateDirectory(_logDir);
    }

    /// <summary>写入一条日志</summary>
    public void Log(SchedulerLogEntry entry)
    {
        lock (_lock)
        {
            try
            {
                // The file is chosen by the entry's own Timestamp, so an entry stamped just before
                // midnight goes to that day's file even if it is written after midnight.
                var dateStr = entry.Timestamp.ToString("yyyy-MM-dd");
                var filePath = Path.Combine(_logDir, $"{dateStr}.json");

                SchedulerLogDay dayData;
                if (File.Exists(filePath))
                {
                    var existingJson = File.ReadAllText(filePath);
                    // A file containing JSON null starts a fresh day. A file that fails to parse
                    // throws instead, so the entry is dropped and the file is left unchanged.
                    dayData = JsonSerializer.Deserialize<SchedulerLogDay>(existingJson, JsonOptions) ?? new SchedulerLogDay { Date = dateStr };
                }
                else
                {
                    dayData = new SchedulerLogDay { Date = dateStr };
                }

                // Each call rereads and rewrites the full day, so the cost of one write grows with
                // the number of entries already logged that day.
                dayData.Entries.Add(entry);

                var json = JsonSerializer.Serialize(dayData, JsonOptions);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Write error: {Message}", ex.Message);
            }
        }
    }

    /// <summary>查询指定日期的日志</summary>
    public List<SchedulerLogEntry> GetLogs(DateOnly date)
    {
        var dateStr = date.ToString("yyyy-MM-dd");
        var filePath = Path.Combine(_logDir, $"{dateStr}.json");

        try
        {
            if (!File.Exists(filePath))
                return new List<SchedulerLogEntry>();

            var json = File.ReadAllText(filePath);
            var dayData = JsonSerializer.Deserialize<SchedulerLogDay>(json, JsonOptions);
            // Returns the deserialized list itself. A missing file, JSON null and a read error all
            // give an empty list.
            return dayData?.Entries ?? new List<SchedulerLogEntry>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Read error: {Message}", ex.Message);
            return new List<SchedulerLogEntry>();
        }
    }

    /// <summary>获取所有有日志的日期列表</summary>
    public List<DateOnly> GetAvailableDates()
    {
        try
        {
            if (!Directory.Exists(_logDir))
                return new List<DateOnly>();

            var files = Directory.GetFiles(_logDir, "*.json");
            var dates = new List<DateOnly>();

            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Only file names that parse as dates are kept, so other .json files in the folder
                // are ignored.
                if (DateOnly.TryParse(name, out var date))
                    dates.Add(date);
            }

            return dates.OrderByDescending(d => d).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "List dates error: {Message}", ex.Message);
            return new List<DateOnly>();
        }
    }

    /// <summary>获取日志目录路径</summary>
    public string GetLogDirectory() => _logDir;
}

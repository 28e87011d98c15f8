/*
 * Keeps manually entered macro-economic event records in one JSON file under the application's
 * config folder and serves filtered, sorted views of them. Every public call reloads the whole
 * file through LoadStore. Every write loads the store, changes it in memory and rewrites the full
 * file through SaveStore. Deletion is soft: records are flagged, filtered out of reads and kept in
 * the file. Saving derives a surprise score from the forecast and actual strings, and
 * GeneratePendingFromBuiltInAsync builds draft records from the macro calendar without storing
 * them.
 */
using System.Text.Json;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 用户手动宏观录入服务
/// </summary>
public class UserMacroEntryService : IUserMacroEntryService
{
    private static readonly ILogger _logger = Logging.LogManager.CreateLogger("UserMacroEntry");
    /// <summary>
    /// Resolved against the application's base directory rather than the working directory.
    /// </summary>
    private static readonly string StoreDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
    private static readonly string StoreFile = Path.Combine(StoreDir, "macro_manual.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Static, so every instance of the service shares this one lock, just as they share the one
    /// file path.
    /// </summary>
    private static readonly object FileLock = new();
    private readonly IMacroCalendarService _macroCalendarService;

    /// <summary>
    /// Shape of the JSON file: the full record list, soft-deleted records included, plus the time
    /// of the last save.
    /// </summary>
    private class StoreData
    {
        public List<UserMacroEntryRecord> Records { get; set; } = new();
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }

    public UserMacroEntryService(IMacroCalendarService macroCalendarService)
    {
        _macroCalendarService = macroCalendarService;
    }

    private StoreData LoadStore()
    {
        try
        {
            lock (FileLock)
            {
                // A missing file is not an error: the method falls through and returns an empty
                // store, and the first save creates the file.
                if (File.Exists(StoreFile))
                {
                    string json = File.ReadAllText(StoreFile);
                    // A file that holds the JSON literal null also gives an empty store.
                    return JsonSerializer.Deserialize<StoreData>(json) ?? new StoreData();
                }
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure is logged and rethrown, so no later save overwrites the
            // existing file.
            _logger.LogWarning(ex, $"加载失败: {ex.Message}");
            throw;
        }
        return new StoreData();
    }

    private void SaveStore(StoreData store)
    {
        try
        {
            lock (FileLock)
            {
                // CreateDirectory does nothing when the folder exists, so the first save can
                // create the config folder on demand.
                Directory.CreateDirectory(StoreDir);
                // Stamped inside the lock just before serializing, so the LastUpdated value in the
                // file matches this write.
                store.LastUpdated = DateTime.Now;
                var json = JsonSerializer.Serialize(store, JsonOptions);
                File.WriteAllText(StoreFile, json);
            }
        }
        catch (Exception ex)
        {
            // Save failures are logged and rethrown, so callers are told that their change was not
            // written.
            _logger.LogWarning(ex, $"保存失败: {ex.Message}");
            throw;
        }
    }

    public Task<List<UserMacroEntryRecord>> GetAllAsync()
    {
        var store = LoadStore();
        return Task.FromResult(store.Records
            .Where(r => !r.IsDeleted)
            .OrderByDescending(r => r.EventTime)
            .ToList());
    }

    public Task<List<UserMacroEntryRecord>> GetByProductAsync(string productId)
    {
        var store = LoadStore();
        // Only the query is lower-cased; matching depends on Contains over RelevantProductIds as
        // they are stored.
        var pid = productId.ToLowerInvariant();
        // Records with a null or empty product list count as general and are returned for every
        // product.
        return Task.FromResult(store.Records
            .Where(r => !r.IsDeleted)
            .Where(r => r.RelevantProductIds == null || r.RelevantProductIds.Count == 0
                     || r.RelevantProductIds.Contains(pid))
            .OrderByDescending(r => r.EventTime)
            .ToList());
    }

    public Task<List<UserMacroEntryRecord>> GetByDateRangeAsync(DateTime start, DateTime end)
    {
        var store = LoadStore();
        // Both bounds are inclusive, and results run oldest first, unlike GetAllAsync, which
        // returns the newest first.
        return Task.FromResult(store.Records
            .Where(r => !r.IsDeleted && r.EventTime >= start && r.EventTime <= end)
            .OrderBy(r => r.EventTime)
            .ToList());
    }

    public Task<List<UserMacroEntryRecord>> GetByProductAndDateAsync(string productId, DateTime start, DateTime end)
    {
        var store = LoadStore();
        var pid = productId.ToLowerInvariant();
        return Task.FromResult(store.Records
            .Where(r => !r.IsDeleted && r.EventTime >= start && r.EventTime <= end)
            .Where(r => r.RelevantProductIds == null || r.RelevantProductIds.Count == 0
                     || r.RelevantProductIds.Contains(pid))
            .OrderBy(r => r.EventTime)
            .ToList());
    }

    public Task<UserMacroEntryRecord?> GetByIdAsync(string id)
    {
        var store = LoadStore();
        // A soft-deleted record is reported as not found, with null.
        return Task.FromResult(store.Records.FirstOrDefault(r => r.Id == id && !r.IsDeleted));
    }

    public Task SaveAsync(UserMacroEntryRecord record)
    {
        var store = LoadStore();
        record.ModifiedAt = DateTime.Now;

        // 自动计算惊喜因子
        if (record.CanComputeSurprise)
        {
            record.SurpriseScore = ComputeSurpriseScore(record.PreviousValue, record.ForecastValue, record.ActualValue);
        }

        // Upsert by Id: the incoming object replaces the stored one entirely, including its
        // CreatedAt, which is set here only for new records.
        var idx = store.Records.FindIndex(r => r.Id == record.Id);
        if (idx >= 0)
        {
            store.Records[idx] = record;
        }
        else
        {
            record.CreatedAt = DateTime.Now;
            store.Records.Add(record);
        }

        SaveStore(store);
        return Task.CompletedTask;
    }

    public Task SaveBatchAsync(IEnumerable<UserMacroEntryRecord> records)
    {
        var store = LoadStore();
        // One timestamp serves the whole batch, so every record in it shares ModifiedAt and new
        // ones share CreatedAt.
        var now = DateTime.Now;

        foreach (var record in records)
        {
            record.ModifiedAt = now;
            if (record.CanComputeSurprise)
            {
                record.SurpriseScore = ComputeSurpriseScore(record.PreviousValue, record.ForecastValue, record.ActualValue);
            }
            // The search runs over the growing list, so a later duplicate Id in the same batch
            // replaces the record added earlier in it.
            var idx = store.Records.FindIndex(r => r.Id == record.Id);
            if (idx >= 0)
            {
                store.Records[idx] = record;
            }
            else
            {
                record.CreatedAt = now;
                store.Records.Add(record);
            }
        }

        // The file is written once, after all records are merged, so nothing is written if an
        // exception occurs earlier in the loop.
        SaveStore(store);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string id)
    {
        var store = LoadStore();
        // Deleted records match too, and an unknown Id returns without writing the file.
        var record = store.Records.FirstOrDefault(r => r.Id == id);
        if (record != null)
        {
            record.IsDeleted = true;
            record.ModifiedAt = DateTime.Now;
            SaveStore(store);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 获取最近有实际值的记录（用于校准）
    /// </summary>
    public Task<List<UserMacroEntryRecord>> GetRecentWithActualAsync(int daysBack = 7)
    {
        // Counts back from the current moment with no upper bound. For example, daysBack 7 at
        // 10:00 keeps events from 10:00 seven days ago onward, future-dated ones included.
        var cutoff = DateTime.Now.AddDays(-daysBack);
        var store = LoadStore();
        return Task.FromResult(store.Records
            .Where(r => !r.IsDeleted && r.HasActual && r.EventTime >= cutoff)
            .OrderByDescending(r => r.EventTime)
            .ToList());
    }

    /// <summary>
    /// 获取未来的待填充预期记录
    /// </summary>
    public Task<List<UserMacroEntryRecord>> GetPendingForecastAsync(int daysAhead = 7)
    {
        // Keeps records with a forecast but no actual value, dated from now through now plus
        // daysAhead, both ends inclusive.
        var now = DateTime.Now;
        var end = now.AddDays(daysAhead);
        var store = LoadStore();
        return Task.FromResult(store.Records
            .Where(r => !r.IsDeleted && r.HasForecast && !r.HasActual && r.EventTime >= now && r.EventTime <= end)
            .OrderBy(r => r.EventTime)
            .ToList());
    }

    /// <summary>
    /// 从内置宏观日历自动生成待填充记录（仅生成当日尚未录入的事件）
    /// </summary>
    public async Task<List<UserMacroEntryRecord>> GeneratePendingFromBuiltInAsync(DateTime date)
    {
        // Days from today to the target date plus one, so the target day itself is covered, with 1
        // as the minimum. For example, two days ahead gives 3, and yesterday gives 0, which is
        // raised to 1.
        var daysInFuture = Math.Max((date.Date - DateTime.Today).Days + 1, 1);
        // Passes an empty product id, then narrows the calendar result to events on the requested
        // day.
        var calendarEvents = (await _macroCalendarService.GetEventsByProductAsync("", daysInFuture))
            .Where(e => e.EventTime.Date == date.Date)
            .ToList();
        var store = LoadStore();
        // Titles already entered for that day are compared ignoring case, so a calendar event
        // whose title matches one of them in any casing is skipped.
        var existingTitles = store.Records
            .Where(r => !r.IsDeleted && r.EventTime.Date == date.Date && r.Title != null)
            .Select(r => r.Title)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var generated = new List<UserMacroEntryRecord>();
        foreach (var evt in calendarEvents)
        {
            if (!existingTitles.Contains(evt.Title))
            {
                generated.Add(new UserMacroEntryRecord
                {
                    Title = evt.Title,
                    EventTime = evt.EventTime,
                    Importance = evt.Importance,
                    RelevantProductIds = evt.RelevantTags,
                    SourceNote = evt.DataSource,
                    Remark = evt.ImpactHint,
                });
            }
        }

        // The drafts are only returned, never saved; a caller must pass them to SaveAsync or
        // SaveBatchAsync to store them.
        return generated;
    }

    /// <summary>
    /// 惊喜因子计算：
    /// 偏差 = |Actual - Forecast| / |Forecast| * 100
    /// 分档：超出 5% 为 ±3，超出 2% 为 ±2，超出 0.5% 为 ±1，其余为 0（符号取 Actual - Forecast 的方向）
    /// 若 Forecast = 0，按 Actual 的符号返回 ±2 或 0
    /// </summary>
    private static double? ComputeSurpriseScore(string previous, string forecast, string actual)
    {
        // Returns null when either string is empty or not numeric, and SaveAsync stores that null
        // as the score.
        if (string.IsNullOrEmpty(forecast) || string.IsNullOrEmpty(actual)) return null;

        // 尝试解析数值（支持百分比、金额等格式）
        if (!TryParseNumeric(forecast, out double fc) || !TryParseNumeric(actual, out double act))
            return null;

        if (fc == 0)
            return act > 0 ? 2.0 : (act < 0 ? -2.0 : 0);

        // The deviation is taken relative to the forecast's magnitude, so the sign comes only from
        // act minus fc. For example, forecast 4 with actual 4.1 gives about 2.5%, which scores +2,
        // and actual 3.9 scores -2.
        var diffPct = Math.Abs((act - fc) / Math.Abs(fc) * 100.0);
        return diffPct switch
        {
            > 5.0 => Math.Sign(act - fc) * 3.0,    // strong surprise
            > 2.0 => Math.Sign(act - fc) * 2.0,     // moderate surprise
            > 0.5 => Math.Sign(act - fc) * 1.0,     // mild surprise
            _ => 0                                   // in line
        };
    }

    /// <summary>
    /// Strips %, $, the units 亿 and 万, commas and spaces, then parses, so "3.5%" reads as 3.5 and a
    /// unit is dropped rather than applied as a multiplier.
    /// </summary>
    private static bool TryParseNumeric(string value, out double result)
    {
        // 移除百分号、美元符号等常见修饰
        var cleaned = value?.Trim().Replace("%", "").Replace("$", "")
            .Replace("亿", "").Replace("万", "").Replace(",", "").Replace(" ", "");
        // Invariant culture makes "." the decimal separator whatever the machine locale is; a null
        // input leaves cleaned null, and the parse returns false.
        return double.TryParse(cleaned, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out result);
    }
}

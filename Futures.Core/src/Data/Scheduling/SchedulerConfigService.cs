/*
 * Keeps the scheduler's task list in config/scheduler_config.json under the application base
 * directory, loading it, saving it and adding or replacing single tasks. LoadConfig creates the
 * file from CreateDefaultConfig when it is missing. Otherwise it returns the stored tasks, and
 * MergeWithDefaults appends any default task whose Id is absent. Read failures fall back to the
 * defaults instead of throwing. GetTaskConfig and GetAllTaskConfigs reread the file on every call
 * through LoadConfig. The public load, save and update methods hold _lock, and the Internal
 * helpers expect the caller to hold it already.
 */
namespace Futures.Core.Data.Scheduling;

using System.IO;
using System.Text.Json;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

/// <summary>
/// 调度器配置服务 - 从 JSON 文件加载/保存任务配置
/// </summary>
public class SchedulerConfigService : ISchedulerConfigService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SchedulerConfig");
    /// <summary>
    /// Output is indented. The camel-case policy only matters for properties without a
    /// JsonPropertyName attribute, and every property of the config types names itself explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _configDir;
    private readonly string _configPath;
    /// <summary>
    /// This is an instance lock, so it orders file access only among calls on the same
    /// SchedulerConfigService object.
    /// </summary>
    private readonly object _lock = new();

    public SchedulerConfigService()
    {
        // Only the paths are computed here; the config directory is created later, on the first
        // save.
        _configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
        _configPath = Path.Combine(_configDir, "scheduler_config.json");
    }

    /// <summary>加载配置，文件不存在则创建默认配置</summary>
    public SchedulerConfigRoot LoadConfig()
    {
        // The lock is held across the existence check and the default write, so two concurrent
        // first loads cannot both create the file.
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_configPath))
                {
                    var defaultConfig = CreateDefaultConfig();
                    // The unlocked save is used because _lock is already held. Its errors are
                    // logged and swallowed, so the defaults are returned even when the file could
                    // not be written.
                    SaveConfigInternal(defaultConfig);
                    return defaultConfig;
                }

                var json = File.ReadAllText(_configPath);
                var config = JsonSerializer.Deserialize<SchedulerConfigRoot>(json, JsonOptions);
                if (config == null)
                {
                    // Reached when the file holds the JSON literal null. The defaults are returned
                    // unmerged, and the file is not rewritten.
                    _logger.LogWarning("Deserialized null, falling back to default");
                    return CreateDefaultConfig();
                }

                // 合并缺失的新任务（配置文件可能只有部分任务）
                config = MergeWithDefaults(config);
                // The merged list is only returned, never saved here, so the appended defaults
                // reach the file only when a later save writes the whole config.
                return config;
            }
            catch (Exception ex)
            {
                // Any read or parse failure, such as malformed JSON, yields a fresh default config
                // and leaves the unreadable file as it is.
                _logger.LogError(ex, "Load error: {Message}", ex.Message);
                return CreateDefaultConfig();
            }
        }
    }

    /// <summary>保存配置到 JSON 文件</summary>
    public void SaveConfig(SchedulerConfigRoot config)
    {
        lock (_lock)
        {
            // Overwrites the whole file with config. Failures are only logged, so callers get no
            // signal that the save did not happen.
            SaveConfigInternal(config);
        }
    }

    /// <summary>获取单个任务配置</summary>
    public ScheduledTaskConfig? GetTaskConfig(string taskId)
    {
        // Each lookup reloads and merges the file. Ids match case-insensitively and the first
        // match wins, so null means the Id is neither stored nor among the defaults.
        return LoadConfig().Tasks.FirstOrDefault(t =>
            t.Id.Equals(taskId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>获取所有任务配置</summary>
    public List<ScheduledTaskConfig> GetAllTaskConfigs()
    {
        // Returns a new list, so adding or removing items does not affect the service; the task
        // objects come from the fresh load and are held nowhere else.
        return LoadConfig().Tasks.ToList();
    }

    /// <summary>更新或新增任务配置</summary>
    public void UpdateTaskConfig(ScheduledTaskConfig updated)
    {
        lock (_lock)
        {
            // Uses the unmerged load, so an update saves only the tasks already in the file plus
            // this one; missing defaults are still added on the next LoadConfig. If the file cannot
            // be read, the update is not saved and the file is left untouched.
            SchedulerConfigRoot config;
            try
            {
                config = LoadConfigInternal();
            }
            catch
            {
                return;
            }
            // Replaces the first task whose Id matches case-insensitively and keeps its position
            // in the list; an unknown Id is appended at the end.
            var index = config.Tasks.FindIndex(t =>
                t.Id.Equals(updated.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                config.Tasks[index] = updated;
            else
                config.Tasks.Add(updated);
            SaveConfigInternal(config);
        }
    }

    /// <summary>创建默认配置（股票日线行情采集任务）</summary>
    public SchedulerConfigRoot CreateDefaultConfig()
    {
        // Builds new objects on every call, so callers may change the result freely. These twelve
        // tasks are also the set that MergeWithDefaults adds back when one is missing from the
        // file.
        return new SchedulerConfigRoot
        {
            SchedulerEnabled = true,
            Tasks = new List<ScheduledTaskConfig>
            {
                new()
                {
                    Id = "StockDaily",
                    DisplayName = "股票日线行情采集",
                    Enabled = true,
                    RunTimes = new List<string> { "17:00" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "CSharp",
                    Group = "股票",
                    Description = "增量采集所有上市股票的日线行情数据",
                },
                new()
                {
                    Id = "FuturesMapping",
                    DisplayName = "主力合约采集",
                    Enabled = true,
                    RunTimes = new List<string> { "19:00" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "Python",
                    ScriptName = "tq_mapping_pg.py",
                    ScriptArguments = "",
                    TimeoutSeconds = 600,
                    Group = "期货",
                    Description = "天勤主连 API 采集所有期货品种的主力合约映射（写入 fut_mappings）",
                },
                new()
                {
                    Id = "TradingCalendar",
                    DisplayName = "交易日历同步",
                    Enabled = true,
                    RunTimes = new List<string> { "06:00" },
                    RunDays = new List<int> { 0 }, // 每周日
                    TaskType = "Python",
                    ScriptName = "update_calendar.py",
                    ScriptArguments = "",
                    TimeoutSeconds = 600,
                    Group = "期货",
                    Description = "天勤交易日历同步（trading_calendar）：每周日 06:00 回填+前滚，幂等",
                },
                new()
                {
                    Id = "WarehouseReceipt",
                    DisplayName = "仓单数据采集",
                    Enabled = true,
                    RunTimes = new List<string> { "19:00" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "CSharp",
                    Group = "期货",
                    Description = "增量采集所有品种的交易所仓单数据（fut_wsr API）",
                },
                new()
                {
                    Id = "FutHolding",
                    DisplayName = "持仓数据采集",
                    Enabled = true,
                    RunTimes = new List<string> { "19:00" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "CSharp",
                    Group = "期货",
                    Description = "采集所有交易所的期货持仓排名数据（fut_holding API）",
                },
                new()
                {
                    Id = "StockFinancial",
                    DisplayName = "财务指标采集",
                    Enabled = true,
                    RunTimes = new List<string> { "17:00" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "CSharp",
                    Group = "股票",
                    Description = "增量采集上市股票财务指标数据",
                },
                new()
                {
                    Id = "StockIndex",
                    DisplayName = "指数行情采集",
                    Enabled = true,
                    RunTimes = new List<string> { "17:00" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "CSharp",
                    Group = "股票",
                    Description = "采集主要股票指数（上证/深证/创业板/科创50）日线行情",
                },
                new()
                {
                    Id = "StockBasic",
                    DisplayName = "股票列表采集",
                    Enabled = true,
                    RunTimes = new List<string> { "17:00" },
                    RunDays = new List<int>(),
                    TaskType = "CSharp",
                    Group = "股票",
                    Description = "采集全市场股票基本信息（stock_basic API）",
                },
                new()
                {
                    Id = "StockSuspend",
                    DisplayName = "停复牌采集",
                    Enabled = true,
                    RunTimes = new List<string> { "17:00" },
                    RunDays = new List<int>(),
                    TaskType = "CSharp",
                    Group = "股票",
                    Description = "采集当日股票停复牌信息（suspend_d API）",
                },
                new()
                {
                    Id = "daily_update_futures_pg",
                    DisplayName = "期货日线PG更新",
                    Enabled = true,
                    RunTimes = new List<string> { "16:30" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "Python",
                    ScriptName = "daily_update_futures_pg.py",
                    ScriptArguments = "",
                    TimeoutSeconds = 1800,
                    Group = "期货",
                    Description = "期货日线数据增量更新到PostgreSQL",
                },
                new()
                {
                    Id = "daily_update_overseas_pg",
                    DisplayName = "外盘期货日线PG更新",
                    Enabled = true,
                    RunTimes = new List<string> { "06:30" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "Python",
                    ScriptName = "daily_update_overseas_pg.py",
                    ScriptArguments = "",
                    TimeoutSeconds = 1800,
                    Group = "期货",
                    Description = "外盘期货日线数据增量更新到PostgreSQL（UTC交易日，美盘收盘结算后执行）",
                },
                new()
                {
                    Id = "daily_update_options_pg",
                    DisplayName = "期权日线PG更新",
                    Enabled = true,
                    RunTimes = new List<string> { "16:50" },
                    RunDays = new List<int>(), // 每天
                    TaskType = "Python",
                    ScriptName = "daily_update_options_pg.py",
                    ScriptArguments = "",
                    TimeoutSeconds = 1800,
                    Group = "期权",
                    Description = "期权日线数据增量更新到PostgreSQL",
                },
            },
        };
    }

    /// <summary>内部读取（不加锁，供加锁方法调用）</summary>
    private SchedulerConfigRoot LoadConfigInternal()
    {
        // Unlike LoadConfig, this never writes a default file; read errors are logged and rethrown.
        if (!File.Exists(_configPath))
            return CreateDefaultConfig();

        try
        {
            var json = File.ReadAllText(_configPath);
            // A file holding JSON null also yields the defaults, so UpdateTaskConfig then writes
            // the default tasks with the updated one merged in.
            return JsonSerializer.Deserialize<SchedulerConfigRoot>(json, JsonOptions)
                   ?? CreateDefaultConfig();
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown; UpdateTaskConfig catches it and returns without
            // writing anything.
            _logger.LogError(ex, "Load error: {Message}", ex.Message);
            throw;
        }
    }

    /// <summary>内部保存（不加锁）</summary>
    private void SaveConfigInternal(SchedulerConfigRoot config)
    {
        try
        {
            // Creating the directory here lets the first save succeed when config/ does not exist
            // yet.
            if (!Directory.Exists(_configDir))
                Directory.CreateDirectory(_configDir);

            var json = JsonSerializer.Serialize(config, JsonOptions);
            File.WriteAllText(_configPath, json);
            _logger.LogInformation("Saved to {Path}", _configPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Save error: {Message}", ex.Message);
        }
    }

    /// <summary>合并已加载配置与默认配置（补充缺失任务）</summary>
    private SchedulerConfigRoot MergeWithDefaults(SchedulerConfigRoot loaded)
    {
        var defaults = CreateDefaultConfig();
        // SchedulerEnabled always comes from the loaded file, never from the defaults.
        var merged = new SchedulerConfigRoot
        {
            SchedulerEnabled = loaded.SchedulerEnabled,
            Tasks = new List<ScheduledTaskConfig>()
        };

        // 先加载已保存的任务
        foreach (var task in loaded.Tasks)
        {
            // Saved tasks keep their order and their settings, duplicates included, and no default
            // value ever replaces them.
            merged.Tasks.Add(task);
        }

        // 补充遗漏的默认任务（如新增的 StockIndex）
        foreach (var defaultTask in defaults.Tasks)
        {
            // Example: a file holding only StockDaily and stockbasic gets the other ten defaults
            // appended, twelve tasks in all, because the Id check ignores case.
            if (!merged.Tasks.Any(t => t.Id.Equals(defaultTask.Id, StringComparison.OrdinalIgnoreCase)))
            {
                merged.Tasks.Add(defaultTask);
            }
        }

        return merged;
    }
}

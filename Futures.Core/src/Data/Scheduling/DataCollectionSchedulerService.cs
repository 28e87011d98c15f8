/*
 * Runs a set of data-collection tasks on a one-shot timer and on manual demand. The constructor
 * merges the injected tasks with Python tasks built from the loaded config and creates one status
 * record per task. Start arms the timer for the earliest upcoming configured slot. Each firing
 * disarms the timer, runs the tasks whose days and times match that slot one after another, then
 * re-arms it for the next slot, counted from the slot just served. Config is reloaded for every
 * run and every schedule calculation, and each outcome goes both to the logger and to the
 * scheduler log service.
 */
using Futures.Core.Data;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text.Json;

namespace Futures.Core.Data.Scheduling;

/// <summary>
/// 数据采集调度服务
/// </summary>
public class DataCollectionSchedulerService : IDataCollectionSchedulerService, IDisposable
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("DataCollectionSchedulerService");
    /// <summary>
    /// Injected tasks plus Python tasks added in the constructor; each is matched to a config entry
    /// by comparing TaskName with the entry's Id.
    /// </summary>
    private readonly List<ScheduledTaskBase> _tasks;
    /// <summary>
    /// Built once in the constructor with one entry per task, exposed read-only through Tasks, and
    /// changed in place by ExecuteSingleTaskAsync.
    /// </summary>
    private readonly List<ScheduledTaskStatus> _taskStatuses;
    private readonly ISchedulerConfigService _configService;
    private readonly ISchedulerLogService _logService;
    /// <summary>
    /// Fires once (period -1) and is re-armed by hand after each scheduled run; null before Start
    /// and after Stop.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Guards only the check-and-set of IsRunning in Start and Stop, so two concurrent Start calls
    /// cannot both create a timer.
    /// </summary>
    private readonly object _lock = new();
    private bool _disposed;
    /// <summary>The timer was armed for a slot already passed (it went by during the previous run).</summary>
    private bool _overdue;

    public bool IsRunning { get; private set; }
    public DateTime? LastCollectionTime { get; private set; }
    /// <summary>
    /// The slot the timer is armed for; RunScheduledAsync reads it back as the slot being served.
    /// </summary>
    public DateTime? NextScheduledTime { get; private set; }
    /// <summary>
    /// Wraps the live list, so callers see the status objects change while tasks run.
    /// </summary>
    public IReadOnlyList<ScheduledTaskStatus> Tasks => _taskStatuses.AsReadOnly();

    public DataCollectionSchedulerService(
        IEnumerable<ScheduledTaskBase> tasks,
        ISchedulerConfigService configService,
        ISchedulerLogService logService)
    {
        _tasks = tasks.ToList();
        _configService = configService;
        _logService = logService;

        // Add PythonScriptScheduledTask instances for Python-type tasks in config
        var config = _configService.LoadConfig();
        // Only enabled Python-type entries whose Id is not already a TaskName get a task, and the
        // TaskName check is case-sensitive; an entry that is disabled now gets no task even if it
        // is enabled later in config.
        foreach (var taskConfig in config.Tasks)
        {
            if (string.Equals(taskConfig.TaskType, "Python", StringComparison.OrdinalIgnoreCase)
                && taskConfig.Enabled
                && !_tasks.Any(t => t.TaskName == taskConfig.Id))
            {
                // A null script name or argument string becomes empty, and each task gets its own
                // runner.
                var pyTask = new PythonScriptScheduledTask(
                    taskConfig.Id,
                    new PythonScriptRunner(),
                    taskConfig.ScriptName ?? "",
                    taskConfig.ScriptArguments ?? "",
                    taskConfig.TimeoutSeconds);
                _tasks.Add(pyTask);
            }
        }
        // Two tasks with the same TaskName would give two statuses, but ExecuteSingleTaskAsync
        // only ever updates the first of them.
        _taskStatuses = _tasks.Select(t => new ScheduledTaskStatus { TaskName = t.TaskName }).ToList();
    }

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while already running does nothing, so only one timer exists.
            if (IsRunning) return;
            IsRunning = true;
        }

        var nextRun = GetNextRunTime();
        NextScheduledTime = nextRun;
        // Example: started at 15:00 with the next slot at 15:30 gives 1,800,000 ms. A slot that
        // has already passed fires at once and is flagged overdue.
        var delayMs = (nextRun - DateTime.Now).TotalMilliseconds;
        _overdue = delayMs < 0;
        if (delayMs < 0) delayMs = 0;

        Log($"调度器启动，下次执行: {nextRun:yyyy-MM-dd HH:mm:ss}");

        // Uses delayMs as the due time and -1 as the period, so the timer fires once.
        _timer = new System.Threading.Timer(OnTimerElapsed, null, (long)delayMs, -1);
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!IsRunning) return;
            IsRunning = false;
        }

        // A run already in progress keeps going; its finally block sees IsRunning false and does
        // not re-arm the timer.
        _timer?.Change(-1, -1);
        _timer?.Dispose();
        _timer = null;
        Log("调度器已停止");
    }

    public async Task RunOnceAsync()
    {
        Log("手动触发一次全量采集...");
        // Runs every enabled task in sequence, ignoring days and times; a task without a config
        // entry counts as enabled.
        LastCollectionTime = DateTime.Now;
        var config = _configService.LoadConfig();
        foreach (var task in _tasks)
        {
            // The property pattern matches only an entry that exists and is disabled; no entry
            // (null) falls through and the task runs.
            if (config.Tasks.FirstOrDefault(t => t.Id.Equals(task.TaskName, StringComparison.OrdinalIgnoreCase)) is { Enabled: false })
            {
                LogTaskSkipped(task.TaskName, "已禁用");
                continue;
            }
            // Awaited one at a time, so tasks within this call never overlap.
            await ExecuteSingleTaskAsync(task);
        }
        Log("===== 全量采集完成 =====");
    }

    public async Task RunTaskAsync(string taskName)
    {
        // Exact, case-sensitive match on the name. It does not check Enabled, so a disabled task
        // still runs here.
        var task = _tasks.FirstOrDefault(t => t.TaskName == taskName);
        if (task == null)
        {
            Log($"找不到任务: {taskName}");
            return;
        }

        Log($"手动触发单任务: {taskName}", taskName: taskName);
        await ExecuteSingleTaskAsync(task);
    }

    private void OnTimerElapsed(object? state)
    {
        // Keeps the timer idle during the run; RunScheduledAsync re-arms it when the run ends.
        _timer?.Change(-1, -1);
        // Not awaited. Exceptions from the tasks are caught inside RunScheduledAsync, so none
        // reach the timer thread.
        _ = RunScheduledAsync();
    }

    private async Task RunScheduledAsync()
    {
        // A slot that went by during the previous run is served at its own time, and the next slot
        // is sought after this run's slot (or its start), not its end, so a long run skips no slot.
        var started = DateTime.Now;
        var slot = NextScheduledTime ?? started;
        // Example: slot 15:30, and the previous run ended at 15:35, so the timer fired at once
        // with _overdue set; tasks match against 15:30 and the next search starts after 15:30. If
        // the timer fires slightly early (slot > started), from is the slot, so the same slot is
        // not chosen again.
        var from = _overdue || slot > started ? slot : started;
        try
        {
            // When not overdue the actual start time is matched, and IsTimeMatch's one-minute
            // tolerance absorbs timer drift.
            await ExecuteScheduledTasksAsync(_overdue ? slot : started);
        }
        catch (Exception ex)
        {
            Log($"❌ 调度执行异常: {ex.Message}");
        }
        finally
        {
            // After a Stop during the run this is false and the timer stays off.
            if (IsRunning)
            {
                // When from is an overdue slot, the next slot may also be past, giving zero delay
                // and another overdue run, so a backlog of slots is served one by one.
                var nextRun = GetNextRunTime(from);
                NextScheduledTime = nextRun;
                var delayMs = (nextRun - DateTime.Now).TotalMilliseconds;
                _overdue = delayMs < 0;
                if (delayMs < 0) delayMs = 0;
                _timer?.Change((long)delayMs, -1);
                Log($"下次执行: {nextRun:yyyy-MM-dd HH:mm:ss}");
            }
        }
    }

    private async Task ExecuteScheduledTasksAsync(DateTime now)
    {
        // Loaded fresh each time, so config edits take effect at the next slot.
        var config = _configService.LoadConfig();
        // With the master switch off nothing runs, but RunScheduledAsync still re-arms the timer.
        if (!config.SchedulerEnabled) { Log("⏭ 调度器总开关已关闭，跳过定时任务"); return; }
        var matchedTasks = new List<ScheduledTaskBase>();

        foreach (var task in _tasks)
        {
            var taskConfig = config.Tasks.FirstOrDefault(t =>
                t.Id.Equals(task.TaskName, StringComparison.OrdinalIgnoreCase));
            // A task with no config entry runs Monday to Friday between 15:29 and 15:31.
            // GetNextRunTime only looks at config entries, so such a task is reached only when a
            // configured slot or the fallback lands in that window.
            if (taskConfig == null)
            {
                // 默认：15:30 在交易日执行
                if (IsWeekday(now) && now.Hour == 15 && now.Minute >= 29 && now.Minute <= 31)
                    matchedTasks.Add(task);
                else
                {
                    // Inside the window on a weekend the reason is "not a run day"; otherwise it
                    // is "not the default time yet".
                    var skipReason = now.Hour == 15 && now.Minute >= 29 && now.Minute <= 31 ? "不在执行日" : "未到默认时间 15:30";
                    LogTaskSkipped(task.TaskName, skipReason);
                }
                continue;
            }
            if (!taskConfig.Enabled)
            {
                LogTaskSkipped(task.TaskName, "已禁用");
                continue;
            }
            // An empty RunDays list means Monday to Friday; see IsDayMatch.
            if (!IsDayMatch(now, taskConfig.RunDays))
            {
                LogTaskSkipped(task.TaskName, "不在执行日");
                continue;
            }
            if (IsTimeMatch(now, taskConfig.RunTimes))
                matchedTasks.Add(task);
            else
                LogTaskSkipped(task.TaskName, $"未到执行时间（当前 {now:HH:mm}）");
        }

        // LastCollectionTime is only updated when at least one task matched.
        if (matchedTasks.Count == 0) { Log("⏭ 当前时间槽无匹配任务"); return; }

        Log($"===== 开始执行 {matchedTasks.Count} 个定时任务 =====");
        // Records the slot or start time, not the time the run finishes.
        LastCollectionTime = now;
        foreach (var task in matchedTasks)
        {
            await ExecuteSingleTaskAsync(task);
        }
        Log($"===== 定时任务全部完成 ({matchedTasks.Count}/{_tasks.Count}) =====");
    }

    private async Task ExecuteSingleTaskAsync(ScheduledTaskBase task)
    {
        // The constructor gave every task a status, so First finds one; this line runs before the
        // try.
        var status = _taskStatuses.First(s => s.TaskName == task.TaskName);
        status.IsRunning = true;

        var sw = Stopwatch.StartNew();
        Log($"开始执行 {task.TaskName}...", level: "Info", taskName: task.TaskName);
        try
        {
            // A task reports failure through the error string rather than by throwing, and its
            // saved count is still recorded.
            var (saved, error) = await task.ExecuteAsync();
            sw.Stop();
            status.LastRunTime = DateTime.Now;
            status.LastDurationSeconds = sw.Elapsed.TotalSeconds;
            status.LastSavedCount = saved;
            status.IsRunning = false;

            if (error != null)
            {
                status.LastResult = $"❌ 失败: {error}";
                Log($"{task.TaskName} 失败: {error}", "Error", sw.Elapsed.TotalSeconds, saved, false, task.TaskName);
            }
            else
            {
                status.LastResult = $"✅ 成功: 保存 {saved} 条";
                Log($"{task.TaskName} 完成，保存 {saved} 条", "Info", sw.Elapsed.TotalSeconds, saved, true, task.TaskName);
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            // LastSavedCount keeps the previous run's value when the task throws.
            status.LastRunTime = DateTime.Now;
            status.LastDurationSeconds = sw.Elapsed.TotalSeconds;
            status.LastResult = $"❌ 异常: {ex.Message}";
            status.IsRunning = false;
            Log($"{task.TaskName} 异常: {ex.Message}", "Error", sw.Elapsed.TotalSeconds, isSuccess: false, taskName: task.TaskName);
        }
    }

    /// <summary>
    /// Takes the earliest time after <paramref name="after"/> (default now) over all enabled
    /// configured tasks; unparsable time strings are skipped.
    /// </summary>
    private DateTime GetNextRunTime(DateTime? after = null)
    {
        var config = _configService.LoadConfig();
        var now = after ?? DateTime.Now;

        var allCandidates = new List<DateTime>();

        foreach (var taskConfig in config.Tasks)
        {
            // Only enabled config entries add candidates, so tasks without an entry never set the
            // timer themselves.
            if (!taskConfig.Enabled) continue;

            foreach (var timeStr in taskConfig.RunTimes)
            {
                // Unparsable time strings are skipped, the same as in IsTimeMatch.
                if (!TimeSpan.TryParse(timeStr, out var timeSpan)) continue;

                var todayTarget = now.Date.Add(timeSpan);

                // If today's target is still in the future and matches run days
                if (todayTarget > now && IsDayMatch(now, taskConfig.RunDays))
                {
                    // Today's time counts only if it is strictly later than now and today is a run
                    // day. A time equal to now drops to the search below, which keeps a run from
                    // rescheduling its own slot.
                    allCandidates.Add(todayTarget);
                }
                else
                {
                    // Find next occurrence
                    // Search up to 7 days ahead
                    for (int i = 1; i <= 7; i++)
                    {
                        // Example: now Friday 16:00, RunDays empty, time 15:30. Today has passed;
                        // day 1 is Saturday and day 2 is Sunday, both rejected; day 3 gives Monday
                        // 15:30. Seven days cover each weekday once, so no candidate appears only
                        // when RunDays has no value from 0 to 6.
                        var candidate = now.Date.AddDays(i).Add(timeSpan);
                        if (IsDayMatch(candidate, taskConfig.RunDays))
                        {
                            allCandidates.Add(candidate);
                            break;
                        }
                    }
                }
            }
        }

        // Reached when there are no enabled entries, or none has a parsable time on a run day.
        // Example: Saturday 16:00 gives today's 15:30, which has passed, so Sunday, which is
        // skipped, then Monday 15:30.
        if (allCandidates.Count == 0)
        {
            // Fallback: default schedule (next weekday 15:30)
            var fallback = now.Date.AddHours(15).AddMinutes(30);
            if (fallback <= now) fallback = fallback.AddDays(1);
            while (!IsWeekday(fallback)) fallback = fallback.AddDays(1);
            return fallback;
        }

        // The earliest slot over all entries wins.
        return allCandidates.OrderBy(t => t).First();
    }

    private static bool IsWeekday(DateTime dt)
    {
        return dt.DayOfWeek != DayOfWeek.Saturday && dt.DayOfWeek != DayOfWeek.Sunday;
    }

    private static bool IsTimeMatch(DateTime now, List<string> runTimes)
    {
        // Compares minutes of the day and ignores seconds. Example: 15:29:59 gives 929 and a 15:30
        // target gives 930, a difference of 1, so it matches. Midnight does not wrap: 23:59 and
        // 00:00 differ by 1439.
        int nowMinutes = now.Hour * 60 + now.Minute;
        foreach (var timeStr in runTimes)
        {
            if (TimeSpan.TryParse(timeStr, out var timeSpan))
            {
                int targetMinutes = (int)timeSpan.TotalMinutes;
                if (Math.Abs(nowMinutes - targetMinutes) <= 1) // 允许 1 分钟误差
                    return true;
            }
        }
        return false;
    }

    private void LogTaskSkipped(string taskName, string reason)
    {
        // IsSuccess is null, so a skip counts as neither success nor failure; the logger line
        // below leaves out the task name.
        var entry = new SchedulerLogEntry
        {
            Timestamp = DateTime.Now,
            TaskName = taskName,
            Level = "Skipped",
            Message = $"⏭ 跳过执行: {reason}",
            IsSuccess = null
        };
        _logService.Log(entry);
        _logger.LogInformation($"[{DateTime.Now:HH:mm:ss}] ⏭ {reason}");
    }

    /// <summary>
    /// Day numbers follow DayOfWeek, with Sunday = 0 through Saturday = 6; an empty list means
    /// Monday to Friday.
    /// </summary>
    private static bool IsDayMatch(DateTime dt, List<int> runDays)
    {
        if (runDays.Count == 0) return IsWeekday(dt);
        return runDays.Contains((int)dt.DayOfWeek);
    }

    /// <summary>
    /// Tasks without a name log under "Scheduler"; the logger and the log service each take their
    /// own timestamp.
    /// </summary>
    private void Log(string message, string level = "Info",
        double? durationSeconds = null, int? savedCount = null, bool? isSuccess = null, string taskName = "Scheduler")
    {
        _logger.LogInformation($"[{DateTime.Now:HH:mm:ss}] {message}");
        _logService.Log(new SchedulerLogEntry
        {
            Timestamp = DateTime.Now,
            TaskName = taskName,
            Level = level,
            Message = message,
            DurationSeconds = durationSeconds,
            SavedCount = savedCount,
            IsSuccess = isSuccess
        });
    }

    public void Dispose()
    {
        // Repeated calls do nothing, and Stop itself does nothing when the scheduler is not
        // running.
        if (_disposed) return;
        _disposed = true;
        Stop();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// 调度任务状态
/// </summary>
public class ScheduledTaskStatus
{
    /// <summary>
    /// Set once when the status is created; the other fields are overwritten on each run of the
    /// task.
    /// </summary>
    public string TaskName { get; init; } = "";
    public bool IsRunning { get; set; }
    public DateTime? LastRunTime { get; set; }
    public string? LastResult { get; set; }
    public double? LastDurationSeconds { get; set; }
    public int? LastSavedCount { get; set; }
}

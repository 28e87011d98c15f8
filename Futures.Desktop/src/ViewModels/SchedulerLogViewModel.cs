/*
 * Shows one day's scheduler log entries with task and level filters. The constructor starts
 * LoadDatesAsync, which fills AvailableDates from ISchedulerLogService and selects the first date.
 * Changing the date starts LoadLogsAsync, which reads that day's entries, builds the task filter
 * list, resets both filters and caches the raw entries in _allEntries. ApplyFilters then copies
 * the matching entries, ordered by time, into LogEntries and updates HasData and StatusText.
 * Collection changes are made through the WPF application dispatcher.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Logging;
using Futures.Core.Data.Scheduling;
using Futures.Core.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

public class SchedulerLogViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SchedulerLogVM");

    private readonly ISchedulerLogService _logService;
    private readonly ISchedulerConfigService _configService;

    public ObservableCollection<DateOnly> AvailableDates { get; } = new();
    public ObservableCollection<string> TaskNames { get; } = new();
    public ObservableCollection<SchedulerLogItem> LogEntries { get; } = new();

    private DateOnly _selectedDate;
    public DateOnly SelectedDate
    {
        get => _selectedDate;
        set
        {
            // Only an actual change starts a reload. It is not awaited, so failures show up only
            // through StatusText and the logger.
            if (SetProperty(ref _selectedDate, value))
                _ = LoadLogsAsync();
        }
    }

    private string? _selectedTaskFilter;
    public string? SelectedTaskFilter
    {
        get => _selectedTaskFilter;
        set
        {
            // A filter change re-filters the cached _allEntries in memory without calling the log
            // service again.
            if (SetProperty(ref _selectedTaskFilter, value))
                ApplyFilters();
        }
    }

    private string? _selectedLevelFilter;
    public string? SelectedLevelFilter
    {
        get => _selectedLevelFilter;
        set
        {
            if (SetProperty(ref _selectedLevelFilter, value))
                ApplyFilters();
        }
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private bool _hasData;
    public bool HasData
    {
        get => _hasData;
        set => SetProperty(ref _hasData, value);
    }

    private string _logDirectory = "";
    public string LogDirectory
    {
        get => _logDirectory;
        set => SetProperty(ref _logDirectory, value);
    }

    /// <summary>
    /// Holds the unfiltered entries of the selected date. LoadLogsAsync replaces the list whole,
    /// and ApplyFilters reads it.
    /// </summary>
    private System.Collections.Generic.List<SchedulerLogEntry> _allEntries = new();

    public DelegateCommand RefreshCommand { get; }

    public SchedulerLogViewModel(ISchedulerLogService logService, ISchedulerConfigService configService)
    {
        _logService = logService;
        _configService = configService;

        // Refresh reloads the date list, which reselects the first available date, so a date the
        // user picked further down the list is replaced.
        RefreshCommand = new DelegateCommand(async () => await LoadDatesAsync());

        LogDirectory = _logService.GetLogDirectory();
        _ = LoadDatesAsync();
    }

    private async System.Threading.Tasks.Task LoadDatesAsync()
    {
        IsLoading = true;
        StatusText = "正在加载日志列表...";

        try
        {
            // The dates are read on the calling thread. Only the collection changes are marshalled
            // to the dispatcher.
            var dates = _logService.GetAvailableDates();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                AvailableDates.Clear();
                foreach (var d in dates)
                    AvailableDates.Add(d);

                // Assigning the same date as before raises no change, so the logs are reloaded
                // explicitly in that case.
                if (AvailableDates.Count > 0)
                {
                    if (SelectedDate == AvailableDates[0])
                        _ = LoadLogsAsync();
                    else
                        SelectedDate = AvailableDates[0];
                }
                else
                {
                    StatusText = "暂无日志记录";
                    HasData = false;
                }
            });
        }
        catch (Exception ex)
        {
            StatusText = "加载日志列表失败: " + ex.Message;
            _logger.LogError(ex, "LoadDates error: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async System.Threading.Tasks.Task LoadLogsAsync()
    {
        IsLoading = true;
        StatusText = $"正在加载 {SelectedDate:yyyy-MM-dd} 的日志...";

        try
        {
            var entries = _logService.GetLogs(SelectedDate);

            // Load task names from config for filter dropdown
            var taskConfig = _configService.LoadConfig();
            // The union keeps a configured task in the filter even on a day it logged nothing. It
            // also keeps a task name that appears only in the entries.
            var allTaskNames = new HashSet<string>(entries.Select(e => e.TaskName).Distinct());
            foreach (var t in taskConfig.Tasks)
                allTaskNames.Add(t.Id);

            var sortedNames = allTaskNames.OrderBy(n => n).ToList();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                TaskNames.Clear();
                // This sentinel is always the first choice, and ApplyFilters treats it, like
                // "全部级别", as no filter.
                TaskNames.Add("全部任务");
                foreach (var name in sortedNames)
                    TaskNames.Add(name);

                // The setters call ApplyFilters only on a change, and when they do, they still see
                // the previous entries. The explicit call below is what filters the newly loaded
                // ones.
                SelectedTaskFilter = "全部任务";
                SelectedLevelFilter = "全部级别";
                _allEntries = entries;
                ApplyFilters();
            });
        }
        catch (Exception ex)
        {
            StatusText = "加载日志失败: " + ex.Message;
            _logger.LogError(ex, "LoadLogs error: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A null, empty or sentinel selection skips that filter. Otherwise TaskName and Level must
    /// match exactly, and LogEntries is rebuilt from scratch each time.
    /// </summary>
    private void ApplyFilters()
    {
        var filtered = _allEntries.AsEnumerable();

        if (!string.IsNullOrEmpty(SelectedTaskFilter) && SelectedTaskFilter != "全部任务")
            filtered = filtered.Where(e => e.TaskName == SelectedTaskFilter);

        if (!string.IsNullOrEmpty(SelectedLevelFilter) && SelectedLevelFilter != "全部级别")
            filtered = filtered.Where(e => e.Level == SelectedLevelFilter);

        var sorted = filtered.OrderBy(e => e.Timestamp).ToList();

        LogEntries.Clear();
        foreach (var entry in sorted)
        {
            LogEntries.Add(new SchedulerLogItem
            {
                Timestamp = entry.Timestamp,
                TaskName = entry.TaskName,
                Level = entry.Level,
                Message = entry.Message,
                DurationSeconds = entry.DurationSeconds,
                SavedCount = entry.SavedCount,
                IsSuccess = entry.IsSuccess,
            });
        }

        // The status compares the unfiltered total with the rows shown. For example, 50 entries
        // with 3 errors and "Error" selected shows 共 50 条, 筛选后 3 条, while a day with no entries
        // shows the empty message.
        HasData = LogEntries.Count > 0;
        var total = _allEntries.Count;
        var filteredCount = LogEntries.Count;
        StatusText = total > 0
            ? $"{SelectedDate:yyyy-MM-dd} 共 {total} 条日志, 筛选后 {filteredCount} 条"
            : $"{SelectedDate:yyyy-MM-dd} 暂无日志";
    }
}

/// <summary>
/// View model for a single log entry, bindable in ListView.
/// </summary>
public class SchedulerLogItem
{
    public DateTime Timestamp { get; init; }
    public string TaskName { get; init; } = "";
    public string Level { get; init; } = "Info";
    public string Message { get; init; } = "";
    public double? DurationSeconds { get; init; }
    public int? SavedCount { get; init; }
    public bool? IsSuccess { get; init; }

    /// <summary>
    /// All display helpers are derived from init-only values, so they never change after
    /// construction.
    /// </summary>
    public string TimeText => Timestamp.ToString("HH:mm:ss");
    /// <summary>
    /// Any level other than Error, Warning or Skipped, including unknown values, shows the info
    /// badge.
    /// </summary>
    public string LevelBadge => Level switch
    {
        "Error" => "❌ 错误",
        "Warning" => "⚠ 警告",
        "Skipped" => "⏭ 跳过",
        _ => "ℹ 信息",
    };
    /// <summary>
    /// The duration is formatted to one decimal place, so 12.34 becomes "12.3s". Missing counts and
    /// durations show as empty text.
    /// </summary>
    public string DurationText => DurationSeconds.HasValue ? $"{DurationSeconds:F1}s" : "";
    public string SavedText => SavedCount.HasValue ? $"保存 {SavedCount} 条" : "";
    public bool IsError => Level == "Error";
    public bool IsWarning => Level == "Warning";
    public bool IsSkipped => Level == "Skipped";
}

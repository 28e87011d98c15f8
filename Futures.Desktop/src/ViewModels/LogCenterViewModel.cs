/*
 * Lets the user browse system log entries by local date range, source and level, passing the query
 * to ISystemLogService and showing up to 1000 results. Construction runs RefreshAllAsync once,
 * which loads the source list and then the entries, and each filter setter starts LoadLogsAsync on
 * its own. Every load takes a new number from _loadVersion. Only the load holding the latest
 * number may replace LogEntries, set the failure text or clear IsLoading, so overlapping loads
 * never leave stale results on screen.
 */
using Futures.Core.Data;
using Futures.Core.Logging;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 日志中心 ViewModel：按日期、来源、级别查询系统日志。
/// 查询与数据访问抽到 <see cref="ISystemLogService"/> 契约，
/// ViewModel 只负责状态管理和 UI 绑定。
/// </summary>
public class LogCenterViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("LogCenterVM");

    private readonly ISystemLogService _logService;

    /// <summary>
    /// Each LoadLogsAsync call increments this atomically, and a load whose number is no longer
    /// current discards its results. For example, if load 1 is still waiting when load 2 starts,
    /// load 1 returns, sees 2 and changes nothing.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// With the defaults the range covers eight calendar days: from local midnight seven days ago
    /// up to, but not including, the midnight after today.
    /// </summary>
    private DateTime _startDate = DateTime.Today.AddDays(-7);
    public DateTime StartDate
    {
        get => _startDate;
        // Every change to a filter starts a new query without awaiting it; overlapping queries
        // can finish in any order, but only the most recently started one updates the list.
        set { if (SetProperty(ref _startDate, value)) LoadLogsAsync(); }
    }

    private DateTime _endDate = DateTime.Today;
    public DateTime EndDate
    {
        get => _endDate;
        set { if (SetProperty(ref _endDate, value)) LoadLogsAsync(); }
    }

    private string _sourceFilter = "全部来源";
    public string SourceFilter
    {
        get => _sourceFilter;
        set { if (SetProperty(ref _sourceFilter, value)) LoadLogsAsync(); }
    }

    private string _levelFilter = "全部级别";
    public string LevelFilter
    {
        get => _levelFilter;
        set { if (SetProperty(ref _levelFilter, value)) LoadLogsAsync(); }
    }

    public ObservableCollection<string> Sources { get; } = new();
    public ObservableCollection<SystemLogEntry> LogEntries { get; } = new();
    public string[] LevelOptions { get; } = SystemLogService.LevelOptions;

    private string _statusText = "就绪";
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

    public DelegateCommand RefreshCommand { get; }

    public LogCenterViewModel(ISystemLogService logService)
    {
        _logService = logService;

        RefreshCommand = new DelegateCommand(async () => await RefreshAllAsync());

        // 页面打开即刷新
        _ = RefreshAllAsync();
    }

    /// <summary>同时刷新来源列表和日志</summary>
    private async System.Threading.Tasks.Task RefreshAllAsync()
    {
        await LoadSourcesAsync();
        await LoadLogsAsync();
    }

    /// <summary>加载来源列表</summary>
    private async System.Threading.Tasks.Task LoadSourcesAsync()
    {
        try
        {
            var sources = await _logService.GetSourcesAsync();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Sources.Clear();
                Sources.Add("全部来源");
                foreach (var s in sources)
                    Sources.Add(s);
                // If the selected source is missing from the new list, falling back to the
                // sentinel starts another load through the setter. The load that RefreshAllAsync
                // starts next supersedes it through the version check.
                if (SourceFilter != "全部来源" && !Sources.Contains(SourceFilter))
                    SourceFilter = "全部来源";
            });
        }
        catch (Exception ex)
        {
            // Failures here are only logged, and the previous source list stays in place.
            _logger.LogWarning(ex, "加载日志来源失败: {Msg}", ex.Message);
        }
    }

    /// <summary>
    /// 组合查询条件（日期区间、来源、级别），交给 Service 层查询日志。
    /// </summary>
    private async System.Threading.Tasks.Task LoadLogsAsync()
    {
        var version = System.Threading.Interlocked.Increment(ref _loadVersion);
        IsLoading = true;
        StatusText = $"正在加载 {StartDate:yyyy-MM-dd} ~ {EndDate:yyyy-MM-dd} 的日志...";
        try
        {
            // StartDate/EndDate 是本地日期，先换算成本地日界对应的 UTC 闭开区间
            var from = ToUtcBoundary(StartDate.Date);
            // Adding a day to EndDate makes the upper bound exclusive, so the whole end date is
            // included.
            var to = ToUtcBoundary(EndDate.Date.AddDays(1));
            // The sentinel strings mean no filter and are passed to the service as null.
            var source = SourceFilter == "全部来源" ? null : SourceFilter;
            var level = LevelFilter == "全部级别" ? null : LevelFilter;

            var entries = await _logService.QueryAsync(from, to, source, level, 1000);

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (version != System.Threading.Volatile.Read(ref _loadVersion)) return;
                LogEntries.Clear();
                foreach (var e in entries)
                    LogEntries.Add(e);
                HasData = entries.Count > 0;
                StatusText = $"{StartDate:yyyy-MM-dd} ~ {EndDate:yyyy-MM-dd} 共 {entries.Count} 条日志"
                    + (source != null || level != null ? "（已筛选）" : "");
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "加载日志失败: {Msg}", ex.Message);
            if (version == System.Threading.Volatile.Read(ref _loadVersion))
                StatusText = $"加载日志失败: {ex.Message}";
        }
        finally
        {
            if (version == System.Threading.Volatile.Read(ref _loadVersion))
                IsLoading = false;
        }
    }

    /// <summary>本地时间日界 → UTC 时间点（闭开区间起点）</summary>
    private static DateTime ToUtcBoundary(DateTime local)
    {
        // Uses the local offset in effect on that date, so daylight-saving changes are respected.
        // At UTC+8, local midnight becomes 16:00 UTC of the previous day.
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).UtcDateTime;
    }
}

/*
 * Backs a page that edits scheduled task settings. The constructor loads the stored config through
 * ISchedulerConfigService into SchedulerTaskConfigItem rows, showing run times and run days as
 * editable text. Saving parses that text back into lists, builds a SchedulerConfigRoot and writes
 * it. Resetting writes the service's default config and then reloads. IsLoading is raised around
 * each operation and disables both commands while true, and StatusText reports progress or the
 * exception message.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using Futures.Core.Data.Scheduling;
using Futures.Core.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

public class SchedulerConfigViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SchedulerConfig");

    private readonly ISchedulerConfigService _configService;

    public ObservableCollection<SchedulerTaskConfigItem> Tasks { get; } = new();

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

    public DelegateCommand SaveCommand { get; }
    public DelegateCommand ResetDefaultsCommand { get; }

    public SchedulerConfigViewModel(ISchedulerConfigService configService)
    {
        _configService = configService;

        // CanExecute is re-evaluated whenever IsLoading changes, so both commands are disabled
        // while a load, save or reset is running.
        SaveCommand = new DelegateCommand(OnSave, () => !IsLoading)
            .ObservesProperty(() => IsLoading);
        ResetDefaultsCommand = new DelegateCommand(OnResetDefaults, () => !IsLoading)
            .ObservesProperty(() => IsLoading);

        // Loading runs synchronously during construction. A failing service leaves Tasks empty and
        // puts the message in StatusText instead of throwing out of the constructor.
        LoadConfig();
    }

    private void LoadConfig()
    {
        IsLoading = true;
        StatusText = "正在加载调度配置...";

        try
        {
            var config = _configService.LoadConfig();
            // Clearing first makes a reload after a reset replace the rows instead of appending to
            // them.
            Tasks.Clear();
            foreach (var task in config.Tasks)
            {
                // Run times are joined with ", " and run days go through FormatRunDays, so the
                // text can be read back by ParseRunTimes and ParseRunDays. Null script name, group
                // and description become empty strings for binding.
                Tasks.Add(new SchedulerTaskConfigItem
                {
                    Id = task.Id,
                    DisplayName = task.DisplayName,
                    IsEnabled = task.Enabled,
                    RunTimesText = string.Join(", ", task.RunTimes),
                    RunDaysText = FormatRunDays(task.RunDays),
                    TaskType = task.TaskType,
                    ScriptName = task.ScriptName ?? "",
                    Group = task.Group ?? "",
                    Description = task.Description ?? "",
                });
            }
            StatusText = $"已加载 {Tasks.Count} 个任务配置";
        }
        catch (Exception ex)
        {
            StatusText = "加载失败: " + ex.Message;
            _logger.LogError(ex, "Load error: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Writes every row back; the scheduler's global switch and the fields this page does not edit
    /// keep the values the saved file holds.
    /// </summary>
    private void OnSave()
    {
        IsLoading = true;
        StatusText = "正在保存...";

        try
        {
            // The file is reread so values this page cannot show are carried over. Per-task fields
            // are matched by Id, so a row whose Id is not in the file gets null script arguments.
            var saved = _configService.LoadConfig();
            // The row order in Tasks becomes the task order in the written config.
            var config = new SchedulerConfigRoot
            {
                SchedulerEnabled = saved.SchedulerEnabled,
                Tasks = Tasks.Select(item => new ScheduledTaskConfig
                {
                    Id = item.Id,
                    DisplayName = item.DisplayName,
                    Enabled = item.IsEnabled,
                    RunTimes = ParseRunTimes(item.RunTimesText),
                    RunDays = ParseRunDays(item.RunDaysText),
                    TaskType = item.TaskType,
                    ScriptName = string.IsNullOrEmpty(item.ScriptName) ? null : item.ScriptName,
                    Group = string.IsNullOrEmpty(item.Group) ? null : item.Group,
                    Description = string.IsNullOrEmpty(item.Description) ? null : item.Description,
                    // Not edited on this page: kept as saved (a script's timeout would otherwise
                    // fall back to the 120 s default).
                    ScriptArguments = saved.Tasks.Find(t => t.Id == item.Id)?.ScriptArguments,
                    TimeoutSeconds = saved.Tasks.Find(t => t.Id == item.Id)?.TimeoutSeconds ?? 120,
                }).ToList()
            };

            _configService.SaveConfig(config);
            StatusText = $"✅ 配置已保存 ({Tasks.Count} 个任务)";
        }
        catch (Exception ex)
        {
            StatusText = "保存失败: " + ex.Message;
            _logger.LogError(ex, "Save error: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void OnResetDefaults()
    {
        IsLoading = true;
        StatusText = "正在重置为默认配置...";

        try
        {
            var defaultConfig = _configService.CreateDefaultConfig();
            _configService.SaveConfig(defaultConfig);
            // LoadConfig clears IsLoading in its own finally and sets its own count message, which
            // the next line then overwrites. Unsaved edits in the grid are discarded, since the
            // defaults were written first.
            LoadConfig();
            StatusText = "✅ 已重置为默认配置";
        }
        catch (Exception ex)
        {
            StatusText = "重置失败: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// An empty list is shown as the workday hint text. Numbers 0 to 6 map to 周 plus a day
    /// character, with 0 as Sunday: for example, [1, 3] becomes "周一, 周三". Out-of-range numbers are
    /// shown as plain digits.
    /// </summary>
    private static string FormatRunDays(List<int> runDays)
    {
        if (runDays.Count == 0)
            return "1-5 (工作日)";
        var dayNames = new[] { "日", "一", "二", "三", "四", "五", "六" };
        return string.Join(", ", runDays.Select(d => d >= 0 && d <= 6 ? $"周{dayNames[d]}" : d.ToString()));
    }

    /// <summary>
    /// Blank text falls back to a single 15:30 entry. Otherwise the text is split on ASCII and
    /// full-width commas and semicolons, trimmed, and stripped of empties and duplicates, then
    /// sorted as strings. For example, " 09:00，15:30, 09:00" becomes ["09:00", "15:30"]. Entries
    /// are not checked to be valid times.
    /// </summary>
    private static List<string> ParseRunTimes(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string> { "15:30" };
        return text.Split(new[] { ',', '，', ';', '；' })
            .Select(t => t.Trim())
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct()
            .OrderBy(t => t)
            .ToList();
    }

    /// <summary>
    /// Blank text gives an empty list. Each piece is read as a number from 0 to 6, as 周 followed by
    /// a day character, or as a numeric range a-b clipped to 0 to 6, and anything else is skipped.
    /// The result is distinct and ascending: for example, "周五, 1-3, 3" gives [1, 2, 3, 5].
    /// </summary>
    private static List<int> ParseRunDays(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<int>();
        var days = new List<int>();
        foreach (var part in text.Split(new[] { ',', '，', ';', '；' }))
        {
            var trimmed = part.Trim();
            if (int.TryParse(trimmed, out var day))
            {
                if (day >= 0 && day <= 6)
                    days.Add(day);
            }
            else if (trimmed.Length == 2 && trimmed[0] == '周' && "日一二三四五六".IndexOf(trimmed[1]) >= 0)
            {
                days.Add("日一二三四五六".IndexOf(trimmed[1]));
            }
            else if (trimmed.Contains('-'))
            {
                // The hint text "1-5 (工作日)" reaches this branch and yields nothing, because "5
                // (工作日)" fails int parsing. That is how an untouched empty list saves back as
                // empty.
                var rangeParts = trimmed.Split('-');
                if (rangeParts.Length == 2 &&
                    int.TryParse(rangeParts[0], out var start) &&
                    int.TryParse(rangeParts[1], out var end))
                {
                    // A reversed range such as 5-1 adds nothing, because the loop body never runs.
                    for (int d = start; d <= end; d++)
                    {
                        if (d >= 0 && d <= 6)
                            days.Add(d);
                    }
                }
            }
        }
        return days.Distinct().OrderBy(d => d).ToList();
    }
}

/// <summary>
/// Editable task configuration item for ListView binding.
/// </summary>
public class SchedulerTaskConfigItem : BindableBase
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";

    private bool _isEnabled = true;
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    /// <summary>
    /// These defaults match the text FormatRunDays and ParseRunTimes use for empty data.
    /// </summary>
    private string _runTimesText = "15:30";
    public string RunTimesText
    {
        get => _runTimesText;
        set => SetProperty(ref _runTimesText, value);
    }

    private string _runDaysText = "1-5 (工作日)";
    public string RunDaysText
    {
        get => _runDaysText;
        set => SetProperty(ref _runDaysText, value);
    }

    public string TaskType { get; set; } = "CSharp";
    public string ScriptName { get; set; } = "";
    public string Group { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>
    /// Both badges are computed from TaskType, which raises no change notification, so they reflect
    /// the value set when the row was built.
    /// </summary>
    public bool IsPythonType => TaskType == "Python";
    public string TaskTypeBadge => TaskType == "Python" ? "🐍 Python" : "⚙ C#";
}

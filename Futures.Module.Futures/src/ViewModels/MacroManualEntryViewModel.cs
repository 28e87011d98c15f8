/*
 * Drives a screen for entering macro event values by hand (previous, forecast, actual), either for
 * one product around a date or for all products on a single day. Changing the mode, the selected
 * product or the filter date reloads the entry list. Each reload then refreshes the product's
 * weights, the upcoming-event task list and the score preview. These refresh methods read the
 * shared mode and product state through CurrentProductId. Commands generate pending entries from
 * the built-in calendar, save every entry that has at least one value, delete entries and set up
 * default weights, and each reports its progress through StatusText. Loads started from setters
 * and the constructor are not awaited, so their work can interleave.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Module.Futures.ViewModels;

/// <summary>录入时间轴视图模型 — 按日批量操作 + 生成待录入</summary>
public class MacroManualEntryViewModel : BindableBase
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger =
        LogManager.CreateLogger("MacroManualEntry");
    private readonly IUserMacroEntryService _entryService;
    private readonly IMacroScoreEngine _scoreEngine;
    private readonly IProductMacroWeightService _weightService;
    private readonly IMacroCalendarService _macroCalendarService;

    public MacroManualEntryViewModel(
        IUserMacroEntryService entryService,
        IMacroScoreEngine scoreEngine,
        IProductMacroWeightService weightService,
        IMacroCalendarService macroCalendarService)
    {
        _entryService = entryService;
        _scoreEngine = scoreEngine;
        _weightService = weightService;
        _macroCalendarService = macroCalendarService;

        // 命令
        GeneratePendingCommand = new DelegateCommand(async () => await OnGeneratePendingAsync());
        // Each handler catches its own exceptions and reports them in StatusText, because the
        // command does not await the async lambda.
        SaveAllCommand = new DelegateCommand(async () => await OnSaveAllAsync());
        DeleteEntryCommand = new DelegateCommand<UserMacroEntryRecord>(async record => await OnDeleteEntryAsync(record));
        InitWeightsCommand = new DelegateCommand(async () => await OnInitWeightsAsync());
        ToggleModeCommand = new DelegateCommand(OnToggleMode);

        // 构建品种列表（按交易所排序）
        var productIds = ProductChineseName.GetAllProductIds()
            .OrderBy(x => ProductChineseName.GetExchangeSortOrder(x))
            .ThenBy(x => x)
            .ToList();
        // Products are ordered by exchange sort order and then by id. Each option is labelled with
        // the exchange short label only.
        foreach (var id in productIds)
        {
            var shortLabel = ProductChineseName.GetExchangeShortLabel(id);
            ProductOptions.Add(new ProductOptionItem
            {
                ProductId = id,
                DisplayLabel = shortLabel
            });
        }

        // 默认品种模式，当天
        _isDailyMode = false;
        // The field already starts at DateTime.Today, so this setter normally changes nothing and
        // triggers no load. The selection is likewise already null, which is why LoadAsync is
        // called explicitly below.
        FilterDate = DateTime.Today;
        SelectedProductItem = null;

        // 设置操作指引
        UpdateGuideText();

        // 初始加载
        LoadAsync();
    }

    // ==================== 选项列表 ====================

    /// <summary>品种选项列表（含交易所归属）</summary>
    public ObservableCollection<ProductOptionItem> ProductOptions { get; } = new();

    private ProductOptionItem? _selectedProductItem;
    /// <summary>选中的品种选项</summary>
    public ProductOptionItem? SelectedProductItem
    {
        get => _selectedProductItem;
        set
        {
            // Only product mode reacts to a new selection, because CurrentProductId ignores the
            // selection in daily mode.
            if (SetProperty(ref _selectedProductItem, value) && !IsDailyMode)
            {
                LoadAsync();
                RefreshPreviewAsync();
                RefreshUpcomingTasksAsync();
            }
        }
    }
    /// <summary>
    /// Null in daily mode or when nothing is selected. LoadAsync then queries all products, and
    /// RefreshPreviewAsync falls back to a fixed product id.
    /// </summary>
    private string? CurrentProductId => IsDailyMode ? null : SelectedProductItem?.ProductId;

    // ==================== 数据 ====================

    private ObservableCollection<UserMacroEntryRecord> _entries = new();
    public ObservableCollection<UserMacroEntryRecord> Entries
    {
        get => _entries;
        set => SetProperty(ref _entries, value);
    }

    // ==================== 模式切换 ====================

    private bool _isDailyMode;
    /// <summary>按日模式：忽略品种筛选，按日期查看所有数据</summary>
    public bool IsDailyMode
    {
        get => _isDailyMode;
        set
        {
            // The dependent display properties are raised together, so the icon, label and
            // product-mode visibility always follow the flag. The guide text, entries and task
            // list are rebuilt for the new mode.
            if (SetProperty(ref _isDailyMode, value))
            {
                RaisePropertyChanged(nameof(IsProductMode));
                RaisePropertyChanged(nameof(ModeIcon));
                RaisePropertyChanged(nameof(ModeLabel));
                UpdateGuideText();
                LoadAsync();
                RefreshUpcomingTasksAsync();
            }
        }
    }
    public bool IsProductMode => !IsDailyMode;
    public string ModeIcon => IsDailyMode ? "📅" : "🔍";
    public string ModeLabel => IsDailyMode ? "按日查看" : "品种模式";

    // ==================== 筛选 ====================

    private DateTime _filterDate = DateTime.Today;
    /// <summary>筛选日期</summary>
    public DateTime FilterDate
    {
        get => _filterDate;
        set { if (SetProperty(ref _filterDate, value)) LoadAsync(); }
    }

    // ==================== 统计 ====================

    private string _entryCountText = "";
    public string EntryCountText
    {
        get => _entryCountText;
        set => SetProperty(ref _entryCountText, value);
    }

    // ==================== 状态 ====================

    private string _statusText = "就绪";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private string _guideText = "";
    /// <summary>操作指引文本</summary>
    public string GuideText
    {
        get => _guideText;
        set => SetProperty(ref _guideText, value);
    }

    // ==================== 实时预览数据 ====================

    private double _previewScore;
    public double PreviewScore
    {
        get => _previewScore;
        set => SetProperty(ref _previewScore, value);
    }

    private int _previewBullish;
    public int PreviewBullish
    {
        get => _previewBullish;
        set => SetProperty(ref _previewBullish, value);
    }

    private int _previewBearish;
    public int PreviewBearish
    {
        get => _previewBearish;
        set => SetProperty(ref _previewBearish, value);
    }

    // ==================== 待办事项 ====================

    private ObservableCollection<UpcomingMacroTask> _upcomingTasks = new();
    public ObservableCollection<UpcomingMacroTask> UpcomingTasks
    {
        get => _upcomingTasks;
        set => SetProperty(ref _upcomingTasks, value);
    }

    private string _upcomingSummary = "";
    public string UpcomingSummary
    {
        get => _upcomingSummary;
        set => SetProperty(ref _upcomingSummary, value);
    }

    private ObservableCollection<ProductMacroWeight> _productWeightsView = new();
    public ObservableCollection<ProductMacroWeight> ProductWeightsView
    {
        get => _productWeightsView;
        set => SetProperty(ref _productWeightsView, value);
    }

    // ==================== 命令 ====================

    public DelegateCommand GeneratePendingCommand { get; }
    public DelegateCommand SaveAllCommand { get; }
    public DelegateCommand<UserMacroEntryRecord> DeleteEntryCommand { get; }
    public DelegateCommand InitWeightsCommand { get; }
    public DelegateCommand ToggleModeCommand { get; }

    // ==================== 方法 ====================

    private void OnToggleMode()
    {
        // Switching to daily mode reloads through the IsDailyMode setter first. Clearing the
        // selection afterwards loads nothing more, because the selection setter skips loading in
        // daily mode.
        IsDailyMode = !IsDailyMode;
        // 按日模式重置品种选择为 null
        if (IsDailyMode)
        {
            SelectedProductItem = null;
        }
    }

    private void UpdateGuideText()
    {
        GuideText = IsDailyMode
            ? "💡 操作指引：① 选择日期 → ② 点击「生成待录入」→ ③ 填入前值/预测/实际 → ④ 点击「保存全部」"
            : "💡 操作指引：① 选择品种和日期 → ② 点击「生成待录入」→ ③ 填入前值/预测/实际 → ④ 点击「保存全部」";
    }

    /// <summary>
    /// Picks the query window from the mode. Daily mode uses the filter date's own day, from D to
    /// D+1. Otherwise the window runs from FilterDate minus 3 days to plus 3 days, using the full
    /// DateTime rather than .Date. It covers one product when one is selected, otherwise all
    /// products. For day D that is D-3 to D+3.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            List<UserMacroEntryRecord> records;
            if (IsDailyMode)
            {
                records = await _entryService.GetByDateRangeAsync(FilterDate.Date, FilterDate.Date.AddDays(1));
            }
            else if (!string.IsNullOrEmpty(CurrentProductId))
            {
                records = await _entryService.GetByProductAndDateAsync(
                    CurrentProductId, FilterDate.AddDays(-3), FilterDate.AddDays(3));
            }
            else
            {
                records = await _entryService.GetByDateRangeAsync(
                    FilterDate.AddDays(-3), FilterDate.AddDays(3));
            }
            // The collection is replaced rather than refilled, and it is sorted by event time. The
            // weights, task list and preview refreshes then run one after another, each using the
            // same mode and product.
            Entries = new ObservableCollection<UserMacroEntryRecord>(
                records.OrderBy(e => e.EventTime));
            EntryCountText = $"{Entries.Count} 条记录";
            await RefreshProductWeightsAsync();
            // 刷新待办事项
            await RefreshUpcomingTasksAsync();
            // 刷新评分预览
            await RefreshPreviewAsync();
        }
        catch (Exception ex)
        {
            // A failure anywhere in the load skips the remaining refreshes. Entries keep whatever
            // value they last had.
            StatusText = $"加载失败: {ex.Message}";
            _logger.LogError(ex, "Load error: {Error}", ex);
        }
    }

    /// <summary>从内置日历生成指定日期的待录入条目</summary>
    private async Task OnGeneratePendingAsync()
    {
        try
        {
            StatusText = "正在生成待录入条目...";
            // The date is captured before the await, so the status message names the date that was
            // actually requested even if FilterDate changes meanwhile.
            var targetDate = FilterDate;
            var generated = await _entryService.GeneratePendingFromBuiltInAsync(targetDate);

            if (generated.Count == 0)
            {
                StatusText = $"当天({targetDate:yyyy-MM-dd})无待生成事件";
                return;
            }

            // 追加到当前列表（去重）
            foreach (var g in generated)
            {
                // Duplicates are detected by title plus calendar day, not by Id. Generated entries
                // already in the list are skipped, but the status message below still counts every
                // generated item.
                var exists = Entries.Any(e => e.Title == g.Title && e.EventTime.Date == g.EventTime.Date);
                if (!exists)
                    Entries.Add(g);
            }

            EntryCountText = $"{Entries.Count} 条记录";
            StatusText = $"已生成 {generated.Count} 条待录入条目，请填写前值/预测/实际值";

            // 刷新待办事项
            await RefreshUpcomingTasksAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"生成失败: {ex.Message}";
        }
    }

    private async Task OnSaveAllAsync()
    {
        try
        {
            StatusText = "正在保存...";
            // An entry qualifies if any of the three values is non-empty. For example, an entry
            // with only a forecast is saved, while an entry with all three blank is left unsaved
            // in the list.
            var modified = Entries
                .Where(e => !string.IsNullOrEmpty(e.PreviousValue) || !string.IsNullOrEmpty(e.ForecastValue) || !string.IsNullOrEmpty(e.ActualValue))
                .ToList();

            if (modified.Count == 0)
            {
                StatusText = "没有需要保存的数据（至少填一个值）";
                return;
            }

            await _entryService.SaveBatchAsync(modified);
            StatusText = $"✅ 已保存 {modified.Count} 条记录";

            // 刷新评分预览
            await RefreshPreviewAsync();

            // 刷新待办事项（状态可能已变化）
            await RefreshUpcomingTasksAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"保存失败: {ex.Message}";
        }
    }

    private async Task OnDeleteEntryAsync(UserMacroEntryRecord? record)
    {
        if (record == null) return;
        try
        {
            // The service is called only for records that have an Id and a non-default CreatedAt.
            // Generated entries that were never saved are just removed from the list.
            if (!string.IsNullOrEmpty(record.Id) && record.CreatedAt != default)
                await _entryService.DeleteAsync(record.Id);

            Entries.Remove(record);
            EntryCountText = $"{Entries.Count} 条记录";
            StatusText = "已删除";

            await RefreshPreviewAsync();
            await RefreshUpcomingTasksAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"删除失败: {ex.Message}";
        }
    }

    private async Task OnInitWeightsAsync()
    {
        try
        {
            // Initialisation runs only once. The message tells the user how to reset the weights
            // file instead of overwriting it.
            if (_weightService.IsInitialized)
            {
                StatusText = "权重表已初始化，如需重置请手动删除 config/macro_weights.json";
                return;
            }
            await _weightService.InitializeDefaultsAsync();
            StatusText = "✅ 权重表已初始化";
            await RefreshProductWeightsAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"初始化失败: {ex.Message}";
        }
    }

    private async Task RefreshPreviewAsync()
    {
        try
        {
            // Daily mode, or product mode with nothing selected, previews the score for the fixed
            // id "au".
            var productId = CurrentProductId ?? "au";
            var result = await _scoreEngine.EvaluateAsync(productId, 7, 7);
            PreviewScore = result.TotalScore;
            PreviewBullish = result.BullishCount;
            PreviewBearish = result.BearishCount;
        }
        catch
        {
            // 预览失败不弹错误
        }
    }

    /// <summary>刷新未来待录入事件一览</summary>
    private async Task RefreshUpcomingTasksAsync()
    {
        try
        {
            var today = DateTime.Today;
            var productId = CurrentProductId;

            // ==================== 按日模式：查看选中日期的宏观事件 ====================
            if (IsDailyMode)
            {
                // The number of days from today to the filter date, plus one, never less than 1. A
                // filter date three days ahead gives 4, and today or any past date gives 1.
                var daysAhead = Math.Max((FilterDate.Date - today).Days + 1, 1);
                // An empty product id is passed because daily mode covers all products. The
                // results are then narrowed to the filter date below.
                var targetEvents = await _macroCalendarService.GetEventsByProductAsync("", daysAhead);
                var targetDateEntries = await _entryService.GetByDateRangeAsync(
                    FilterDate.Date, FilterDate.Date.AddDays(1));

                var tasks = new List<UpcomingMacroTask>();
                // Only events falling on the filter date are kept, in release-time order.
                foreach (var evt in targetEvents.Where(e => e.EventTime.Date == FilterDate.Date).OrderBy(e => e.EventTime))
                {
                    var matched = targetDateEntries.FirstOrDefault(r =>
                        r.Title == evt.Title && r.EventTime.Date == evt.EventTime.Date);

                    TaskEntryStatus status;
                    // An entry with an actual value wins over one with only a forecast. An event
                    // with no matching entry, or with neither value, needs entry. Matching uses
                    // title and calendar day, as in generation.
                    if (matched != null && matched.HasActual)
                        status = TaskEntryStatus.AllEntered;
                    else if (matched != null && matched.HasForecast)
                        status = TaskEntryStatus.ForecastOnly;
                    else
                        status = TaskEntryStatus.NeedEntry;

                    tasks.Add(new UpcomingMacroTask
                    {
                        Title = evt.Title,
                        EventTime = evt.EventTime,
                        Importance = evt.Importance,
                        ReleaseTime = $"{evt.EventTime:HH:mm}",
                        Status = status,
                        ActionTip = status == TaskEntryStatus.AllEntered
                            ? "✅ 已录入"
                            : "⬜ 请点击「生成待录入」后填入数据"
                    });
                }

                UpcomingTasks = new ObservableCollection<UpcomingMacroTask>(tasks);

                var entered = tasks.Count(t => t.Status == TaskEntryStatus.AllEntered);
                // The label reads "today" when the filter date is today, otherwise month/day.
                var dateLabel = FilterDate.Date == today ? "今日" : $"{FilterDate:MM/dd}";
                UpcomingSummary = tasks.Count > 0
                    ? $"{dateLabel}共 {tasks.Count} 项事件，已录入 {entered} 项"
                    : $"{dateLabel}无重要宏观事件";
                return;
            }

            // ==================== 品种模式：查看未来14天的事件 ====================
            int lookAhead = 14;
            var events = await _macroCalendarService.GetEventsByProductAsync(productId ?? "", lookAhead);
            var entries = await _entryService.GetByDateRangeAsync(today, today.AddDays(lookAhead));
            var modeTasks = new List<UpcomingMacroTask>();

            foreach (var evt in events.OrderBy(e => e.EventTime))
            {
                // 检查是否已有录入值（必须有实际值才算已录入）
                var existing = entries.FirstOrDefault(e =>
                    e.Title == evt.Title &&
                    e.EventTime.Date == evt.EventTime.Date);

                TaskEntryStatus status;
                if (existing != null && existing.HasActual)
                {
                    status = TaskEntryStatus.AllEntered;
                }
                else if (existing != null && existing.HasForecast)
                {
                    status = TaskEntryStatus.ForecastOnly;
                }
                else if (evt.EventTime.Date <= today.AddDays(2))
                {
                    status = TaskEntryStatus.NeedEntry; // 即将发生，紧急提示
                }
                else
                {
                    status = TaskEntryStatus.Upcoming; // 未来发生
                }

                var daysLeft = (evt.EventTime.Date - today).Days;
                string actionTip;
                if (status == TaskEntryStatus.AllEntered)
                    actionTip = "数据已录入";
                else if (status == TaskEntryStatus.ForecastOnly)
                    actionTip = "已填预测值，发布后补充实际值";
                else if (status == TaskEntryStatus.NeedEntry)
                    actionTip = daysLeft == 0
                        ? "⚠️ 今天发布！请关注并录入数据"
                        : "⚠️ 明天发布！提前准备好预测值";
                else
                    actionTip = $"还有{daysLeft}天，届时录入数据";

                modeTasks.Add(new UpcomingMacroTask
                {
                    Title = evt.Title,
                    EventTime = evt.EventTime,
                    Importance = evt.Importance,
                    ReleaseTime = $"{evt.EventTime:HH:mm}",
                    Status = status,
                    ActionTip = actionTip
                });
            }

            UpcomingTasks = new ObservableCollection<UpcomingMacroTask>(modeTasks);

            // Pending counts both urgent and upcoming tasks. The summary prefers the urgent count,
            // then the pending count. For example, 5 events with 1 urgent and 2 upcoming show "5
            // events, 1 due soon". With no events at all, the last branch is taken.
            var needEntryCount = modeTasks.Count(t => t.Status == TaskEntryStatus.Upcoming || t.Status == TaskEntryStatus.NeedEntry);
            var urgentCount = modeTasks.Count(t => t.Status == TaskEntryStatus.NeedEntry);

            if (urgentCount > 0)
                UpcomingSummary = $"📅 未来{lookAhead}天共 {modeTasks.Count} 项事件，其中 {urgentCount} 项即将到期 ⚠️";
            else if (needEntryCount > 0)
                UpcomingSummary = $"📅 未来{lookAhead}天共 {modeTasks.Count} 项事件，{needEntryCount} 项待录入";
            else
                UpcomingSummary = $"📅 未来{lookAhead}天共 {modeTasks.Count} 项事件，✅ 全部已录入";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RefreshUpcomingTasks error: {Error}", ex.Message);
            // On failure the task list is emptied instead of keeping stale items, and the error is
            // logged.
            UpcomingTasks = new ObservableCollection<UpcomingMacroTask>();
            UpcomingSummary = "⚠️ 无法加载待办事项";
        }
    }

    private async Task RefreshProductWeightsAsync()
    {
        try
        {
            // Weights are shown only for a selected product in product mode. Any other case, or a
            // failed fetch, leaves an empty list.
            if (!string.IsNullOrEmpty(CurrentProductId) && !IsDailyMode)
            {
                var weights = await _weightService.GetByProductAsync(CurrentProductId);
                ProductWeightsView = new ObservableCollection<ProductMacroWeight>(weights);
            }
            else
            {
                ProductWeightsView = new ObservableCollection<ProductMacroWeight>();
            }
        }
        catch { ProductWeightsView = new ObservableCollection<ProductMacroWeight>(); }
    }
}

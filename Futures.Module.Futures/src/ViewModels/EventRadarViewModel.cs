/*
 * Loads event radar items from IEventRadarService for the chosen product and days-ahead window,
 * keeps the full result in _allItems, derives the summary counts and urgent strip from it, and
 * projects a filtered, sorted copy into Items. Changing product or window reloads from the
 * service, while importance, status and search only refilter in memory. Static fields hold the
 * last successful result and its parameters for every instance, so a new instance restores from
 * them instead of calling the service. LoadAsync is serialised by IsLoading, and a request made
 * during a load is queued as one follow-up reload.
 */
using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Logging;
using Futures.Module.Shared.Navigation;
using Microsoft.Extensions.Logging;

namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 事件雷达页面视图模型
/// </summary>
public class EventRadarViewModel : BindableBase
{
    private readonly IEventRadarService _radarService;
    private readonly INavigationService _nav;
    private static readonly ILogger _logger = LogManager.CreateLogger("EventRadar");

    // ========== 模块级静态缓存（页面切换保留数据）==========
    private static List<EventRadarItem>? _cachedItems;
    /// <summary>
    /// Written only after a successful load; a new instance restoring from the cache shows this
    /// time as its last update.
    /// </summary>
    private static DateTime _cachedLoadTime;
    private static bool _cachedHasLoaded;
    /// <summary>
    /// An empty string means all products, matching the ProductId of the first dropdown entry.
    /// </summary>
    private static string _cachedProductId = "";
    private static int _cachedDaysAhead = 7;

    #region 筛选属性

    private ProductOptionItem? _selectedProductItem;
    public ProductOptionItem? SelectedProductItem
    {
        get => _selectedProductItem;
        set
        {
            // Only a real change starts a load; the constructor writes _selectedProductItem
            // directly so that setting the default does not fire one.
            if (SetProperty(ref _selectedProductItem, value))
                _ = LoadAsync();
        }
    }

    private int _selectedDaysAhead = 7;
    public int SelectedDaysAhead
    {
        get => _selectedDaysAhead;
        set
        {
            if (SetProperty(ref _selectedDaysAhead, value))
                _ = LoadAsync();
        }
    }

    private string _importanceFilter = "全部";
    public string ImportanceFilter
    {
        get => _importanceFilter;
        set
        {
            // Importance, status and search filter _allItems in memory and never call the service.
            if (SetProperty(ref _importanceFilter, value))
                ApplyFilters();
        }
    }

    private string _statusFilter = "全部";
    public string StatusFilter
    {
        get => _statusFilter;
        set
        {
            if (SetProperty(ref _statusFilter, value))
                ApplyFilters();
        }
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
                ApplyFilters();
        }
    }

    #endregion

    #region 统计

    private int _totalCount;
    public int TotalCount
    {
        get => _totalCount;
        set => SetProperty(ref _totalCount, value);
    }

    private int _highCount;
    public int HighCount
    {
        get => _highCount;
        set => SetProperty(ref _highCount, value);
    }

    private int _notEnteredCount;
    public int NotEnteredCount
    {
        get => _notEnteredCount;
        set => SetProperty(ref _notEnteredCount, value);
    }

    private int _dueSoonCount;
    public int DueSoonCount
    {
        get => _dueSoonCount;
        set => SetProperty(ref _dueSoonCount, value);
    }

    private int _bullishCount;
    public int BullishCount
    {
        get => _bullishCount;
        set => SetProperty(ref _bullishCount, value);
    }

    private int _bearishCount;
    public int BearishCount
    {
        get => _bearishCount;
        set => SetProperty(ref _bearishCount, value);
    }

    #endregion

    #region 列表数据

    public ObservableCollection<EventRadarItem> Items { get; } = new();
    /// <summary>
    /// The full unfiltered load result; counts and UrgentItems come from this list, while Items is
    /// only its filtered view. After a cache restore it is the same list object as _cachedItems.
    /// </summary>
    private List<EventRadarItem> _allItems = new();

    private bool _hasUrgentItems;
    public bool HasUrgentItems
    {
        get => _hasUrgentItems;
        set => SetProperty(ref _hasUrgentItems, value);
    }

    public ObservableCollection<EventRadarItem> UrgentItems { get; } = new();

    #endregion

    #region 品种下拉

    public ObservableCollection<ProductOptionItem> ProductOptions { get; } = new();

    #endregion

    #region 选项数据

    public int[] DaysAheadOptions { get; } = { 7, 14, 30 };
    public string[] ImportanceOptions { get; } = { "全部", "高", "中", "低" };
    public string[] StatusOptions { get; } = { "全部", "未录入", "已预测", "已发布" };

    #endregion

    #region 状态属性

    private bool _isLoading;
    /// <summary>
    /// Set when a load is requested during another; however many requests arrive meanwhile, they
    /// collapse into one reload.
    /// </summary>
    private bool _reloadPending;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private string _lastUpdateText = "";
    public string LastUpdateText
    {
        get => _lastUpdateText;
        set => SetProperty(ref _lastUpdateText, value);
    }

    #endregion

    #region 命令

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand NavigateToEntryCommand { get; }

    #endregion

    #region 构造

    public EventRadarViewModel(IEventRadarService radarService, INavigationService nav)
    {
        _radarService = radarService;
        _nav = nav;

        // The command is disabled while loading, and ObservesProperty re-queries that whenever
        // IsLoading changes.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);

        NavigateToEntryCommand = new DelegateCommand(() =>
        {
            _nav.NavigateTo("MacroManualEntry");
        });

        // 初始化品种下拉（按交易所逻辑排序，全品种在最前）
        ProductOptions.Add(new ProductOptionItem { ProductId = "", DisplayLabel = "🌐 全品种" });
        // Products are ordered by exchange sort order, then alphabetically by id within an
        // exchange, after the all-products entry.
        foreach (var productId in ProductChineseName.GetAllProductIds()
            .OrderBy(x => ProductChineseName.GetExchangeSortOrder(x))
            .ThenBy(x => x))
        {
            ProductOptions.Add(new ProductOptionItem
            {
                ProductId = productId,
                DisplayLabel = ProductChineseName.GetExchangeShortLabel(productId)
            });
        }
        _selectedProductItem = ProductOptions[0];  // 默认全品种

        // 优先使用模块级缓存
        if (_cachedHasLoaded && _cachedItems != null)
        {
            // If the cached product id is no longer among the options, the all-products entry is
            // used instead.
            _selectedProductItem = ProductOptions.FirstOrDefault(p => p.ProductId == _cachedProductId) ?? ProductOptions[0];
            _selectedDaysAhead = _cachedDaysAhead;
            _allItems = _cachedItems;
            UpdateStats();
            // ApplyFilters writes its own StatusText, which the next lines replace with the cache
            // message.
            ApplyFilters();
            LastUpdateText = $"上次更新: {_cachedLoadTime:HH:mm:ss}";
            StatusText = $"🔄 已加载缓存，{_allItems.Count} 条事件 (点击刷新更新)";
        }
        else
        {
            // The task is not awaited; LoadAsync catches its own exceptions and reports them
            // through StatusText.
            _ = LoadAsync();
        }
    }

    #endregion

    #region 加载

    /// <summary>
    /// A load that starts while another is running returns at once and marks a reload, which runs
    /// when the current load finishes.
    /// </summary>
    private async Task LoadAsync()
    {
        // A load that starts while another is running returns at once and marks a reload, which
        // runs when the current load finishes.
        if (IsLoading) { _reloadPending = true; return; }
        try
        {
            IsLoading = true;
            StatusText = "正在加载事件雷达...";

            // An empty product id becomes null for the service, meaning no product filter.
            var productFilter = SelectedProductItem?.ProductId ?? "";
            // Both parameters are captured before the await, so the cache records the values this
            // request actually used, even if the user changes them meanwhile.
            var daysAhead = SelectedDaysAhead;
            var items = await _radarService.GetRadarAsync(
                productFilter: string.IsNullOrEmpty(productFilter) ? null : productFilter,
                daysAhead: daysAhead);

            // The result replaces the old list entirely, and the static cache points at the same
            // list.
            _allItems = items;

            // 更新模块级缓存
            _cachedItems = items;
            _cachedLoadTime = DateTime.Now;
            _cachedHasLoaded = true;
            _cachedProductId = productFilter;
            _cachedDaysAhead = daysAhead;

            UpdateStats();
            ApplyFilters();

            LastUpdateText = $"上次更新: {_cachedLoadTime:HH:mm:ss}";
            // This replaces the "筛选" count text that ApplyFilters just set.
            StatusText = $"雷达更新完成 — 共 {items.Count} 条 | 高影响 {HighCount} | 未录入 {NotEnteredCount} | 紧急 {DueSoonCount}";
        }
        catch (Exception ex)
        {
            // On failure _allItems, the cache and the displayed items keep their previous
            // contents.
            _logger.LogError(ex, $"Load error: {ex.Message}");
            StatusText = $"加载失败: {ex.Message}";
        }
        finally
        {
            // IsLoading is cleared before the queued reload starts, otherwise that call would see
            // a running load and only re-mark itself as pending.
            IsLoading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                _ = LoadAsync();
            }
        }
    }

    #endregion

    #region 统计计算

    private void UpdateStats()
    {
        TotalCount = _allItems.Count;
        HighCount = _allItems.Count(i => i.Importance == "高");
        NotEnteredCount = _allItems.Count(i => i.Status == EventRadarStatus.NotEntered);
        DueSoonCount = _allItems.Count(i => i.IsDueSoon);
        // Direction is matched by substring, so an item whose DirectionRead holds both "利多" and
        // "利空" counts in both totals.
        BullishCount = _allItems.Count(i => i.DirectionRead.Contains("利多"));
        BearishCount = _allItems.Count(i => i.DirectionRead.Contains("利空"));

        // 紧急区：紧急中的事件，高影响优先，最近6条
        var urgent = _allItems
            .Where(i => i.IsDueSoon)
            .OrderBy(i => i.Importance == "高" ? 0 : 1)
            .ThenBy(i => i.EventTime)
            .Take(6)
            .ToList();

        // UrgentItems holds at most six due-soon items, high importance first and then earliest
        // EventTime. With eight due items, two of them high, it shows those two and then the four
        // earliest of the rest.
        UrgentItems.Clear();
        foreach (var item in urgent)
            UrgentItems.Add(item);

        HasUrgentItems = urgent.Count > 0;
    }

    #endregion

    #region 筛选

    /// <summary>
    /// The importance, status and search conditions combine with AND; "全部" or an unknown status
    /// value leaves that condition out.
    /// </summary>
    private void ApplyFilters()
    {
        var filtered = _allItems.AsEnumerable();

        // 重要性筛选
        if (ImportanceFilter != "全部")
            filtered = filtered.Where(i => i.Importance == ImportanceFilter);

        // 状态筛选
        filtered = StatusFilter switch
        {
            "未录入" => filtered.Where(i => i.Status == EventRadarStatus.NotEntered),
            "已预测" => filtered.Where(i => i.Status == EventRadarStatus.Forecasted),
            "已发布" => filtered.Where(i => i.Status == EventRadarStatus.Released),
            _ => filtered
        };

        // 搜索
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Both the search text and the three searched fields are lower-cased, making the match
            // case-insensitive; surrounding spaces in the query are trimmed.
            var search = SearchText.Trim().ToLower();
            filtered = filtered.Where(i =>
                i.Title.ToLower().Contains(search) ||
                i.ProductText.ToLower().Contains(search) ||
                i.DirectionRead.ToLower().Contains(search));
        }

        // 排序：未发布优先，紧急优先，高影响优先，然后按时间排序
        var sorted = filtered
            .OrderBy(i => i.Status == EventRadarStatus.Released ? 1 : 0)
            .ThenBy(i => i.IsDueSoon ? 0 : 1)
            .ThenBy(i => i.Importance == "高" ? 0 : i.Importance == "中" ? 1 : 2)
            .ThenBy(i => i.EventTime)
            .ToList();

        // The sort keys run unreleased before released, then due soon, then 高, 中, then anything
        // else, then earliest EventTime, so a released high-impact item ranks after an unreleased
        // low one. Items is get-only, so it is refilled in place rather than replaced.
        Items.Clear();
        foreach (var item in sorted)
            Items.Add(item);

        // The status shows visible items against the full loaded count, e.g. 12/40.
        StatusText = $"筛选: {Items.Count}/{_allItems.Count} 条";
    }
    #endregion
}

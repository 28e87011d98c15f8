/*
 * Drives a sector analysis page with two tabs, a performance ranking per sector and the linkage
 * between sectors, each for futures or options. Tab, asset type and look-back window live in
 * private fields; changing any of them, or Refresh, reloads data from ISectorPerformanceService or
 * ISectorLinkageService. Each loader copies the service result into observable collections and
 * fills AsOfText and StatusText, choosing among three messages by whether sectors came back or
 * were only configured. A separate flag per loader drops calls that arrive while that loader is
 * already running.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Prism.Mvvm;
using Prism.Commands;
using Futures.Core.Logging;
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 板块分析页视图模型：板块涨跌排名 + 组内联动相关性。
/// </summary>
public class SectorAnalysisViewModel : BindableBase
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("SectorAnalysis");

    private readonly ISectorPerformanceService _performanceService;
    private readonly ISectorLinkageService _linkageService;

    /// <summary>
    /// The tab flags and the asset flags are boolean pairs for the view; only OnSwitchTab and
    /// OnSwitchAssetType set them, each pair from one string.
    /// </summary>
    private bool _isPerformanceTab = true;
    public bool IsPerformanceTab
    {
        get => _isPerformanceTab;
        set => SetProperty(ref _isPerformanceTab, value);
    }

    private bool _isLinkageTab;
    public bool IsLinkageTab
    {
        get => _isLinkageTab;
        set => SetProperty(ref _isLinkageTab, value);
    }

    private bool _isFuturesTab = true;
    public bool IsFuturesTab
    {
        get => _isFuturesTab;
        set => SetProperty(ref _isFuturesTab, value);
    }

    private bool _isOptionsTab;
    public bool IsOptionsTab
    {
        get => _isOptionsTab;
        set => SetProperty(ref _isOptionsTab, value);
    }

    /// <summary>
    /// The strings "Performance", "Linkage", "Futures" and "Options" must match the command
    /// parameters sent by the view; any tab value other than "Performance" routes loads to the
    /// linkage path.
    /// </summary>
    private string _currentTab = "Performance";
    private string _currentAssetType = "Futures";
    /// <summary>
    /// Choices offered to the view; the window setters accept any int without checking it against
    /// these lists.
    /// </summary>
    public IReadOnlyList<int> PerformanceWindows { get; } = [1, 3, 5, 10, 20];
    public IReadOnlyList<int> LinkageWindows { get; } = [10, 20, 30, 60];

    private int _performanceWindow = 5;
    public int PerformanceWindow
    {
        get => _performanceWindow;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the same window again
            // causes no reload; a change reloads performance data whichever tab is shown.
            if (SetProperty(ref _performanceWindow, value))
                _ = LoadPerformanceAsync();
        }
    }

    private int _linkageWindow = 20;
    public int LinkageWindow
    {
        get => _linkageWindow;
        set
        {
            if (SetProperty(ref _linkageWindow, value))
                _ = LoadLinkageAsync();
        }
    }

    public ObservableCollection<SectorPerformanceItem> PerformanceItems { get; } = [];
    public ObservableCollection<ProductPerformanceItem> SectorProducts { get; } = [];
    public ObservableCollection<SectorIndexSeries> SectorSeries { get; } = [];
    public ObservableCollection<SectorCorrelationPair> Correlations { get; } = [];
    public ObservableCollection<SectorTopPair> TopPairs { get; } = [];

    private SectorPerformanceItem? _selectedPerformanceItem;
    public SectorPerformanceItem? SelectedPerformanceItem
    {
        get => _selectedPerformanceItem;
        set
        {
            // The selected sector's products are mirrored into SectorProducts; setting null
            // empties that list and turns HasSelectedSector false.
            if (SetProperty(ref _selectedPerformanceItem, value))
            {
                SectorProducts.Clear();
                if (value is not null)
                    foreach (var item in value.Products)
                        SectorProducts.Add(item);
                HasSelectedSector = value is not null;
            }
        }
    }
    public bool HasSelectedSector
    {
        get => _hasSelectedSector;
        set => SetProperty(ref _hasSelectedSector, value);
    }
    private bool _hasSelectedSector;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private string _asOfText = "";
    public string AsOfText
    {
        get => _asOfText;
        set => SetProperty(ref _asOfText, value);
    }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<string> SwitchTabCommand { get; }
    public DelegateCommand<string> SwitchAssetTypeCommand { get; }

    public SectorAnalysisViewModel(ISectorPerformanceService performanceService, ISectorLinkageService linkageService)
    {
        _performanceService = performanceService;
        _linkageService = linkageService;

        RefreshCommand = new DelegateCommand(OnRefresh);
        SwitchTabCommand = new DelegateCommand<string>(OnSwitchTab);
        SwitchAssetTypeCommand = new DelegateCommand<string>(OnSwitchAssetType);

        // Only performance data is loaded at startup, matching the default Performance tab and
        // Futures asset type.
        _ = LoadPerformanceAsync();
    }

    private void OnRefresh()
    {
        if (_currentTab == "Performance")
            _ = LoadPerformanceAsync();
        else
            _ = LoadLinkageAsync();
    }

    private void OnSwitchTab(string tab)
    {
        IsPerformanceTab = tab == "Performance";
        IsLinkageTab = tab == "Linkage";
        _currentTab = tab;
        if (tab == "Performance")
            _ = LoadPerformanceAsync();
        else
            _ = LoadLinkageAsync();
    }

    private void OnSwitchAssetType(string assetType)
    {
        IsFuturesTab = assetType == "Futures";
        IsOptionsTab = assetType == "Options";
        // The new asset type reaches the service only through a load, started here for the current
        // tab; the other tab picks it up when next selected, since OnSwitchTab always loads.
        _currentAssetType = assetType;
        if (_currentTab == "Performance")
            _ = LoadPerformanceAsync();
        else
            _ = LoadLinkageAsync();
    }

    /// <summary>
    /// Per-loader reentrancy guards; both loaders share IsBusy, so the busy flag clears when either
    /// one finishes.
    /// </summary>
    private bool _perfLoading;
    private bool _linkLoading;

    private async Task LoadPerformanceAsync()
    {
        // A call arriving during a running load is discarded rather than queued; the running
        // request already read the window and asset type, so later changes wait for the next
        // trigger.
        if (_perfLoading) return;
        _perfLoading = true;
        IsBusy = true;
        try
        {
            var result = await _performanceService.GetPerformanceAsync(_performanceWindow, _currentAssetType);
            // The selection is remembered by SectorId and looked up again in the new items,
            // because Clear removes the old objects; e.g. sector 7 stays selected if the new
            // result still contains sector 7, otherwise the selection becomes null and
            // SectorProducts empties.
            var selectedId = SelectedPerformanceItem?.SectorId;
            PerformanceItems.Clear();
            foreach (var item in result.Sectors)
                PerformanceItems.Add(item);
            SelectedPerformanceItem = selectedId is int sid
                ? PerformanceItems.FirstOrDefault(x => x.SectorId == sid) : null;

            // A default AsOfDate is taken to mean the service returned no data date.
            AsOfText = result.AsOfDate != default
                ? $"数据截至: {result.AsOfDate:yyyy-MM-dd}" : "暂无数据";
            // Three cases: sectors returned; sectors configured but none with returns; nothing
            // configured. E.g. ConfiguredSectorCount 4 with an empty Sectors list shows the hint
            // that 4 sectors are configured.
            StatusText = result.Sectors.Count > 0
                ? $"共 {result.Sectors.Count} 个板块 · 近 {_performanceWindow} 个交易日涨跌幅（红涨绿跌）"
                : result.ConfiguredSectorCount > 0
                    ? $"已配置 {result.ConfiguredSectorCount} 个板块，但暂无可用的涨跌幅行情（请确认数据采集已运行并积累日线）"
                    : "暂无板块数据，请先在「板块管理」中配置板块";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"LoadPerformance error: {ex.Message}");
            StatusText = $"加载失败: {ex.Message}";
        }
        finally
        {
            _perfLoading = false;
            IsBusy = false;
        }
    }

    private async Task LoadLinkageAsync()
    {
        if (_linkLoading) return;
        _linkLoading = true;
        IsBusy = true;
        try
        {
            var result = await _linkageService.GetLinkageAsync(_linkageWindow, _currentAssetType);

            // All three collections are refilled from the same result, so series, correlations and
            // top pairs come from one call.
            SectorSeries.Clear();
            foreach (var s in result.Sectors) SectorSeries.Add(s);
            Correlations.Clear();
            foreach (var p in result.Correlations) Correlations.Add(p);
            TopPairs.Clear();
            foreach (var p in result.TopPairs) TopPairs.Add(p);

            AsOfText = result.AsOfDate != default
                ? $"数据截至: {result.AsOfDate:yyyy-MM-dd}" : "暂无数据";
            // Same three-way choice as the performance status, with the middle message pointing to
            // too short a main-contract history.
            StatusText = result.Sectors.Count > 0
                ? $"共 {result.Sectors.Count} 个板块 · 近 {_linkageWindow} 个交易日 · 相关性为板块等权指数日收益 Pearson 相关系数"
                : result.ConfiguredSectorCount > 0
                    ? $"已配置 {result.ConfiguredSectorCount} 个板块，但主力合约序列不足（联动分析需积累约 30 个交易日，数据每日自动增长）"
                    : "暂无板块数据，请先在「板块管理」中配置板块";
        }
        catch (Exception ex)
        {
            // Since the collections are cleared only after the await, a failed fetch leaves them
            // holding the previous result and only the status text shows the error.
            _logger.LogError(ex, $"LoadLinkage error: {ex.Message}");
            StatusText = $"加载失败: {ex.Message}";
        }
        finally
        {
            _linkLoading = false;
            IsBusy = false;
        }
    }
}

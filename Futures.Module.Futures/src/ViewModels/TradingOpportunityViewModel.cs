/*
 * Backs the opportunity-scanner screen. It runs the opportunity service's scan, turns each raw
 * result into an OpportunityItem row, and feeds the filtered and sorted rows into Opportunities.
 * Scan results, their time and a has-scanned flag live in static fields, so a new instance
 * restores the last scan instead of rescanning. The raw results also go to the auto-trade service
 * when either auto-trade toggle is on. That service's execution logs are regrouped into pending,
 * open and closed collections, refreshed by service events and a 30-second timer. A review-report
 * section shows the newest report and can generate one, and Dispose unsubscribes the service
 * events and stops the three timers.
 */
using System.Collections.ObjectModel;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Module.Shared.Models;
using Futures.Module.Shared.Navigation;
using Prism.Commands;
using Prism.Mvvm;
using Microsoft.Extensions.Logging;

namespace Futures.Module.Futures.ViewModels;

/// <summary>交易机会扫描器 ViewModel</summary>
public class TradingOpportunityViewModel : BindableBase, IDisposable
{
    /// <summary>
    /// Static, so every instance shares one logger under the "TradingOpportunity" category.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("TradingOpportunity");
    private readonly ITradingOpportunityService _opportunityService;
    private readonly ISignalHistoryService _signalHistoryService;
    private readonly IAutoTradeExecutionService _autoTradeService;
    private readonly ITradeReviewReportService _reportService;
    private readonly INavigationService _nav;
    /// <summary>
    /// Raw service results from this instance's last successful scan. Auto-trade evaluation uses
    /// these, not the filtered rows, so UI filters never change what is evaluated. The field is not
    /// part of the static cache, so an instance restored from cache has none until it scans itself.
    /// </summary>
    private List<TradingOpportunity>? _lastRawResults;

    // Cross-module cache: preserved across view switches
    private static List<OpportunityItem>? _cachedItems;
    /// <summary>
    /// Local time of the last successful scan in any instance. A default value means no scan yet,
    /// and UpdateStaleState treats that as not stale.
    /// </summary>
    private static DateTime _cachedScanTime;
    /// <summary>
    /// Becomes true only after a scan succeeds. The constructor checks it to choose between
    /// restoring the cache and starting a scan.
    /// </summary>
    private static bool _cachedHasScanned = false;

    // Auto-refresh timer (15 min)
    private System.Windows.Threading.DispatcherTimer? _autoRefreshTimer;
    private System.Windows.Threading.DispatcherTimer? _staleCheckTimer;
    private System.Windows.Threading.DispatcherTimer? _autoTradeLogRefreshTimer;
    private static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Staleness is measured from the static scan time, but the 15-minute refresh timer counts from
    /// construction. Example: a view opened on a cache that is 10 minutes old shows the stale
    /// warning about 5 minutes later, while its own rescan comes only 15 minutes after opening.
    /// </summary>
    private const double StaleThresholdMinutes = 15.0;

    #region Properties

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private bool _isStale;
    public bool IsStale
    {
        get => _isStale;
        set => SetProperty(ref _isStale, value);
    }

    private string _lastScanText = "";
    public string LastScanText
    {
        get => _lastScanText;
        set => SetProperty(ref _lastScanText, value);
    }

    /// <summary>
    /// Scan summary without the stale prefix. UpdateLastScanDisplay builds LastScanText from it,
    /// adding a warning in front when the data is stale.
    /// </summary>
    private string _baseLastScanText = "";

    private string _scanButtonText = "▶ 开始扫描";
    public string ScanButtonText
    {
        get => _scanButtonText;
        set => SetProperty(ref _scanButtonText, value);
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    // Filter properties
    private string _directionFilter = "全部";
    public string DirectionFilter
    {
        get => _directionFilter;
        // Each filter setter re-runs ApplyFilters only when SetProperty reports a real change, so
        // binding the same value again does no work.
        set { if (SetProperty(ref _directionFilter, value)) ApplyFilters(); }
    }
    /// <summary>
    /// "全部" turns the direction filter off. Any other entry must equal an item's FuturesDirection
    /// exactly.
    /// </summary>
    public string[] DirectionOptions { get; } = { "全部", "看多", "看空", "震荡", "观望" };

    private string _recommendationFilter = "全部";
    public string RecommendationFilter
    {
        get => _recommendationFilter;
        set { if (SetProperty(ref _recommendationFilter, value)) ApplyFilters(); }
    }
    /// <summary>
    /// An item matches when its Recommendation equals the chosen option or ends with it, so a
    /// longer label that ends in the option text also passes.
    /// </summary>
    public string[] RecommendationOptions { get; } = { "全部", "🔥 强烈关注", "✅ 建议关注", "📌 可跟踪", "👁 观察" };

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value)) ApplyFilters(); }
    }

    /// <summary>
    /// The position in this array is the SortOptionIndex value matched in ApplyFilters. Index 0,
    /// and any index not listed there, sorts by score descending.
    /// </summary>
    public string[] SortOptions { get; } = { "评分降序", "评分升序", "方向信号强弱", "入场时机优先", "波动率信号优先" };
    private int _sortOptionIndex = 0;
    public int SortOptionIndex
    {
        get => _sortOptionIndex;
        set { if (SetProperty(ref _sortOptionIndex, value)) ApplyFilters(); }
    }

    // Score threshold filter
    private string _scoreFilter = "全部";
    public string ScoreFilter
    {
        get => _scoreFilter;
        set { if (SetProperty(ref _scoreFilter, value)) ApplyFilters(); }
    }
    /// <summary>
    /// The thresholds are minimums, not bands: "✅≥20" also keeps items scoring 30 or more.
    /// </summary>
    public string[] ScoreFilterOptions { get; } = { "全部", "🔥≥30", "✅≥20", "📌≥10" };

    // Stats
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

    private int _hotCount;
    public int HotCount
    {
        get => _hotCount;
        set => SetProperty(ref _hotCount, value);
    }

    private int _totalCount;
    public int TotalCount
    {
        get => _totalCount;
        set => SetProperty(ref _totalCount, value);
    }

    // Cache flag
    private bool _hasCachedData;
    /// <summary>
    /// Mirrors the static has-scanned flag for binding. It is set in the constructor and after each
    /// successful scan.
    /// </summary>
    public bool HasCachedData
    {
        get => _hasCachedData;
        set => SetProperty(ref _hasCachedData, value);
    }

    // ===== Briefing (top filter-agnostic section) =====
    private string _briefingSummary = "";
    public string BriefingSummary
    {
        get => _briefingSummary;
        set => SetProperty(ref _briefingSummary, value);
    }
    /// <summary>
    /// Holds at most five lines, rebuilt by RefreshBriefing from all scan results whatever the
    /// filters are.
    /// </summary>
    public ObservableCollection<string> TopBriefLines { get; } = new();
    /// <summary>
    /// Visibility values are bound as the strings "Visible" and "Collapsed". The same pattern is
    /// used for every visibility property here.
    /// </summary>
    private string _briefingVisibility = "Collapsed";
    public string BriefingVisibility
    {
        get => _briefingVisibility;
        set => SetProperty(ref _briefingVisibility, value);
    }

    // ===== Auto Trading (Paper) Properties =====
    private bool _isAutoTradeEnabled;
    public bool IsAutoTradeEnabled
    {
        get => _isAutoTradeEnabled;
        set
        {
            // The flag is pushed to the service before any evaluation, so a run started here
            // already sees the new state.
            if (SetProperty(ref _isAutoTradeEnabled, value))
            {
                _autoTradeService.IsEnabled = value;
                StatusText = value
                    ? "🤖 自动执行已开启：可直接进(优)→市价、可挂单(良)→按计划价挂单"
                    : "🤖 自动执行已关闭（仅查看日志，不下单）";
                UpdateAutoTradeStatusText();
                // Turning the toggle on re-evaluates the latest raw results at once, if there are
                // any. The call is not awaited, and EvaluateAutoTradeAsync catches and reports its
                // own errors.
                if (value && _lastRawResults is { Count: > 0 })
                    _ = EvaluateAutoTradeAsync();
            }
        }
    }

    private bool _isOptionsAutoTradeEnabled;
    public bool IsOptionsAutoTradeEnabled
    {
        get => _isOptionsAutoTradeEnabled;
        set
        {
            if (SetProperty(ref _isOptionsAutoTradeEnabled, value))
            {
                // Same flow as the futures toggle, but it drives the service's separate options
                // flag.
                _autoTradeService.IsOptionsEnabled = value;
                StatusText = value
                    ? "🤖 期权自动执行已开启：仅执行建议执行(≥7.0分)的期权策略；建议等待(≥5分)仅记录信号"
                    : "🤖 期权自动执行已关闭（仅查看日志，不下单）";
                UpdateAutoTradeStatusText();
                if (value && _lastRawResults is { Count: > 0 })
                    _ = EvaluateAutoTradeAsync();
            }
        }
    }

    private string _autoTradeStatusText = "关闭状态 · 开启后，可直接进(优)的机会自动市价下单，可挂单(良)的机会按计划价挂限价单";
    public string AutoTradeStatusText
    {
        get => _autoTradeStatusText;
        set => SetProperty(ref _autoTradeStatusText, value);
    }

    /// <summary>挂单中（Pending）列表</summary>
    public ObservableCollection<AutoTradeExecutionItem> PendingOrders { get; } = new();
    /// <summary>持仓中（Open）列表</summary>
    public ObservableCollection<AutoTradeExecutionItem> OpenPositions { get; } = new();
    /// <summary>已平仓（Closed/CancelledAfterFill）列表</summary>
    public ObservableCollection<AutoTradeExecutionItem> ClosedPositions { get; } = new();

    // Cached raw logs for rebuilding without DB round-trip
    private List<AutoTradeLogEntry> _cachedLogs = new();
    /// <summary>
    /// Pending and open execution logs from a separate query, so live orders stay visible even when
    /// they fall outside the 500 recent logs. When merged in RebuildAutoTradeLogs, entries whose Id
    /// already appears in _cachedLogs are dropped to avoid duplicates.
    /// </summary>
    private List<AutoTradeLogEntry> _openExecLogs = new(); // StatusOpen+Pending execution-type logs

    private bool _showSkips;
    public bool ShowSkips
    {
        get => _showSkips;
        set
        {
            if (SetProperty(ref _showSkips, value))
                RebuildAutoTradeLogs();
        }
    }

    private string _skipCountText = "";
    public string SkipCountText
    {
        get => _skipCountText;
        set => SetProperty(ref _skipCountText, value);
    }

    private bool _showCancels;
    public bool ShowCancels
    {
        get => _showCancels;
        set
        {
            if (SetProperty(ref _showCancels, value))
                RebuildAutoTradeLogs();
        }
    }

    private string _cancelCountText = "";
    public string CancelCountText
    {
        get => _cancelCountText;
        set => SetProperty(ref _cancelCountText, value);
    }

    /// <summary>
    /// Set on each rebuild from the grouped pending list, before skips are merged in.
    /// UpdateAutoTradeStatusText reads it.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// Open-position count from the last rebuild, read by UpdateAutoTradeStatusText.
    /// </summary>
    private int _openCount;

    private string _pendingCountText = "⏳ 挂单中 ×0";
    public string PendingCountText { get => _pendingCountText; set => SetProperty(ref _pendingCountText, value); }

    private string _openCountText = "🟢 持仓中 ×0";
    public string OpenCountText { get => _openCountText; set => SetProperty(ref _openCountText, value); }

    private string _closedCountText = "📦 已平仓 ×0";
    public string ClosedCountText { get => _closedCountText; set => SetProperty(ref _closedCountText, value); }

    private string _pendingEmptyVisibility = "Visible";
    public string PendingEmptyVisibility { get => _pendingEmptyVisibility; set => SetProperty(ref _pendingEmptyVisibility, value); }

    private string _openEmptyVisibility = "Visible";
    public string OpenEmptyVisibility { get => _openEmptyVisibility; set => SetProperty(ref _openEmptyVisibility, value); }

    private string _closedEmptyVisibility = "Visible";
    public string ClosedEmptyVisibility { get => _closedEmptyVisibility; set => SetProperty(ref _closedEmptyVisibility, value); }
    #endregion

    #region Post-Close Review Report Properties

    private bool _isGeneratingReport;
    public bool IsGeneratingReport
    {
        get => _isGeneratingReport;
        set => SetProperty(ref _isGeneratingReport, value);
    }

    /// <summary>
    /// Computed property with no notification of its own. GenerateReportCommand re-queries it
    /// through ObservesProperty on IsGeneratingReport.
    /// </summary>
    public bool CanGenerateReport => !_isGeneratingReport;

    private string _generateReportButtonText = "⚡ 生成复盘报告";
    public string GenerateReportButtonText
    {
        get => _generateReportButtonText;
        set => SetProperty(ref _generateReportButtonText, value);
    }

    /// <summary>最近一份复盘报告的摘要行（无报告时空）</summary>
    private string _latestReportSummary = "";
    public string LatestReportSummary
    {
        get => _latestReportSummary;
        set => SetProperty(ref _latestReportSummary, value);
    }

    private string _reportTextVisibility = "Collapsed";
    public string ReportTextVisibility
    {
        get => _reportTextVisibility;
        set => SetProperty(ref _reportTextVisibility, value);
    }

    private string _reportHintVisibility = "Visible";
    public string ReportHintVisibility
    {
        get => _reportHintVisibility;
        set => SetProperty(ref _reportHintVisibility, value);
    }

    /// <summary>
    /// Report whose full text ReportCopyCommand copies. It is null when the service returned no
    /// reports.
    /// </summary>
    private TradeReviewReport? _latestReport;

    #endregion


    /// <summary>全部结果（未过滤）</summary>
    private List<OpportunityItem> _allItems = new();

    /// <summary>当前筛选后的列表</summary>
    public ObservableCollection<OpportunityItem> Opportunities { get; } = new();

    #region Commands

    public DelegateCommand ScanCommand { get; }
    public DelegateCommand<string> SetScoreFilterCommand { get; }
    public DelegateCommand<OpportunityItem> NavigateToAnalysisCommand { get; }
    public DelegateCommand<OpportunityItem> NavigateToOptionsAnalysisCommand { get; }
    public DelegateCommand<OpportunityItem> RecordSignalCommand { get; }
    public DelegateCommand<OpportunityItem> CopyBriefCommand { get; }
    public DelegateCommand<AutoTradeExecutionItem> ViewAutoTradeChainCommand { get; }
    public DelegateCommand GenerateReportCommand { get; }
    public DelegateCommand ReportCopyCommand { get; }
    #endregion

    #region Constructor

    /// <summary>
    /// The constructor subscribes to the service events first, then starts the initial log and
    /// report loads without awaiting them. Next it builds the commands and either restores the
    /// static cache or starts a scan. Last it starts the three timers.
    /// </summary>
    public TradingOpportunityViewModel(
        ITradingOpportunityService opportunityService,
        ISignalHistoryService signalHistoryService,
        IAutoTradeExecutionService autoTradeService,
        ITradeReviewReportService reviewReportService,
        INavigationService nav)
    {
        _opportunityService = opportunityService;
        _signalHistoryService = signalHistoryService;
        _autoTradeService = autoTradeService;
        _reportService = reviewReportService;
        _nav = nav;

        // Subscribe to auto-trade OMS events for real-time refresh
        _autoTradeService.OnExecutionLogAdded += OnAutoTradeLogAdded;

        // Subscribe to review report events + initial load
        _reportService.OnReportGenerated += OnReviewReportGenerated;
        // Both loads are fire-and-forget. Each catches and logs its own exceptions, so a failure
        // leaves the lists and report section empty rather than breaking construction.
        _ = RefreshAutoTradeLogsAsync();
        _ = RefreshLatestReportAsync();

        // The command is disabled while a scan runs. ObservesProperty raises CanExecuteChanged
        // whenever IsLoading changes.
        ScanCommand = new DelegateCommand(async () => await ScanAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);

        // The parameter is assigned as-is. A string that is not one of ScoreFilterOptions falls to
        // the default case in ApplyFilters, which means no score threshold.
        SetScoreFilterCommand = new DelegateCommand<string>(filter => ScoreFilter = filter);

        NavigateToAnalysisCommand = new DelegateCommand<OpportunityItem>(item =>
        {
            if (item is null) return;
            NavigateToFuturesAnalysis(item.ProductId);
        });

        NavigateToOptionsAnalysisCommand = new DelegateCommand<OpportunityItem>(item =>
        {
            if (item is null) return;
            NavigateToOptionsAnalysis(item.ProductId);
        });

        RecordSignalCommand = new DelegateCommand<OpportunityItem>(async item => await RecordSignalAsync(item));

        CopyBriefCommand = new DelegateCommand<OpportunityItem>(item =>
        {
            if (item is null) return;
            // A null or empty return means the copy succeeded. Otherwise the return value is the
            // error text shown to the user.
            var err = TryCopyToClipboard(item.BriefCopyText);
            StatusText = string.IsNullOrEmpty(err)
                ? $"✅ 已复制 {item.ProductId} 研判简报，可直接粘贴到笔记"
                : $"❌ 复制失败: {err}";
        });

        ViewAutoTradeChainCommand = new DelegateCommand<AutoTradeExecutionItem>(async item =>
        {
            if (item is null) return;
            // Rows without a positive execution number, such as skip records, cannot be looked up
            // as a chain, so only a status message is shown.
            if (item.ExecutionId <= 0)
            {
                StatusText = $"⏭ {item.ContractText} 是跳过/无执行号记录，没有完整链路";
                return;
            }
            try
            {
                // Loads every log for one execution number. An empty result is reported in the
                // status bar instead of opening an empty chain view.
                var logs = await _autoTradeService.GetExecutionLogsAsync(item.ExecutionId);
                if (logs.Count == 0)
                {
                    StatusText = $"未找到 {item.ContractText} 的完整链路（执行号 #{item.ExecutionId}）";
                    return;
                }
                _nav.ShowAutoTradeChain(logs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AutoTrade chain error: {Msg}", ex.Message);
                StatusText = $"❌ 获取链路失败: {ex.Message}";
            }
        });

        // Enabled only while no report is being generated, re-evaluated each time
        // IsGeneratingReport changes.
        GenerateReportCommand = new DelegateCommand(async () => await GenerateReportAsync(), () => CanGenerateReport)
            .ObservesProperty(() => IsGeneratingReport);

        ReportCopyCommand = new DelegateCommand(() =>
        {
            if (_latestReport is null) return;
            var err = TryCopyToClipboard(_latestReport.ReportText);
            StatusText = string.IsNullOrEmpty(err)
                ? $"✅ 已复制 {_latestReport.PeriodText} 复盘报告全文（含回测对账与改进建议）"
                : $"❌ 复制失败: {err}";
        });

        // Sync visibility with cache state
        HasCachedData = _cachedHasScanned;

        // Restore cache on creation
        if (_cachedHasScanned && _cachedItems is not null)
        {
            // Points at the same list object as the static cache. ScanAsync replaces the list
            // rather than changing it in place, so the two never diverge.
            _allItems = _cachedItems;

            // Recalculate derived stats from cached data
            BullishCount = _allItems.Count(i => i.FuturesDirection == "看多");
            BearishCount = _allItems.Count(i => i.FuturesDirection == "看空");
            HotCount = _allItems.Count(i => i.TotalScore >= 30);
            TotalCount = _allItems.Count;

            _baseLastScanText = $"🔄 缓存: {_cachedScanTime:HH:mm:ss}  |  共 {_allItems.Count} 条 (点击扫描更新)";
            ApplyFilters();
            RefreshBriefing();
            StatusText = $"已加载缓存，{_allItems.Count} 条机会";
            UpdateLastScanDisplay();
        }
        else
        {
            // With nothing cached, a scan starts without being awaited and the constructor goes on
            // to create the timers while it runs.
            _ = ScanAsync();
        }

        // 15-min auto refresh timer
        _autoRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = AutoRefreshInterval
        };
        // Timer ticks run on the dispatcher. If a scan is already in progress, the IsLoading guard
        // in ScanAsync makes an overlapping tick return at once.
        _autoRefreshTimer.Tick += async (_, _) => await ScanAsync();
        _autoRefreshTimer.Start();

        // UI refresh timer: keep elapsed time display in sync (every 30s)
        _staleCheckTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        // Runs every 30 seconds so the stale warning and elapsed minutes update even when no scan
        // happens.
        _staleCheckTimer.Tick += (_, _) => UpdateLastScanDisplay();
        _staleCheckTimer.Start();

        // Auto-refresh logs every 30s
        _autoTradeLogRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        // Polling backs up the log-added event, so fills and exits the service records without
        // raising it still show within 30 seconds.
        _autoTradeLogRefreshTimer.Tick += async (_, _) => await RefreshAutoTradeLogsAsync();
        _autoTradeLogRefreshTimer.Start();

        // Sets the initial status line with both toggles off and zero counts. Later rebuilds
        // replace it once logs arrive.
        UpdateAutoTradeStatusText();
    }

    #endregion

    #region Scan

    private async Task ScanAsync()
    {
        // Guards against re-entry from the button, the timer and the constructor all starting
        // scans.
        if (IsLoading) return;

        try
        {
            IsLoading = true;
            ScanButtonText = "⏳ 扫描中...";
            StatusText = "正在扫描全品种，综合期货+期权信号...";

            var results = await _opportunityService.ScanAsync();

            // Store raw results for auto-trade evaluation
            _lastRawResults = results;

            // Every raw result becomes one row. Filtering and sorting happen later in
            // ApplyFilters, on this full list.
            _allItems = results.Select(OpportunityItem.From).ToList();

            // Compute stats
            BullishCount = _allItems.Count(i => i.FuturesDirection == "看多");
            BearishCount = _allItems.Count(i => i.FuturesDirection == "看空");
            HotCount = _allItems.Count(i => i.TotalScore >= 30);
            TotalCount = _allItems.Count;

            // Save cache
            _cachedItems = _allItems;
            // The cache is updated only after the service call returns. A failed scan leaves the
            // previous cached results and time in place.
            _cachedScanTime = DateTime.Now;
            _cachedHasScanned = true;
            HasCachedData = true;

            // ApplyFilters writes its own filter count into StatusText. The scan summary set a few
            // lines below replaces it.
            ApplyFilters();
            _baseLastScanText = $"上次扫描: {DateTime.Now:HH:mm:ss}  |  共 {results.Count} 条";
            RefreshBriefing();
            UpdateLastScanDisplay();

            StatusText = $"扫描完成，发现 {results.Count} 条机会 | 看多{BullishCount} 看空{BearishCount} 强烈关注{HotCount}";

            // Evaluate for auto-trading if enabled
            if (IsAutoTradeEnabled || IsOptionsAutoTradeEnabled)
            {
                // Evaluation runs inside the IsLoading window, so no new scan can start and
                // replace the raw results while it is in progress.
                var placed = await EvaluateAutoTradeAsync();
                // The scan summary is replaced only when at least one order was placed.
                if (placed > 0)
                    StatusText = $"扫描完成 · 🤖 自动执行已下单 {placed} 笔";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scan error: {Msg}", ex.Message);
            StatusText = $"扫描失败: {ex.Message}";
        }
        finally
        {
            // Reset runs after success or failure, which re-enables ScanCommand through
            // ObservesProperty.
            IsLoading = false;
            ScanButtonText = "▶ 开始扫描";
        }
    }

    #endregion

    #region Briefing & Stale

    private void UpdateStaleState()
    {
        // No successful scan, or an unset time, counts as fresh, so no warning is shown before the
        // first scan.
        if (!_cachedHasScanned || _cachedScanTime == default)
        {
            IsStale = false;
            return;
        }
        var elapsed = DateTime.Now - _cachedScanTime;
        // Example: a scan at 10:00 becomes stale at exactly 10:15, because the check is 15.0
        // minutes or more.
        IsStale = elapsed.TotalMinutes >= StaleThresholdMinutes;
    }

    private void RefreshBriefing()
    {
        // These three buckets do not overlap, unlike ScoreFilter. A score of 25 counts only as
        // medium, and scores below 10 appear in none.
        int high = _allItems.Count(i => i.TotalScore >= 30);
        int medium = _allItems.Count(i => i.TotalScore >= 20 && i.TotalScore < 30);
        int watch = _allItems.Count(i => i.TotalScore >= 10 && i.TotalScore < 20);
        BriefingSummary = $"🔥 强烈关注 {high}   ·   ✅ 建议关注 {medium}   ·   📌 可跟踪 {watch}   |   看多 {BullishCount}   ·   看空 {BearishCount}";

        TopBriefLines.Clear();
        // Only bullish or bearish items scoring 10 or more are used, highest score first. Blank
        // brief lines are dropped before Take(5), so up to five non-empty lines remain.
        foreach (var line in _allItems
            .Where(i => i.TotalScore >= 10 && (i.FuturesDirection == "看多" || i.FuturesDirection == "看空"))
            .OrderByDescending(i => i.TotalScore)
            .Select(i => i.BriefLine)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Take(5))
        {
            TopBriefLines.Add(line);
        }
        BriefingVisibility = TopBriefLines.Count > 0 ? "Visible" : "Collapsed";
    }

    private void UpdateLastScanDisplay()
    {
        // Skipped during a scan so the summary is not rewritten while results are being replaced.
        if (IsLoading) return;
        UpdateStaleState();
        // Elapsed minutes are truncated: 17.9 minutes shows as 17.
        LastScanText = IsStale
            ? $"⚠️ 数据已过期 {(int)(DateTime.Now - _cachedScanTime).TotalMinutes} 分钟，点击刷新｜{_baseLastScanText}"
            : _baseLastScanText;
    }

    private void UpdateAutoTradeStatusText()
    {
        var f = IsAutoTradeEnabled ? "期货🟢" : "期货⚪";
        var o = IsOptionsAutoTradeEnabled ? "期权🟢(仅建议执行≥7分)" : "期权⚪";
        var lineText = $"🤖 {f}｜{o} · 优→市价单 / 良→按计划价挂限价单；慎/等与追涨自动跳过";

        // Append pending/open counts if there are pending or open orders
        AutoTradeStatusText = _openCount + _pendingCount > 0
            ? $"{lineText}｜⏳ 挂单中 {_pendingCount} 单 / 🟢 持仓中 {_openCount} 单"
            : lineText;
    }
    #endregion

    #region Auto Trading

    /// <summary>
    /// Evaluate current scan results for auto-trade execution.
    /// Returns the number of new paper trades placed.
    /// </summary>
    private async Task<int> EvaluateAutoTradeAsync()
    {
        // With no raw results, the status line explains that a scan is needed and nothing is sent
        // to the service.
        if (_lastRawResults == null || _lastRawResults.Count == 0)
        {
            AutoTradeStatusText = "暂无扫描结果 — 请先扫描全品种，再开启自动执行";
            return 0;
        }

        try
        {
            // The service decides which opportunities qualify, and returns the count that this
            // method passes on and puts in the status line.
            var placed = await _autoTradeService.EvaluateAsync(_lastRawResults);
            AutoTradeStatusText = placed > 0
                ? $"🤖 本轮自动执行已下单 {placed} 笔，后续成交/出场自动跟踪"
                : "🤖 本轮无符合自动执行条件的机会（已去重 / 时机慎等 / 追涨警告）";
            // Logs are reloaded after evaluation so new orders appear without waiting for the
            // 30-second timer.
            await RefreshAutoTradeLogsAsync();
            return placed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AutoTrade evaluate error: {Msg}", ex.Message);
            StatusText = $"🤖 自动执行异常: {ex.Message}";
            return 0;
        }
    }

    /// <summary>
    /// Refresh auto-trade logs from the service and update the UI.
    /// Called after evaluation and after OMS events.
    /// </summary>
    private async Task RefreshAutoTradeLogsAsync()
    {
        try
        {
            // The two queries run off the dispatcher. The results are assigned on it, because
            // RebuildAutoTradeLogs clears and refills collections bound to the UI.
            var logs = await _autoTradeService.GetRecentLogsAsync(500);
            var openLogs = await _autoTradeService.GetOpenExecutionLogsAsync();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _cachedLogs = logs;
                _openExecLogs = openLogs;
                RebuildAutoTradeLogs();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AutoTrade logs refresh error: {Msg}", ex.Message);
        }
    }

    /// <summary>Callback from service event — prepend new log and rebuild.</summary>
    private void OnAutoTradeLogAdded(AutoTradeLogEntry? log)
    {
        // Events with no log entry are ignored.
        if (log is null) return;
        _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The new entry is put first and the list is capped at 500, matching the size of the
            // periodic fetch.
            _cachedLogs = _cachedLogs.Prepend(log).Take(500).ToList();
            RebuildAutoTradeLogs();
            // This is set after the rebuild, so it replaces the status line the rebuild just
            // wrote. It is only done when the futures toggle is on.
            if (IsAutoTradeEnabled)
                AutoTradeStatusText = $"🟢 已开启 · 最新: {log.ExecLineText}";
        });
        // Also refresh the open executions list from DB (pending/open states).
        _ = RefreshOpenExecutionsAsync();
    }

    /// <summary>Refresh only the execution-type logs (Pending/Open) from DB.</summary>
    private async Task RefreshOpenExecutionsAsync()
    {
        try
        {
            // Only the pending and open query runs here, not the 500-log fetch. The result is
            // applied on the dispatcher for the same UI-collection reason as the full refresh.
            var openLogs = await _autoTradeService.GetOpenExecutionLogsAsync();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _openExecLogs = openLogs;
                RebuildAutoTradeLogs();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AutoTrade open executions refresh error: {Msg}", ex.Message);
        }
    }

    /// <summary>Rebuild 3-tier ObservableCollections and counts from cached logs.</summary>
    private void RebuildAutoTradeLogs()
    {
        // Group logs by execution_id for tri-tier view (legacy logs with exec_id=0 group individually)
        var (pending, open, closed, skips, cancels) = AutoTradeExecutionItem.GroupByExecution(
            _cachedLogs.Concat(_openExecLogs.Where(l => !_cachedLogs.Any(x => x.Id == l.Id))).Select(AutoTradeExecutionItem.From).ToList());

        // Count skips and cancels for display
        SkipCountText = skips.Count > 0
            ? $"另有 {skips.Count} 条跳过（勾选「显示跳过」可查看）"
            : "";

        // The hidden-count hints are computed from all skips and cancels whether or not those rows
        // are currently shown.
        CancelCountText = cancels.Count > 0
            ? $"另有 {cancels.Count} 条已撤单（勾选「显示已撤单」可查看）"
            : "";

        // Apply skip filter to pending list
        var displayPending = _showSkips
            ? pending.Concat(skips).OrderByDescending(x => x.ActionTime).ToList()
            : pending;

        // Apply cancel filter to closed list
        var displayClosed = _showCancels
            ? closed.Concat(cancels).OrderByDescending(x => x.ActionTime).ToList()
            : closed;

        // Rebuild ObservableCollections
        PendingOrders.Clear();
        // With skips shown, pending and skip rows are merged and sorted by ActionTime, newest
        // first. Otherwise pending rows keep the order GroupByExecution gave them.
        foreach (var p in displayPending) PendingOrders.Add(p);

        OpenPositions.Clear();
        foreach (var o in open) OpenPositions.Add(o);

        ClosedPositions.Clear();
        foreach (var c in displayClosed) ClosedPositions.Add(c);

        // The counts leave out skips and cancels even when they are displayed. Example: 2 pending
        // and 3 skips with ShowSkips on gives 5 rows but "×2" in the header.
        _pendingCount = pending.Count;
        _openCount = open.Count;
        PendingCountText = $"⏳ 挂单中 ×{pending.Count}";
        OpenCountText = $"🟢 持仓中 ×{open.Count}";
        ClosedCountText = $"📦 已平仓 ×{closed.Count}";
        // Empty placeholders follow the displayed lists, so turning on skips or cancels can hide a
        // placeholder even when the real count is zero.
        PendingEmptyVisibility = displayPending.Count == 0 ? "Visible" : "Collapsed";
        OpenEmptyVisibility = open.Count == 0 ? "Visible" : "Collapsed";
        ClosedEmptyVisibility = displayClosed.Count == 0 ? "Visible" : "Collapsed";
        // Refreshes the status line so it uses the counts just computed.
        UpdateAutoTradeStatusText();
    }

    #endregion

    #region Post-Close Review Report

    /// <summary>一键生成复盘报告</summary>
    private async Task GenerateReportAsync()
    {
        // Re-entry guard, alongside the command's CanExecute, in case the method is reached while
        // a report is still being generated.
        if (IsGeneratingReport) return;
        try
        {
            IsGeneratingReport = true;
            GenerateReportButtonText = "⏳ 生成中…（含回测对账，约 10-30 秒）";
            StatusText = "正在生成复盘报告（回测对账中）...";
            // Both optional arguments are passed as null. The returned report is used only for the
            // status message, and the displayed report is reloaded just after.
            var report = await _reportService.GenerateAsync(null, null);
            await RefreshLatestReportAsync();
            StatusText = $"✅ 复盘报告已生成: {report.SummaryText}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Generate review report error: {Msg}", ex.Message);
            StatusText = $"生成复盘报告失败: {ex.Message}";
        }
        finally
        {
            // Resetting the flag re-enables GenerateReportCommand through ObservesProperty.
            IsGeneratingReport = false;
            GenerateReportButtonText = "⚡ 生成复盘报告";
        }
    }

    private async Task RefreshLatestReportAsync()
    {
        try
        {
            // Only the newest report is requested. Fetching runs off the dispatcher and the UI
            // properties are set on it.
            var reports = await _reportService.GetRecentReportsAsync(1);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // No report switches the section back to the hint text and leaves the copy command
                // doing nothing.
                _latestReport = reports.FirstOrDefault();
                if (_latestReport is not null)
                {
                    LatestReportSummary = _latestReport.SummaryText;
                    ReportTextVisibility = "Visible";
                    ReportHintVisibility = "Collapsed";
                }
                else
                {
                    _latestReport = null;
                    LatestReportSummary = "";
                    ReportTextVisibility = "Collapsed";
                    ReportHintVisibility = "Visible";
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Review report refresh error: {Msg}", ex.Message);
        }
    }

    private void OnReviewReportGenerated(TradeReviewReport? report)
    {
        // The report passed with the event is not displayed directly. The newest report is fetched
        // again from the service instead.
        if (report is null) return;
        // 事件回调可能在后台线程 → 走 Dispatcher
        _ = RefreshLatestReportAsync();
    }
    #endregion

    #region Lifecycle

    /// <summary>
    /// Unsubscribing removes the service's references to this instance's handlers, and stopping the
    /// timers ends ticks that would otherwise keep scanning and refreshing. The static cache is
    /// kept, so the next instance restores from it.
    /// </summary>
    public void Dispose()
    {
        _autoTradeService.OnExecutionLogAdded -= OnAutoTradeLogAdded;
        _reportService.OnReportGenerated -= OnReviewReportGenerated;
        _autoRefreshTimer?.Stop();
        _staleCheckTimer?.Stop();
        _autoTradeLogRefreshTimer?.Stop();
    }

    #endregion

    #region Filter & Sort

    private void ApplyFilters()
    {
        // Filters are chained lazily over the full list and run once when the list is materialized
        // below.
        IEnumerable<OpportunityItem> items = _allItems;

        // Direction filter
        if (DirectionFilter != "全部")
            items = items.Where(i => i.FuturesDirection == DirectionFilter);

        // Recommendation filter
        if (RecommendationFilter != "全部")
            items = items.Where(i => i.Recommendation == RecommendationFilter || i.Recommendation.EndsWith(RecommendationFilter));

        // Score threshold filter
        items = ScoreFilter switch
        {
            "🔥≥30" => items.Where(i => i.TotalScore >= 30),
            "✅≥20" => items.Where(i => i.TotalScore >= 20),
            "📌≥10" => items.Where(i => i.TotalScore >= 10),
            _ => items
        };

        // Search filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search is trimmed and lower-cased, then matched as a substring of the product id
            // or name.
            var search = SearchText.Trim().ToLower();
            items = items.Where(i =>
                i.ProductId.ToLower().Contains(search) ||
                i.ProductName.ToLower().Contains(search));
        }

        // Sort
        items = SortOptionIndex switch
        {
            1 => items.OrderBy(i => i.TotalScore),
            2 => items.OrderByDescending(i => Math.Abs(i.FuturesBullishSignals - i.FuturesBearishSignals)),
            // 入场时机优先：优良慎等排序（T2: 时机判断排序）
            3 => items.OrderByDescending(i => GetTimingOrder(i.FuturesEntryTiming)),
            // 波动率信号优先：VIX超卖/卖波动率优选排前
            4 => items.OrderByDescending(i => i.HasVolCloud ? Math.Abs(i.VolCloudSignal) : 0),
            _ => items.OrderByDescending(i => i.TotalScore)
        };

        // The query is materialized before the collection is cleared, then Opportunities is
        // refilled in the sorted order.
        var list = items.ToList();
        Opportunities.Clear();
        foreach (var item in list)
            Opportunities.Add(item);

        // Reports the shown and total counts, for example "筛选: 12/40 条" when 12 of 40 rows pass.
        StatusText = $"筛选: {Opportunities.Count}/{_allItems.Count} 条";
    }

    /// <summary>入场时机优先级映射（T2: 时机判断排序）</summary>
    private static int GetTimingOrder(string timing)
    {
        // Maps timing grades to sort keys, highest first. Unknown or empty timings get 0 and sort
        // last under OrderByDescending. Ties keep their earlier order because LINQ ordering is
        // stable.
        return timing switch
        {
            "优" => 4,
            "良" => 3,
            "慎" => 2,
            "等" => 1,
            _ => 0,
        };
    }

    #endregion

    #region Actions

    private async Task RecordSignalAsync(OpportunityItem? item)
    {
        // A null item is ignored and nothing is recorded.
        if (item is null) return;

        try
        {
            // Uses the futures strategy name when it has one, otherwise the options strategy name.
            // The detail falls back from the futures note to the reasoning in the same way.
            var strategyName = !string.IsNullOrEmpty(item.FuturesStrategyName)
                ? item.FuturesStrategyName
                : item.OptionsStrategyName;

            var signalDetail = !string.IsNullOrEmpty(item.FuturesStrategyNote)
                ? item.FuturesStrategyNote
                : item.Reasoning;

            // The entry price is the underlying price when the signal is recorded, and the entry
            // time is the local clock. Items without a mid-term signal store an empty direction
            // and confidence and a score of 0.
            var record = new SignalHistoryRecord
            {
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                Direction = item.FuturesDirection,
                Source = "交易机会",
                StrategyName = strategyName,
                TotalScore = item.TotalScore,
                SignalDetail = signalDetail,
                EntryPrice = item.UnderlyingPrice,
                EntryTime = DateTime.Now,
                StopLossRule = item.StopLossRule,
                TakeProfitRule = item.TakeProfitRule,
                PlanEntryPrice = item.PlanEntryPrice,
                NumericStopLoss = item.NumericStopLoss,
                NumericTakeProfit1 = item.NumericTakeProfit1,
                EntryZoneLow = item.EntryZoneLow,
                EntryZoneHigh = item.EntryZoneHigh,
                MidTermDirection = item.HasMidTermSignal ? item.MidTermSignal.DirectionText : "",
                MidTermScore = item.HasMidTermSignal ? item.MidTermSignal.Score : 0,
                MidTermConfidence = item.HasMidTermSignal ? item.MidTermSignal.Confidence : ""
            };

            // Awaited, so any failure from the history service lands in the catch and is shown in
            // the status bar.
            await _signalHistoryService.RecordSignalAsync(record);
            StatusText = $"✅ 已记录信号: {item.ProductId} {item.FuturesDirection} 评分 {item.TotalScore:F0} @ {item.UnderlyingPrice:N2}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Record signal error: {Msg}", ex.Message);
            StatusText = $"记录信号失败: {ex.Message}";
        }
    }

    /// <summary>写入系统剪贴板（可能被其他进程短暂占用），返回空串=成功，否则错误信息。</summary>
    private static string TryCopyToClipboard(string text)
    {
        // Up to five attempts, 60 ms apart, run on the calling thread, which blocks the UI for
        // about 300 ms at worst.
        Exception? last = null;
        for (int i = 0; i < 5; i++)   // 重试：剪贴板被其他进程短暂占用
        {
            try
            {
                System.Windows.Clipboard.SetDataObject(text, true);
                return "";
            }
            catch (Exception ex)
            {
                last = ex;
                System.Threading.Thread.Sleep(60);
            }
        }
        // On failure, returns the message of the last exception.
        return last?.Message ?? "剪贴板被占用，请稍后重试";
    }

    private void NavigateToFuturesAnalysis(string productId)
    {
        // The product id is published under the target view's name before navigating there, so the
        // selection is sent before the view is shown.
        _nav.PublishProductSelection(productId, "FuturesAnalysis");
        _nav.NavigateTo("FuturesAnalysis");
    }

    private void NavigateToOptionsAnalysis(string productId)
    {
        // Same flow as futures navigation, but it targets the combined analysis view.
        _nav.PublishProductSelection(productId, "CombinedAnalysis");
        _nav.NavigateTo("CombinedAnalysis");
    }

    #endregion
}

/*
 * Builds the state behind a system-monitor screen: managed scripts with heartbeat counts, database
 * table counts, log files and a tail of the selected log, quote data sources with a freshness
 * reading, collector downloads, and the status of a data sync. Most loaders fetch through the
 * injected services, then replace the bound collections inside a Dispatcher.InvokeAsync call. Each
 * loader catches its own exceptions and reports them through StatusText, other status text or the
 * logger. The constructor starts the first full load and the collector list without awaiting them,
 * and starts a three-minute timer that reloads only scripts and quote sources. Dispose stops the
 * timer and detaches the two service event handlers that the constructor attached.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Logging;
using Futures.Core.Services;
using Prism.Commands;
using Prism.Mvvm;
using Microsoft.Extensions.Logging;

namespace Futures.Desktop.ViewModels;

public class SystemMonitorViewModel : BindableBase, IDisposable
{
    private static readonly ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("SystemMonitor");
    private readonly ISystemMonitorService _monitorService;
    private readonly IAutoStopService _autoStopService;
    private readonly ICollectorService _collectorService;
    private readonly IQuoteDataSourceRegistry _quoteSourceRegistry;
    private readonly IDataSyncService _dataSyncService;
    private readonly IConfigService _configService;
    /// <summary>
    /// Created and started in the constructor; Dispose stops it.
    /// </summary>
    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Holds the exact delegate instance attached to OnMonitorError, so Dispose can detach it;
    /// detaching a newly written lambda would not match the attached one.
    /// </summary>
    private Action<string>? _autoStopErrorHandler;

    // ==========================================
    // Data Sync
    // ==========================================
    private string _syncStatus = "未配置数据服务";
    public string SyncStatus { get => _syncStatus; set => SetProperty(ref _syncStatus, value); }
    private bool _syncEnabled;
    public bool SyncEnabled { get => _syncEnabled; set => SetProperty(ref _syncEnabled, value); }
    private bool _syncRunning;
    public bool SyncRunning { get => _syncRunning; set => SetProperty(ref _syncRunning, value); }
    private int _runningCount;
    public int RunningCount { get => _runningCount; set => SetProperty(ref _runningCount, value); }
    private int _stoppedCount;
    public int StoppedCount { get => _stoppedCount; set => SetProperty(ref _stoppedCount, value); }
    private int _heartbeatActiveCount;
    public int HeartbeatActiveCount { get => _heartbeatActiveCount; set => SetProperty(ref _heartbeatActiveCount, value); }
    private int _heartbeatInactiveCount;
    public int HeartbeatInactiveCount { get => _heartbeatInactiveCount; set => SetProperty(ref _heartbeatInactiveCount, value); }
    private string _heartbeatStatus = "等待检测...";
    public string HeartbeatStatus { get => _heartbeatStatus; set => SetProperty(ref _heartbeatStatus, value); }
    private string _dbStatus = "检查中...";
    public string DbStatus { get => _dbStatus; set => SetProperty(ref _dbStatus, value); }
    private bool _dbConnected;
    public bool DbConnected { get => _dbConnected; set => SetProperty(ref _dbConnected, value); }
    private string _selectedLogContent = "";
    public string SelectedLogContent { get => _selectedLogContent; set => SetProperty(ref _selectedLogContent, value); }
    private LogEntry? _selectedLogFile;
    public LogEntry? SelectedLogFile // Futures.Core.Models.LogEntry
    {
        get => _selectedLogFile;
        set
        {
            // The log tail loads only when the selection actually changes to a non-null entry,
            // without waiting for it. Clearing the selection leaves the previous content in place.
            if (SetProperty(ref _selectedLogFile, value) && value != null)
                _ = LoadLogContentAsync(value.FullPath);
        }
    }
    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    private string _lastUpdateText = "";
    public string LastUpdateText { get => _lastUpdateText; set => SetProperty(ref _lastUpdateText, value); }

    // ==========================================
    // Quote Source (Local Data Collector)
    // ==========================================
    private string _quoteSourceSummary = "";
    public string QuoteSourceSummary { get => _quoteSourceSummary; set => SetProperty(ref _quoteSourceSummary, value); }
    private string _quoteModeText = "—";
    public string QuoteModeText { get => _quoteModeText; set => SetProperty(ref _quoteModeText, value); }
    private string _activeQuoteSourceText = "—";
    public string ActiveQuoteSourceText { get => _activeQuoteSourceText; set => SetProperty(ref _activeQuoteSourceText, value); }
    private string _quoteFreshnessText = "—";
    public string QuoteFreshnessText { get => _quoteFreshnessText; set => SetProperty(ref _quoteFreshnessText, value); }
    private string _quoteModeColor = "#FF9800";
    public string QuoteModeColor { get => _quoteModeColor; set => SetProperty(ref _quoteModeColor, value); }

    /// <summary>
    /// Filled only by LoadQuoteSourcesAsync, which clears it and adds one item per registered
    /// source.
    /// </summary>
    public ObservableCollection<QuoteSourceStatusItem> QuoteSources { get; } = new();

    // ==========================================
    // Commands
    // ==========================================
    public DelegateCommand RefreshAllCommand { get; }
    public DelegateCommand RefreshScriptsCommand { get; }
    public DelegateCommand RefreshDbCommand { get; }
    public DelegateCommand RefreshLogsCommand { get; }
    public DelegateCommand SyncNowCommand { get; }

    // 站点运维命令
    public DelegateCommand<ScriptInfo> StartScriptCommand { get; }
    public DelegateCommand<ScriptInfo> StopScriptCommand { get; }
    public DelegateCommand<ScriptInfo> RestartScriptCommand { get; }

    // 采集器管理
    public DelegateCommand LoadCollectorsCommand { get; }
    public DelegateCommand<CollectorDownloadItem> DownloadCollectorCommand { get; }
    public DelegateCommand<CollectorDownloadItem> DeleteCollectorCommand { get; }

    // 采集器列表（从服务端清单动态加载，非硬编码）
    public ObservableCollection<CollectorDownloadItem> AvailableCollectors { get; } = new();

    // ==========================================
    // Auto-Stop Error
    // ==========================================
    private string? _autoStopError;
    public string? AutoStopError
    {
        get => _autoStopError;
        set
        {
            // HasAutoStopError is set only when the message changes, and it is true for any
            // non-empty message.
            if (SetProperty(ref _autoStopError, value))
                HasAutoStopError = !string.IsNullOrEmpty(value);
        }
    }
    private bool _hasAutoStopError;
    public bool HasAutoStopError { get => _hasAutoStopError; set => SetProperty(ref _hasAutoStopError, value); }

    // ==========================================
    // Collections
    // ==========================================
    public ObservableCollection<ScriptInfo> Scripts { get; } = new();
    public ObservableCollection<LogEntry> LogFiles { get; } = new();
    public ObservableCollection<TableRowCount> DbTables { get; } = new();

    // ==========================================
    // Constructor
    // ==========================================
    public SystemMonitorViewModel(
        ISystemMonitorService monitorService,
        IAutoStopService autoStopService,
        ICollectorService collectorService,
        IQuoteDataSourceRegistry quoteSourceRegistry,
        IDataSyncService dataSyncService,
        IConfigService configService)
    {
        _monitorService = monitorService;
        _autoStopService = autoStopService;
        _collectorService = collectorService;
        _quoteSourceRegistry = quoteSourceRegistry;
        _dataSyncService = dataSyncService;
        _configService = configService;

        // 数据同步状态
        RefreshSyncStatus();
        // RefreshSyncStatus runs first, so the status text reflects the service's last results
        // before any completion event arrives.
        _dataSyncService.SyncCompleted += OnSyncCompleted;
        SyncNowCommand = new DelegateCommand(async () => await SyncNowAsync());

        // Seeds the banner from the error the service already holds; the handler below then
        // replaces it with each new monitor error.
        AutoStopError = _autoStopService.LastError;
        _autoStopErrorHandler = msg =>
        {
            AutoStopError = msg;
            StatusText = $"[AutoStopService] {msg}";
        };
        _autoStopService.OnMonitorError += _autoStopErrorHandler;

        RefreshAllCommand = new DelegateCommand(async () => await RefreshAllAsync());
        RefreshScriptsCommand = new DelegateCommand(async () => await LoadScriptStatusAsync());
        RefreshDbCommand = new DelegateCommand(async () => await LoadDbStatusAsync());
        RefreshLogsCommand = new DelegateCommand(async () => await LoadLogFilesAsync());
        StartScriptCommand = new DelegateCommand<ScriptInfo>(async s => await OnStartScriptAsync(s));
        StopScriptCommand = new DelegateCommand<ScriptInfo>(async s => await OnStopScriptAsync(s));
        RestartScriptCommand = new DelegateCommand<ScriptInfo>(async s => await OnRestartScriptAsync(s));
        LoadCollectorsCommand = new DelegateCommand(async () => await LoadCollectorsAsync());
        DownloadCollectorCommand = new DelegateCommand<CollectorDownloadItem>(async c => await OnDownloadCollectorAsync(c));
        DeleteCollectorCommand = new DelegateCommand<CollectorDownloadItem>(c => OnDeleteCollector(c));

        // Neither call is awaited, so the constructor returns before any data has loaded. Their
        // results reach the UI through the dispatcher.
        _ = InitializeAsync();
        _ = LoadCollectorsAsync();

        // 自动刷新间隔 3 分钟
        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(3)
        };
        // DispatcherTimer raises Tick on the dispatcher thread. Scripts refresh first, then quote
        // sources. The database and log views are not refreshed here, only by the refresh
        // commands.
        _refreshTimer.Tick += async (_, _) =>
        {
            await RefreshScriptStatusOnlyAsync();
            await LoadQuoteSourcesAsync();
        };
        _refreshTimer.Start();
    }

    // ==========================================
    // 采集器管理
    // ==========================================
    // 本地操作状态追踪
    private readonly HashSet<string> _operationInProgress = new();

    /// <summary>
    /// Loads the server manifest off the UI thread, then rebuilds AvailableCollectors on the
    /// dispatcher. Missing manifest fields are filled from the default script list, matched by
    /// EntryName ignoring case. Any exception, including one from ToDictionary when two default
    /// scripts share an EntryName, leaves the list as it was and shows the error in StatusText.
    /// </summary>
    private async Task LoadCollectorsAsync()
    {
        try
        {
            StatusText = "正在获取服务器采集器清单...";
            var manifest = await _collectorService.GetAvailableCollectorsAsync();
            // 构建 id → ScriptInfo 映射，用于从硬编码默认列表补全显示名/描述/分组
            var knownScripts = ScriptInfo.GetDefaultScripts().ToDictionary(s => s.EntryName, s => s, StringComparer.OrdinalIgnoreCase);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                AvailableCollectors.Clear();
                foreach (var m in manifest)
                {
                    // An id that is not in the defaults leaves known null, so each fallback below
                    // uses its own last default.
                    knownScripts.TryGetValue(m.Id, out var known);
                    // DisplayName keeps the manifest name only when it is non-empty and differs
                    // from the id. For example, if the manifest gives Id and DisplayName as the
                    // same text, the default script's DisplayName is used, or the id if there is
                    // no default. Install state and local version are read per item while on the
                    // dispatcher.
                    AvailableCollectors.Add(new CollectorDownloadItem
                    {
                        Id = m.Id,
                        DisplayName = !string.IsNullOrEmpty(m.DisplayName) && m.DisplayName != m.Id ? m.DisplayName : (known?.DisplayName ?? m.Id),
                        Description = !string.IsNullOrEmpty(m.Description) ? m.Description : (known?.Description ?? ""),
                        ServerVersion = m.Version,
                        Url = m.Url,
                        SizeBytes = m.SizeBytes,
                        Group = !string.IsNullOrEmpty(m.Group) ? m.Group : (known?.Group ?? "实时采集"),
                        IsInstalled = _collectorService.IsInstalled(m.Id),
                        LocalVersion = _collectorService.GetLocalVersion(m.Id),
                    });
                }
            });
            StatusText = $"服务器可用采集器 {manifest.Count} 个";
        }
        catch (Exception ex)
        {
            StatusText = $"获取采集器清单失败: {ex.Message}";
        }
    }

    private async Task OnDownloadCollectorAsync(CollectorDownloadItem? item)
    {
        // _operationInProgress holds both collector ids and script file names. A second click on
        // an item already being worked on is ignored until the finally block removes its key.
        if (item == null || _operationInProgress.Contains(item.Id)) return;
        _operationInProgress.Add(item.Id);
        item.DownloadProgress = 0;
        StatusText = $"正在下载安装「{item.DisplayName}」...";
        try
        {
            // The manifest is rebuilt from the list item with only these five fields, so SizeBytes
            // and Group are not passed to the download.
            var manifest = new CollectorManifestItem
            {
                Id = item.Id,
                DisplayName = item.DisplayName,
                Version = item.ServerVersion,
                Url = item.Url,
                Description = item.Description,
            };
            // Progress<T> posts each report through the synchronization context captured when it
            // is created. The percentage is capped at 100, and an unknown total of 0 shows 0. For
            // example, 512 of 2048 bytes gives 25.0.
            var progress = new Progress<(long downloaded, long total)>(p =>
            {
                var (downloaded, total) = p;
                // 下载阶段 0~100%，之后用 indeterminate
                item.DownloadProgress = total > 0 ? Math.Min(100, downloaded * 100.0 / total) : 0;
                StatusText = $"正在下载「{item.DisplayName}」... {item.ProgressText}";
            });
            var (success, message) = await _collectorService.DownloadCollectorAsync(manifest, progress);
            // Once the download call returns, the bar switches to indeterminate, whatever the
            // outcome.
            item.DownloadProgress = -1; // indeterminate
            StatusText = message;
            if (success)
            {
                // On success the collector list is rebuilt, which replaces this item with a new
                // instance. The script list reloads so the new collector can appear there too.
                await LoadCollectorsAsync();
                await LoadScriptStatusAsync();
            }
        }
        catch (Exception ex)
        {
            item.DownloadProgress = -1;
            StatusText = $"下载失败: {ex.Message}";
        }
        finally
        {
            _operationInProgress.Remove(item.Id);
        }
    }

    /// <summary>
    /// Runs on the calling thread. A modal confirmation blocks until the user answers, and anything
    /// other than Yes cancels. The delete call is synchronous.
    /// </summary>
    private void OnDeleteCollector(CollectorDownloadItem? item)
    {
        if (item == null) return;
        var result = MessageBox.Show(
            $"确定删除采集器「{item.DisplayName}」吗？\n（删除后如需要可重新下载）",
            "删除采集器", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        var (success, message) = _collectorService.DeleteCollector(item.Id);
        StatusText = message;
        if (success)
        {
            // Updates the clicked item at once, before the reloads replace the whole list.
            item.IsInstalled = false;
            item.LocalVersion = null;
            _ = LoadCollectorsAsync();
            _ = LoadScriptStatusAsync();
        }
    }

    // ==========================================
    // 站点运维
    // ==========================================
    private async Task OnStartScriptAsync(ScriptInfo? script)
    {
        // The guard reads IsRunning from the ScriptInfo snapshot last loaded into Scripts, not
        // from a live check.
        if (script == null || script.IsRunning || _operationInProgress.Contains(script.FileName)) return;
        _operationInProgress.Add(script.FileName);
        StatusText = $"正在启动 {script.DisplayName}...";
        try
        {
            // A reported failure leaves the script list unchanged, logs a warning and returns; the
            // finally block still clears the in-progress key.
            var (success, error) = await _monitorService.StartProcessAsync(script);
            if (!success)
            {
                StatusText = $"启动 {script.DisplayName} 失败: {error}";
                _logger.LogWarning($"Start {script.FileName} failed: {error}");
                return;
            }
            // Waits 2000 ms before re-reading status. The reload shows whatever state the process
            // has reached by then.
            await Task.Delay(2000);
            await LoadScriptStatusAsync();
            StatusText = $"已启动 {script.DisplayName}";
        }
        catch (Exception ex)
        {
            StatusText = $"启动 {script.DisplayName} 失败: {ex.Message}";
        }
        finally
        {
            _operationInProgress.Remove(script.FileName);
        }
    }

    private async Task OnStopScriptAsync(ScriptInfo? script)
    {
        // Mirrors the start guard: only a script whose snapshot shows it running can be stopped.
        if (script == null || !script.IsRunning || _operationInProgress.Contains(script.FileName)) return;
        _operationInProgress.Add(script.FileName);
        StatusText = $"正在停止 {script.DisplayName}...";
        try
        {
            if (!await _monitorService.StopProcessAsync(script))
            {
                StatusText = $"停止 {script.DisplayName} 失败";
                return;
            }
            // Waits 1000 ms before re-reading status, so the refreshed row reflects the state
            // after that pause.
            await Task.Delay(1000);
            await LoadScriptStatusAsync();
            StatusText = $"已停止 {script.DisplayName}";
        }
        catch (Exception ex)
        {
            StatusText = $"停止 {script.DisplayName} 失败: {ex.Message}";
        }
        finally
        {
            _operationInProgress.Remove(script.FileName);
        }
    }

    private async Task OnRestartScriptAsync(ScriptInfo? script)
    {
        // Restart has no IsRunning check, so it is accepted for a stopped script too. Only an
        // operation already in progress blocks it.
        if (script == null || _operationInProgress.Contains(script.FileName)) return;
        _operationInProgress.Add(script.FileName);
        StatusText = $"正在重启 {script.DisplayName}...";
        try
        {
            if (!await _monitorService.RestartProcessAsync(script))
            {
                StatusText = $"重启 {script.DisplayName} 失败";
                return;
            }
            // Waits 3000 ms, longer than start or stop, before re-reading status.
            await Task.Delay(3000);
            await LoadScriptStatusAsync();
            StatusText = $"已重启 {script.DisplayName}";
        }
        catch (Exception ex)
        {
            StatusText = $"重启 {script.DisplayName} 失败: {ex.Message}";
        }
        finally
        {
            _operationInProgress.Remove(script.FileName);
        }
    }

    /// <summary>
    /// These predicates repeat the guard conditions at the top of the three script handlers, so a
    /// caller can check them before invoking a command.
    /// </summary>
    public bool CanStart(ScriptInfo? s) => s is not null && !s.IsRunning && !_operationInProgress.Contains(s.FileName);
    public bool CanStop(ScriptInfo? s) => s is not null && s.IsRunning && !_operationInProgress.Contains(s.FileName);
    public bool CanRestart(ScriptInfo? s) => s is not null && !_operationInProgress.Contains(s.FileName);

    // ==========================================
    // 初始化
    // ==========================================
    private async Task InitializeAsync()
    {
        // Runs the four loaders concurrently. Each loader catches its own exceptions, so the catch
        // below only sees errors that escape them. LastUpdateText is stamped in the finally block
        // even after a failure.
        IsLoading = true;
        StatusText = "正在初始化...";

        try
        {
            await Task.WhenAll(
                LoadScriptStatusAsync(),
                LoadDbStatusAsync(),
                LoadQuoteSourcesAsync(),
                LoadLogFilesAsync()
            );
            StatusText = "就绪";
        }
        catch (Exception ex)
        {
            StatusText = $"初始化失败: {ex.Message}";
            _logger.LogError(ex, $"Init error: {ex}");
        }
        finally
        {
            IsLoading = false;
            LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
        }
    }

    // ==========================================
    // 数据同步
    // ==========================================
    private void RefreshSyncStatus()
    {
        // Chooses one of three texts: disabled, enabled with results, or enabled with no results
        // yet. For example, three results with two successes and rows 10, 20 and 0 give 2/3 and 30
        // rows, timed by the first result's SyncedAt.
        SyncEnabled = _dataSyncService.IsEnabled;
        var results = _dataSyncService.LastResults;
        if (!SyncEnabled)
        {
            SyncStatus = "未配置数据服务地址（设置页 → 数据服务）";
        }
        else if (results != null && results.Count > 0)
        {
            var ok = results.Count(r => r.Success);
            var rows = results.Sum(r => r.Rows);
            SyncStatus = $"已同步 {ok}/{results.Count} 类，共 {rows} 条 | 最近 {results[0].SyncedAt:HH:mm}";
        }
        else
        {
            SyncStatus = "数据服务已配置，尚未执行同步";
        }
    }

    private void OnSyncCompleted(IReadOnlyList<DataSyncResult> results)
    {
        // Dispatcher.Invoke is synchronous, so the thread raising SyncCompleted waits until the UI
        // has applied the new status. With no current Application, nothing is updated.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            SyncRunning = false;
            RefreshSyncStatus();
        });
    }

    private async Task SyncNowAsync()
    {
        // SyncRunning blocks a second manual sync while one is running. It is cleared both in the
        // finally block below and by the completion event.
        if (SyncRunning) return;
        if (!_dataSyncService.IsEnabled)
        {
            SyncStatus = "请先在「设置页 → 数据服务」配置数据服务地址，再执行同步";
            return;
        }
        SyncRunning = true;
        SyncStatus = "正在同步盘后数据...";
        try
        {
            // The argument 7 is passed straight to the service. The status is rebuilt from the
            // service's LastResults afterwards, not from this call's return value.
            await _dataSyncService.SyncAllAsync(7);
            RefreshSyncStatus();
        }
        catch (Exception ex)
        {
            SyncStatus = $"同步失败: {ex.Message}（请检查网络或数据服务地址）";
            _logger.LogError(ex, "手动同步失败: {msg}", ex.Message);
        }
        finally
        {
            SyncRunning = false;
        }
    }

    private async Task LoadQuoteSourcesAsync()
    {
        try
        {
            // Builds one status item per registered source in registry order. Endpoint falls back
            // to Id only when ToString returns null.
            var sources = _quoteSourceRegistry.GetAllSources();
            var items = sources.Select(s => new QuoteSourceStatusItem
            {
                Name = s.Name,
                Endpoint = s.ToString() ?? s.Id,
            }).ToList();

            // 对每个数据源:第一步 = 端口在线（能连上）；第二步 = 有行情数据（能取到有效报价，
            // 且采集器/服务已在工作）。列表标记与摘要都基于第二步，避免"显示✓在线却无法使用"的误导。
            var results = new bool[sources.Count];      // ItemsControl 标记：端口在线
            var dataResults = new bool[sources.Count];  // 端口在线且有行情数据
            // Tests for all sources run concurrently. Each task writes only its own index in the
            // two arrays, so no locking is needed. Any source that is not a QuoteServerDataSource
            // is always marked unreachable with no data.
            var testTasks = sources.Select(async (s, idx) =>
            {
                if (s is QuoteServerDataSource tcp)
                {
                    var portOk = await tcp.TestConnectionAsync();
                    results[idx] = portOk; // 先标记为在线（端口可达）
                    // The data probe runs only after the port test succeeds, because &&
                    // short-circuits.
                    dataResults[idx] = portOk && await HasQuoteDataAsync(tcp);
                }
                else
                {
                    results[idx] = false;
                    dataResults[idx] = false;
                }
            }).ToList();

            await Task.WhenAll(testTasks);

            var onlineCount = results.Count(r => r);
            var dataCount = dataResults.Count(r => r);

            // 找到实际有数据的源（优先取有行情数据的源）
            var activeSource = "—";
            // The first source in registry order with data becomes the active source. A source
            // that is only reachable never qualifies.
            for (int i = 0; i < items.Count; i++)
            {
                if (dataResults[i])
                {
                    activeSource = $"{items[i].Name} ({items[i].Endpoint} 有数据)";
                    break;
                }
            }
            // 端口可达但无数据 → 明确告诉用户采集没跑起来
            if (activeSource == "—" && onlineCount > 0)
            {
                activeSource = "端口可达但无行情数据（采集脚本可能未运行）";
            }

            // 行情数据新鲜度:读主力合约最新 Datetime
            var freshness = "—";
            // A freshness failure is logged and the text stays at its placeholder, so the rest of
            // the panel still updates.
            try { freshness = await QueryQuoteFreshnessAsync(); }
            catch (Exception ex) { _logger.LogWarning(ex, "行情新鲜度查询失败: {msg}", ex.Message); }

            // 数据模式：自然语言（只按用户选定的模式显示，不混杂实际源名，避免误导）
            var config = _configService.Load();
            // A null QuoteMode is treated as TQ, and an unknown mode is shown as its raw value.
            var mode = config.QuoteMode ?? "TQ";
            var modeText = mode switch
            {
                "TQ" => "天勤（本地采集器）",
                "CTP" => "CTP（自算 Greeks/IV）",
                "AUTO" => "CTP 优先，天勤兜底",
                "DISABLED" => "禁用实时（仅日线）",
                _ => mode
            };

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                QuoteSources.Clear();
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].IsOnline = results[i];
                    // Each row gets one of three states: data, reachable without data, or
                    // unreachable. Data takes precedence over reachability.
                    items[i].StatusText = dataResults[i] ? "在线·有数据" : results[i] ? "在线·无数据" : "不可达";
                    QuoteSources.Add(items[i]);
                }
                QuoteSourceSummary = items.Count == 0
                    ? "未配置"
                    : $"在线 {onlineCount}/{items.Count} | 有数据 {dataCount}/{items.Count}";
                QuoteModeText = modeText;
                ActiveQuoteSourceText = activeSource;
                QuoteFreshnessText = freshness;
                // Picks one of three colors: the first when any source has data, the second when
                // some are only reachable, and the third when none are reachable.
                QuoteModeColor = dataCount > 0 ? "#4CAF50" : (onlineCount > 0 ? "#FF9800" : "#F44336");
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "行情数据源状态加载失败: {msg}", ex.Message);
        }
    }

    /// <summary>判断数据服务行情是否"可用"：取常见主力合约保底价，>0 即视为有真实数据。
    /// 端口可达 ≠ 可用（采集未运行时端口也可能开着但无数据）。</summary>
    private static async Task<bool> HasQuoteDataAsync(QuoteServerDataSource tcp)
    {
        // Tries the keys one after another and returns true at the first positive price. A missing
        // price or 0 moves on to the next key. Any exception, even after some keys were tried,
        // gives false.
        try
        {
            // 依次试几个常见主力合约，任一有价即视为有行情数据
            var keys = new[] { "SHFE.cu2609", "DCE.m2609", "CZCE.SR609", "SHFE.au2612" };
            foreach (var key in keys)
            {
                var p = await tcp.GetLastPriceAsync(key);
                if (p.HasValue && p.Value > 0) return true;
            }
            return false;
        }
        catch { return false; }
    }

    private async Task<string> QueryQuoteFreshnessAsync()
    {
        try
        {
            // Age is measured against local DateTime.Now. For example, a latest time of 10:00:00
            // read at 10:25:10 gives about 25.17 minutes, shown as 25 with F0. A null result gives
            // the no-data text, and an exception gives the placeholder.
            var result = await _monitorService.GetQuotesFreshnessAsync();
            if (result != null)
            {
                var age = DateTime.Now - result.Value;
                return $"{result.Value:HH:mm:ss}（{age.TotalMinutes:F0} 分钟前）";
            }
            return "无行情数据";
        }
        catch { return "—"; }
    }

    // ==========================================
    // 脚本状态（含心跳）
    // ==========================================
    private async Task LoadScriptStatusAsync()
    {
        try
        {
            // Reads process status first, then passes that list to the heartbeat query, which
            // returns the list used below.
            var scripts = await _monitorService.GetScriptStatusAsync();
            scripts = await _monitorService.GetHeartbeatStatusAsync(scripts);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Scripts.Clear();
                foreach (var s in scripts)
                    Scripts.Add(s);
                RunningCount = scripts.Count(s => s.IsRunning);
                StoppedCount = scripts.Count(s => !s.IsRunning);
                HeartbeatActiveCount = scripts.Count(s => s.HasHeartbeat);
                // Scripts whose DetectMethod is OneTime are left out of the silent count, so
                // active plus silent can be fewer than the total. For example, five scripts with
                // two heartbeats and one OneTime script without one give 2 active and 2 silent.
                HeartbeatInactiveCount = scripts.Count(s => !s.HasHeartbeat && s.DetectMethod != "OneTime");
                HeartbeatStatus = $"{HeartbeatActiveCount} 活跃 / {HeartbeatInactiveCount} 静默";
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadScripts error: {msg}", ex.Message);
        }
    }

    /// <summary>
    /// Same reload as LoadScriptStatusAsync, but it also stamps LastUpdateText and logs failures as
    /// warnings. The timer calls this one.
    /// </summary>
    private async Task RefreshScriptStatusOnlyAsync()
    {
        try
        {
            var scripts = await _monitorService.GetScriptStatusAsync();
            scripts = await _monitorService.GetHeartbeatStatusAsync(scripts);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Scripts.Clear();
                foreach (var s in scripts)
                    Scripts.Add(s);
                RunningCount = scripts.Count(s => s.IsRunning);
                StoppedCount = scripts.Count(s => !s.IsRunning);
                HeartbeatActiveCount = scripts.Count(s => s.HasHeartbeat);
                HeartbeatInactiveCount = scripts.Count(s => !s.HasHeartbeat && s.DetectMethod != "OneTime");
                HeartbeatStatus = $"{HeartbeatActiveCount} 活跃 / {HeartbeatInactiveCount} 静默";
                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "刷新状态失败: {msg}", ex.Message);
        }
    }

    // ==========================================
    // 数据库状态
    // ==========================================
    private async Task LoadDbStatusAsync()
    {
        try
        {
            var db = await _monitorService.GetDatabaseStatusAsync();
            // The connection flag, status text and table list are replaced together on the
            // dispatcher.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                DbConnected = db.IsConnected;
                DbStatus = db.IsConnected ? "已连接" : $"错误: {db.ConnectionError}";
                DbTables.Clear();
                foreach (var t in db.Tables)
                    DbTables.Add(t);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadDb error: {msg}", ex.Message);
            // On failure only the status text changes; DbConnected and DbTables keep their
            // previous values.
            await Application.Current.Dispatcher.InvokeAsync(() => DbStatus = $"错误: {ex.Message}");
        }
    }

    // ==========================================
    // 日志文件
    // ==========================================
    private async Task LoadLogFilesAsync()
    {
        try
        {
            var logs = await _monitorService.GetLogFilesAsync();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                LogFiles.Clear();
                foreach (var l in logs)
                    LogFiles.Add(l);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadLogs error: {msg}", ex.Message);
        }
    }

    private async Task LoadLogContentAsync(string fullPath)
    {
        try
        {
            // Requests 200 lines from the file and joins them with the platform newline for
            // display.
            var lines = await _monitorService.TailLogAsync(fullPath, 200);
            await Application.Current.Dispatcher.InvokeAsync(() =>
                SelectedLogContent = string.Join(Environment.NewLine, lines));
        }
        catch (Exception ex)
        {
            SelectedLogContent = $"读取日志失败: {ex.Message}";
        }
    }

    // ==========================================
    // 全量刷新
    // ==========================================
    private async Task RefreshAllAsync()
    {
        // Same concurrent load as InitializeAsync, with refresh wording in the status text.
        IsLoading = true;
        StatusText = "正在刷新...";
        try
        {
            await Task.WhenAll(
                LoadScriptStatusAsync(),
                LoadDbStatusAsync(),
                LoadQuoteSourcesAsync(),
                LoadLogFilesAsync()
            );
            StatusText = "就绪";
        }
        catch (Exception ex)
        {
            StatusText = $"刷新失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
            LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
        }
    }

    public void Dispose()
    {
        // Stops the timer, so no more ticks start. Then both service event handlers are detached,
        // releasing the services' references to this view model.
        _refreshTimer?.Stop();
        if (_autoStopErrorHandler != null)
            _autoStopService.OnMonitorError -= _autoStopErrorHandler;
        _autoStopErrorHandler = null;
        _dataSyncService.SyncCompleted -= OnSyncCompleted;
    }
}

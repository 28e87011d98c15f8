/*
 * Runs a six-step first-run wizard: welcome, PostgreSQL settings, Tq account, optional data
 * package import, recommended collector downloads, and a closing step. CurrentStep decides which
 * step the view shows. NextCommand holds the user on step 2 until _dbReady is set, which happens
 * after a connection test finds the core tables, after InitializeAsync creates them, or after the
 * bundled portable PostgreSQL is set up. Each async action sets a busy flag and re-queries its
 * command before and after it runs, so the view can disable buttons while work is in progress.
 * Finish and SaveConfigOnly merge the wizard fields into the loaded config and save it. Skip
 * closes the wizard without saving anything.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.IO;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 首启向导 ViewModel — 精简 6 步流程。
/// </summary>
public class FirstRunWizardViewModel : BindableBase
{
    /// <summary>
    /// _initializer tests connections and creates the core schema, _maintenance imports data
    /// packages, _pg initializes and starts the portable database, and _collectorService lists,
    /// checks and installs collectors.
    /// </summary>
    private readonly IConfigService _configService;
    private readonly IDatabaseInitializerService _initializer;
    private readonly IDatabaseMaintenanceService _maintenance;
    private readonly IEmbeddedPostgresLauncher _pg;
    private readonly ICollectorService _collectorService;
    /// <summary>
    /// Static, so every wizard instance writes to the same "FirstRun" logger.
    /// </summary>
    private static readonly ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("FirstRun");

    /// <summary>
    /// _connectionOk gates InitializeCommand. _dbReady gates leaving step 2, package import and
    /// FinishCommand. _accountReady also gates FinishCommand. Each _is… flag disables its own
    /// command while that command runs.
    /// </summary>
    private bool _connectionOk;
    private bool _dbReady;
    private bool _isTesting;
    private bool _isInitializing;
    private bool _isSettingUpPg;
    private bool _accountReady;

    /// <summary>
    /// Filled by LoadCollectorRecommendationsAsync when step 5 is entered. Each item can be passed
    /// to DownloadCollectorCommand.
    /// </summary>
    public ObservableCollection<CollectorDownloadItem> RecommendedCollectors { get; } = new();

    private string _collectorStatus = "";
    public string CollectorStatus
    {
        get => _collectorStatus;
        set => SetProperty(ref _collectorStatus, value);
    }

    /// <summary>
    /// Gets the collector list from the service and keeps at most three of them. It prefers the
    /// display name and description of a matching default script, matched by EntryName, and falls
    /// back to the service values. Any exception, including one from the service call, ends up only
    /// as text in CollectorStatus.
    /// </summary>
    private async Task LoadCollectorRecommendationsAsync()
    {
        try
        {
            CollectorStatus = "正在获取推荐采集器...";
            var collectors = await _collectorService.GetAvailableCollectorsAsync();
            // The lookup ignores case, so "ABC" and "abc" count as the same key. ToDictionary
            // throws if two default scripts share an EntryName under that rule, and the catch
            // below then reports the whole load as failed.
            var known = ScriptInfo.GetDefaultScripts().ToDictionary(s => s.EntryName, s => s, StringComparer.OrdinalIgnoreCase);

            // The collection is bound to the view, so clearing and adding run on the UI dispatcher
            // thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                RecommendedCollectors.Clear();
                // Only collectors in the 实时采集 group are kept, at most the first three in the
                // order the service returns them.
                foreach (var c in collectors.Where(c => c.Group == "实时采集").Take(3))
                {
                    // When the id is not a default script, ks stays null and the ?? fallbacks
                    // below take the service's name and description.
                    known.TryGetValue(c.Id, out var ks);
                    RecommendedCollectors.Add(new CollectorDownloadItem
                    {
                        Id = c.Id,
                        DisplayName = ks?.DisplayName ?? c.DisplayName,
                        Description = ks?.Description ?? c.Description,
                        ServerVersion = c.Version,
                        Url = c.Url,
                        SizeBytes = c.SizeBytes,
                        Group = "实时采集",
                        IsInstalled = _collectorService.IsInstalled(c.Id),
                        LocalVersion = _collectorService.GetLocalVersion(c.Id),
                    });
                }
            });
            // This check runs after the dispatcher work has finished, so the count reflects the
            // items just added.
            CollectorStatus = RecommendedCollectors.Count > 0
                ? $"以下实时行情采集器建议安装（可跳过，稍后在系统监控页安装）"
                : "未获取到推荐采集器（可在系统监控页手动安装）";
        }
        catch (Exception ex)
        {
            CollectorStatus = $"获取推荐采集器失败: {ex.Message}";
        }
    }

    /// <summary>
    /// A null item does nothing. Otherwise the service's message is shown whether the download
    /// succeeded or failed. Only on success is the item marked installed.
    /// </summary>
    private async Task OnDownloadCollectorAsync(CollectorDownloadItem? item)
    {
        if (item == null) return;
        CollectorStatus = $"正在下载安装「{item.DisplayName}」...";
        try
        {
            var manifest = new CollectorManifestItem
            {
                Id = item.Id,
                DisplayName = item.DisplayName,
                Version = item.ServerVersion,
                Url = item.Url,
            };
            var (success, msg) = await _collectorService.DownloadCollectorAsync(manifest, null);
            CollectorStatus = msg;
            if (success)
            {
                item.IsInstalled = true;
                // The local version is set to the server version that was just downloaded; the
                // service is not asked again.
                item.LocalVersion = manifest.Version;
            }
        }
        catch (Exception ex)
        {
            CollectorStatus = $"下载失败: {ex.Message}";
        }
    }

    /// <summary>
    /// Config values are copied into the properties first, and the commands are created afterwards.
    /// </summary>
    public FirstRunWizardViewModel(IConfigService configService, IDatabaseInitializerService initializer,
        IDatabaseMaintenanceService maintenance, IEmbeddedPostgresLauncher pg, ICollectorService collectorService)
    {
        _configService = configService;
        _initializer = initializer;
        _maintenance = maintenance;
        _pg = pg;
        _collectorService = collectorService;

        // If an exception is thrown partway through, the properties not yet assigned keep their
        // declared defaults.
        try
        {
            var cfg = _configService.Load();
            PgHost = cfg.PgHost; PgPort = cfg.PgPort; PgDatabase = cfg.PgDatabase;
            PgUser = cfg.PgUser; PgPassword = cfg.PgPassword;
            TqUser = cfg.TqUser; TqPassword = cfg.TqPassword;
            // Null data server values become empty strings, so the bound text boxes never see
            // null.
            DataServerUrl = cfg.DataServerUrl ?? "";
            DataServerKey = cfg.DataServerApiKey ?? "";
        }
        catch { }

        // Each predicate reads plain fields. A change to one of those fields shows in the view
        // only after that command's RaiseCanExecuteChanged is called.
        NextCommand = new DelegateCommand(GoNext, () => CanProceed);
        BackCommand = new DelegateCommand(GoBack, () => CurrentStep > 1);
        TestConnectionCommand = new DelegateCommand(async () => await TestConnectionAsync(), () => !_isTesting);
        InitializeCommand = new DelegateCommand(async () => await InitializeAsync(), () => !_isInitializing && _connectionOk);
        SelectPackageCommand = new DelegateCommand(async () => await SelectPackageAsync());
        FinishCommand = new DelegateCommand(Finish, () => _dbReady && _accountReady);
        SetupPortablePgCommand = new DelegateCommand(async () => await SetupPortablePgAsync(), () => !_isSettingUpPg);
        SkipCommand = new DelegateCommand(Skip);
        BrowsePgDataDirCommand = new DelegateCommand(BrowsePgDataDir);
        DownloadCollectorCommand = new DelegateCommand<CollectorDownloadItem>(async (c) => await OnDownloadCollectorAsync(c));
    }

    #region 步骤导航

    /// <summary>
    /// Valid values are 1 to 6. The dependent properties and command states are refreshed only when
    /// the value actually changes.
    /// </summary>
    private int _currentStep = 1;
    public int CurrentStep
    {
        get => _currentStep;
        set
        {
            if (SetProperty(ref _currentStep, value))
            {
                RaisePropertyChanged(nameof(IsStep1));
                RaisePropertyChanged(nameof(IsStep2));
                RaisePropertyChanged(nameof(IsStep3));
                RaisePropertyChanged(nameof(IsStep4));
                RaisePropertyChanged(nameof(IsStep5));
                RaisePropertyChanged(nameof(IsStep6));
                RaisePropertyChanged(nameof(StepTitle));
                RaisePropertyChanged(nameof(StepHint));
                RaisePropertyChanged(nameof(NextButtonText));
                BackCommand.RaiseCanExecuteChanged();
                NextCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;
    public bool IsStep4 => CurrentStep == 4;
    public bool IsStep5 => CurrentStep == 5;
    public bool IsStep6 => CurrentStep == 6;

    /// <summary>
    /// Any step outside 1 to 5 falls to the completion title, and StepHint does the same.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        1 => "👋 欢迎使用衡析",
        2 => "🗄 数据库配置",
        3 => "🔑 天勤账号配置",
        4 => "📦 导入初始数据包（可选）",
        5 => "📥 推荐下载实时行情采集器",
        _ => "🎉 配置完成",
    };

    public string StepHint => CurrentStep switch
    {
        1 => "首次使用需要配置数据库与行情账号。本软件依赖 PostgreSQL 存储行情与信号数据。",
        2 => "填写 PostgreSQL 连接信息，点击「测试连接」验证后，再点击「初始化数据库」创建核心表。",
        3 => "输入天勤行情账号（TqAccount）。行情数据采集需要天勤账号，每个客户独立一个账号。",
        4 => "可选：导入预先制作好的初始数据包（.backup），包含交易日历、合约列表与历史日线。",
        5 => "采集器按需下载安装。建议先下载「期货实时采集」（行情入库的基础）。可跳过，之后在「系统监控」页随时安装。",
        _ => "配置已完成，点击「完成」启动软件。之后可在「系统设置」中随时修改。",
    };

    /// <summary>
    /// On step 6 the Next button reads as a finish button, because GoNext calls Finish from that
    /// step.
    /// </summary>
    public string NextButtonText => CurrentStep < 6 ? "下一步 →" : "✅ 完成";

    #endregion

    #region 数据库配置

    /// <summary>
    /// These defaults stay in effect when loading the config fails.
    /// </summary>
    private string _pgHost = "localhost";
    public string PgHost { get => _pgHost; set => SetProperty(ref _pgHost, value); }

    private int _pgPort = 5432;
    public int PgPort { get => _pgPort; set => SetProperty(ref _pgPort, value); }

    private string _pgDatabase = "futures";
    public string PgDatabase { get => _pgDatabase; set => SetProperty(ref _pgDatabase, value); }

    private string _pgUser = "postgres";
    public string PgUser { get => _pgUser; set => SetProperty(ref _pgUser, value); }

    private string _pgPassword = "";
    public string PgPassword { get => _pgPassword; set => SetProperty(ref _pgPassword, value); }

    /// <summary>
    /// Every assignment refreshes the status color and re-queries NextCommand. So code that sets
    /// _dbReady before assigning DbStatus gets a fresh Next state without an extra call.
    /// </summary>
    private string _dbStatus = "尚未测试连接";
    public string DbStatus
    {
        get => _dbStatus;
        set
        {
            SetProperty(ref _dbStatus, value);
            RaisePropertyChanged(nameof(DbStatusColor));
            UpdateDbReady();
        }
    }

    /// <summary>
    /// The color is picked by prefix: "✅ 数据库连接成功" gets the first color, "❌ 连接失败: …" the second, and
    /// "⏳ 正在测试连接..." matches neither and gets the third.
    /// </summary>
    public string DbStatusColor => DbStatus.StartsWith("✅") ? "#4CAF50"
        : DbStatus.StartsWith("❌") ? "#C62828" : "#90A4AE";

    // ---- 便携 PG ----
    private string _pgPortableStatus = "";
    public string PgPortableStatus { get => _pgPortableStatus; set => SetProperty(ref _pgPortableStatus, value); }

    private bool _hasPortablePg => _pg.IsAvailable;
    /// <summary>
    /// Both properties read _pg.IsAvailable each time they are read. SetupPortablePgAsync raises
    /// them again in its finally block.
    /// </summary>
    public string PortablePgText => _pg.IsAvailable
        ? $"便携数据库已检测到（{_pg.BinDirectory}）"
        : "未检测到随软件附带的便携数据库，可改用下方手动配置";

    /// <summary>
    /// Returned as a string, so XAML can convert it to a Visibility value.
    /// </summary>
    public string PortablePgVisibility => _pg.IsAvailable ? "Visible" : "Collapsed";

    /// <summary>
    /// When left blank, SetupPortablePgAsync uses a "pgdata" folder beside the executing assembly
    /// and writes that path back here.
    /// </summary>
    private string _pgDataDir = "";
    public string PgDataDir { get => _pgDataDir; set => SetProperty(ref _pgDataDir, value); }

    /// <summary>
    /// Cancelling the dialog keeps the current value.
    /// </summary>
    private void BrowsePgDataDir()
    {
        var dlg = new OpenFolderDialog { Title = "选择数据库数据目录", Multiselect = false };
        if (dlg.ShowDialog() == true)
        {
            PgDataDir = dlg.FolderName;
        }
    }

    #endregion

    #region 天勤账号

    private string _dataServerUrl = "";
    public string DataServerUrl { get => _dataServerUrl; set => SetProperty(ref _dataServerUrl, value); }

    private string _dataServerKey = "";
    public string DataServerKey { get => _dataServerKey; set => SetProperty(ref _dataServerKey, value); }

    private string _tqUser = "";
    /// <summary>
    /// Both setters recompute account readiness on every assignment, even when the value did not
    /// change.
    /// </summary>
    public string TqUser { get => _tqUser; set { SetProperty(ref _tqUser, value); UpdateAccountReady(); } }

    private string _tqPassword = "";
    public string TqPassword { get => _tqPassword; set { SetProperty(ref _tqPassword, value); UpdateAccountReady(); } }

    private string _accountStatus = "请输入天勤账号";
    public string AccountStatus { get => _accountStatus; set => SetProperty(ref _accountStatus, value); }

    #endregion

    #region 数据包导入

    private string _packagePath = "";
    public string PackagePath { get => _packagePath; set => SetProperty(ref _packagePath, value); }

    private string _packageStatus = "未选择数据包（可跳过此步骤）";
    public string PackageStatus { get => _packageStatus; set => SetProperty(ref _packageStatus, value); }
    public bool IsImportingPackage { get; private set; }

    #endregion

    #region Commands

    public DelegateCommand NextCommand { get; }
    public DelegateCommand BackCommand { get; }
    public DelegateCommand TestConnectionCommand { get; }
    public DelegateCommand InitializeCommand { get; }
    public DelegateCommand SelectPackageCommand { get; }
    public DelegateCommand FinishCommand { get; }
    public DelegateCommand SetupPortablePgCommand { get; }
    public DelegateCommand SkipCommand { get; }
    public DelegateCommand BrowsePgDataDirCommand { get; }

    // Step 5 collector download
    public DelegateCommand<CollectorDownloadItem> DownloadCollectorCommand { get; }

    /// <summary>
    /// Only step 2 can block Next. For example, step 3 with _dbReady false still moves on.
    /// </summary>
    private bool CanProceed => CurrentStep != 2 || _dbReady;

    /// <summary>
    /// Entering step 4 refreshes the account status, and entering step 5 starts loading collectors.
    /// Neither call is awaited, so GoNext returns before the collectors arrive.
    /// </summary>
    private void GoNext()
    {
        if (CurrentStep >= 6) { Finish(); return; }
        CurrentStep++;
        if (CurrentStep == 4) CheckAccountAsync();
        if (CurrentStep == 5) LoadCollectorRecommendationsAsync();
        NextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// GoBack never goes below step 1.
    /// </summary>
    private void GoBack()
    {
        if (CurrentStep > 1) CurrentStep--;
        NextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Both database calls run on the thread pool with the current field values. _dbReady becomes
    /// true only when the connection works and the core tables already exist. On a failed
    /// connection, only _connectionOk and DbStatus change.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        _isTesting = true;
        TestConnectionCommand.RaiseCanExecuteChanged();
        DbStatus = "⏳ 正在测试连接...";

        var (ok, error) = await Task.Run(async () =>
            await _initializer.TestConnectionAsync(PgHost, PgPort, PgDatabase, PgUser, PgPassword));

        if (ok)
        {
            _connectionOk = true;
            DbStatus = "✅ 数据库连接成功";
            // A second round trip checks whether the core schema already exists, using the same
            // settings.
            var (connOk, isInit, _) = await Task.Run(async () =>
                await _initializer.CheckInitializedAsync(PgHost, PgPort, PgDatabase, PgUser, PgPassword));
            _dbReady = connOk && isInit;
            if (!_dbReady && connOk)
            {
                DbStatus = "✅ 连接成功，但核心表未创建 — 请点击「初始化数据库」";
            }
        }
        else
        {
            _connectionOk = false;
            DbStatus = $"❌ 连接失败: {error}";
        }

        _isTesting = false;
        TestConnectionCommand.RaiseCanExecuteChanged();
        InitializeCommand.RaiseCanExecuteChanged();
        NextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Initializes and starts the portable server, points the connection fields at it, tests the
    /// connection, and creates the core schema if it is missing. _connectionOk and _dbReady are set
    /// only when every stage succeeds. Each failure stops with its own message in PgPortableStatus.
    /// </summary>
    private async Task SetupPortablePgAsync()
    {
        _isSettingUpPg = true;
        SetupPortablePgCommand.RaiseCanExecuteChanged();
        PgPortableStatus = "⏳ 正在初始化便携数据库（约需 30~60 秒，请稍候）...";

        try
        {
            // Example: with PgDataDir blank and the assembly in C:\App, dataDir becomes
            // C:\App\pgdata. A non-blank entry is used after trimming.
            string dataDir = string.IsNullOrWhiteSpace(PgDataDir)
                ? Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "", "pgdata")
                : PgDataDir.Trim();
            PgDataDir = dataDir;

            var (initOk, startOk) = await Task.Run(() =>
            {
                // The same PgPassword is passed here and later used to connect. Start runs only
                // when Initialize succeeded, and both messages are discarded.
                var (initResult, initMsg) = _pg.Initialize(dataDir, PgPassword ?? "");
                if (!initResult) return (false, false);
                var (ok, msg) = _pg.Start(dataDir);
                return (true, ok);
            });

            if (!initOk)
            {
                PgPortableStatus = "❌ 便携数据库初始化失败，请检查 pgsql 目录是否完整";
                return;
            }
            if (!startOk)
            {
                PgPortableStatus = "❌ 便携数据库启动失败，请检查 pgsql 目录是否完整";
                return;
            }

            // Overwriting the manual fields makes a later Finish or SaveConfigOnly save the
            // portable connection.
            PgHost = "127.0.0.1";
            PgPort = _pg.Port;
            PgDatabase = "postgres";
            PgUser = "postgres";
            PgPortableStatus = "✅ 便携数据库已启动，正在测试连接...";

            // Returns a status message together with a success flag; each stage returns early on
            // failure.
            var (testMsg, testOk) = await Task.Run(async () =>
            {
                var (ok, error) = await _initializer.TestConnectionAsync(PgHost, PgPort, PgDatabase, PgUser, PgPassword);
                if (!ok) return ($"❌ 连接测试失败: {error}", false);
                var (connOk, isInit, _) = await _initializer.CheckInitializedAsync(PgHost, PgPort, PgDatabase, PgUser, PgPassword);
                if (connOk && isInit) return ("✅ 便携数据库连接成功，核心表已存在", true);
                var (initDbResult, initDbError) = await _initializer.InitializeCoreSchemaAsync(PgHost, PgPort, PgDatabase, PgUser, PgPassword);
                if (initDbResult) return ("✅ 便携数据库连接成功，核心表已创建", true);
                return ($"❌ 核心表创建失败: {initDbError}", false);
            });

            PgPortableStatus = testMsg;
            if (testOk)
            {
                _connectionOk = true;
                _dbReady = true;
                // Assigned after _dbReady, so the DbStatus setter's re-query of NextCommand
                // already sees the database as ready.
                DbStatus = "✅ 便携数据库连接成功";
            }
        }
        catch (Exception ex)
        {
            PgPortableStatus = $"❌ 便携数据库设置异常: {ex.Message}";
        }
        finally
        {
            _isSettingUpPg = false;
            SetupPortablePgCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(PortablePgText));
            RaisePropertyChanged(nameof(PortablePgVisibility));
        }
    }

    /// <summary>
    /// Maps the three possible results of the schema check to a status text and _dbReady, then
    /// re-queries NextCommand.
    /// </summary>
    private async Task CheckInitializedAsync()
    {
        var (connOk, isInit, error) = await _initializer.CheckInitializedAsync(PgHost, PgPort, PgDatabase, PgUser, PgPassword);
        if (connOk && isInit)
        {
            DbStatus = "✅ 数据库已初始化（核心表存在），可直接使用";
            _dbReady = true;
        }
        else if (connOk)
        {
            DbStatus = "✅ 连接成功，但核心表未创建 — 请点击「初始化数据库」";
            _dbReady = false;
        }
        else
        {
            DbStatus = $"✅ 连接成功（初始化检测失败）";
            _dbReady = false;
        }
        NextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Creates the core schema using the current field values. It can only run after a successful
    /// connection test. On failure _dbReady keeps its previous value.
    /// </summary>
    private async Task InitializeAsync()
    {
        _isInitializing = true;
        InitializeCommand.RaiseCanExecuteChanged();
        DbStatus = "⏳ 正在创建核心表结构...";

        var (ok, error) = await Task.Run(async () =>
            await _initializer.InitializeCoreSchemaAsync(PgHost, PgPort, PgDatabase, PgUser, PgPassword));

        if (ok)
        {
            DbStatus = "✅ 数据库初始化完成（核心表已创建）";
            _dbReady = true;
        }
        else
        {
            DbStatus = $"❌ 初始化失败: {error}";
        }

        _isInitializing = false;
        InitializeCommand.RaiseCanExecuteChanged();
        NextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only TqUser is checked here; the password is not.
    /// </summary>
    private async Task CheckAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(TqUser))
        {
            AccountStatus = "⚠ 天勤账号未填写 — 采集行情需要有效账号，可在之后「系统设置」中补充";
        }
        else
        {
            AccountStatus = $"✅ 已填写: {TqUser}";
        }
    }

    private void UpdateDbReady() => NextCommand.RaiseCanExecuteChanged();
    /// <summary>
    /// Both fields must be non-blank. The status switches to the filled message only when the
    /// account becomes ready, and it is not reset when a field is cleared again.
    /// </summary>
    private void UpdateAccountReady()
    {
        _accountReady = !string.IsNullOrWhiteSpace(TqUser) && !string.IsNullOrWhiteSpace(TqPassword);
        FinishCommand.RaiseCanExecuteChanged();
        if (_accountReady) AccountStatus = $"✅ 已填写: {TqUser}";
    }

    /// <summary>
    /// The view pushes passwords through these methods. Going through the property setters keeps
    /// account readiness up to date.
    /// </summary>
    public void SetPassword(string password) => TqPassword = password;
    public void SetPgPassword(string password) => PgPassword = password;

    /// <summary>
    /// The chosen package is imported at once into the database step 2 made ready. The maintenance
    /// service connects through the saved settings, so the wizard's settings are saved first.
    /// </summary>
    private async Task SelectPackageAsync()
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择初始数据包 (.backup)",
            Filter = "数据备份包 (*.backup)|*.backup|所有文件 (*.*)|*.*"
        };
        // Cancelling the dialog leaves PackagePath and PackageStatus unchanged.
        if (dlg.ShowDialog() != true) return;
        PackagePath = dlg.FileName;
        // The chosen path is still kept, even when the import is refused.
        if (!_dbReady) { PackageStatus = "❌ 数据库未就绪，无法导入数据包"; return; }

        IsImportingPackage = true;
        PackageStatus = "⏳ 正在导入数据包...";
        try
        {
            SaveConfigOnly();
            var result = await Task.Run(() => _maintenance.ImportDataPackageAsync(PackagePath));
            // On failure, the error text is shown when it is non-empty. Otherwise the warnings are
            // shown, joined with "; ".
            PackageStatus = result.Success
                ? $"✅ 导入完成: {result.TablesImported} 张表 / {result.TotalRowsImported:N0} 行"
                : $"❌ 导入失败: {(result.Error != "" ? result.Error : string.Join("; ", result.Warnings))}";
        }
        catch (Exception ex)
        {
            PackageStatus = $"❌ 导入失败: {ex.Message}";
        }
        finally { IsImportingPackage = false; }
    }

    /// <summary>
    /// Saves the merged config, logs the save, tries to create a desktop shortcut, and then raises
    /// CloseRequested. Shortcut errors are caught inside CreateDesktopShortcut, so only a failed
    /// Save stops the close.
    /// </summary>
    private void Finish()
    {
        var wizardCfg = new AppConfig
        {
            PgHost = PgHost,
            PgPort = PgPort,
            PgDatabase = PgDatabase,
            PgUser = PgUser,
            PgPassword = PgPassword,
            PgDataDir = PgDataDir,
            TqUser = TqUser,
            TqPassword = TqPassword,
            DataServerUrl = DataServerUrl,
            DataServerApiKey = DataServerKey,
        };
        var cfg = MergeWithExisting(wizardCfg);
        _configService.Save(cfg);
        _logger.LogInformation("首启向导完成，配置已保存");
        CreateDesktopShortcut();
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Nothing is created when the process path is missing or not a file, or when the shortcut
    /// already exists. An existing shortcut is never replaced.
    /// </summary>
    private void CreateDesktopShortcut()
    {
        try
        {
            // 获取当前进程可执行文件路径
            string? exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;

            // 确保是文件而非目录
            if (!File.Exists(exePath)) return;

            string shortcutName = "衡析.lnk";
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string lnkPath = Path.Combine(desktop, shortcutName);

            if (File.Exists(lnkPath)) return; // 已存在则跳过

            // 使用 WScript.Shell COM 对象创建 Windows .lnk 快捷方式
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            // The Windows Script Host shell object is late-bound through dynamic. If the ProgID is
            // not registered, shellType is null and CreateInstance throws; the catch below only
            // logs that.
            dynamic shell = Activator.CreateInstance(shellType!)!;
            dynamic shortcut = shell.CreateShortcut(lnkPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
            shortcut.Description = "衡析 - 期货期权分析系统";
            // ",0" selects the first icon in the executable.
            shortcut.IconLocation = $"{exePath},0";
            shortcut.Save();

            _logger.LogInformation("桌面快捷方式已创建: {lnk}", lnkPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "创建桌面快捷方式失败（不影响使用）: {msg}", ex.Message);
        }
    }
    #endregion

    #region 跳过

    /// <summary>
    /// Raised by both Finish and Skip. WasSkipped lets the listener tell the two apart.
    /// </summary>
    public event Action? CloseRequested;
    public bool WasSkipped { get; private set; }

    private void Skip()
    {
        WasSkipped = true;
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// This saves only the database, account and data server fields.
    /// </summary>
    public void SaveConfigOnly()
    {
        // Uses the same field list as Finish. A field added to one place must also be added to the
        // other and to MergeWithExisting. Unlike Finish, this method does not log, create a
        // shortcut or close the wizard.
        var wizardCfg = new AppConfig
        {
            PgHost = PgHost, PgPort = PgPort, PgDatabase = PgDatabase,
            PgUser = PgUser, PgPassword = PgPassword, PgDataDir = PgDataDir,
            TqUser = TqUser, TqPassword = TqPassword,
            DataServerUrl = DataServerUrl, DataServerApiKey = DataServerKey,
        };
        var cfg = MergeWithExisting(wizardCfg);
        _configService.Save(cfg);
    }

    /// <summary>
    /// Loads the saved config and overwrites only the database, account and data server fields
    /// assigned below, so every other setting already on disk is kept. If loading throws, the
    /// wizard's own object is returned and saved as it is.
    /// </summary>
    private AppConfig MergeWithExisting(AppConfig wizardCfg)
    {
        try
        {
            // Any new wizard field must also be copied onto existing here, or it is dropped when
            // saving.
            var existing = _configService.Load();
            existing.PgHost = wizardCfg.PgHost;
            existing.PgPort = wizardCfg.PgPort;
            existing.PgDatabase = wizardCfg.PgDatabase;
            existing.PgUser = wizardCfg.PgUser;
            existing.PgPassword = wizardCfg.PgPassword;
            existing.PgDataDir = wizardCfg.PgDataDir;
            existing.TqUser = wizardCfg.TqUser;
            existing.TqPassword = wizardCfg.TqPassword;
            existing.DataServerUrl = wizardCfg.DataServerUrl;
            existing.DataServerApiKey = wizardCfg.DataServerApiKey;
            return existing;
        }
        catch { return wizardCfg; }
    }
    #endregion
}

using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Futures.Core.Data;
using Futures.Core.Data.Scheduling;
using Futures.Core.Logging;
using Futures.Core.Services;
using Futures.Core.Tushare;
using Futures.Desktop.Services;
using Futures.Desktop.ViewModels;
using Futures.Desktop.Views;
using Futures.Module.Futures;
using Futures.Module.Options;
using Futures.Module.Shared.Navigation;
using Futures.Module.Stock;
using Microsoft.Extensions.Logging;
using Prism;
using Prism.Ioc;
using Prism.Modularity;

namespace Futures.Desktop;

/// <summary>
/// The start: logging, settings, registrations, the first-run wizard, the database, the shell and
/// the modules, then the background services and the update check.
/// </summary>
public partial class App : PrismApplication
{
    private static readonly ILogger _logger = LogManager.CreateLogger("App");

    private ConfigService _configService = null!;
    private ITrayNotificationService? _trayNotificationService;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The wizard writes its own error file into logs/ and expects the folder to exist.
        Directory.CreateDirectory(LogManager.LogDirectory);
        _logger.LogInformation("Application starting, version {Version}", UpdateService.GetCurrentVersion());

        _configService = new ConfigService();
        _configService.EnsureEncrypted();
        // The strategy variants the weight editor saved, for the editor and the backtest templates.
        CustomStrategyStore.Load();

        base.OnStartup(e);
    }

    /// <summary>
    /// The shared services. Each module registers its view-models and the services only it uses
    /// (the futures module, among others, the auto-trade and signal auto-close services; the stock
    /// module the price alerts), so those are not repeated here.
    /// </summary>
    protected override void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterInstance<IConfigService>(_configService);
        containerRegistry.RegisterSingleton<INavigationService, NavigationService>();
        containerRegistry.RegisterSingleton<ITrayNotificationService, TrayNotificationService>();
        containerRegistry.RegisterSingleton<TushareApiClient>();

        // Settings, database, licence, update
        containerRegistry.RegisterSingleton<IDbConnectionFactory, DbConnectionFactory>();
        containerRegistry.RegisterSingleton<IDatabaseInitializerService, DatabaseInitializerService>();
        containerRegistry.RegisterSingleton<IEmbeddedPostgresLauncher, EmbeddedPostgresLauncher>();
        containerRegistry.RegisterSingleton<IDatabaseMaintenanceService, DatabaseMaintenanceService>();
        containerRegistry.RegisterSingleton<IDataBrowserService, DataBrowserService>();
        containerRegistry.RegisterSingleton<IDataSyncService, DataSyncService>();
        containerRegistry.RegisterSingleton<ILicenseManager, LicenseManager>();
        containerRegistry.RegisterSingleton<IUpdateService, UpdateService>();
        containerRegistry.RegisterSingleton<IModuleDownloadService, ModuleDownloadService>();
        containerRegistry.RegisterSingleton<IModuleManagerService, ModuleManagerService>();
        containerRegistry.RegisterSingleton<ICollectorService, CollectorService>();
        containerRegistry.RegisterSingleton<ISystemMonitorService, SystemMonitorService>();
        containerRegistry.RegisterSingleton<ISystemLogService, SystemLogService>();
        containerRegistry.RegisterSingleton<IQuoteDataSourceRegistry, QuoteDataSourceRegistry>();

        // Market data and analysis
        containerRegistry.RegisterSingleton<IFuturesDataService, FuturesDataService>();
        containerRegistry.RegisterSingleton<IFuturesMappingPersistenceService, FuturesMappingPersistenceService>();
        containerRegistry.RegisterSingleton<IRealtimePriceCache, RealtimePriceCache>();
        containerRegistry.RegisterSingleton<ICalendarMemoService, CalendarMemoService>();
        containerRegistry.RegisterSingleton<IProductParamService, ProductParamService>();
        containerRegistry.RegisterSingleton<IContractParamService, ContractParamService>();
        containerRegistry.RegisterSingleton<IContractParamSyncService, ContractParamSyncService>();
        containerRegistry.RegisterSingleton<IProductSessionService, ProductSessionService>();
        containerRegistry.RegisterSingleton<ISectorService, SectorService>();
        containerRegistry.RegisterSingleton<ITermStructureService, TermStructureService>();
        containerRegistry.RegisterSingleton<IGreekExposureService, GreekExposureService>();
        containerRegistry.RegisterSingleton<IPortfolioGreekService, PortfolioGreekService>();
        containerRegistry.RegisterSingleton<IOptionGreekSelfComputeService, OptionGreekSelfComputeService>();
        containerRegistry.RegisterSingleton<IOptionIvSnapshotService, OptionIvSnapshotService>();
        containerRegistry.RegisterSingleton<IOptionsLegResolver, OptionsLegResolver>();
        containerRegistry.RegisterSingleton<IOptionsStrategyMatcher, OptionsStrategyMatcher>();
        containerRegistry.RegisterSingleton<IWarehouseReceiptService, WarehouseReceiptService>();
        containerRegistry.RegisterSingleton<IWarehouseReceiptPersistenceService, WarehouseReceiptPersistenceService>();
        containerRegistry.RegisterSingleton<IVolatilityCloudService, VolatilityCloudService>();
        containerRegistry.RegisterSingleton<ISeatTrendService, SeatTrendService>();
        containerRegistry.RegisterSingleton<ISpotBasisService, SpotBasisService>();
        containerRegistry.RegisterSingleton<ITechnicalSrService, TechnicalSrService>();
        containerRegistry.RegisterSingleton<ISpreadAnalysisService, SpreadAnalysisService>();
        containerRegistry.RegisterSingleton<ISpreadPairConfigService, SpreadPairConfigService>();
        containerRegistry.RegisterSingleton<IRankingAnalysisService, RankingAnalysisService>();
        containerRegistry.RegisterSingleton<IRankingPersistenceService, RankingPersistenceService>();
        containerRegistry.RegisterSingleton<IFutHoldingPersistenceService, FutHoldingPersistenceService>();
        containerRegistry.RegisterSingleton<IMidTermSignalService, MidTermSignalService>();
        containerRegistry.RegisterSingleton<IStatisticalTestingService, StatisticalTestingService>();
        containerRegistry.RegisterSingleton<IOpportunityScannerService, OpportunityScannerService>();
        containerRegistry.RegisterSingleton<ISignalHistoryService, SignalHistoryService>();

        // Macro: the database implementations
        containerRegistry.RegisterSingleton<IMacroCalendarService, DbMacroCalendarService>();
        containerRegistry.RegisterSingleton<IProductMacroWeightService, DbProductMacroWeightService>();
        containerRegistry.RegisterSingleton<IUserMacroEntryService, DbUserMacroEntryService>();
        containerRegistry.RegisterSingleton<IMacroScoreEngine, MacroScoreEngine>();

        // Trading, risk and backtests. AutoStop and RiskControl take the broker (and AutoStop the
        // risk control) lazily, which breaks the cycle broker → risk control → broker.
        containerRegistry.RegisterSingleton<IBrokerService, SimulatedBrokerService>();
        containerRegistry.RegisterSingleton<IRiskControlService, RiskControlService>();
        containerRegistry.RegisterSingleton<Func<IBrokerService>>(c => () => c.Resolve<IBrokerService>());
        containerRegistry.RegisterSingleton<Func<IRiskControlService>>(c => () => c.Resolve<IRiskControlService>());
        containerRegistry.RegisterSingleton<ISavedStrategyService, SavedStrategyService>();
        containerRegistry.RegisterSingleton<ITradingPositionService, TradingPositionService>();
        containerRegistry.RegisterSingleton<IPortfolioService, PortfolioService>();
        containerRegistry.RegisterSingleton<IDailySettlementService, DailySettlementService>();
        containerRegistry.RegisterSingleton<IStrategyBacktestService, StrategyBacktestService>();
        containerRegistry.RegisterSingleton<IOptionsBacktestService, OptionsBacktestService>();

        // Stocks
        containerRegistry.RegisterSingleton<IStockService, StockService>();

        // Background services, one instance each: the start starts the instance the pages read.
        containerRegistry.RegisterSingleton<IAutoStopService, AutoStopService>();
        containerRegistry.RegisterSingleton<IDataCollectionSchedulerService, DataCollectionSchedulerService>();
        containerRegistry.RegisterSingleton<ISchedulerConfigService, SchedulerConfigService>();
        containerRegistry.RegisterSingleton<ISchedulerLogService, SchedulerLogService>();
        // The scheduler receives every registered task as IEnumerable<ScheduledTaskBase>.
        containerRegistry.Register<ScheduledTaskBase, StockBasicCollectionTask>();
        containerRegistry.Register<ScheduledTaskBase, StockDailyCollectionTask>();
        containerRegistry.Register<ScheduledTaskBase, StockFinancialCollectionTask>();
        containerRegistry.Register<ScheduledTaskBase, StockIndexCollectionTask>();
        containerRegistry.Register<ScheduledTaskBase, StockSuspendCollectionTask>();
        containerRegistry.Register<ScheduledTaskBase, WarehouseReceiptCollectionTask>();
        containerRegistry.Register<ScheduledTaskBase, FutHoldingCollectionTask>();
    }

    protected override void ConfigureModuleCatalog(IList<IModule> modules)
    {
        modules.Add(new FuturesModule());
        modules.Add(new OptionsModule());
        modules.Add(new StockModule());

        // Modules the module manager installed into modules/ ("重启后生效"): each IModule of an
        // assembly that is not loaded already.
        var loaded = modules.Select(m => m.GetType().Assembly.GetName().Name).ToHashSet();
        foreach (var path in new ModuleManagerService().GetInstalledModuleAssemblies())
        {
            try
            {
                if (!loaded.Add(System.Reflection.AssemblyName.GetAssemblyName(path).Name)) continue;
                foreach (var type in System.Reflection.Assembly.LoadFrom(path).GetTypes()
                             .Where(t => typeof(IModule).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false }))
                    modules.Add((IModule)Activator.CreateInstance(type)!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Module {Path} not loaded: {Message}", path, ex.Message);
            }
        }
    }

    protected override Window? CreateShell()
    {
        // The wizard is the only window until the shell exists; closing it must not end the app.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "config", "app_config.json")))
            RunFirstRunWizard();

        // Off the UI thread and not awaited: the shell shows at once, and what needs the database
        // waits on DatabaseReadiness.
        _ = Task.Run(PrepareDatabaseAsync);

        var shell = Container.Resolve<ShellWindow>();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        return shell;
    }

    /// <summary>
    /// The desktop's own views join the view map before the modules add theirs; the shell's
    /// view-model already listens.
    /// </summary>
    protected override void InitializeModules()
    {
        var navigation = Container.Resolve<INavigationService>();
        navigation.RegisterViewMap("Dashboard", typeof(DashboardView));
        navigation.RegisterViewMap("TradingCalendar", typeof(TradingCalendarView));
        navigation.RegisterViewMap("Backtest", typeof(BacktestView));
        navigation.RegisterViewMap("OptionsBacktest", typeof(OptionsBacktestView));
        navigation.RegisterViewMap("RiskDashboard", typeof(RiskDashboardView));
        navigation.RegisterViewMap("PositionMonitor", typeof(PositionMonitorView));
        navigation.RegisterViewMap("OptionsPosition", typeof(OptionsPositionView));
        navigation.RegisterViewMap("StrategyBuilder", typeof(StrategyBuilderView));
        navigation.RegisterViewMap("StrategyWeightEditor", typeof(StrategyWeightEditorView));
        navigation.RegisterViewMap("StrategyPnL", typeof(StrategyPnLView));
        navigation.RegisterViewMap("SystemMonitor", typeof(SystemMonitorView));
        navigation.RegisterViewMap("DatabaseMaintenance", typeof(DatabaseMaintenanceView));
        navigation.RegisterViewMap("Settings", typeof(SettingsView));
        navigation.RegisterViewMap("SchedulerConfig", typeof(SchedulerConfigView));
        navigation.RegisterViewMap("SchedulerLog", typeof(SchedulerLogView));
        navigation.RegisterViewMap("LogCenter", typeof(LogCenterView));
        navigation.RegisterViewMap("ProductParam", typeof(ProductParamView));
        navigation.RegisterViewMap("ContractParam", typeof(ContractParamView));
        navigation.RegisterViewMap("CampAnalysis", typeof(CampAnalysisView));
        navigation.RegisterViewMap("CampSettings", typeof(CampSettingsView));
        navigation.RegisterViewMap("StatisticalTesting", typeof(StatisticalTestingView));
        navigation.RegisterViewMap("ExitComparison", typeof(ExitComparisonView));
        navigation.RegisterViewMap("ModuleManager", typeof(ModuleManagerView));
        navigation.RegisterViewMap("PortfolioGreek", typeof(PortfolioGreekView));

        base.InitializeModules();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        _ = StartBackgroundServicesAsync();
        _ = CheckForUpdateOnStartAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _trayNotificationService?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The tray shows what the background services raise: risk alerts, the opportunity scan's hot
    /// opportunities and mid-term reversals, and stock price alerts. The events come from worker
    /// threads, so each is passed to the UI thread.
    /// </summary>
    private void SubscribeTrayNotifications()
    {
        var tray = _trayNotificationService = Container.Resolve<ITrayNotificationService>();
        void OnUi(Action show) => Dispatcher.BeginInvoke(show);

        Container.Resolve<IRiskControlService>().OnAlertTriggered += alert => OnUi(() => tray.ShowAlert(alert));
        var opportunities = Container.Resolve<ITradingOpportunityService>();
        opportunities.HotOpportunitiesDetected += (_, hot) => OnUi(() => tray.ShowOpportunityAlert(
            "🔥 强烈关注机会", $"{hot.Count} 个品种: " + string.Join("、", hot.Select(o => $"{o.ProductName}{o.FuturesDirection}")), hot));
        opportunities.MidTermReversalsDetected += (_, reversals) => OnUi(() => tray.ShowMidTermReversalAlert(
            "中线方向反转", string.Join("\n", reversals.Select(r => r.AlertText)), reversals));
        Container.Resolve<IStockPriceAlertService>().OnAlertTriggered += trigger => OnUi(() => tray.ShowInfoAlert(
            "股价提醒", trigger.Message, "StockDetail"));
    }

    /// <summary>
    /// Shown when the settings file does not exist yet. Skipping saves nothing, so the wizard
    /// returns at the next start.
    /// </summary>
    private void RunFirstRunWizard()
    {
        var wizard = new FirstRunWizardView();
        wizard.AttachViewModel(Container.Resolve<FirstRunWizardViewModel>());
        var saved = wizard.ShowDialog();
        _logger.LogInformation("First-run wizard closed, settings saved: {Saved}", saved == true);
    }

    /// <summary>
    /// Starts the portable database when configured and creates the core schema if missing, then
    /// the macro tables, and opens the readiness gate. A database that can't be reached leaves the
    /// gate closed.
    /// </summary>
    private async Task PrepareDatabaseAsync()
    {
        try
        {
            await using var connection = await Container.Resolve<IDbConnectionFactory>().CreateConnectionReadyAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Database not ready: {Message}", ex.Message);
            return;
        }

        try
        {
            await new MacroDbInitializer(_configService.Load().GetPgConnectionString()).InitializeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Macro tables not initialized: {Message}", ex.Message);
        }

        DatabaseReadiness.Signal();
    }

    private async Task StartBackgroundServicesAsync()
    {
        await DatabaseReadiness.WaitAsync();
        // Back on the UI thread, where the tray icon is made; subscribed before the services start.
        StartService("TrayNotifications", SubscribeTrayNotifications);
        StartService("AutoStop", () => Container.Resolve<IAutoStopService>().Start());
        StartService("SignalAutoClose", () => Container.Resolve<ISignalAutoCloseService>().Start());
        StartService("AutoTradeExecution", () => Container.Resolve<IAutoTradeExecutionService>().Start());
        StartService("StockPriceAlert", () => Container.Resolve<IStockPriceAlertService>().StartMonitoring());
        StartService("DataCollectionScheduler", () => Container.Resolve<IDataCollectionSchedulerService>().Start());
        StartService("DailySettlement", () => Container.Resolve<IDailySettlementService>().Start());

        // What the services leave to the start: the default spread pairs on a first start, and the
        // weekly review report that fell due while the program was closed.
        try
        {
            await Container.Resolve<ISpreadPairConfigService>().InitializeDefaultsAsync();
            await Container.Resolve<ITradeReviewReportService>().GenerateWeeklyIfDueAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Start-up catch-up failed: {Message}", ex.Message);
        }
    }

    private static void StartService(string name, Action start)
    {
        try
        {
            start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Service} failed to start: {Message}", name, ex.Message);
        }
    }

    private async Task CheckForUpdateOnStartAsync()
    {
        try
        {
            var updateService = Container.Resolve<IUpdateService>();
            var result = await updateService.CheckForUpdateAsync();
            if (result is not { HasUpdate: true }) return;

            var answer = MessageBox.Show(MainWindow,
                $"发现新版本 {result.LatestVersion}（当前 {UpdateService.GetCurrentVersion()}）。\n是否立即下载并更新？\n（更新过程将自动重启软件，配置/数据保留）",
                "🆕 软件更新", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes)
                await RunUpdateFlowAsync(updateService, result, MainWindow!);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update check failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Downloads the package with a progress window, then starts the installer; the application
    /// quits when the installer has started. Download and install errors reach the caller.
    /// </summary>
    public static async Task RunUpdateFlowAsync(IUpdateService updateService, UpdateCheckResult result, Window owner)
    {
        var progressWindow = new UpdateProgressWindow { Owner = owner };
        var progress = progressWindow.ProgressReporter;
        progressWindow.Show();
        try
        {
            var packagePath = await updateService.DownloadUpdateAsync(result.DownloadUrl, result.Sha256, progress);
            if (string.IsNullOrEmpty(packagePath))
            {
                MessageBox.Show(owner, "更新包下载失败，请稍后重试。", "软件更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var (success, message) = updateService.InstallUpdate(packagePath);
            if (success)
            {
                Current.Shutdown();
                return;
            }

            MessageBox.Show(owner, "更新安装失败: " + message, "软件更新", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            progressWindow.Close();
        }
    }
}

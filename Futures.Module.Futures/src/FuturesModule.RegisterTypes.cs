/*
 * Registers with the Prism container the services this module's view-models depend on, and the
 * view-models themselves. Services are registered as singletons, so every view-model that asks for
 * the same interface receives the same instance and shares whatever state it keeps. View-models
 * are registered per resolve, so each view gets a fresh one with its own state. Registration only
 * records mappings; an instance is built the first time something resolves it.
 */
using Futures.Core.Data;
using Futures.Module.Futures.ViewModels;
using Prism.Ioc;
using Prism.Modularity;

namespace Futures.Module.Futures;

/// <summary>
/// The registrations half of the module: the view-models of its views (the shell builds each view's
/// view-model from the container, …Views.XView → …ViewModels.XViewModel) and the services that only
/// this module uses. Shared services are registered by the start.
/// </summary>
public partial class FuturesModule : IModule
{
    /// <summary>
    /// Prism calls this while initialising the module, before OnInitialized. The order of the calls
    /// below does not matter, because dependencies between services are resolved only when an
    /// instance is first built.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Services reached only from this module's view-models.
        containerRegistry.RegisterSingleton<IVolatilityHeatmapService, VolatilityHeatmapService>();
        containerRegistry.RegisterSingleton<IExchangeRankingService, TushareExchangeRankingService>();
        containerRegistry.RegisterSingleton<IMacroEventRuleService, DbMacroEventRuleService>();
        containerRegistry.RegisterSingleton<IEventRadarService, EventRadarService>();
        containerRegistry.RegisterSingleton<IProductNameService, ProductNameService>();
        containerRegistry.RegisterSingleton<ISectorPerformanceService, SectorPerformanceService>();
        containerRegistry.RegisterSingleton<ISectorLinkageService, SectorLinkageService>();
        containerRegistry.RegisterSingleton<IOvernightOverseasService, OvernightOverseasService>();
        containerRegistry.RegisterSingleton<IMidTermBacktestService, MidTermBacktestService>();
        containerRegistry.RegisterSingleton<IPlanBacktestService, PlanBacktestService>();
        containerRegistry.RegisterSingleton<IFuturesStrategyService, FuturesStrategyService>();
        containerRegistry.RegisterSingleton<ITradingOpportunityService, TradingOpportunityService>();
        containerRegistry.RegisterSingleton<IAutoTradeExecutionService, AutoTradeExecutionService>();
        containerRegistry.RegisterSingleton<ITradeReviewReportService, TradeReviewReportService>();
        // One instance: the start calls Start() on it and SignalHistory listens to its event.
        containerRegistry.RegisterSingleton<ISignalAutoCloseService, SignalAutoCloseService>();

        // View-models, one new instance per view.
        containerRegistry.Register<HeatmapViewModel, HeatmapViewModel>();
        // Each view-model is keyed by its concrete type, which is what the shell resolves when it
        // builds a view's view-model, so no interface is registered for them.
        containerRegistry.Register<FuturesAnalysisViewModel, FuturesAnalysisViewModel>();
        containerRegistry.Register<FuturesListViewModel, FuturesListViewModel>();
        containerRegistry.Register<FuturesRankingQueryViewModel, FuturesRankingQueryViewModel>();
        containerRegistry.Register<WarehouseReceiptCollectionViewModel, WarehouseReceiptCollectionViewModel>();
        containerRegistry.Register<FuturesMappingViewModel, FuturesMappingViewModel>();
        containerRegistry.Register<TradingOpportunityViewModel, TradingOpportunityViewModel>();
        containerRegistry.Register<SignalHistoryViewModel, SignalHistoryViewModel>();
        containerRegistry.Register<SectorManagerViewModel, SectorManagerViewModel>();
        containerRegistry.Register<SectorAnalysisViewModel, SectorAnalysisViewModel>();
        containerRegistry.Register<ProductNameEditorViewModel, ProductNameEditorViewModel>();
        containerRegistry.Register<SpreadPairConfigViewModel, SpreadPairConfigViewModel>();
        containerRegistry.Register<MacroManualEntryViewModel, MacroManualEntryViewModel>();
        containerRegistry.Register<MacroEventRuleManagementViewModel, MacroEventRuleManagementViewModel>();
        containerRegistry.Register<MacroEventWeightManagementViewModel, MacroEventWeightManagementViewModel>();
        containerRegistry.Register<EventRadarViewModel, EventRadarViewModel>();
    }
}

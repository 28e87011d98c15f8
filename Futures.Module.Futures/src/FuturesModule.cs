/*
 * When Prism initializes this module, it resolves the shared navigation service from the container
 * and binds sixteen string keys to view types. Callers can then navigate to one of these views by
 * passing its key to the navigation service.
 */
using Futures.Module.Shared.Navigation;
using Futures.Module.Futures.Views;
using Prism.Ioc;
using Prism.Modularity;

namespace Futures.Module.Futures;

public partial class FuturesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // The service is resolved at initialization time, so it must already be registered in the
        // container by then. The key strings are what callers must pass to navigate, and they do
        // not always equal the type name without "View": for example, "WarehouseReceipt" maps to
        // WarehouseReceiptCollectionView.
        var navigationService = containerProvider.Resolve<INavigationService>();
        navigationService.RegisterViewMap("Heatmap", typeof(HeatmapView));
        navigationService.RegisterViewMap("FuturesAnalysis", typeof(FuturesAnalysisView));
        navigationService.RegisterViewMap("FuturesList", typeof(FuturesListView));
        navigationService.RegisterViewMap("FuturesRankingQuery", typeof(FuturesRankingQueryView));
        navigationService.RegisterViewMap("WarehouseReceipt", typeof(WarehouseReceiptCollectionView));
        navigationService.RegisterViewMap("FuturesMapping", typeof(FuturesMappingView));
        navigationService.RegisterViewMap("TradingOpportunity", typeof(TradingOpportunityView));
        navigationService.RegisterViewMap("SignalHistory", typeof(SignalHistoryView));
        navigationService.RegisterViewMap("SectorManager", typeof(SectorManagerView));
        navigationService.RegisterViewMap("SectorAnalysis", typeof(SectorAnalysisView));
        navigationService.RegisterViewMap("ProductNameEditor", typeof(ProductNameEditorView));
        navigationService.RegisterViewMap("SpreadPairConfig", typeof(SpreadPairConfigView));
        navigationService.RegisterViewMap("MacroManualEntry", typeof(MacroManualEntryView));
        navigationService.RegisterViewMap("MacroEventRuleManagement", typeof(MacroEventRuleManagementView));
        navigationService.RegisterViewMap("MacroEventWeightManagement", typeof(MacroEventWeightManagementView));
        navigationService.RegisterViewMap("EventRadar", typeof(EventRadarView));
    }
}

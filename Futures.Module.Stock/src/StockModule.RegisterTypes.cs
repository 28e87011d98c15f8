using Futures.Core.Data;
using Futures.Module.Stock.ViewModels;
using Prism.Ioc;
using Prism.Modularity;

namespace Futures.Module.Stock;

/// <summary>
/// The registrations half of the module: the view-models of its views (the shell builds each view's
/// view-model from the container, …Views.XView → …ViewModels.XViewModel) and the stock services that
/// only this module uses. IStockService and TushareApiClient are shared and registered by the start.
/// </summary>
public partial class StockModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<IStockMarketService, StockMarketService>();
        containerRegistry.RegisterSingleton<IStockWatchlistService, StockWatchlistService>();
        // One instance: it owns the monitoring timer, which the start begins with StartMonitoring().
        containerRegistry.RegisterSingleton<IStockPriceAlertService, StockPriceAlertService>();

        // View-models, one new instance per view.
        containerRegistry.Register<StockListViewModel, StockListViewModel>();
        containerRegistry.Register<StockDetailViewModel, StockDetailViewModel>();
        containerRegistry.Register<StockAnalysisViewModel, StockAnalysisViewModel>();
    }
}

/*
 * Registers three views with the shared navigation service under string keys when Prism
 * initializes the module, so navigation by those keys can resolve to the view types.
 */
using Prism.Ioc;
using Prism.Modularity;
using Futures.Module.Shared.Navigation;
using Futures.Module.Stock.Views;

namespace Futures.Module.Stock;

/// <summary>
/// 股索模块 IModule 注册类
/// Prism 通过 IModule 接口加载模块
/// </summary>
public partial class StockModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
        var navigationService = containerProvider.Resolve<INavigationService>();
        // Keys are plain strings, so callers must use these exact names to reach each view.
        navigationService.RegisterViewMap("StockList", typeof(StockListView));
        navigationService.RegisterViewMap("StockDetail", typeof(StockDetailView));
        navigationService.RegisterViewMap("StockAnalysis", typeof(StockAnalysisView));
    }
}

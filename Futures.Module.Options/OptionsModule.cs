using Futures.Core.Data;
using Futures.Module.Options.ViewModels;
using Futures.Module.Options.Views;
using Futures.Module.Shared.Navigation;
using Prism.Ioc;
using Prism.Modularity;

namespace Futures.Module.Options;

/// <summary>
/// 期权模块 IModule 注册类：注册期权视图模型，并把各导航键映射到视图
/// </summary>
public class OptionsModule : IModule
{
    /// <summary>
    /// The shell creates each view's view-model from the container by naming convention
    /// (…Views.XView → …ViewModels.XViewModel); each page gets a new instance.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // The one service only this module's view-models use.
        containerRegistry.RegisterSingleton<IVolatilityAnalysisService, VolatilityAnalysisService>();
        containerRegistry.Register<CombinedAnalysisViewModel, CombinedAnalysisViewModel>();
        containerRegistry.Register<OptionsListViewModel, OptionsListViewModel>();
        containerRegistry.Register<VolatilityAnalysisViewModel, VolatilityAnalysisViewModel>();
        containerRegistry.Register<VolatilityCloudViewModel, VolatilityCloudViewModel>();
        containerRegistry.Register<OptionsHeatmapViewModel, OptionsHeatmapViewModel>();
    }

    /// <summary>
    /// Runs after the container is built, so the navigation service can be resolved here rather
    /// than injected. The keys are the names other screens navigate by ("CombinedAnalysis" from
    /// TradingOpportunity, "VolatilityAnalysis" from VolatilityCloud) and the UIStrings tab keys.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        var navigationService = containerProvider.Resolve<INavigationService>();
        navigationService.RegisterViewMap("CombinedAnalysis", typeof(CombinedAnalysisView));
        navigationService.RegisterViewMap("OptionsList", typeof(OptionsListView));
        navigationService.RegisterViewMap("VolatilityAnalysis", typeof(VolatilityAnalysisView));
        navigationService.RegisterViewMap("VolatilityCloud", typeof(VolatilityCloudView));
        navigationService.RegisterViewMap("OptionsHeatmap", typeof(OptionsHeatmapView));
    }
}

using Futures.Core.Models;

namespace Futures.Module.Shared.Navigation;

/// <summary>
/// 跨模块导航服务。
/// </summary>
public interface INavigationService
{
    /// <summary>跳转到指定视图（无参数）</summary>
    void NavigateTo(string viewName);

    /// <summary>跳转到指定视图并传递参数</summary>
    void NavigateTo(string viewName, object parameter);

    /// <summary>订阅导航请求，返回取消订阅句柄</summary>
    IDisposable SubscribeNavigation(Action<string, object> handler);

    /// <summary>注册视图名 → 类型映射</summary>
    void RegisterViewMap(string viewName, Type viewType);

    /// <summary>订阅视图映射注册事件</summary>
    IDisposable SubscribeViewMap(Action<string, Type> handler);

    /// <summary>跳转并展示自动交易日志链路</summary>
    void ShowAutoTradeChain(IReadOnlyList<AutoTradeLogEntry> chain);

    /// <summary>订阅自动交易日志链路展示请求</summary>
    IDisposable SubscribeAutoTradeChain(Action<IReadOnlyList<AutoTradeLogEntry>> handler);

    /// <summary>发布分析页面的品种选择</summary>
    void PublishProductSelection(string productId, string targetPage);

    /// <summary>取出待处理的品种选择</summary>
    AnalysisPageSelection ConsumePendingProductSelection();

    /// <summary>订阅品种选择</summary>
    IDisposable SubscribeProductSelection(Action<AnalysisPageSelection> handler);

    /// <summary>发布期货回测请求</summary>
    void PublishFuturesBacktest(FuturesBacktestRequest request);

    /// <summary>取出待处理的期货回测请求</summary>
    FuturesBacktestRequest ConsumePendingFuturesBacktest();

    /// <summary>订阅期货回测请求</summary>
    IDisposable SubscribeFuturesBacktest(Action<FuturesBacktestRequest> handler);

    /// <summary>发布期权回测请求</summary>
    void PublishOptionsBacktest(OptionsBacktestRequest request);

    /// <summary>取出待处理的期权回测请求</summary>
    OptionsBacktestRequest ConsumePendingOptionsBacktest();

    /// <summary>订阅期权回测请求</summary>
    IDisposable SubscribeOptionsBacktest(Action<OptionsBacktestRequest> handler);
}

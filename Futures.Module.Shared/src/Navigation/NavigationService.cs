/*
 * Routes cross-view requests through a Prism event aggregator. Each publish method sends its
 * payload on its own event type, and the matching subscribe method wraps the caller's handler and
 * returns the subscription token, which unsubscribes when disposed. Product selection and the two
 * kinds of backtest request are also kept in single-slot fields. A view model that subscribes
 * after the publish can still fetch the latest request through a consume method, which hands it
 * out once. Navigation and view-map registration keep no state.
 */
using Futures.Core.Models;
using Futures.Core.Services;
using Prism.Events;

namespace Futures.Module.Shared.Navigation;

/// <summary>
/// 跨視圖導航服務實作：透過 Prism EventAggregator 實作非巢狀區域間的導航請求。
/// 此服務不直接依賴任何子模組。
/// </summary>
public class NavigationService : INavigationService
{
    private readonly IEventAggregator _events;
    /// <summary>
    /// Each pending field holds only the most recent request of its kind. A second publish before a
    /// consume replaces the earlier one.
    /// </summary>
    private AnalysisPageSelection? _pendingSelection;
    private FuturesBacktestRequest? _pendingFuturesBacktest;
    private OptionsBacktestRequest? _pendingOptionsBacktest;

    public NavigationService(IEventAggregator eventAggregator)
    {
        _events = eventAggregator;
    }

    /// <summary>導航至指定視圖（無參數）。</summary>
    public void NavigateTo(string viewName) => NavigateTo(viewName, null);

    /// <summary>導航至指定視圖，可攜帶參數。</summary>
    public void NavigateTo(string viewName, object? parameter)
    {
        // The no-parameter overload also ends up here with a null Parameter, so subscribers always
        // get a NavigationRequest and must accept a null parameter.
        _events.GetEvent<NavigationRequestedEvent>()
               .Publish(new NavigationRequest { ViewName = viewName, Parameter = parameter });
    }

    /// <summary>訂閱導航請求事件，回傳 IDisposable 供取消訂閱。</summary>
    public IDisposable SubscribeNavigation(Action<string, object?> handler)
    {
        // The handler is wrapped so that subscribers receive the view name and parameter as
        // separate values instead of the event payload.
        return _events.GetEvent<NavigationRequestedEvent>()
                      .Subscribe(request => handler(request.ViewName, request.Parameter));
    }

    /// <summary>宣告 viewName → viewType 對應（供 ContentControl 自動帶入 View）。</summary>
    public void RegisterViewMap(string viewName, Type viewType)
    {
        // This only announces the mapping to subscribers of SubscribeViewMap. Nothing is stored
        // here, so a subscriber added after this call never sees the mapping.
        _events.GetEvent<ViewMapRegistrationEvent>()
               .Publish(new ViewMapRegistration { ViewName = viewName, ViewType = viewType });
    }

    /// <summary>訂閱 viewMap 註冊事件。</summary>
    public IDisposable SubscribeViewMap(Action<string, Type> handler)
    {
        return _events.GetEvent<ViewMapRegistrationEvent>()
                      .Subscribe(r => handler(r.ViewName, r.ViewType));
    }

    /// <summary>發佈自動交易決策鏈。</summary>
    public void ShowAutoTradeChain(IReadOnlyList<AutoTradeLogEntry> chain)
        => _events.GetEvent<ShowAutoTradeChainEvent>().Publish(chain);

    /// <summary>訂閱決策鏈事件。</summary>
    public IDisposable SubscribeAutoTradeChain(Action<IReadOnlyList<AutoTradeLogEntry>> handler)
        => _events.GetEvent<ShowAutoTradeChainEvent>().Subscribe(handler);

    /// <summary>發佈產品+目標子頁選取（同時暫存以解決發佈時子 ViewModel 尚未訂閱的時序問題）。</summary>
    public void PublishProductSelection(string productId, string targetPage)
    {
        var sel = new AnalysisPageSelection { ProductId = productId, TargetPage = targetPage };
        // The selection is stored before publishing. A subscriber that handles the event on the
        // publishing thread can therefore already consume it during Publish.
        _pendingSelection = sel;
        _events.GetEvent<ProductSelectionRequestedEvent>().Publish(sel);
    }

    /// <summary>子 ViewModel 自行取用暫存的選取（消費後清除）。</summary>
    public AnalysisPageSelection? ConsumePendingProductSelection()
    {
        // Read-then-clear hands each stored selection out once. A second call returns null until
        // the next PublishProductSelection.
        var sel = _pendingSelection;
        _pendingSelection = null;
        return sel;
    }

    /// <summary>訂閱產品+目標子頁選取事件。</summary>
    public IDisposable SubscribeProductSelection(Action<AnalysisPageSelection> handler)
        => _events.GetEvent<ProductSelectionRequestedEvent>().Subscribe(handler);

    /// <summary>發佈期貨回測請求（同時暫存）。</summary>
    public void PublishFuturesBacktest(FuturesBacktestRequest request)
    {
        // As with product selection, the request is stored before publishing so a late subscriber
        // can still consume it.
        _pendingFuturesBacktest = request;
        _events.GetEvent<FuturesBacktestRequestedEvent>().Publish(request);
    }

    /// <summary>取用暫存的期貨回測請求（消費後清除）。</summary>
    public FuturesBacktestRequest? ConsumePendingFuturesBacktest()
    {
        // Returns null when nothing was published or the request was already taken.
        var req = _pendingFuturesBacktest;
        _pendingFuturesBacktest = null;
        return req;
    }

    /// <summary>訂閱期貨回測請求。</summary>
    public IDisposable SubscribeFuturesBacktest(Action<FuturesBacktestRequest> handler)
        => _events.GetEvent<FuturesBacktestRequestedEvent>().Subscribe(handler);

    /// <summary>發佈選擇權回測請求（同時暫存）。</summary>
    public void PublishOptionsBacktest(OptionsBacktestRequest request)
    {
        // The options request uses the same store-then-publish order as the futures request.
        _pendingOptionsBacktest = request;
        _events.GetEvent<OptionsBacktestRequestedEvent>().Publish(request);
    }

    /// <summary>取用暫存的選擇權回測請求（消費後清除）。</summary>
    public OptionsBacktestRequest? ConsumePendingOptionsBacktest()
    {
        // Read-then-clear, so each published options request is returned by at most one consume
        // call.
        var req = _pendingOptionsBacktest;
        _pendingOptionsBacktest = null;
        return req;
    }

    /// <summary>訂閱選擇權回測請求。</summary>
    public IDisposable SubscribeOptionsBacktest(Action<OptionsBacktestRequest> handler)
        => _events.GetEvent<OptionsBacktestRequestedEvent>().Subscribe(handler);
}

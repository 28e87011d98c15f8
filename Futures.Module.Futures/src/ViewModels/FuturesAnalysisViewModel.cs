/*
 * Drives a WPF page that analyses one futures product and one contract month. Products load first,
 * then the product's months, then a full analysis. That analysis calls many data services at once
 * and merges their notes through keyword checks and a voting engine into one CombinedSuggestion.
 * It then matches strategies and publishes the results to bindable properties on the dispatcher. A
 * shared load version lets each newer load void older ones, including the backtest and statistics
 * tasks they start. Two dispatcher timers rerun the analysis every minute and poll the last price
 * every three seconds, and commands copy text, navigate, or send single-contract or two-leg spread
 * orders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Logging;
using Futures.Module.Shared.Navigation;
using Futures.Module.Shared.Models;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// Built on Prism BindableBase, which supplies SetProperty and RaisePropertyChanged. Most display
/// properties below have no backing field and read through _suggestion or a collection, so they
/// change on screen only when one of the Raise helpers names them. IDisposable lets the host stop
/// the two timers and the navigation subscription.
/// </summary>
public class FuturesAnalysisViewModel : BindableBase, IDisposable
{
    /// <summary>
    /// Static, so every instance writes to the same "FuturesAnalysis" logger category. Failures in
    /// background tasks, polling and clipboard use are reported only here, apart from the status
    /// text some paths also set.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _logger =
        LogManager.CreateLogger("FuturesAnalysis");

    /// <summary>
    /// The services are assigned once in the constructor and never replaced. The load, polling and
    /// order paths below use them, and Dispose does not dispose any of them.
    /// </summary>
    private readonly IFuturesDataService _dataService;
    private readonly IGreekExposureService _greekService;
    private readonly IRankingAnalysisService _rankingAnalysisService;
    private readonly ITermStructureService _termStructureService;
    private readonly IWarehouseReceiptService _warehouseReceiptService;
    private readonly ISpreadAnalysisService _spreadAnalysisService;
    private readonly IMacroCalendarService _macroCalendarService;
    private readonly IMacroScoreEngine _macroScoreEngine;
    private readonly ISpotBasisService _spotBasisService;
    private readonly ISeatTrendService _seatTrendService;
    private readonly IFuturesStrategyService _futuresStrategyService;
    private readonly ITradingPositionService _tradingPositionService;
    private readonly ISavedStrategyService _savedStrategyService;
    private readonly IVolatilityCloudService _volCloudService;
    private readonly IBrokerService _brokerService;
    private readonly IRealtimePriceCache _priceCache;
    private readonly ITechnicalSrService _srService;
    private readonly IOvernightOverseasService _overnightOverseasService;
    private readonly IMidTermSignalService _midTermService;
    private readonly IMidTermBacktestService _midTermBacktestService;
    private readonly IStatisticalTestingService _statTestingService;
    /// <summary>
    /// Nullable only because Dispose uses ?.; the constructor always assigns and starts both
    /// timers.
    /// </summary>
    private DispatcherTimer? _autoRefreshTimer;
    private DispatcherTimer? _pricePollTimer;
    /// <summary>
    /// Each LoadDataAsync takes a new value. Its own awaits and the backtest and statistics tasks
    /// it starts compare against it and drop their results once a newer load has begun.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Used to publish backtest requests, change pages, subscribe to product selections and consume
    /// a pending selection at construction.
    /// </summary>
    private readonly INavigationService _nav;
    /// <summary>
    /// Held only so Dispose can end the subscription; after that, OnProductSelected is no longer
    /// called through it.
    /// </summary>
    private readonly IDisposable _selectionSubscription;

    // ── Related product map for cointegration testing ──
    private static readonly System.Collections.Generic.Dictionary<string, string[]> RelatedProducts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["au"] = ["ag"], ["ag"] = ["au"],
        ["cu"] = ["al", "zn"], ["al"] = ["cu", "zn"], ["zn"] = ["cu", "al"],
        ["ni"] = ["cu"], ["sn"] = ["cu"],
        ["rb"] = ["hc", "i"], ["hc"] = ["rb", "i"], ["i"] = ["rb", "j"], ["j"] = ["jm", "i"], ["jm"] = ["j", "i"],
        ["eg"] = ["eb", "ta"], ["eb"] = ["eg", "l"], ["l"] = ["pp", "eb"], ["pp"] = ["l", "eb"], ["ta"] = ["ma", "eg"], ["ma"] = ["ta", "eg"], ["v"] = ["l", "pp"],
        ["m"] = ["y", "rm"], ["y"] = ["m", "p"], ["p"] = ["y", "m"], ["rm"] = ["m", "oi"], ["oi"] = ["rm", "p"], ["a"] = ["m", "y"],
        ["sr"] = ["cf"], ["cf"] = ["sr"],
        ["sc"] = ["fu", "lu"], ["fu"] = ["sc", "bu"], ["bu"] = ["fu", "sc"],
        ["ru"] = ["nr"], ["nr"] = ["ru"],
        ["jd"] = ["lh"], ["lh"] = ["jd"],
    };

    /// <summary>
    /// Static, so it outlives this instance; a rebuilt page reselects this product once products
    /// load. It is set only when a non-null product is chosen.
    /// </summary>
    private static string? _lastSelectedProductId;

    /// <summary>
    /// Filled once per LoadProductsAsync run, in one dispatcher callback that clears and refills
    /// it. SelectProductByCarrier waits on its count to decide when products are ready.
    /// </summary>
    public ObservableCollection<ProductDisplayItem> Products { get; } = new();
    /// <summary>
    /// Rebuilt for each product in LoadMonthsAndDataAsync. Each item's display name equals its
    /// month code.
    /// </summary>
    public ObservableCollection<ContractMonthItem> ContractMonths { get; } = new();

    private ProductDisplayItem? _selectedProduct;
    public ProductDisplayItem? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // SetProperty returns false for the same item, so reselecting the current product does
            // not reload. Setting null clears nothing.
            if (SetProperty(ref _selectedProduct, value))
            {
                if (value != null)
                {
                    // Stored before the load starts, so the choice is remembered even when that
                    // load later fails.
                    _lastSelectedProductId = value.ProductId;
                    // Not awaited. LoadMonthsAndDataAsync catches month errors, and LoadDataAsync
                    // catches its own, so nothing escapes from the setter.
                    _ = LoadMonthsAndDataAsync();
                }
            }
        }
    }

    private ContractMonthItem? _selectedContractMonth;
    /// <summary>
    /// A user pick here reloads the analysis directly without refetching months.
    /// LoadMonthsAndDataAsync writes the field instead of this setter, so a product change does not
    /// trigger a second load through this path.
    /// </summary>
    public ContractMonthItem? SelectedContractMonth
    {
        get => _selectedContractMonth;
        set
        {
            if (SetProperty(ref _selectedContractMonth, value))
            {
                // A month set while no product is selected is stored but starts no load.
                if (value != null && _selectedProduct != null)
                    _ = LoadDataAsync();
            }
        }
    }

    /// <summary>
    /// Replaced with "期货研判 - " plus the product's display name after each successful load.
    /// </summary>
    private string _titleText = "期货研判";
    public string TitleText { get => _titleText; set => SetProperty(ref _titleText, value); }

    private string _lastUpdateText = "";
    public string LastUpdateText { get => _lastUpdateText; set => SetProperty(ref _lastUpdateText, value); }

    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private bool _isLoading;
    /// <summary>
    /// Set true at the start of each load. Only the newest load clears it in its finally block, so
    /// an older load that finishes late cannot hide the busy state of a newer one.
    /// </summary>
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private decimal _underlyingPrice;
    /// <summary>
    /// Written by two paths: each completed load sets the price from the greek data, and the 3 s
    /// poll sets the cache price. Whichever writes last is shown. The single-contract market order
    /// and the pending-order fallback both send this value as their price.
    /// </summary>
    public decimal UnderlyingPrice { get => _underlyingPrice; set => SetProperty(ref _underlyingPrice, value); }

    private CombinedSuggestion _suggestion = new();
    /// <summary>
    /// The setter raises only Suggestion itself. LoadDataAsync calls RaiseAllSuggestionProperties
    /// right after assigning it, and that call is what refreshes the proxies below.
    /// </summary>
    public CombinedSuggestion Suggestion { get => _suggestion; set => SetProperty(ref _suggestion, value); }

    /// <summary>
    /// These read through _suggestion and raise nothing themselves. After Suggestion is replaced,
    /// RaiseAllSuggestionProperties must run, and any new proxy must be added there.
    /// </summary>
    public string SuggestionDirection => _suggestion.Direction;
    public string SuggestionConfidence => _suggestion.Confidence;
    public string SuggestionAction => _suggestion.Action;
    public string SuggestionEntryZone => _suggestion.EntryZone;
    public string SuggestionStopLoss => _suggestion.StopLoss;
    public string SuggestionTakeProfit => _suggestion.TakeProfit;
    public string SuggestionReasoning => _suggestion.Reasoning;
    public string SuggestionRiskWarning => _suggestion.RiskWarning;
    public string SuggestionTermStructureNote => _suggestion.TermStructureNote;
    public string SuggestionWarehouseReceiptNote => _suggestion.WarehouseReceiptNote;
    public string SuggestionSpreadAnalysisNote => _suggestion.SpreadAnalysisNote;
    public string SuggestionMacroCalendarNote => _suggestion.MacroCalendarNote;
    public string SuggestionSpotBasisNote => _suggestion.SpotBasisNote;
    public string SuggestionSeatTrendNote => _suggestion.SeatTrendNote;
    public string SuggestionVolCloudNote => _suggestion.VolCloudNote;
    public string SuggestionVolCloudIvTrend => _suggestion.VolCloudIvTrend;
    public decimal? SuggestionVolCloudIv50 => _suggestion.VolCloudIv50;
    public decimal? SuggestionVolCloudSkew => _suggestion.VolCloudSkew;
    public int SuggestionVolCloudSignal => _suggestion.VolCloudSignal;
    public string SuggestionFuturesStrategyNote => _suggestion.FuturesStrategyNote;
    public string SuggestionOptionsReferenceText => _suggestion.OptionsReferenceText;
    /// <summary>
    /// Depends on the FuturesStrategies collection, so it is raised by hand after that collection
    /// is refilled.
    /// </summary>
    public bool HasFuturesStrategies => FuturesStrategies.Count > 0;
    public string SuggestionMarketRegime => _suggestion.MarketRegime;
    public string SuggestionMarketRegimeNote => _suggestion.MarketRegimeNote;

    public bool HasSuggestionMidTermSignal => _suggestion.MidTermSignal != null;
    public string SuggestionMidTermNote => _suggestion.MidTermSignal?.Note ?? "";
    public string SuggestionMidTermHorizon => _suggestion.MidTermSignal?.Horizon ?? "";
    public string SuggestionMidTermConfidence => _suggestion.MidTermSignal?.Confidence ?? "";
    /// <summary>
    /// Empty without a mid-term signal. Example: a score of 6.4 shows "6.4/10".
    /// </summary>
    public string SuggestionMidTermScoreText => _suggestion.MidTermSignal is { } mts ? $"{mts.Score:0.0}/10" : "";
    public string MidTermDirectionText => _suggestion.MidTermSignal?.DirectionText ?? "";
    /// <summary>
    /// When MidTermSignal is null, Signal is null and matches neither relational pattern, so the
    /// neutral colour is used.
    /// </summary>
    public string MidTermDirectionColor => _suggestion.MidTermSignal?.Signal switch
    {
        > 0 => "#F44336", // 偏多 — 红
        < 0 => "#4CAF50", // 偏空 — 绿
        _ => "#FF9800"    // 中性 — 橙
    };
    /// <summary>
    /// Returns a new empty list on each read when there is no mid-term signal, so bindings always
    /// get a non-null list.
    /// </summary>
    public IReadOnlyList<MidTermDimension> MidTermDimensions
        => _suggestion.MidTermSignal?.Dimensions ?? new List<MidTermDimension>();

    /// <summary>
    /// True only when the mid-term signal is non-zero and the short-term call is the exact
    /// opposite; "震荡" or any other call never diverges. Keep this in step with
    /// MidTermDivergenceText.
    /// </summary>
    public bool HasMidTermDivergence
    {
        get
        {
            int mt = _suggestion.MidTermSignal?.Signal ?? 0;
            if (mt == 0) return false;
            string sdir = _suggestion.Direction;
            return (mt > 0 && sdir == "看空") || (mt < 0 && sdir == "看多");
        }
    }
    /// <summary>
    /// Uses the same two conditions as HasMidTermDivergence, so the text is non-empty exactly when
    /// that flag is true. The null-forgiving operators hold because mt is non-zero only when
    /// MidTermSignal exists.
    /// </summary>
    public string MidTermDivergenceText
    {
        get
        {
            int mt = _suggestion.MidTermSignal?.Signal ?? 0;
            if (mt == 0) return "";
            string sdir = _suggestion.Direction;
            if (mt > 0 && sdir == "看空")
                return $"⚠ 方向背离：中线偏多（{_suggestion.MidTermSignal!.Score:0.0}分）但短线看空 — 勿追空，谨防反弹；等待短线方向回归中线后再入场";
            if (mt < 0 && sdir == "看多")
                return $"⚠ 方向背离：中线偏空（{_suggestion.MidTermSignal!.Score:0.0}分）但短线看多 — 勿追多，谨防回落；等待短线方向回归中线后再入场";
            return "";
        }
    }
    /// <summary>
    /// Constant, yet still raised in RaiseAllSuggestionProperties alongside the other divergence
    /// members.
    /// </summary>
    public string MidTermDivergenceColor => "#FF9800"; // 橙色警示

    // ── 品种回测面板 ──
    private MidTermBacktestResult? _midTermBacktest;
    /// <summary>
    /// The result is never reset when a load starts; it changes only when a run for the current
    /// version completes.
    /// </summary>
    public bool HasMidTermBacktest => _midTermBacktest != null;
    /// <summary>
    /// Shows the calculating text whenever no result is held. This covers the wait for the first
    /// run and also the case where that first run failed, because a failure leaves the field null.
    /// </summary>
    public string MidTermBacktestStatusText => _midTermBacktest != null
        ? _midTermBacktest.Summary
        : "回测计算中…（约几秒，历史数据量较大）";
    /// <summary>
    /// The sample count appears only when the result reports HasData; a result without data shows
    /// just its summary.
    /// </summary>
    public string MidTermBacktestSampleCountText => _midTermBacktest is { HasData: true }
        ? $"样本 {_midTermBacktest.SampleCount} 条"
        : "";
    public string MidTermBacktestWindowText => _midTermBacktest?.WindowText ?? "";
    public ObservableCollection<MidTermBacktestGroup> MidTermBacktestGroups { get; } = new();
    public bool HasMidTermBacktestGroups => MidTermBacktestGroups.Count > 0;

    /// <summary>
    /// Started without awaiting by LoadDataAsync, using that load's version. It runs independently
    /// of the main analysis, so the panel may update before or after the rest of the page.
    /// </summary>
    private async Task UpdateMidTermBacktestAsync(string productId, int version)
    {
        try
        {
            var bt = await _midTermBacktestService.RunBacktestAsync(productId);
            // A result for a superseded load is dropped. A failure is only logged, leaving the
            // panel as it was.
            if (version != _loadVersion) return;
            // The field write and the collection rebuild happen on the dispatcher, because
            // ObservableCollection changes must reach bound controls on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _midTermBacktest = bt;
                RaiseMidTermBacktestProperties();
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "中线回测失败: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Must run on the UI thread, since it clears and refills an ObservableCollection. The group
    /// list is rebuilt from the held result, or left empty when no result is held.
    /// HasMidTermBacktestGroups is raised after the rebuild so it reads the new count.
    /// </summary>
    private void RaiseMidTermBacktestProperties()
    {
        RaisePropertyChanged(nameof(HasMidTermBacktest));
        RaisePropertyChanged(nameof(MidTermBacktestStatusText));
        RaisePropertyChanged(nameof(MidTermBacktestSampleCountText));
        RaisePropertyChanged(nameof(MidTermBacktestWindowText));

        MidTermBacktestGroups.Clear();
        if (_midTermBacktest != null)
        {
            foreach (var g in _midTermBacktest.Groups)
                MidTermBacktestGroups.Add(g);
        }
        RaisePropertyChanged(nameof(HasMidTermBacktestGroups));
    }

    // ── 统计检验（结论陈述法） ──
    private async Task UpdateStatTestingAsync(string productId, int version)
    {
        try
        {
            // Needs at least 30 of the requested 120 daily points. Below that the panel is
            // emptied, so HasStatTesting turns false.
            var mainSeries = await _statTestingService.GetMainContractSeriesAsync(productId, 120);
            // Checked before anything else, so even the too-little-data message is not shown for a
            // superseded load.
            if (version != _loadVersion) return;

            if (mainSeries == null || mainSeries.Count < 30)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    StatTestingItems.Clear();
                    StatTestingSubtitle = "";
                    StatTestingStatusText = $"统计检验数据不足（{productId.ToUpperInvariant()} 无足够日线），已跳过";
                    RaisePropertyChanged(nameof(HasStatTesting));
                });
                return;
            }

            // Hurst + ADF + Summary
            var hurstTask = _statTestingService.ComputeHurstExponentAsync(mainSeries);
            var adfTask = _statTestingService.RunAdfTestAsync(mainSeries);
            var summaryTask = _statTestingService.ComputeSummaryStatsAsync(mainSeries);
            await Task.WhenAll(hurstTask, adfTask, summaryTask);
            if (version != _loadVersion) return;

            // Cointegration: compare with related products
            var cointItems = new List<StatTestItem>();
            // Peers come only from this product's own entry in RelatedProducts, and the map is not
            // symmetric everywhere. At most the first two listed peers are tested.
            if (RelatedProducts.TryGetValue(productId.ToLowerInvariant(), out var peers))
            {
                // Each peer runs as its own async lambda: it fetches the peer series and then
                // tests the pair. A throw from any peer surfaces through the WhenAll below into
                // the outer catch, which fails the whole panel rather than just that row.
                var cointTasks = peers.Take(2).Select(async peer =>
                {
                    var peerSeries = await _statTestingService.GetMainContractSeriesAsync(peer, 120);
                    // A peer with fewer than 30 points yields a null result, which is dropped from
                    // the list below.
                    if (peerSeries == null || peerSeries.Count < 30)
                        return (peer, (CointegrationTestResult?)null);
                    var r = await _statTestingService.RunCointegrationTestAsync(
                        mainSeries, productId, peerSeries, peer);
                    return (peer, r);
                });
                // ToList makes the lazy Select run, starting each peer task once before the wait.
                // Results come back in the peers' listed order.
                var cointResults = await Task.WhenAll(cointTasks.ToList());
                if (version != _loadVersion) return;

                // Only peers with enough data reach this loop. Their rows keep the order in which
                // the peers are listed in RelatedProducts.
                foreach (var (peer, cr) in cointResults.Where(x => x.Item2 != null))
                {
                    var label = $"协整 {peer.ToUpperInvariant()}";
                    string summary;
                    // The spread z-score is shown only for cointegrated pairs; a null z-score
                    // prints "--".
                    if (cr!.IsCointegrated)
                        summary = $"{cr.Summary} | 相关 {cr.Correlation:F2} | 价差Z {cr.CurrentZScore?.ToString("F2") ?? "--"}";
                    else
                        summary = $"{cr.Summary} | 相关 {cr.Correlation:F2}";
                    // Example row for a cointegrated peer "al": label "协整 AL", summary "<service
                    // summary> | 相关 0.87 | 价差Z 1.42".
                    cointItems.Add(new StatTestItem { Label = label, Summary = summary });
                }
            }

            // Assemble items
            var items = new List<StatTestItem>
            {
                new StatTestItem { Label = "Hurst", Summary = hurstTask.Result.Summary },
                new StatTestItem { Label = "ADF", Summary = adfTask.Result.Summary },
            };
            items.AddRange(cointItems);
            // All three tasks finished at the WhenAll above, so Result returns without blocking.
            var stats = summaryTask.Result;
            items.Add(new StatTestItem
            {
                Label = "描述",
                Summary = $"样本{stats.SampleSize} | 均值{stats.Mean:F2} | 波动{stats.StdDev:F2} | 偏度{stats.Skewness:F2} | 峰度{stats.Kurtosis:F2}"
            });

            // No version check inside this callback. The last check ran before the cointegration
            // rows were built, and the Hurst/ADF check covers products without peers.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StatTestingItems.Clear();
                foreach (var item in items) StatTestingItems.Add(item);
                // The subtitle reports the length of the main series actually returned, which can
                // be below the 120 requested, but is at least 30 here.
                StatTestingSubtitle = $"主力连续 · {mainSeries.Count} 个交易日";
                StatTestingStatusText = "";
                RaisePropertyChanged(nameof(HasStatTesting));
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "统计检验失败: {Message}", ex.Message);
            // The failure message replaces any earlier rows, so a failed run never leaves the
            // previous product's results on screen.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StatTestingItems.Clear();
                StatTestingSubtitle = "";
                StatTestingStatusText = "统计检验失败，已跳过";
                RaisePropertyChanged(nameof(HasStatTesting));
            });
        }
    }

    // ── 统计检验面板 (Hurst / ADF / 协整 / 描述统计) ──
    public ObservableCollection<StatTestItem> StatTestingItems { get; } = new();
    /// <summary>
    /// Shown until the first run completes. Each later outcome overwrites it: empty on success, or
    /// a skip message on too little data or on failure.
    /// </summary>
    private string _statTestingStatusText = "统计检验计算中…";
    public string StatTestingStatusText { get => _statTestingStatusText; set => SetProperty(ref _statTestingStatusText, value); }

    public string SuggestionEntryTimingScore => _suggestion.EntryTimingScore;
    public string SuggestionEntryTimingNote => _suggestion.EntryTimingNote;
    public string SuggestionFuturesEntryTimingScore => _suggestion.FuturesEntryTimingScore;
    public string SuggestionFuturesEntryTimingNote => _suggestion.FuturesEntryTimingNote;
    public bool IsChaseWarning => _suggestion.IsChaseWarning;
    public string ChaseWarningText => _suggestion.ChaseWarningText;

    // ── 统计检验面板绑定属性 ──
    private string _statTestingSubtitle = "";
    public string StatTestingSubtitle { get => _statTestingSubtitle; set => SetProperty(ref _statTestingSubtitle, value); }
    /// <summary>有统计检验数据时为 true，数据不足时为 false</summary>
    public bool HasStatTesting => StatTestingItems.Count > 0;

    /// <summary>隐藏的低分策略数量</summary>
    private int _hiddenLowScoreCount;
    /// <summary>
    /// Set from the top strategy's LowScoreHiddenCount in LoadDataAsync. HasHiddenLowScore depends
    /// on it and is raised by hand next to it.
    /// </summary>
    public int HiddenLowScoreCount
    {
        get => _hiddenLowScoreCount;
        set => SetProperty(ref _hiddenLowScoreCount, value);
    }
    /// <summary>有低分策略被隐藏时为 true</summary>
    public bool HasHiddenLowScore => HiddenLowScoreCount > 0;

    /// <summary>宏观事件列表（供 UI 绑定展示）</summary>
    public ObservableCollection<MacroCalendarEvent> MacroCalendarEvents { get; } = new();
    /// <summary>是否有宏观事件数据</summary>
    public bool HasMacroCalendarEvents => MacroCalendarEvents.Count > 0;

    /// <summary>打开外部URL的命令</summary>
    public DelegateCommand<string> OpenUrlCommand { get; }

    /// <summary>
    /// Keyed on the exact direction strings the voting engine returns. Any other value, including
    /// an empty one, gets the grey fallback.
    /// </summary>
    public string DirectionColor => _suggestion.Direction switch
    {
        "看多" => "#F44336", "看空" => "#4CAF50", "震荡" => "#FF9800", _ => "#9E9E9E"
    };
    /// <summary>
    /// Only the two listed star patterns get their own colour; every other confidence string is
    /// grey.
    /// </summary>
    public string ConfidenceColor => _suggestion.Confidence switch
    {
        "★★★" => "#FFD700", "★★☆" => "#81C784", _ => "#9E9E9E"
    };
    /// <summary>
    /// Keyed on the four timing grades "优", "良", "慎" and "等"; the empty default before any analysis
    /// gets grey. The futures-specific pair below uses the same mapping. AssessFuturesEntryTiming
    /// and the strategy re-grade both write the same grade to both fields, so the two badges match.
    /// </summary>
    public string EntryTimingScoreColor => _suggestion.EntryTimingScore switch
    {
        "优" => "#4CAF50",
        "良" => "#4FC3F7",
        "慎" => "#FF9800",
        "等" => "#F44336",
        _ => "#9E9E9E"
    };
    /// <summary>
    /// Each grade maps to a coloured circle emoji; an unknown or empty grade shows a plain white
    /// circle.
    /// </summary>
    public string EntryTimingScoreIcon => _suggestion.EntryTimingScore switch
    {
        "优" => "\U0001F7E2",
        "良" => "\U0001F535",
        "慎" => "\U0001F7E1",
        "等" => "\U0001F534",
        _ => "\u26AA"
    };
    public string FuturesEntryTimingScoreColor => _suggestion.FuturesEntryTimingScore switch
    {
        "优" => "#4CAF50",
        "良" => "#4FC3F7",
        "慎" => "#FF9800",
        "等" => "#F44336",
        _ => "#9E9E9E"
    };
    public string FuturesEntryTimingScoreIcon => _suggestion.FuturesEntryTimingScore switch
    {
        "优" => "\U0001F7E2",
        "良" => "\U0001F535",
        "慎" => "\U0001F7E1",
        "等" => "\U0001F534",
        _ => "\u26AA"
    };

    // ── 一键场景切换 ──

    /// <summary>一键回测：跳转到回测页面并携带品种/策略信息，用户可直接点击回测</summary>
    private void OpenFuturesBacktest()
    {
        // Without a product, only the status text changes: nothing is published and the page does
        // not change.
        if (_selectedProduct == null) { StatusText = "请先选择一个品种"; return; }

        // Uses the selected card, otherwise the strategy with the lowest Rank. With neither, the
        // request carries id 0 and an empty name.
        FuturesStrategy? strategy = _selectedStrategy?.Strategy
            ?? _suggestion.FuturesStrategies.OrderBy(s => s.Rank).FirstOrDefault()?.Strategy;

        // The timing fields come from the futures-specific grade. After a strategy match, that
        // grade has already been replaced by the strategy re-evaluation.
        _nav.PublishFuturesBacktest(new FuturesBacktestRequest
        {
            ProductId = _selectedProduct.ProductId,
            ProductName = _selectedProduct.DisplayName,
            ExchangeId = _selectedProduct.ExchangeId,
            StrategyId = strategy?.Id ?? 0,
            StrategyName = strategy?.Name ?? "",
            EntryTimingScore = _suggestion.FuturesEntryTimingScore,
            EntryTimingNote = _suggestion.FuturesEntryTimingNote,
        });
        _logger.LogInformation("一键回测: {Pid} · {Strat}", _selectedProduct.ProductId, strategy?.Name ?? "默认策略");
        // Navigation happens after the request is published, to the page registered as "Backtest".
        _nav.NavigateTo("Backtest");
    }

    private bool _hasOvernightOverseas;
    /// <summary>
    /// Set to whether any overnight items were returned for the last completed load.
    /// </summary>
    public bool HasOvernightOverseas
    {
        get => _hasOvernightOverseas;
        set => SetProperty(ref _hasOvernightOverseas, value);
    }
    public ObservableCollection<OvernightOverseasItem> OvernightOverseasItems { get; } = new();
    private string _overnightOverseasNote = "";
    public string OvernightOverseasNote
    {
        get => _overnightOverseasNote;
        set => SetProperty(ref _overnightOverseasNote, value);
    }

    // ── 持仓状态 ──
    private string _productPositionText = "";
    /// <summary>
    /// Built in RefreshProductPositionAsync and emptied when no open position matches the selected
    /// product.
    /// </summary>
    public string ProductPositionText
    {
        get => _productPositionText;
        set => SetProperty(ref _productPositionText, value);
    }
    /// <summary>
    /// Initial colour, kept until the first matching position sets the profit or loss colour.
    /// </summary>
    private string _productPositionColor = "#999";
    public string ProductPositionColor
    {
        get => _productPositionColor;
        set => SetProperty(ref _productPositionColor, value);
    }
    private bool _hasProductPosition;
    public bool HasProductPosition
    {
        get => _hasProductPosition;
        set => SetProperty(ref _hasProductPosition, value);
    }

    /// <summary>
    /// Never cleared when strategies reload. After a new analysis it can still point to a card from
    /// an earlier load, and the order, backtest and copy paths prefer it over the new first card.
    /// </summary>
    private ScoredFuturesStrategy? _selectedStrategy;
    /// <summary>当前选中的策略卡片（CommandParameter 绑定），点击卡片时设置</summary>
    public ScoredFuturesStrategy? SelectedStrategy
    {
        get => _selectedStrategy;
        set => SetProperty(ref _selectedStrategy, value);
    }

    private bool _showFuturesBuySuccess;
    /// <summary>
    /// The banner flags below are raised by the order paths and reset by delayed dispatcher calls:
    /// 5 s for market orders and 8 s for pending orders.
    /// </summary>
    public bool ShowFuturesBuySuccess { get => _showFuturesBuySuccess; set => SetProperty(ref _showFuturesBuySuccess, value); }
    private string _futuresBuySuccessMessage = "";
    public string FuturesBuySuccessMessage { get => _futuresBuySuccessMessage; set => SetProperty(ref _futuresBuySuccessMessage, value); }
    private bool _showFuturesPendingOrderSuccess;
    public bool ShowFuturesPendingOrderSuccess { get => _showFuturesPendingOrderSuccess; set => SetProperty(ref _showFuturesPendingOrderSuccess, value); }
    private string _futuresPendingOrderSuccessMessage = "";
    public string FuturesPendingOrderSuccessMessage { get => _futuresPendingOrderSuccessMessage; set => SetProperty(ref _futuresPendingOrderSuccessMessage, value); }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand OpenFuturesBacktestCommand { get; }
    public DelegateCommand OpenFuturesBuyPositionCommand { get; }
    public DelegateCommand OpenFuturesPendingOrderCommand { get; }
    public DelegateCommand<ScoredFuturesStrategy?> SendStrategyToSimNowCommand { get; }
    public DelegateCommand<ScoredFuturesStrategy?> CopyStrategyCommand { get; }
    public DelegateCommand CopyEntryStopTakeCommand { get; }
    public DelegateCommand CopySelectedStrategyCommand { get; }
    public DelegateCommand NavigateToRiskDashboardCommand { get; }

    // ── FuturesStrategies ──

    public ObservableCollection<ScoredFuturesStrategy> FuturesStrategies { get; } = new();

    /// <summary>
    /// Runs in a fixed order: it stores services, builds commands, starts the product load,
    /// subscribes and applies any pending selection, then starts both timers. It must run on the UI
    /// thread because the timers bind to the current dispatcher, and LoadProductsAsync marshals its
    /// collection updates to the application dispatcher.
    /// </summary>
    public FuturesAnalysisViewModel(IFuturesDataService dataService, IGreekExposureService greekService,
        IRankingAnalysisService rankingAnalysisService, ITermStructureService termStructureService,
        IWarehouseReceiptService warehouseReceiptService,
        ISpreadAnalysisService spreadAnalysisService,
        IMacroCalendarService macroCalendarService,
        IMacroScoreEngine macroScoreEngine,
        ISpotBasisService spotBasisService,
        ISeatTrendService seatTrendService,
        IFuturesStrategyService futuresStrategyService,
        ITradingPositionService tradingPositionService,
        ISavedStrategyService savedStrategyService,
        IVolatilityCloudService volCloudService,
        IBrokerService brokerService,
        IRealtimePriceCache priceCache,
        ITechnicalSrService srService,
        IOvernightOverseasService overnightOverseasService,
        IMidTermSignalService midTermService,
        IMidTermBacktestService midTermBacktestService,
        IStatisticalTestingService statTestingService,
        INavigationService nav)
    {
        _dataService = dataService;
        _greekService = greekService;
        _rankingAnalysisService = rankingAnalysisService;
        _termStructureService = termStructureService;
        _warehouseReceiptService = warehouseReceiptService;
        _spreadAnalysisService = spreadAnalysisService;
        _macroCalendarService = macroCalendarService;
        _macroScoreEngine = macroScoreEngine;
        _spotBasisService = spotBasisService;
        _seatTrendService = seatTrendService;
        _futuresStrategyService = futuresStrategyService;
        _tradingPositionService = tradingPositionService;
        _savedStrategyService = savedStrategyService;
        _volCloudService = volCloudService;
        _brokerService = brokerService;
        _priceCache = priceCache;
        _srService = srService;
        _overnightOverseasService = overnightOverseasService;
        _midTermService = midTermService;
        _midTermBacktestService = midTermBacktestService;
        _statTestingService = statTestingService;
        _nav = nav;

        // The commands do not observe the returned tasks, so each target method catches its own
        // exceptions.
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        OpenFuturesBacktestCommand = new DelegateCommand(OpenFuturesBacktest);
        OpenFuturesBuyPositionCommand = new DelegateCommand(async () => await OpenFuturesBuyPositionAsync());
        OpenFuturesPendingOrderCommand = new DelegateCommand(async () => await OpenFuturesPendingOrderAsync());
        SendStrategyToSimNowCommand = new DelegateCommand<ScoredFuturesStrategy?>(async s => await SendStrategyToSimNowAsync(s));
        // A null parameter, such as a card binding with no context, is ignored. The copied text
        // has one field per line. The profit/loss ratio line appears only when the strategy has
        // one; for example, a ratio of 2.5 adds "盈亏比: 2.5:1".
        CopyStrategyCommand = new DelegateCommand<ScoredFuturesStrategy?>(s =>
        {
            if (s == null) return;
            var text = $"策略: {s.Strategy.Name} (评分 {s.Score:F1}/10 | {s.DynamicScoreLevel})\n" +
                       $"理由: {s.Reason}\n" +
                       $"入场: {s.EntryZone}\n" +
                       $"止损: {s.StopLoss}\n" +
                       $"止盈: {s.TakeProfit}\n" +
                       (s.HasProfitLossRatio ? $"盈亏比: {s.ProfitLossRatio:F1}:1\n" : "") +
                       $"资金: {s.SuggestedVolumeNote}";
            // Clipboard.SetText can throw while another process holds the clipboard; the failure
            // is only logged.
            try { Clipboard.SetText(text); }
            catch (Exception ex) { _logger.LogWarning(ex, "复制到剪贴板失败: {Message}", ex.Message); }
        });
        // Reads the current suggestion. After a strategy match, that holds the top strategy's
        // entry, stop and take-profit texts, not the GEX or ATR fallback levels.
        CopyEntryStopTakeCommand = new DelegateCommand(() =>
        {
            var text = $"入场: {_suggestion.EntryZone}  止损: {_suggestion.StopLoss}  止盈: {_suggestion.TakeProfit}";
            try { Clipboard.SetText(text); }
            catch (Exception ex) { _logger.LogWarning(ex, "复制到剪贴板失败: {Message}", ex.Message); }
        });
        // Only changes page; it passes no product or strategy context.
        NavigateToRiskDashboardCommand = new DelegateCommand(() => _nav.NavigateTo("RiskDashboard"));

        // Builds the same text as CopyStrategyCommand; keep the two formats in step.
        CopySelectedStrategyCommand = new DelegateCommand(() =>
        {
            var s = _selectedStrategy; if (s == null) return;
            var text = $"策略: {s.Strategy.Name} (评分 {s.Score:F1}/10 | {s.DynamicScoreLevel})\n" +
                       $"理由: {s.Reason}\n" +
                       $"入场: {s.EntryZone}\n" +
                       $"止损: {s.StopLoss}\n" +
                       $"止盈: {s.TakeProfit}\n" +
                       (s.HasProfitLossRatio ? $"盈亏比: {s.ProfitLossRatio:F1}:1\n" : "") +
                       $"资金: {s.SuggestedVolumeNote}";
            try { Clipboard.SetText(text); }
            catch (Exception ex) { _logger.LogWarning(ex, "复制到剪贴板失败: {Message}", ex.Message); }
        });

        OpenUrlCommand = new DelegateCommand<string>((dataSource) =>
        {
            if (string.IsNullOrEmpty(dataSource))
                return;

            // 从格式如"东方财富网;nf.eastmoney.com;..."的字符串中提取URL
            var urlMatch = System.Text.RegularExpressions.Regex.Match(dataSource, @"https?://[^\s]+|[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}(?:/[^\s]*)?");

            // With no match, the raw string is used and then given an https prefix, so plain text
            // becomes an https URL that may not open.
            string url = urlMatch.Success ? urlMatch.Value : dataSource;

            // 确保URL有协议前缀
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Adds https when no scheme is present.
                url = "https://" + url;
            }

            try
            {
                // UseShellExecute must be true on .NET for a URL to open in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to launch is logged only; the status text does not change.
                _logger.LogError(ex, "error: {Message}", ex.Message);
            }
        });

        // Not awaited: the constructor continues while products load, and failures are caught
        // inside the method.
        LoadProductsAsync();

        // 订阅量化选品推送
        _selectionSubscription = _nav.SubscribeProductSelection(OnProductSelected);
        // Consumed once at construction. A pending selection addressed to another page is ignored
        // here.
        var pending = _nav.ConsumePendingProductSelection();
        if (pending != null && pending.TargetPage == "FuturesAnalysis")
            SelectProductByCarrier(pending.ProductId);

        // The parameterless DispatcherTimer binds to the current thread's dispatcher, so the view
        // model must be built on the UI thread. Both timers run until Dispose stops them.
        _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // The silent auto-refresh repeats the full analysis every 60 s. Overlapping runs are
        // resolved by the load version.
        _autoRefreshTimer.Tick += async (_, _) => await RefreshAsync(silent: true);
        _autoRefreshTimer.Start();

        // Every 3 s, polls only the last price and the position line; the full analysis is not
        // rerun.
        _pricePollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _pricePollTimer.Tick += async (_, _) => await PollPriceAsync();
        _pricePollTimer.Start();
    }

    /// <summary>接收来自量化选品的品种传递请求</summary>
    private void OnProductSelected(AnalysisPageSelection selection)
    {
        // Only selections aimed at this page are applied; others are left to their own pages.
        if (selection.TargetPage != "FuturesAnalysis") return;
        SelectProductByCarrier(selection.ProductId);
    }

    /// <summary>pending carrier 可能在 VM 构造时未写入，等窗口渲染后重试</summary>
    private void SelectProductByCarrier(string? productId)
    {
        if (string.IsNullOrEmpty(productId)) return;
        // 等最多 3 秒让窗口渲染 + Products 填充
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // Waits at most 30 × 100 ms for products. Products are filled and a default product is
            // chosen in one dispatcher callback, so a selection made after this wait overrides
            // that default, and the first load is superseded by version.
            for (int i = 0; i < 30 && Products.Count == 0; i++)
                await Task.Delay(100);
            // Matched case-insensitively. An id that is not in Products, or products still missing
            // after the wait, leaves the current selection unchanged.
            var managedProduct = Products.FirstOrDefault(p => p.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase));
            if (managedProduct != null)
                SelectedProduct = managedProduct;
        });
    }

    /// <summary>
    /// Exchanges are queried one after another, and the list is built off the UI thread before one
    /// swap.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        // Loads every exchange's products before touching Products. A failure on any exchange
        // skips the swap entirely, so Products keeps its previous contents and no default is
        // chosen.
        try
        {
            var exchanges = await _dataService.GetExchangesAsync();
            var allProducts = new List<ProductDisplayItem>();
            foreach (var exch in exchanges)
            {
                // Exchanges are awaited one at a time, so the total time is the sum of all
                // exchange queries.
                var products = await _dataService.GetFuturesProductsByExchangeAsync(exch.ExchangeId);
                foreach (var p in products)
                    allProducts.Add(new ProductDisplayItem
                    {
                        ProductId = p.ProductId,
                        DisplayName = ProductChineseName.GetDisplayLabel(p.ProductId),
                        ExchangeId = exch.ExchangeId
                    });
            }

            // Dispatch back to UI thread for ObservableCollection + property updates
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Products.Clear();
                foreach (var p in allProducts) Products.Add(p);

                // Picks a default only when nothing is selected yet: the last product used if
                // still listed, else the first.
                if (SelectedProduct == null && Products.Count > 0)
                {
                    var preferred = !string.IsNullOrEmpty(_lastSelectedProductId)
                        ? Products.FirstOrDefault(p => p.ProductId.Equals(_lastSelectedProductId, StringComparison.OrdinalIgnoreCase))
                        : null;
                    // Assigning the property rather than the field runs the setter, which starts
                    // the months and data load for the default product.
                    SelectedProduct = preferred ?? Products[0];
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadProducts error: {Message}", ex.Message);
            // Only the status text reports the failure; Products is left as it was.
            StatusText = "加载品种失败: " + ex.Message;
        }
    }

    private async Task LoadMonthsAndDataAsync()
    {
        // The ids are captured before the await, so the stale check below compares against the
        // product this call started for.
        var productId = _selectedProduct?.ProductId;
        var exchangeId = _selectedProduct?.ExchangeId;
        // Both ids are required, because the months query is per exchange and product.
        if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(exchangeId)) return;

        try
        {
            var months = await _dataService.GetFuturesContractMonthsByProductAsync(exchangeId, productId);
            // A product chosen meanwhile has started its own load, so this one's months are stale.
            if (productId != _selectedProduct?.ProductId) return;
            // Dispatch back to UI thread for ObservableCollection + property updates
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ContractMonths.Clear();
                foreach (var m in months)
                    ContractMonths.Add(new ContractMonthItem { MonthCode = m, DisplayName = m });

                if (ContractMonths.Count > 0)
                {
                    // Tries to keep the previous month code when the new product also lists it.
                    // Example: moving between products that both list a given month keeps that
                    // month selected; otherwise the first listed month is chosen.
                    var currentCode = _selectedContractMonth?.MonthCode;
                    var match = !string.IsNullOrEmpty(currentCode)
                        ? ContractMonths.FirstOrDefault(cm => cm.MonthCode == currentCode)
                        : null;
                    // Sets the field rather than the property so the setter does not start a
                    // second load. The single load runs after this block, and a month code the new
                    // product also lists is kept.
                    _selectedContractMonth = match ?? ContractMonths[0];
                    // Raised by hand because the field was set directly, so the month selector
                    // reflects the new choice.
                    RaisePropertyChanged(nameof(SelectedContractMonth));
                }
                else
                {
                    // An empty month list clears the selection, and the analysis below then runs
                    // without a contract month.
                    _selectedContractMonth = null;
                    RaisePropertyChanged(nameof(SelectedContractMonth));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadMonths error: {Message}", ex.Message);
            // A failure for a product that is no longer selected is only logged, so it cannot
            // clear the months of the newer product.
            if (productId != _selectedProduct?.ProductId) return;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ContractMonths.Clear();
                _selectedContractMonth = null;
                RaisePropertyChanged(nameof(SelectedContractMonth));
            });
        }

        // Runs even when the months fetch failed, then with no month selected.
        await LoadDataAsync();
    }

    /// <summary>
    /// Each call takes a new version and then runs several steps: it loads greek data, fetches
    /// every extra source at once, builds the suggestion, matches strategies, publishes on the
    /// dispatcher and refreshes the position. Version checks after each await abandon superseded
    /// runs without writing anything. The backtest and statistics tasks it starts carry the same
    /// version.
    /// </summary>
    private async Task LoadDataAsync()
    {
        var productId = _selectedProduct?.ProductId;
        if (string.IsNullOrEmpty(productId)) return;

        // Increment version — if another LoadDataAsync starts before we finish,
        // our results will be discarded instead of overwriting newer data.
        int version = ++_loadVersion;
        IsLoading = true;
        StatusText = "正在分析 " + productId + " ...";
        try
        {
            // Read once, so every service in this run sees the same month even if the user changes
            // it while the run is in progress.
            var contractMonth = SelectedContractMonth?.MonthCode;
            // Loaded first because spot basis, support/resistance and the mid-term signal all need
            // UnderlyingPrice.
            var data = await _greekService.GetGreekExposureAsync(productId, contractMonth);
            if (version != _loadVersion) return; // superseded by newer load

            // Extended data (parallel, run after main data is loaded)

            var rankingTask = _rankingAnalysisService.AnalyzeAsync(productId, 5);
            var termStructTask = _termStructureService.AnalyzeAsync(productId);
            var warehouseTask = _warehouseReceiptService.GetAnalysisAsync(productId);
            var spreadTask = _spreadAnalysisService.GetSignalAsync(productId);
            var macroTask = _macroCalendarService.GetProductSummaryAsync(productId, 7);
            var spotTask = _spotBasisService.GetAnalysisNoteAsync(productId, data.UnderlyingPrice);
            var seatTrendTask = _seatTrendService.GetTrendSignalAsync(productId, 5);
            var pcrTask = _greekService.GetPcrAsync(productId, contractMonth);
            var capitalFlowTask = _greekService.GetCapitalFlowAsync(productId, contractMonth);
            var macroEventsTask = _macroCalendarService.GetEventsByProductAsync(productId, 7);
            var macroScoreTask = _macroScoreEngine.EvaluateAsync(productId, 7, 7);
            var volCloudTask = _volCloudService.GetCloudForProductAsync(productId);
            var srTask = _srService.GetSupportResistanceAsync(productId, data.UnderlyingPrice, 60);
            var midTermTask = _midTermService.GetSignalAsync(productId, data.UnderlyingPrice);
            var overnightTask = _overnightOverseasService.GetOvernightForProductAsync(productId);
            // 回测与统计检验：独立异步，先触发耗时计算，完成后刷新 UI
            _ = UpdateMidTermBacktestAsync(productId, version);
            _ = UpdateStatTestingAsync(productId, version);

            // If any of these fails, the whole analysis stops in the outer catch with an error
            // status. Support/resistance and the mid-term signal are awaited below in their own
            // fallback catches instead.
            await Task.WhenAll(rankingTask, termStructTask, warehouseTask, spreadTask, macroTask, spotTask, seatTrendTask,
                pcrTask, capitalFlowTask, macroEventsTask, macroScoreTask, volCloudTask, overnightTask);
            // Checked again after the long parallel wait, since another load may have started
            // meanwhile.
            if (version != _loadVersion) return; // superseded by newer load

            // Every task read here with Result was in the WhenAll above and has completed, so
            // these reads do not block. Faults would already have surfaced at the await.
            var rankingData = rankingTask.Result;
            var termStructData = termStructTask.Result;
            var warehouseNote = warehouseTask.Result;
            var spreadSignal = spreadTask.Result;
            var macroNote = macroTask.Result;
            var spotNote = spotTask.Result;
            var seatTrendSignal = seatTrendTask.Result;
            var pcrData = pcrTask.Result;
            var capitalFlowData = capitalFlowTask.Result;
            var macroEvents = macroEventsTask.Result;
            var macroScore = macroScoreTask.Result;
            var volCloudProduct = volCloudTask.Result;
            SupportResistanceResult? srResult = null;
            // A result without HasData is treated as absent, so the level fallbacks use fixed
            // percentages instead of ATR.
            try { if (await srTask is { HasData: true } r) srResult = r; }
            catch (Exception ex) { _logger.LogWarning(ex, "ATR数据获取失败: {Message}", ex.Message); }
            MidTermSignal? midTermSignal = null;
            try { midTermSignal = await midTermTask; }
            catch (Exception ex) { _logger.LogWarning(ex, "中线信号获取失败: {Message}", ex.Message); }
            var overnightItems = overnightTask.Result;

            // Synchronous and reads no view-model state. It builds a fresh suggestion, and the
            // only other changes here are the strategy edits that follow.
            var suggestion = BuildFuturesSuggestion(data, rankingData, termStructData, warehouseNote, spreadSignal, macroNote, spotNote, seatTrendSignal, volCloudProduct, pcrData, capitalFlowData, macroScore, srResult, midTermSignal);

            // 期货策略匹配（每次分析必须执行，信号变化时可能需切换策略）
            try
            {
                // Index 0 of the result is treated as the best match here and when the hidden
                // count is read.
                var fmStrategies = await _futuresStrategyService.MatchAsync(suggestion, data, productId, data.UnderlyingPrice, 5, 1000000m, 0.20m, SelectedContractMonth?.MonthCode);
                suggestion.FuturesStrategies = fmStrategies;
                if (fmStrategies.Count > 0)
                {
                    var top = fmStrategies[0];
                    var hiddenNote = top.HasHiddenLowScore
                        ? $" | 另有{top.LowScoreHiddenCount}个低分策略未显示"
                        : "";
                    // Example: "期货策略推荐: 最佳匹配 <name> (评分 7.5/10 | <level>) | 理由: <reason>", with
                    // the hidden-count note appended when low-score strategies were filtered out.
                    suggestion.FuturesStrategyNote =
                        $"期货策略推荐: 最佳匹配 {top.Strategy.Name} " +
                        $"(评分 {top.Score:F1}/10 | {top.DynamicScoreLevel}) " +
                        $"| 理由: {top.Reason}{hiddenNote}";
                    // The top strategy's levels overwrite the GEX/ATR levels from
                    // BuildFuturesSuggestion. When no strategy matches, those fallback levels stay
                    // in place.
                    suggestion.EntryZone = top.EntryZone;
                    suggestion.StopLoss = top.StopLoss;
                    suggestion.TakeProfit = top.TakeProfit;

                    // ── 入场时机再评估: 最佳策略更新后，用策略特征重新评估 ──
                    var strategyTiming = FuturesEntryTimingPolicy.Evaluate(
                        suggestion.Direction,
                        top.Strategy.Category,
                        top.PlannedEntryPrice,
                        data.UnderlyingPrice,
                        srResult?.Atr14);
                    if (strategyTiming != null)
                    {
                        // 保存原入场时机，用于替换 Reasoning 中的旧文本
                        var orig = suggestion.FuturesEntryTimingScore;
                        var origNote = suggestion.FuturesEntryTimingNote;
                        var origChase = suggestion.IsChaseWarning;
                        var origChaseText = suggestion.ChaseWarningText;

                        suggestion.FuturesEntryTimingScore = strategyTiming.Score;
                        suggestion.FuturesEntryTimingNote = strategyTiming.Note;
                        // The combined and futures-specific timing fields are again set to the
                        // same values, as AssessFuturesEntryTiming does.
                        suggestion.EntryTimingScore = strategyTiming.Score;
                        suggestion.EntryTimingNote = strategyTiming.Note;
                        suggestion.IsChaseWarning = strategyTiming.IsChase;
                        suggestion.ChaseWarningText = strategyTiming.ChaseText;

                        // 更新 Reasoning 中的时机部分 (先更新，再跑 TimingPlainText 替换，否则会被覆盖)
                        var oldBlock = $"• 期货入场时机: {orig} — {origNote}\n• 综合评估: {orig} — {origNote}";
                        var newBlock = $"• 期货入场时机: {strategyTiming.Score} — {strategyTiming.Note}\n• 综合评估: {strategyTiming.Score} — {strategyTiming.Note}";
                        if (strategyTiming.IsChase && !string.IsNullOrEmpty(strategyTiming.ChaseText))
                            newBlock += "\n⚠ " + strategyTiming.ChaseText;
                        // When the new block is already present, for example because the grade and
                        // note did not change, the replace is skipped.
                        if (!suggestion.Reasoning.Contains(newBlock))
                            suggestion.Reasoning = suggestion.Reasoning.Replace(oldBlock, newBlock);

                        // 清除旧追单警告文本
                        if (origChase && !string.IsNullOrEmpty(origChaseText))
                            suggestion.Reasoning = suggestion.Reasoning.Replace("\n⚠ " + origChaseText, "");

                        // 同时更新「白话解读」节
                        var origPlain = TimingPlainText(orig);
                        var newPlain = $"入场时机：{strategyTiming.Note}。";
                        if (!string.IsNullOrEmpty(origPlain) && origPlain != newPlain)
                            suggestion.Reasoning = suggestion.Reasoning.Replace(origPlain, newPlain);
                    }
                }
                else
                {
                    suggestion.FuturesStrategyNote = "当前市场条件下，无高匹配度期货策略";
                }

                // 震荡市套利策略：补专属操作指示（低吸高抛）
                if (fmStrategies.Count > 0 && fmStrategies[0].Strategy.Category == "套利")
                {
                    var st = suggestion.TermStructure;
                    if (st is { MainPrice: > 0 } && !st.IsBackwardation && !st.IsContango)
                        suggestion.Action = "区间震荡，建议在支撑位附近低吸、阻力位附近高抛";
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here. The suggestion keeps the fallback levels, and
                // the rest of the analysis still publishes.
                _logger.LogError("FuturesStrategy match error: {Message}", ex.Message);
                suggestion.FuturesStrategyNote = "期货策略匹配失败: " + ex.Message;
            }

            if (version != _loadVersion) return; // superseded by newer load

            // Dispatch back to UI thread for ObservableCollection + property updates
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Checked again inside the callback, because a newer load can start between the
                // check above and this callback running on the dispatcher.
                if (version != _loadVersion) return;
                UnderlyingPrice = data.UnderlyingPrice;
                Suggestion = suggestion;
                // Must follow the Suggestion assignment, so every proxy property reads the new
                // object when it is raised.
                RaiseAllSuggestionProperties();

                // Populate FuturesStrategies
                FuturesStrategies.Clear();
                foreach (var fm in suggestion.FuturesStrategies)
                    FuturesStrategies.Add(fm);
                // Taken from the first card, which carries the hidden count for the whole match.
                HiddenLowScoreCount = FuturesStrategies.Count > 0 ? FuturesStrategies[0].LowScoreHiddenCount : 0;
                RaisePropertyChanged(nameof(HasFuturesStrategies));
                RaisePropertyChanged(nameof(HasHiddenLowScore));

                // Macro calendar UI binding
                MacroCalendarEvents.Clear();
                foreach (var evt in macroEvents)
                    MacroCalendarEvents.Add(evt);
                RaisePropertyChanged(nameof(HasMacroCalendarEvents));

                OvernightOverseasItems.Clear();
                foreach (var item in overnightItems)
                    OvernightOverseasItems.Add(item);
                // The note below is chosen after the items are in place, because the no-data check
                // reads them.
                HasOvernightOverseas = OvernightOverseasItems.Count > 0;
                // Priority: no overseas link, then no item with data, then no note. All() is true
                // on an empty list, so links without any items show the no-data note.
                if (!_overnightOverseasService.HasOverseasLinks(productId))
                    OvernightOverseasNote = "该品种暂无关联外盘品种（黑色系/国内定价品种无直接外盘对应）";
                else if (OvernightOverseasItems.All(i => !i.HasData))
                    OvernightOverseasNote = "关联外盘品种暂无有效行情数据（数据采集中或休市）";
                else
                    OvernightOverseasNote = "";

                var product = _selectedProduct;
                // Reads the selected product at publish time. The version check above ensures no
                // newer load has started, so this is the product that was analysed.
                TitleText = "期货研判 - " + (product?.DisplayName ?? "");
                // Local wall-clock time of publishing, not of the data.
                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                StatusText = $"分析完成 | 标的价: {data.UnderlyingPrice:N2}";
            });

            // 刷新持仓状态（独立于 GEX 数据）
            await RefreshProductPositionAsync();
        }
        catch (Exception ex)
        {
            // Also shows errors from superseded loads, because this catch does not compare
            // versions.
            StatusText = "错误: " + ex.Message;
            _logger.LogError(ex, "Load error: {Exception}", ex);
        }
        finally
        {
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    /// <summary>价格轮询：每 3 秒拉取当前合约最新价格</summary>
    private async Task PollPriceAsync()
    {
        // Reads the selection at call time and needs both a product and a month. With no month
        // selected, polling does nothing.
        var month = _selectedContractMonth?.MonthCode;
        var product = _selectedProduct;
        if (string.IsNullOrEmpty(month) || product == null) return;
        try
        {
            // The price cache is keyed by the full symbol, built as the mapping view-model builds
            // its codes: "SHFE.rb2601", with CZCE and CFFEX product codes upper-cased
            // ("CZCE.AP601"). A null or non-positive price leaves UnderlyingPrice unchanged.
            var exchange = product.ExchangeId.ToUpperInvariant();
            var code = exchange is "CZCE" or "CFFEX" ? product.ProductId.ToUpperInvariant() : product.ProductId.ToLowerInvariant();
            var price = await _priceCache.GetLastPriceAsync($"{exchange}.{code}{month}");
            // The poll runs even while a full load is in flight, so a price written here can be
            // replaced by the load's data price when that load publishes.
            if (price is { } p && p > 0)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UnderlyingPrice = p;
                });
            }
            // The position refresh runs even when no price was found.
            await RefreshProductPositionAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "价格轮询异常: {Message}", ex.Message);
        }
    }

    /// <summary>刷新当前分析品种的持仓状态</summary>
    private async Task RefreshProductPositionAsync()
    {
        // Matches the first open position whose product id equals the selected one, ignoring case.
        // A second position in the same product is not shown.
        var productId = _selectedProduct?.ProductId;
        if (string.IsNullOrEmpty(productId))
        {
            // The empty-product path sets the flags directly instead of through the dispatcher.
            HasProductPosition = false;
            ProductPositionText = "";
            return;
        }

        try
        {
            var positions = await _tradingPositionService.GetOpenPositionsAsync();
            var pos = positions.FirstOrDefault(p =>
                p.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase));

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (pos != null)
                {
                    // Any direction other than "看多" is shown as short.
                    var dirArrow = pos.Direction == "看多" ? "🟢" : "🔴";
                    var dirText = pos.Direction == "看多" ? "多" : "空";
                    // Builds one line: direction marker, symbol, side, lots, entry price, absolute
                    // and percentage profit or loss, and then the stop and take-profit rules if
                    // they are set. Prices use the current culture's N2 format.
                    ProductPositionText = $"{dirArrow} {pos.Symbol} {dirText} {pos.Volume}手 " +
                                          $"@{pos.EntryPrice:N2}  " +
                                          $"盈亏 {pos.PnLAbsoluteText} ({pos.PnLText})  " +
                                          (!string.IsNullOrEmpty(pos.StopLossRule) ? $"止损 {pos.StopLossRule}  " : "") +
                                          (!string.IsNullOrEmpty(pos.TakeProfitRule) ? $"止盈 {pos.TakeProfitRule}" : "");
                    // Profit or break-even is red and a loss is green, matching the
                    // red-for-bullish colours used on this screen.
                    ProductPositionColor = pos.PnLAbsolute >= 0 ? "#F44336" : "#4CAF50";
                    HasProductPosition = true;
                }
                else
                {
                    HasProductPosition = false;
                    ProductPositionText = "";
                }
            });
        }
        catch (Exception ex)
        {
            // A failure only logs. The last shown position text stays until a later refresh
            // succeeds.
            _logger.LogError(ex, "持仓刷新异常: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Must run on the UI thread after Suggestion is replaced. HasFuturesStrategies and
    /// HasHiddenLowScore are not raised here; LoadDataAsync raises them after refilling the
    /// strategies. Any new proxy over _suggestion must be added to this list, or it will show stale
    /// values.
    /// </summary>
    private void RaiseAllSuggestionProperties()
    {
        RaisePropertyChanged(nameof(SuggestionDirection));
        RaisePropertyChanged(nameof(SuggestionConfidence));
        RaisePropertyChanged(nameof(SuggestionAction));
        RaisePropertyChanged(nameof(SuggestionEntryZone));
        RaisePropertyChanged(nameof(SuggestionStopLoss));
        RaisePropertyChanged(nameof(SuggestionTakeProfit));
        RaisePropertyChanged(nameof(SuggestionReasoning));
        RaisePropertyChanged(nameof(SuggestionRiskWarning));
        RaisePropertyChanged(nameof(DirectionColor));
        RaisePropertyChanged(nameof(ConfidenceColor));
        RaisePropertyChanged(nameof(SuggestionTermStructureNote));
        RaisePropertyChanged(nameof(SuggestionWarehouseReceiptNote));
        RaisePropertyChanged(nameof(SuggestionSpreadAnalysisNote));
        RaisePropertyChanged(nameof(SuggestionMacroCalendarNote));
        RaisePropertyChanged(nameof(SuggestionSpotBasisNote));
        RaisePropertyChanged(nameof(SuggestionSeatTrendNote));
        RaisePropertyChanged(nameof(SuggestionVolCloudNote));
        RaisePropertyChanged(nameof(SuggestionVolCloudIvTrend));
        RaisePropertyChanged(nameof(SuggestionVolCloudSkew));
        RaisePropertyChanged(nameof(SuggestionVolCloudIv50));
        RaisePropertyChanged(nameof(SuggestionVolCloudSignal));
        RaisePropertyChanged(nameof(SuggestionFuturesStrategyNote));
        RaisePropertyChanged(nameof(SuggestionOptionsReferenceText));
        RaisePropertyChanged(nameof(SuggestionMarketRegime));
        RaisePropertyChanged(nameof(SuggestionMarketRegimeNote));
        RaisePropertyChanged(nameof(HasSuggestionMidTermSignal));
        RaisePropertyChanged(nameof(SuggestionMidTermNote));
        RaisePropertyChanged(nameof(SuggestionMidTermHorizon));
        RaisePropertyChanged(nameof(SuggestionMidTermConfidence));
        RaisePropertyChanged(nameof(SuggestionMidTermScoreText));
        RaisePropertyChanged(nameof(MidTermDirectionText));
        RaisePropertyChanged(nameof(MidTermDirectionColor));
        RaisePropertyChanged(nameof(MidTermDimensions));
        RaisePropertyChanged(nameof(HasMidTermDivergence));
        RaisePropertyChanged(nameof(MidTermDivergenceText));
        RaisePropertyChanged(nameof(MidTermDivergenceColor));
        RaisePropertyChanged(nameof(SuggestionEntryTimingScore));
        RaisePropertyChanged(nameof(SuggestionEntryTimingNote));
        RaisePropertyChanged(nameof(SuggestionFuturesEntryTimingScore));
        RaisePropertyChanged(nameof(SuggestionFuturesEntryTimingNote));
        RaisePropertyChanged(nameof(IsChaseWarning));
        RaisePropertyChanged(nameof(ChaseWarningText));
        RaisePropertyChanged(nameof(EntryTimingScoreColor));
        RaisePropertyChanged(nameof(EntryTimingScoreIcon));
        RaisePropertyChanged(nameof(FuturesEntryTimingScoreColor));
        RaisePropertyChanged(nameof(FuturesEntryTimingScoreIcon));
    }

    /// <summary>
    /// Build a futures-focused CombinedSuggestion by cross-validating
    /// multiple futures data sources (term structure, warehouse receipts,
    /// spread analysis, macro calendar) against spot market basis.
    /// </summary>
    private CombinedSuggestion BuildFuturesSuggestion(
        GreekExposureData data, RankingAnalysisData? rankingData,
        TermStructureData? termStructure, string? warehouseNote,
        SpreadSignal? spreadSignal, string? macroNote, string? spotNote,
        SeatTrendSignal? seatTrendSignal,
        VolatilityCloudProduct? volCloudProduct = null,
        PcrData? pcrData = null, CapitalFlowData? capitalFlowData = null,
        MacroScoreResult? macroScore = null,
        SupportResistanceResult? supportResistance = null,
        MidTermSignal? midTermSignal = null)
    {
        // A new object on each call, so a superseded load's suggestion never touches the one that
        // is shown.
        var s = new CombinedSuggestion();
        s.TermStructure = termStructure;
        s.MidTermSignal = midTermSignal;
        if (termStructure != null)
            s.TermStructureSignal = termStructure.IsBackwardation ? 1 : termStructure.IsContango ? -1 : 0;

        var reasonings = new List<string>();

        // ═══════════════════════════════════════════════════════
        // ── 中线方向 (Mid-Term Direction, 1-4 weeks) ──
        // ═══════════════════════════════════════════════════════
        reasonings.Add("╔════════════════════════════════════╗");
        reasonings.Add("║   中线方向 (1-4周定方向)           ║");
        reasonings.Add("╚════════════════════════════════════╝");
        if (midTermSignal is not null)
        {
            reasonings.Add("• " + midTermSignal.Note);
            foreach (var dim in midTermSignal.Dimensions)
                reasonings.Add($"   ├ {dim.Name}: {dim.Detail}{(dim.Signal > 0 ? " ✓多" : dim.Signal < 0 ? " ✓空" : "")}");
        }
        else
        {
            reasonings.Add("• 中线信号计算失败，以短线信号为准");
        }

        // ═══════════════════════════════════════════════════════
        // ── 期货综合研判 (Futures Comprehensive Analysis) ──
        // ═══════════════════════════════════════════════════════
        reasonings.Add("");
        reasonings.Add("╔════════════════════════════════════╗");
        reasonings.Add("║   期货综合研判 — 多维度交叉验证    ║");
        reasonings.Add("╚════════════════════════════════════╝");

        // ── Weight-based signal aggregation ──
        // Each source contributes a weighted score; final signal is the net weighted sum.
        int bullishSignals = 0, bearishSignals = 0;
        // dataSourcesTotal is a fixed denominator used only in the status and warning lines; it is
        // not derived from the sources checked below.
        int dataSourcesUsed = 0, dataSourcesTotal = 7;
        var availableSources = new List<string>();
        // Weights per source: term structure 2, or 4 when the spread exceeds 3%; warehouse 1;
        // spread 1; macro score 1.5; spot basis 1.5; seat trend 2; vol cloud 1. Example: a
        // backwardation note with 4.5% plus a bullish seat trend gives 3 bullish votes and a
        // bullish weight of 6.
        decimal weightedBullish = 0, weightedBearish = 0;

        // Term structure: exclude NO_DATA from signal voting
        if (termStructure != null)
        {
            var tsNote = termStructure.Note ?? "";
            s.TermStructureNote = tsNote;

            // Notes containing these markers count as missing data: they are shown but neither
            // counted as a source nor voted.
            bool tsInsufficient = tsNote.Contains("失败") || tsNote.Contains("无数据") || tsNote.Contains("仅获取到主力");
            if (!tsInsufficient)
            {
                dataSourcesUsed++;
                availableSources.Add("期限结构: ✓");
                reasonings.Add("• 期限结构: " + tsNote);

                // Extract spread value for the spread-based confidence boost
                var spreadMatch = System.Text.RegularExpressions.Regex.Match(tsNote, @"([\d.]+)%");
                decimal tsSpread = spreadMatch.Success ? decimal.Parse(spreadMatch.Groups[1].Value) : 0;

                // Direction is read from keywords in the service's note text. A note that contains
                // both bullish and bearish keywords casts no vote, and rewording the note in the
                // service changes the vote.
                var isBackwardation = tsNote.Contains("Backwardation") || tsNote.Contains("backwardation") || tsNote.Contains("贴水") || tsNote.Contains("近月溢价") || tsNote.Contains("多头逻辑");
                var isContango = tsNote.Contains("Contango") || tsNote.Contains("contango") || tsNote.Contains("升水") || tsNote.Contains("远月溢价") || tsNote.Contains("空头逻辑");

                if (isBackwardation && !isContango)
                {
                    bullishSignals++;
                    weightedBullish += 2.0m;
                    if (tsSpread > 3)
                    {
                        bullishSignals++;
                        weightedBullish += 2.0m;
                        reasonings.Add($"   → 极端backwardation ({tsSpread}%)，加计看多信号 (+2)");
                    }
                }
                else if (isContango && !isBackwardation)
                {
                    bearishSignals++;
                    weightedBearish += 2.0m;
                    if (tsSpread > 3)
                    {
                        bearishSignals++;
                        weightedBearish += 2.0m;
                        reasonings.Add($"   → 极端contango ({tsSpread}%)，加计看空信号 (+2)");
                    }
                }
            }
            else
            {
                availableSources.Add("期限结构: ⚠ 数据不足");
                reasonings.Add("• 期限结构: " + tsNote + " [数据不足，不计入信号]");
            }
        }

        // Warehouse receipts: exclude NO_DATA
        if (!string.IsNullOrEmpty(warehouseNote))
        {
            s.WarehouseReceiptNote = warehouseNote;
            // Notes containing either missing-data marker are shown but neither counted as a
            // source nor voted.
            if (!warehouseNote.Contains("无数据") && !warehouseNote.Contains("失败"))
            {
                dataSourcesUsed++;
                availableSources.Add("库存仓单: ✓");
                reasonings.Add("• 库存仓单: " + warehouseNote);

                // Any directional keyword, bullish or bearish, makes the note directional. Bullish
                // words are checked first, so a note containing both votes bullish.
                var hasBullishWh = warehouseNote.Contains("偏多") || warehouseNote.Contains("偏空") || warehouseNote.Contains("看多") || warehouseNote.Contains("看空") || warehouseNote.Contains("偏多信号 ✓") || warehouseNote.Contains("偏空信号 ✓");
                if (hasBullishWh)
                {
                    // Example: "仓单减少，偏多" votes bullish with weight 1. "仓单增加，偏空" skips this branch
                    // and votes bearish.
                    if (warehouseNote.Contains("偏多") || warehouseNote.Contains("看多"))
                    {
                        bullishSignals++;
                        weightedBullish += 1.0m;
                        s.WarehouseReceiptSignal = 1;
                        reasonings.Add("   → 计入看多信号 (+1)");
                    }
                    else
                    {
                        bearishSignals++;
                        weightedBearish += 1.0m;
                        s.WarehouseReceiptSignal = -1;
                        reasonings.Add("   → 计入看空信号 (+1)");
                    }
                }
                else
                {
                    // Set explicitly to 0, so a mild note records a neutral signal rather than
                    // leaving the default.
                    s.WarehouseReceiptSignal = 0;
                    reasonings.Add("   → 仓单变化温和，无明确方向信号，不计入信号");
                }
            }
            else
            {
                availableSources.Add("库存仓单: ⚠ 无数据");
                reasonings.Add("• 库存仓单: " + warehouseNote + " [不计入信号]");
            }
        }

        // The same local is reused later for the seat-trend note.
        var note = spreadSignal?.Note ?? "";
        // Only a signal with HasData counts and votes. A signal that has only a note is shown with
        // a marker and ignored for voting.
        if (spreadSignal != null && spreadSignal.HasData)
        {
            s.SpreadAnalysisNote = note;
            s.SpreadSignal = spreadSignal;
            dataSourcesUsed++;
            availableSources.Add("价差分析: ✓");
            reasonings.Add("• 价差分析: " + note);
            // The z-score is copied whether or not the signal is directional.
            s.SpreadZScore = spreadSignal.ZScore;
            if (spreadSignal.Signal > 0)
            {
                bullishSignals++;
                weightedBullish += 1.0m;
                reasonings.Add("   → 计入看多信号 (+1)");
            }
            else if (spreadSignal.Signal < 0)
            {
                bearishSignals++;
                weightedBearish += 1.0m;
                reasonings.Add("   → 计入看空信号 (+1)");
            }
            else
            {
                reasonings.Add("   → 无明确方向信号");
            }
        }
        else if (!string.IsNullOrEmpty(note))
        {
            s.SpreadAnalysisNote = note;
            availableSources.Add("价差分析: ⚠ 无数据");
            reasonings.Add("• 价差分析: " + note + " [不计入信号]");
        }

        if (!string.IsNullOrEmpty(macroNote))
        {
            // The macro calendar note counts as an available source but never votes.
            s.MacroCalendarNote = macroNote;
            // A note containing any of the three unavailable markers is shown with a warning
            // suffix and not counted as a source.
            if (!macroNote.Contains("暂无") && !macroNote.Contains("不可用") && !macroNote.Contains("失败"))
            {
                dataSourcesUsed++;
                availableSources.Add("宏观日历: ✓");
                reasonings.Add("• 宏观日历: " + macroNote);
            }
            else
            {
                availableSources.Add("宏观日历: ⚠ 无事件");
                reasonings.Add("• 宏观日历: " + macroNote + " [宏观数据暂缺，仅参考内置事件]");
            }
        }

        // ── 宏观评分集成 ──
        if (macroScore is not null && macroScore.TotalEvents > 0)
        {
            s.MacroScore = macroScore;
            if (macroScore.TotalScore > 0.5)
            {
                bullishSignals++;
                weightedBullish += 1.5m;
                reasonings.Add($"   → 宏观评分偏多 (+{macroScore.TotalScore:F1})");
                dataSourcesUsed++;
            }
            else if (macroScore.TotalScore < -0.5)
            {
                bearishSignals++;
                weightedBearish += 1.5m;
                reasonings.Add($"   → 宏观评分偏空 ({macroScore.TotalScore:F1})");
                dataSourcesUsed++;
            }
            else
            {
                reasonings.Add($"   → 宏观评分中性 ({macroScore.TotalScore:F1})");
            }
            // 合并宏观摘要到 MacroCalendarNote
            if (!string.IsNullOrEmpty(s.MacroCalendarNote))
                s.MacroCalendarNote += " || " + macroScore.Summary;
            else
                s.MacroCalendarNote = macroScore.Summary;
        }

        // ── 现货基差（产业数据）──
        if (!string.IsNullOrEmpty(spotNote))
        {
            s.SpotBasisNote = spotNote;
            // Any of the three missing markers drops the note from counting and voting, though it
            // is still shown.
            if (!spotNote.Contains("无数据") && !spotNote.Contains("失败") && !spotNote.Contains("暂无"))
            {
                dataSourcesUsed++;
                availableSources.Add("现货基差: ✓");
                reasonings.Add("• 现货基差: " + spotNote);
                // "升水" votes bullish here, while in the term-structure check the same word votes
                // bearish.
                if (spotNote.Contains("看多") || spotNote.Contains("偏多") || spotNote.Contains("升水"))
                {
                    // The text says "(+1)" because it reports the vote count; the weight added is
                    // 1.5.
                    bullishSignals++;
                    weightedBullish += 1.5m;
                    s.BasisSignal = 1;
                    reasonings.Add("   → 计入看多信号 (+1)");
                }
                else if (spotNote.Contains("看空") || spotNote.Contains("偏空") || spotNote.Contains("贴水"))
                {
                    bearishSignals++;
                    weightedBearish += 1.5m;
                    s.BasisSignal = -1;
                    reasonings.Add("   → 计入看空信号 (+1)");
                }
                else
                {
                    s.BasisSignal = 0;
                    reasonings.Add("   → 无明确方向信号");
                }
            }
            else
            {
                availableSources.Add("现货基差: ⚠ 无数据");
                reasonings.Add("• 现货基差: " + spotNote + " [不计入信号]");
            }
        }

        // ── 席位趋势（资金持仓数据）──
        note = seatTrendSignal?.Note ?? "";
        if (seatTrendSignal != null && seatTrendSignal.HasData)
        {
            s.SeatTrendNote = note;
            s.SeatTrendSignal = seatTrendSignal;
            dataSourcesUsed++;
            availableSources.Add("席位趋势: ✓");
            reasonings.Add("• 席位趋势: " + note);
            // SeatSignal keeps the raw service signal, even when it is 0.
            s.SeatSignal = seatTrendSignal.Signal;
            if (seatTrendSignal.Signal > 0)
            {
                bullishSignals++;
                // The vote count rises by one; the weight added is 2.0, although the text shows
                // "(+1)".
                weightedBullish += 2.0m;
                // The counts print as bullish/bearish here. The bearish branch prints them as
                // bearish/bullish, so the dominant side always comes first.
                reasonings.Add($"   → 席位多头占优({seatTrendSignal.BullishCount}/{seatTrendSignal.BearishCount})，计入看多信号 (+1)");
            }
            else if (seatTrendSignal.Signal < 0)
            {
                bearishSignals++;
                weightedBearish += 2.0m;
                reasonings.Add($"   → 席位空头占优({seatTrendSignal.BearishCount}/{seatTrendSignal.BullishCount})，计入看空信号 (+1)");
            }
            else
            {
                reasonings.Add($"   → 多空席位力量均衡({seatTrendSignal.BullishCount}/{seatTrendSignal.BearishCount})，不计入信号");
            }
        }
        else if (!string.IsNullOrEmpty(note))
        {
            s.SeatTrendNote = note;
            availableSources.Add("席位趋势: ⚠ 无数据");
            reasonings.Add("• 席位趋势: " + note + " [不计入信号]");
        }

        // ── 波动率云图（IV动量 + 偏度）──
        if (volCloudProduct != null && volCloudProduct.Months.Count > 0)
        {
            // Only the first month of the cloud is used. The ATM cell is the one labelled "50".
            // ΔIV is averaged over cells that have it, and is 0 when none do.
            var month = volCloudProduct.Months[0];
            var atmCell = month.Cells.FirstOrDefault(c => c.Label == "50");
            // Example: cells with ΔIV 2.0, 1.0 and none average to 1.5. That sets the trend "升波"
            // but casts no vote, because the vote needs more than 1.5.
            var deltaAvg = month.Cells.Where(c => c.DeltaIv.HasValue).Select(c => c.DeltaIv!.Value).DefaultIfEmpty(0).Average();
            // A missing ATM cell leaves the IV part empty, and a null skew also prints empty.
            var volNote = $"ATM IV={atmCell?.IvToday:F2}% | ΔIV={deltaAvg:F2}% | Skew={month.Skew:F2}";
            dataSourcesUsed++;
            availableSources.Add("波动率云: ✓");
            reasonings.Add("• 波动率云: " + volNote);

            // 提取波动率相关字段供 UI 填充期货研判面板
            s.VolCloudIv50 = atmCell?.IvToday;
            s.VolCloudSkew = month.Skew;
            // The IV trend label uses ±0.5, while a vote needs ±1.5. Example: an average ΔIV of
            // 1.0 reads "升波" but casts no vote.
            s.VolCloudIvTrend = deltaAvg > 0.5m ? "升波" : deltaAvg < -0.5m ? "降波" : "中性";

            int volSignal = 0;
            // Skew beyond ±4 moves VolCloudSignal only. It adds nothing to the weighted vote
            // passed to the voting engine.
            if (month.Skew is { } skew)
            {
                if (skew > 4) { volSignal++; reasonings.Add("   → Skew偏大(20P>20C)，Put IV溢价，市场避险偏多"); }
                else if (skew < -4) { volSignal--; reasonings.Add("   → Skew偏小(20C>20P)，Call IV溢价，市场乐观偏空"); }
            }
            // Only this ΔIV branch adds to the vote counts and weights; skew moves VolCloudSignal
            // alone.
            if (deltaAvg > 1.5m) { volSignal++; bullishSignals++; weightedBullish += 1.0m; reasonings.Add("   → IV普遍上升(+1偏多)"); }
            else if (deltaAvg < -1.5m) { volSignal--; bearishSignals++; weightedBearish += 1.0m; reasonings.Add("   → IV普遍下降(-1偏空)"); }

            s.VolCloudNote = volNote + " | 信号: " + (volSignal > 0 ? "偏多" : volSignal < 0 ? "偏空" : "中性");
            s.VolCloudSignal = volSignal;
        }
        else
        {
            // No months or no product leaves every vol-cloud field at its default except this
            // note, and the source is not counted.
            s.VolCloudNote = "波动率云图数据不足";
        }

        // ── 持仓排名（席位集中度/净持仓变化）──
        if (rankingData != null)
        {
            // Ranking data sets RankingSignal and adds a reasoning line, but is not a vote and is
            // not counted as a data source.
            var rntNote = rankingData.SummaryNote ?? "";
            s.RankingNote = rntNote;
            // Only the sign of the net sentiment score is kept, as 1, -1 or 0.
            s.RankingSignal = rankingData.NetSentimentScore > 0 ? 1 : rankingData.NetSentimentScore < 0 ? -1 : 0;
            reasonings.Add("• 持仓排名: " + rntNote);
        }

        reasonings.Add("");
        // Example: "数据源状态: 5/7 可用  期限结构: ✓  库存仓单: ✓ ...". Each source adds its own marker in the
        // order checked above.
        reasonings.Add($"数据源状态: {dataSourcesUsed}/{dataSourcesTotal} 可用  " + string.Join("  ", availableSources));

        // ── 市场状态分类 ──
        {
            // The counts and weights above only feed SignalVotingEngine, which alone decides
            // direction, confidence and regime.
            var votingInput = new SignalVotingInput
            {
                BullishSignals = bullishSignals,
                BearishSignals = bearishSignals,
                WeightedBullish = weightedBullish,
                WeightedBearish = weightedBearish,
                DataSourcesAvailable = dataSourcesUsed,
                UpcomingHighImpactEvents = macroScore?.HighImpactUpcomingCount ?? 0,
                HasBothGexZones = data.PositiveZones.Count > 0 && data.NegativeZones.Count > 0,
                ExtremeTsSpreadPercent = (termStructure != null && Math.Abs(termStructure.SpreadPercent) > 3) ? Math.Abs(termStructure.SpreadPercent) : null,
                IsVolExpanding = s.VolCloudIvTrend == "升波",
                VolIvTrend = s.VolCloudIvTrend,
            };
            var votingResult = SignalVotingEngine.Evaluate(votingInput);
            var regime = votingResult.MarketRegime;

            // 记录到可解释性面板
            s.MarketRegime = regime;
            s.MarketRegimeNote = string.Join("; ", votingResult.RegimeReasons);
            reasonings.Add("");
            reasonings.Add("📌 市场状态: [" + regime + "] — " + s.MarketRegimeNote);

            // 结论（使用投票引擎结果）
            string finalDir = votingResult.Direction;
            string confidence = votingResult.Confidence;

            // 数据质量警告
            if (dataSourcesUsed < 3)
            {
                s.Action = "多个数据源不可用，建议等待数据恢复正常后再做判断";
                reasonings.Add($"⚠ 仅有 {dataSourcesUsed}/{dataSourcesTotal} 个数据源可用，结论置信度低");
            }

            s.Direction = finalDir;
            s.Confidence = confidence;
            // Example: "看空" with enough sources gives "建议逢高做空或空头持有". Any direction other than the
            // two listed gets the wait advice.
            if (string.IsNullOrEmpty(s.Action))
                s.Action = finalDir switch
                {
                    "看多" => "建议逢低做多或多头持有",
                    "看空" => "建议逢高做空或空头持有",
                    _ => "建议观望，等待方向明确",
                };
            // A placeholder. AssessFuturesEntryTiming replaces it whenever the underlying price is
            // positive.
            s.EntryZone = $"标的当前价 {data.UnderlyingPrice:N2}";
            s.RiskWarning = "期货交易具有高风险，请根据自身风险承受能力谨慎决策";

            reasonings.Add("");
            reasonings.Add($"═══════════════════════════════════════");
            reasonings.Add($"结论: {finalDir} (置信度: {confidence})");
            reasonings.Add($"看多信号: {bullishSignals} | 看空信号: {bearishSignals} | 有效数据源: {dataSourcesUsed}/{dataSourcesTotal}");
            // 计算入场时机与 GEX 点位
            AssessFuturesEntryTiming(s, data, bullishSignals, bearishSignals, finalDir, atr14: supportResistance?.Atr14);
            reasonings.Add("");
            reasonings.Add("╔════════════════════════════════════╗");
            reasonings.Add("║   入场时机评估 (避免追涨杀跌)       ║");
            reasonings.Add("╚════════════════════════════════════╝");
            reasonings.Add("• 期货入场时机: " + s.FuturesEntryTimingScore + " — " + s.FuturesEntryTimingNote);
            reasonings.Add("• 综合评估: " + s.EntryTimingScore + " — " + s.EntryTimingNote);
            if (s.IsChaseWarning)
                reasonings.Add("⚠ " + s.ChaseWarningText);

            // ═══════════════════════════════════════════════════════
            // ── 期权市场参考（独立于期货信号，仅供参考）──
            // ═══════════════════════════════════════════════════════
            var optionsRef = new List<string>();
            optionsRef.Add("╔════════════════════════════════════╗");
            optionsRef.Add("║   期权市场参考 (不计入期货信号)     ║");
            optionsRef.Add("╚════════════════════════════════════╝");
            // PCR by volume above 1.0 reads as put-heavy and below 0.7 as call-heavy. A
            // non-positive volume PCR is treated as missing.
            if (pcrData != null && pcrData.PcrVolume > 0)
            {
                var pcr = pcrData.PcrVolume;
                var oi = pcrData.PcrOI;
                var pcrNote = pcr > 1.0m ? "Put活跃" : pcr < 0.7m ? "Call活跃" : "中性";
                optionsRef.Add($"• PCR(量)={pcr:F2} | PCR(OI)={oi:F2} | {pcrNote}");
            }
            else
                optionsRef.Add("• PCR: 数据不足");
            if (capitalFlowData != null)
            {
                var cfNote = capitalFlowData.Direction;
                var cfNet = capitalFlowData.NetFlow;
                // The flow direction text is shown as the service supplies it, and the net flow is
                // formatted with N0.
                optionsRef.Add($"• 期权资金流向: {cfNote} (净{cfNet:N0})");
            }
            else
                optionsRef.Add("• 期权资金流向: 数据不足");
            // GEX and DEX both exactly zero is treated as no options data.
            if (data.TotalNetGEX != 0 || data.TotalNetDEX != 0)
            {
                var gexNote = data.TotalNetGEX > 0 ? "正Gamma(偏多)" : data.TotalNetGEX < 0 ? "负Gamma(偏空)" : "中性";
                var dexNote = data.TotalNetDEX > 0 ? "正Delta(偏多)" : data.TotalNetDEX < 0 ? "负Delta(偏空)" : "中性";
                optionsRef.Add($"• GEX总量: {data.TotalNetGEX:N0} ({gexNote})");
                optionsRef.Add($"• DEX总量: {data.TotalNetDEX:N0} ({dexNote})");
            }
            else
                optionsRef.Add("• GEX: 数据不足");

            // Kept on its own for the options panel and also appended to the reasoning, so the
            // text appears in both places.
            s.OptionsReferenceText = string.Join("\n", optionsRef);

            reasonings.Add("");
            reasonings.AddRange(optionsRef);

            // Append plain-language summary for beginners (policy-driven)
            AppendPlainLanguageSection(reasonings, finalDir, confidence, bullishSignals, bearishSignals, termStructure, spotNote, seatTrendSignal, volCloudProduct, pcrData, capitalFlowData, data, regime, s.FuturesEntryTimingScore, s.FuturesEntryTimingNote);

            // Reasoning is joined only after the plain-language section. The strategy step in
            // LoadDataAsync later patches this text by exact string replacement.
            s.Reasoning = string.Join("\n", reasonings);
            return s;
        }
    }

    /// <summary>Build the 「白话解读」 block using the testable policy layer.</summary>
    private static void AppendPlainLanguageSection(
        System.Collections.Generic.List<string> reasoningParts,
        string direction, string confidence, int bullishSignals, int bearishSignals,
        TermStructureData? termStructure,
        string? spotNote,
        SeatTrendSignal? seatTrendSignal,
        VolatilityCloudProduct? volCloudProduct,
        PcrData? pcrData,
        CapitalFlowData? capitalFlowData,
        GreekExposureData data,
        string regime,
        string entryTimingScore, string entryTimingNote)
    {
        // The summarizer receives only totals from the greek data (net GEX and DEX), not the zone
        // lists.
        var plain = PlainLanguageSummarizer.BuildAnalysisPlainText(
            direction, confidence, bullishSignals, bearishSignals,
            termStructure, spotNote, seatTrendSignal, volCloudProduct,
            pcrData, capitalFlowData, data.TotalNetGEX, data.TotalNetDEX, regime, entryTimingScore, entryTimingNote);
        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   白话解读（新手友好版）           ║");
        reasoningParts.Add("╚════════════════════════════════════╝");
        // Split into lines so the final join with "\n" reproduces the summarizer's text unchanged.
        reasoningParts.AddRange(plain.Split('\n'));

        // The glossary is built from the whole reasoning, including the plain-language block just
        // added.
        var glossary = PlainLanguageSummarizer.BuildGlossaryNote(string.Join("\n", reasoningParts));
        // An empty glossary adds nothing, not even the blank separator line.
        if (!string.IsNullOrEmpty(glossary))
        {
            reasoningParts.Add("");
            reasoningParts.Add(glossary);
        }
    }

    /// <summary>
    /// Futures-focused entry timing evaluation: GEX 支撑/阻力距离 + 方向强度，
    /// 同时给出入场区间、止损与止盈。
    /// </summary>
    private static void AssessFuturesEntryTiming(
        CombinedSuggestion suggestion,
        GreekExposureData data,
        int bullishSignals, int bearishSignals,
        string direction,
        decimal? atr14 = null)
    {
        var underlying = data.UnderlyingPrice;
        // With a non-positive price, nothing is written. EntryZone keeps the "标的当前价" placeholder,
        // and the timing fields keep their defaults in the reasoning text.
        if (underlying <= 0) return;

        // The step is the smallest positive gap between distinct strikes, not an average. With
        // fewer than two strikes, or no positive gap, it is 200. Example: strikes 3000, 3050,
        // 3100, 3200 give 50.
        var strikes = data.Rows.Select(r => r.StrikePrice).Distinct().OrderBy(s => s).ToList();
        // The Where drops zero gaps; Distinct already removes duplicate strikes, so this only
        // matters if strikes are unsorted.
        var avgStrikeStep = strikes.Count >= 2
            ? strikes.Zip(strikes.Skip(1), (a, b) => b - a).Where(d => d > 0).DefaultIfEmpty(200).Min()
            : 200m;

        // 下方支撑 / 上方阻力 / 止损 / 止盈
        decimal? nearestPositiveZone = null;
        decimal? nearestNegativeZone = null;
        decimal? stopLoss = null;
        decimal? takeProfit = null;

        // Long and short choose levels the same way. The differences are where the stop goes and
        // which level is the target.
        if (direction == "看多")
        {
            // Picks the zone below price with the largest NetExposure, not the one closest to
            // price. The closest zone is only used later, in the timing distance check.
            var positiveBelow = data.PositiveZones.Where(z => z.StrikePrice < underlying)
                .OrderByDescending(z => z.NetExposure);
            if (positiveBelow.Any()) nearestPositiveZone = positiveBelow.First().StrikePrice;

            // Among resistance zones above price, takes the one with the smallest (most negative)
            // NetExposure, again regardless of distance.
            var negativeAbove = data.NegativeZones.Where(z => z.StrikePrice > underlying)
                .OrderBy(z => z.NetExposure);
            if (negativeAbove.Any()) nearestNegativeZone = negativeAbove.First().StrikePrice;

            // Stop sits one strike step beyond support, and the target is the resistance strike.
            // Example: support 3000, step 50, resistance 3150 gives stop 2950 and target 3150.
            if (nearestPositiveZone.HasValue)
                stopLoss = nearestPositiveZone.Value - avgStrikeStep;
            if (nearestNegativeZone.HasValue)
                takeProfit = nearestNegativeZone.Value;
        }
        else if (direction == "看空")
        {
            // Mirror of the long case: the stop sits one step above resistance and the target is
            // support. Example: resistance 3200, step 50, support 2950 gives stop 3250 and target
            // 2950.
            var negativeAbove = data.NegativeZones.Where(z => z.StrikePrice > underlying)
                .OrderBy(z => z.NetExposure);
            if (negativeAbove.Any()) nearestNegativeZone = negativeAbove.First().StrikePrice;

            var positiveBelow = data.PositiveZones.Where(z => z.StrikePrice < underlying)
                .OrderByDescending(z => z.NetExposure);
            if (positiveBelow.Any()) nearestPositiveZone = positiveBelow.First().StrikePrice;

            if (nearestNegativeZone.HasValue)
                stopLoss = nearestNegativeZone.Value + avgStrikeStep;
            if (nearestPositiveZone.HasValue)
                takeProfit = nearestPositiveZone.Value;
        }

        // GEX 区缺失时用 ATR 通道补齐，ATR 缺失时按固定比例
        var atr = atr14.HasValue && atr14.Value > 0 ? atr14.Value : 0m;
        if (direction == "看空")
        {
            // Short fallback at price 3000 with no ATR: resistance 3036, support 2964, and stop
            // 3036 plus one strike step. With ATR 40 they become 3040 and 2960 instead.
            nearestNegativeZone ??= atr > 0 ? underlying + atr : underlying * 1.012m;
            nearestPositiveZone ??= atr > 0 ? underlying - atr : underlying * 0.988m;
            stopLoss ??= nearestNegativeZone.Value + avgStrikeStep;
            takeProfit ??= nearestPositiveZone.Value;
        }
        else if (direction == "看多")
        {
            // Long fallback at price 3000 with no ATR: support 2964, resistance 3036, stop 2964
            // minus one strike step and target 3036.
            nearestPositiveZone ??= atr > 0 ? underlying - atr : underlying * 0.988m;
            nearestNegativeZone ??= atr > 0 ? underlying + atr : underlying * 1.012m;
            stopLoss ??= nearestPositiveZone.Value - avgStrikeStep;
            takeProfit ??= nearestNegativeZone.Value;
        }
        else // 震荡/观望
        {
            // The range case uses ±1.5% without ATR. Its stop is 2×ATR below price, or 1% under
            // the fallback support. Example at 3000: ATR 40 gives stop 2920; no ATR gives 2955 and
            // stop 2925.45.
            nearestPositiveZone ??= atr > 0 ? underlying - atr : underlying * 0.985m;
            nearestNegativeZone ??= atr > 0 ? underlying + atr : underlying * 1.015m;
            stopLoss ??= atr > 0 ? underlying - 2 * atr : nearestPositiveZone.Value * 0.99m;
            takeProfit ??= nearestNegativeZone.Value;
        }

        // Build entry zone with reference prices
        var entryZoneParts = new System.Collections.Generic.List<string>();
        entryZoneParts.Add($"GEX估算: 当前价: {underlying:N2}");
        // Long shows the current price, the support and the upper resistance. Short shows the
        // current price, the resistance and the lower support. Example: "GEX估算: 当前价: 3,000.00 |
        // 支撑: 2,964.00 | 上方阻力: 3,036.00", with prices in the current culture's N2 format.
        if (direction == "看多" && nearestPositiveZone.HasValue)
            entryZoneParts.Add($"支撑: {nearestPositiveZone.Value:N2}");
        if (direction == "看空" && nearestNegativeZone.HasValue)
            entryZoneParts.Add($"阻力: {nearestNegativeZone.Value:N2}");
        // Range and wait directions show both levels with above and below labels. Any other
        // direction string takes the else branch and shows both levels too.
        if (direction == "震荡" || direction == "观望")
        {
            if (nearestPositiveZone.HasValue)
                entryZoneParts.Add($"下方支撑: {nearestPositiveZone.Value:N2}");
            if (nearestNegativeZone.HasValue)
                entryZoneParts.Add($"上方阻力: {nearestNegativeZone.Value:N2}");
        }
        else
        {
            if (nearestNegativeZone.HasValue && direction != "看空")
                entryZoneParts.Add($"上方阻力: {nearestNegativeZone.Value:N2}");
            if (nearestPositiveZone.HasValue && direction != "看多")
                entryZoneParts.Add($"下方支撑: {nearestPositiveZone.Value:N2}");
        }
        suggestion.EntryZone = string.Join(" | ", entryZoneParts);
        // Every direction branch above assigns both levels with ??=, so Value is always set by
        // this point.
        suggestion.StopLoss = $"{stopLoss.Value:N2}";
        suggestion.TakeProfit = $"{takeProfit.Value:N2}";

        // ── 入场时机：价格与最近 GEX 区的距离（以 strike 步长计）──
        int nearScore = 0, farScore = 0;
        // Only long and short get zones. For range, wait or any other direction, the distance
        // check is skipped and only the fixed grades below apply.
        List<GreekZone>? relevantZones = direction switch
        {
            "看多" => data.PositiveZones.OrderByDescending(z => z.NetExposure).ToList(),
            "看空" => data.NegativeZones.OrderBy(z => z.NetExposure).ToList(),
            _ => null
        };
        if (relevantZones is { Count: > 0 })
        {
            // Unlike the level selection above, this picks the zone nearest to price. Steps are
            // floored. Example: step 50, distance 120 gives 2 steps, which counts as far only if
            // ATR is positive and 120 > 1.5×ATR (ATR 60 → 90 → far).
            var nearestZone = relevantZones.OrderBy(z => Math.Abs(z.StrikePrice - underlying)).First();
            var dist = Math.Abs(underlying - nearestZone.StrikePrice);
            // A step of 0 or less makes the distance count as 99 steps, which is far. The strike
            // step is at least the smallest positive gap or 200, so this guard does not trigger
            // with the step computed above.
            int steps = avgStrikeStep > 0 ? (int)(dist / avgStrikeStep) : 99;
            // Example with step 50: a distance of 70 is 1 step and scores near, and 160 is 3 steps
            // and scores far. At 2 steps the ATR test decides.
            if (steps <= 1)
                nearScore++;
            else if (steps >= 3)
                farScore++;
            else if (atr > 0 && dist > atr * 1.5m)
                farScore++;
        }

        // 强方向叠加 +1 分
        var signalDiff = Math.Abs(bullishSignals - bearishSignals);
        // A net vote gap of two or more adds a near point. So "优" needs both a nearby zone and a
        // strong one-sided vote, for example 4 bullish against 1 bearish.
        if (direction == "看多" || direction == "看空")
        {
            if (signalDiff >= 2) nearScore++;
        }

        string futuresTimingScore;
        string futuresTimingNote;
        bool isChase = false;
        string chaseText = "";

        // Range and wait directions get fixed grades and ignore the near/far scores.
        if (direction == "观望" || direction == "震荡")
        {
            if (direction == "震荡")
            {
                futuresTimingScore = "良";
                futuresTimingNote = "期货方向震荡，可考虑区间操作，不追单边";
            }
            else
            {
                futuresTimingScore = "等";
                futuresTimingNote = "期货方向不明，建议等待信号";
            }
        }
        else if (nearScore >= 2)
        {
            // Reached only when both the distance check and the strong-vote bonus each added a
            // near point.
            futuresTimingScore = "优";
            futuresTimingNote = "期货方向明确且价格处于关键支撑位附近，可适当入场";
        }
        else if (nearScore >= 1)
        {
            futuresTimingScore = "良";
            futuresTimingNote = direction == "看空"
                ? "期货方向明确，建议等反弹至阻力位附近再入场"
                : "期货方向明确，建议等回调至支撑位附近再入场";
        }
        else if (farScore >= 2)
        {
            // 支撑阻力距离过远 - 追单警告
            futuresTimingScore = "慎";
            futuresTimingNote = "期货已远离支撑位，当前追入风险较高，等待价格回到支撑区域";
            isChase = true;
            chaseText = "⚠ 当前价格已偏离GEX关键支撑位，追涨杀跌风险高，建议耐心等待回调";
        }
        else
        {
            // The grade given when no near point was scored and farScore is below 2.
            futuresTimingScore = "良";
            futuresTimingNote = direction == "看空"
                ? "期货方向可用，建议等反弹至阻力位再入场"
                : "期货方向可用，建议等回调至支撑位再入场";
        }

        suggestion.FuturesEntryTimingScore = futuresTimingScore;
        suggestion.FuturesEntryTimingNote = futuresTimingNote;
        // The futures-specific and combined timing fields always receive identical values here.
        suggestion.EntryTimingScore = futuresTimingScore;
        suggestion.EntryTimingNote = futuresTimingNote;
        // The chase flag is false unless the caution branch above set it.
        suggestion.IsChaseWarning = isChase;
        suggestion.ChaseWarningText = chaseText;
    }

    /// <summary>白话入场时机段落</summary>
    private static string TimingPlainText(string score) => score switch
    {
        "优" => "入场时机：当前就在关键位附近，可以入场。",
        "良" => "入场时机：方向虽明确，但建议等回调到支撑位附近再进，别追高。",
        "慎" => "入场时机：价格已经离开支撑位较远，现在追入风险高，耐心等回调。",
        "等" => "入场时机：方向不明，先观望等信号。",
        _ => ""
    };

    private async Task RefreshAsync(bool silent = false)
    {
        // Silent refreshes leave the status text alone; with no product selected nothing reloads.
        if (!silent)
            StatusText = "刷新中...";
        // Runs the full analysis path, with its own version, so a manual refresh supersedes any
        // load already running.
        if (_selectedProduct != null)
            await LoadDataAsync();
    }

    private async Task OpenFuturesBuyPositionAsync()
    {
        try
        {
            // Falls back to the first strategy card when none is selected.
            var strategy = _selectedStrategy ?? FuturesStrategies.FirstOrDefault();
            if (strategy == null) { StatusText = "请先选中一个策略卡片，或确保有可用策略"; return; }
            // Goes through the market-order path, which catches and reports its own failures.
            await SendStrategyToSimNowAsync(strategy);
        }
        catch (Exception ex) { StatusText = "买入失败: " + ex.Message; }
    }
    /// <summary>从 EntryZone 字符串中解析计划入场价（"回调至 X" / "反弹至 X"）</summary>
    private decimal? TryParseEntryPrice(string? entryZone)
    {
        if (string.IsNullOrWhiteSpace(entryZone)) return null;
        // 优先匹配 (回调至 X) 格式
        var match = System.Text.RegularExpressions.Regex.Match(entryZone, @"(?:回调至|反弹至)\s+([\d,]+\.?\d*)");
        if (match.Success && decimal.TryParse(match.Groups[1].Value.Replace(",", ""), out var price) && price > 0)
            return price;
        return null;
    }


    /// <summary>
    /// Places limit orders. A spread strategy places two legs sized from the term structure; any
    /// other strategy places one leg on the selected month at the parsed entry price.
    /// </summary>
    private async Task OpenFuturesPendingOrderAsync()
    {
        try
        {
            var strategy = _selectedStrategy ?? FuturesStrategies.FirstOrDefault();
            if (strategy == null) { StatusText = "请先选中一个策略卡片，或确保有可用策略"; return; }
            // The strategy is checked before the product, so with neither the strategy message is
            // the one shown.
            if (_selectedProduct == null) { StatusText = "请先选择一个品种"; return; }

            var productId = _selectedProduct.ProductId;

            // ── 跨期套利分支：同时挂远月+近月两腿 ──
            if (strategy.Strategy.Category == "套利")
            {
                var ts = _suggestion.TermStructure;
                if (ts == null || string.IsNullOrEmpty(ts.MainContract) || string.IsNullOrEmpty(ts.SubContract))
                {
                    StatusText = "跨期套利缺少期限结构数据（近月/远月合约），无法挂单";
                    return;
                }

                // Each leg gets half the suggested volume, with a minimum of 1. Example: 5 gives 2
                // per leg; 1 gives 1.
                var arbVolume = strategy.SuggestedVolume > 0 ? Math.Max(1, strategy.SuggestedVolume / 2) : 1;
                // A spread has no single entry price: each leg is limited at its own contract's
                // current price, else at that contract's price in the term structure.
                var priceA = await _priceCache.GetLastPriceAsync(ts.MainContract) ?? ts.MainPrice;
                var priceB = await _priceCache.GetLastPriceAsync(ts.SubContract) ?? ts.SubPrice;

                // Contango (远>近): 买远月/卖近月；Backwardation (近>远): 买近月/卖远月
                BrokerOrderSide legA, legB;
                string greekA, greekB;
                // The main contract is bought and the sub contract sold in contango, and the
                // reverse in backwardation. A flat structure places no order.
                if (ts.IsContango)
                {
                    legA = BrokerOrderSide.BUY;  greekA = "看多";
                    legB = BrokerOrderSide.SELL; greekB = "看空";
                }
                else if (ts.IsBackwardation)
                {
                    legA = BrokerOrderSide.SELL; greekA = "看空";
                    legB = BrokerOrderSide.BUY;  greekB = "看多";
                }
                else
                {
                    StatusText = "期限结构平坦，无套利方向，暂不下单";
                    return;
                }

                // 远月腿
                var orderA = _brokerService.PlaceOrderAsync(
                    symbol: ts.MainContract, productId: productId,
                    side: legA, type: BrokerOrderType.Limit, volume: arbVolume,
                    price: priceA, direction: greekA,
                    strategyName: $"{strategy.Strategy.Name}({ts.MainContract})",
                    entryDescription: strategy.EntryZone,
                    slippageTicks: 1m, takeProfitRule: strategy.TakeProfitRule ?? strategy.TakeProfit,
                    stopLossRule: strategy.StopLossRule ?? strategy.StopLoss);
                // 近月腿
                var orderB = _brokerService.PlaceOrderAsync(
                    symbol: ts.SubContract, productId: productId,
                    side: legB, type: BrokerOrderType.Limit, volume: arbVolume,
                    price: priceB, direction: greekB,
                    strategyName: $"{strategy.Strategy.Name}({ts.SubContract})",
                    entryDescription: strategy.EntryZone,
                    slippageTicks: 1m, takeProfitRule: strategy.TakeProfitRule ?? strategy.TakeProfit,
                    stopLossRule: strategy.StopLossRule ?? strategy.StopLoss);

                // Both legs are sent concurrently and their statuses are reported separately.
                // Nothing here undoes one leg when the other is rejected.
                var orders = await Task.WhenAll(orderA, orderB);
                var arbA = orders[0]; var arbB = orders[1];

                // Any status other than pending or rejected is reported as filled.
                var statusA = arbA.Status == BrokerOrderStatus.Pending ? "⏳已挂单" :
                              arbA.Status == BrokerOrderStatus.Rejected ? "❌" + arbA.RejectReason : "✅已成交";
                var statusB = arbB.Status == BrokerOrderStatus.Pending ? "⏳已挂单" :
                              arbB.Status == BrokerOrderStatus.Rejected ? "❌" + arbB.RejectReason : "✅已成交";

                ShowFuturesPendingOrderSuccess = true;
                FuturesPendingOrderSuccessMessage =
                    $"📌 套利挂单\n" +
                    $"  ① {greekA} {ts.MainContract} @ {priceA:F2} × {arbVolume}手 {statusA}\n" +
                    $"  ② {greekB} {ts.SubContract} @ {priceB:F2} × {arbVolume}手 {statusB}";
                StatusText = $"套利挂单已提交: {greekA}-{ts.MainContract} @ {priceA:F2} + {greekB}-{ts.SubContract} @ {priceB:F2}";
                // ContinueWith runs off the UI thread, so hiding the banner is marshalled through
                // the dispatcher.
                _ = Task.Delay(8000).ContinueWith(_ => Application.Current.Dispatcher.Invoke(() => ShowFuturesPendingOrderSuccess = false));
                return;
            }

            // ── 单合约分支 ──
            var greekDirection = strategy.Strategy.BullishWeight > 0.5 ? "看多" : "看空";
            var volume = strategy.SuggestedVolume > 0 ? strategy.SuggestedVolume : 1;
            // Without a selected month, the product id is sent as the contract id.
            var contractId = !string.IsNullOrEmpty(SelectedContractMonth?.MonthCode)
                ? SelectedContractMonth.MonthCode : productId;

            var side = greekDirection == "看多" ? BrokerOrderSide.BUY : BrokerOrderSide.SELL;

            // 从策略 EntryZone 解析计划入场价，解析不到时用现价
            decimal planPrice = TryParseEntryPrice(strategy.EntryZone) ?? UnderlyingPrice;
            var pendingOrder = await _brokerService.PlaceOrderAsync(
                symbol: contractId, productId: productId,
                side: side, type: BrokerOrderType.Limit, volume: volume,
                price: planPrice, direction: greekDirection,
                strategyName: strategy.Strategy.Name, entryDescription: strategy.EntryZone,
                slippageTicks: 1m,
                takeProfitRule: strategy.TakeProfitRule ?? strategy.TakeProfit,
                stopLossRule: strategy.StopLossRule ?? strategy.StopLoss);

            // A rejection still shows the banner, with the reject reason in place of a success
            // message.
            if (pendingOrder.Status == BrokerOrderStatus.Rejected)
            {
                ShowFuturesPendingOrderSuccess = true;
                FuturesPendingOrderSuccessMessage = $"❌ 挂单被拒: {pendingOrder.RejectReason}";
                StatusText = $"挂单被拒: {pendingOrder.RejectReason}";
            }
            else
            {
                ShowFuturesPendingOrderSuccess = true;
                FuturesPendingOrderSuccessMessage = $"📌 已挂单: {strategy.Strategy.Name} @ {planPrice:F2} × {volume}手 | {strategy.EntryZone}";
                StatusText = $"挂单已提交 #{pendingOrder.Id}: {greekDirection} {contractId} @ {planPrice:F2}";
            }

            _ = Task.Delay(8000).ContinueWith(_ => Application.Current.Dispatcher.Invoke(() => ShowFuturesPendingOrderSuccess = false));
        }
        catch (Exception ex) { StatusText = "挂单失败: " + ex.Message; _logger.LogError(ex, "PendingOrder error: {Message}", ex.Message); }
    }

    /// <summary>
    /// Places market orders. A spread strategy places two legs; any other strategy places one leg
    /// on the selected month at UnderlyingPrice, and the result is reported by fill status. The
    /// null and product checks sit outside the try, so they only set the status text.
    /// </summary>
    private async Task SendStrategyToSimNowAsync(ScoredFuturesStrategy? strategy)
    {
        if (strategy == null) { StatusText = "策略为空，请重新匹配"; return; }
        if (_selectedProduct == null) { StatusText = "请先选择一个品种"; return; }

        try
        {
            var productId = _selectedProduct.ProductId;

            // ── 跨期套利分支：同时下远月+近月两腿 ──
            if (strategy.Strategy.Category == "套利")
            {
                var ts = _suggestion.TermStructure;
                if (ts == null || string.IsNullOrEmpty(ts.MainContract) || string.IsNullOrEmpty(ts.SubContract))
                {
                    StatusText = "跨期套利缺少期限结构数据（近月/远月合约），无法下单";
                    return;
                }

                // Halves the volume per leg with a minimum of 1, as the pending-order path does.
                // Example: 4 gives 2 per leg.
                var arbVolume = strategy.SuggestedVolume > 0 ? Math.Max(1, strategy.SuggestedVolume / 2) : 1;
                // Each leg is priced from its own contract: its current price, else its price in
                // the term structure.
                var legPriceA = await _priceCache.GetLastPriceAsync(ts.MainContract) ?? ts.MainPrice;
                var legPriceB = await _priceCache.GetLastPriceAsync(ts.SubContract) ?? ts.SubPrice;

                // Contango (远>近): 买远月/卖近月；Backwardation (近>远): 买近月/卖远月
                BrokerOrderSide legA, legB;
                string greekA, greekB;
                // Same leg rule as the pending-order path: contango buys the main contract and
                // sells the sub contract, and backwardation does the reverse.
                if (ts.IsContango)
                {
                    legA = BrokerOrderSide.BUY;  greekA = "看多";
                    legB = BrokerOrderSide.SELL; greekB = "看空";
                }
                else if (ts.IsBackwardation)
                {
                    legA = BrokerOrderSide.SELL; greekA = "看空";
                    legB = BrokerOrderSide.BUY;  greekB = "看多";
                }
                else
                {
                    StatusText = "期限结构平坦，无套利方向，暂不下单";
                    return;
                }

                // 远月腿
                var orderA = _brokerService.PlaceOrderAsync(
                    symbol: ts.MainContract, productId: productId,
                    side: legA, type: BrokerOrderType.Market, volume: arbVolume,
                    price: legPriceA, direction: greekA,
                    strategyName: $"{strategy.Strategy.Name}({ts.MainContract})",
                    entryDescription: strategy.EntryZone,
                    slippageTicks: 1m, takeProfitRule: strategy.TakeProfitRule ?? strategy.TakeProfit,
                    stopLossRule: strategy.StopLossRule ?? strategy.StopLoss);
                // 近月腿
                var orderB = _brokerService.PlaceOrderAsync(
                    symbol: ts.SubContract, productId: productId,
                    side: legB, type: BrokerOrderType.Market, volume: arbVolume,
                    price: legPriceB, direction: greekB,
                    strategyName: $"{strategy.Strategy.Name}({ts.SubContract})",
                    entryDescription: strategy.EntryZone,
                    slippageTicks: 1m, takeProfitRule: strategy.TakeProfitRule ?? strategy.TakeProfit,
                    stopLossRule: strategy.StopLossRule ?? strategy.StopLoss);

                var orders = await Task.WhenAll(orderA, orderB);
                var arbA = orders[0]; var arbB = orders[1];

                // Here a leg that is neither filled nor rejected is reported as submitted, unlike
                // the pending-order path.
                var statusA = arbA.Status == BrokerOrderStatus.Filled ? "✅已成交" :
                              arbA.Status == BrokerOrderStatus.Rejected ? "❌" + arbA.RejectReason : "⏳已提交";
                var statusB = arbB.Status == BrokerOrderStatus.Filled ? "✅已成交" :
                              arbB.Status == BrokerOrderStatus.Rejected ? "❌" + arbB.RejectReason : "⏳已提交";
                // A leg without a positive fill price shows its own contract's price instead.
                var priceA = arbA.FilledPrice > 0 ? arbA.FilledPrice : legPriceA;
                var priceB = arbB.FilledPrice > 0 ? arbB.FilledPrice : legPriceB;

                ShowFuturesBuySuccess = true;
                FuturesBuySuccessMessage =
                    $"🔄 {strategy.Strategy.Name}\n" +
                    $"  ① {greekA} {ts.MainContract} @ {priceA:F2} × {arbVolume}手 {statusA}\n" +
                    $"  ② {greekB} {ts.SubContract} @ {priceB:F2} × {arbVolume}手 {statusB}";
                StatusText = $"套利下单: {greekA}-{ts.MainContract} + {greekB}-{ts.SubContract}";
                _ = Task.Delay(5000).ContinueWith(_ => Application.Current.Dispatcher.Invoke(() => ShowFuturesBuySuccess = false));
                return;
            }

            // ── 单合约分支 ──
            var greekDirection = strategy.Strategy.BullishWeight > 0.5 ? "看多" : "看空";
            var volume = strategy.SuggestedVolume > 0 ? strategy.SuggestedVolume : 1;
            // Without a selected month, the product id is sent as the contract id, as in the
            // pending-order path.
            var contractId = !string.IsNullOrEmpty(SelectedContractMonth?.MonthCode)
                ? SelectedContractMonth.MonthCode : productId;

            var side = greekDirection == "看多" ? BrokerOrderSide.BUY : BrokerOrderSide.SELL;
            // A market order, yet the current UnderlyingPrice is still passed as its price.
            var order = await _brokerService.PlaceOrderAsync(
                symbol: contractId, productId: productId,
                side: side, type: BrokerOrderType.Market, volume: volume,
                price: UnderlyingPrice, direction: greekDirection,
                strategyName: strategy.Strategy.Name, entryDescription: strategy.EntryZone,
                slippageTicks: 1m,
                takeProfitRule: strategy.TakeProfitRule ?? strategy.TakeProfit,
                stopLossRule: strategy.StopLossRule ?? strategy.StopLoss);

            if (order.Status == BrokerOrderStatus.Rejected)
            {
                ShowFuturesBuySuccess = true;
                FuturesBuySuccessMessage = $"❌ 下单被拒: {order.RejectReason}";
                StatusText = $"下单被拒: {order.RejectReason}";
            }
            else if (order.Status == BrokerOrderStatus.Filled)
            {
                ShowFuturesBuySuccess = true;
                // Example: "✅ <name> | 成交价 3520.00 × 2手 | 订单 #<id>", with the fill price formatted
                // F2.
                FuturesBuySuccessMessage = $"✅ {strategy.Strategy.Name} | 成交价 {order.FilledPrice:F2} × {volume}手 | 订单 #{order.Id}";
                StatusText = $"已成交: {strategy.Strategy.Name}, {order.FilledPrice:F2} × {volume}手";
            }
            else
            {
                ShowFuturesBuySuccess = true;
                FuturesBuySuccessMessage = $"⏳ {strategy.Strategy.Name} 订单 #{order.Id} 已提交（待成交）";
                StatusText = $"订单已提交 #{order.Id}";
            }
            // Hidden after 5 s through the dispatcher, whatever the outcome shown.
            _ = Task.Delay(5000).ContinueWith(_ => Application.Current.Dispatcher.Invoke(() => ShowFuturesBuySuccess = false));
        }
        catch (Exception ex) { StatusText = "发送到 SimNow 失败: " + ex.Message; _logger.LogError(ex, "SendToSimNow error: {Message}", ex.Message); }
    }

    /// <summary>
    /// Stops both timers and ends the selection subscription. The static last-product id is kept
    /// for the next instance.
    /// </summary>
    public void Dispose()
    {
        _autoRefreshTimer?.Stop();
        _pricePollTimer?.Stop();
        // Loads and orders already running are not cancelled; they can still finish and write to
        // the properties afterwards.
        _selectionSubscription?.Dispose();
    }
}

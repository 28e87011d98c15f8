/*
 * Drives an options-analysis screen. It loads optionable products, narrows them by sector, loads
 * contract months for the chosen product, and then fetches Greek exposure together with about a
 * dozen market-analysis results. BuildSuggestion folds these into a CombinedSuggestion that holds
 * an options direction, a separately derived futures direction, a four-quadrant cross reading,
 * entry-timing ratings and a ranked strategy list. Choosing a strategy produces an execution plan,
 * resolves its strike legs to option symbols and sizes the position, and the plan can then be
 * saved as a strategy record or sent to the backtest page. State is shared through fields rather
 * than parameters, so the order matters: the selected product, then _data, then _suggestion and
 * _lastCondition, then the selected strategy, then the plan. A load counter discards results that
 * a newer load has superseded, and a 60-second timer refreshes the screen quietly.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Futures.Core.Logging;
using Futures.Core.Data;
using Futures.Core.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;
using Futures.Module.Shared.Models;
using Futures.Module.Shared.Navigation;

namespace Futures.Module.Options.ViewModels;

/// <summary>
/// Disposable because it owns a running DispatcherTimer and a navigation subscription. Dispose
/// stops the one and releases the other, and nothing restarts them afterward.
/// </summary>
public class CombinedAnalysisViewModel : BindableBase, IDisposable
{
    /// <summary>
    /// Static, so every instance shares one logger category.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("CombinedAnalysis");
    /// <summary>
    /// Supplies products, months, exposure rows, PCR, volatility regime, capital flow, hedging and
    /// OI notes, and option symbols for a strike, so it is the source for most of the loading
    /// pipeline.
    /// </summary>
    private readonly IGreekExposureService _greekService;
    private readonly IOptionsStrategyMatcher _strategyMatcher;
    private readonly ISavedStrategyService _savedStrategyService;
    private readonly IFuturesDataService _dataService;
    private readonly IRankingAnalysisService _rankingAnalysisService;
    private readonly ITermStructureService _termStructureService;
    private readonly IWarehouseReceiptService _warehouseReceiptService;
    private readonly ISpreadAnalysisService _spreadAnalysisService;
    private readonly IMacroCalendarService _macroCalendarService;
    private readonly ISpotBasisService _spotBasisService;
    private readonly ISeatTrendService _seatTrendService;
    private readonly IVolatilityCloudService _volCloudService;
    private readonly Futures.Core.Data.IProductParamService _productParamService;
    private readonly Futures.Core.Data.ITechnicalSrService _srService;
    private readonly Futures.Core.Data.IMidTermSignalService _midTermService;
    private readonly Futures.Core.Data.ISectorService _sectorService;
    /// <summary>
    /// Used for the product-selection hand-off in the constructor and for publishing backtest
    /// requests and navigating in OpenOptionsBacktestAsync.
    /// </summary>
    private readonly INavigationService _nav;
    /// <summary>
    /// Returned by SubscribeProductSelection in the constructor and released in Dispose, so
    /// selections stop arriving once the view model is disposed.
    /// </summary>
    private readonly IDisposable _selectionSubscription;
    /// <summary>
    /// Set back to false at the start of each ResolveLegSymbolsAsync run. A leg whose lookup
    /// returns no symbols or throws sets it to true, and then ComputePositionSizingAsync skips
    /// sizing and OpenBuyPositionAsync refuses with a failure message.
    /// </summary>
    private bool _hasUnresolvedLegs;
    private System.Windows.Threading.DispatcherTimer? _autoRefreshTimer;
    /// <summary>
    /// Incremented at the start of every LoadDataAsync, which keeps its own copy. After each await
    /// the copy is compared with this field, so only the newest load publishes results or clears
    /// IsLoading. Example: load A takes version 5, a month change starts load B with 6, and when
    /// A's exposure call returns, 5 != 6 and A returns without touching the screen.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// The full, unfiltered product list. Products is rebuilt from it whenever the sector filter or
    /// the product list changes.
    /// </summary>
    private readonly List<ProductDisplayItem> _allProducts = new();
    private Futures.Module.Shared.Models.SectorFilterItem? _selectedSectorFilter;
    /// <summary>
    /// Static, so it outlives any one instance. LoadProductsAsync uses it to reselect,
    /// case-insensitively, the product that was chosen in an earlier instance.
    /// </summary>
    private static string? _lastSelectedProductId;
    /// <summary>
    /// The latest Greek exposure result. It is assigned as soon as the exposure call returns,
    /// before the other services finish, and GenerateExecutionPlan, leg resolution (through
    /// PrimaryContractMonth) and BuildSavedStrategyFromPlanAsync all read it.
    /// </summary>
    private GreekExposureData? _data;
    /// <summary>
    /// Guards RefreshAsync so that a timer tick arriving during a user refresh, or the reverse,
    /// returns at once instead of running a second product reload.
    /// </summary>
    private bool _isRefreshing;

    /// <summary>
    /// The filtered view that the product selector shows. Only ApplySectorFilterToProducts rebuilds
    /// it, from _allProducts.
    /// </summary>
    public ObservableCollection<ProductDisplayItem> Products { get; } = new();
    public ObservableCollection<Futures.Module.Shared.Models.SectorFilterItem> SectorFilters { get; } = new();

    /// <summary>
    /// A new value refilters Products with auto-select on, which keeps the current product if the
    /// new sector still contains it and otherwise selects the first one and starts a load.
    /// </summary>
    public Futures.Module.Shared.Models.SectorFilterItem? SelectedSectorFilter
    {
        get => _selectedSectorFilter;
        set
        {
            if (SetProperty(ref _selectedSectorFilter, value))
            {
                ApplySectorFilterToProducts(autoSelect: true);
            }
        }
    }
    /// <summary>
    /// Cleared and refilled from data.Rows on each successful load.
    /// </summary>
    public ObservableCollection<GreekExposureRow> GreekRows { get; } = new();
    /// <summary>
    /// Copied from Suggestion.BestStrategies after each load, with quadrant strategies first when
    /// any matched.
    /// </summary>
    public ObservableCollection<ScoredStrategy> BestStrategies { get; } = new();
    /// <summary>
    /// Rebuilt by LoadMonthsAndDataAsync for each product. It is emptied when the month query fails
    /// or the sector has no products.
    /// </summary>
    public ObservableCollection<ContractMonthItem> ContractMonths { get; } = new();

    private ProductDisplayItem? _selectedProduct;
    /// <summary>
    /// A non-null value records its id in _lastSelectedProductId and starts LoadMonthsAndDataAsync
    /// without awaiting it. Setting null only raises the change and starts nothing.
    /// </summary>
    public ProductDisplayItem? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            if (SetProperty(ref _selectedProduct, value) && value != null)
            {
                _lastSelectedProductId = value.ProductId;
                LoadMonthsAndDataAsync();
            }
        }
    }

    private ContractMonthItem? _selectedContractMonth;
    /// <summary>
    /// A user change starts LoadDataAsync. LoadMonthsAndDataAsync writes the backing field
    /// directly, so it does not start a second load of its own before it calls LoadDataAsync
    /// itself.
    /// </summary>
    public ContractMonthItem? SelectedContractMonth
    {
        get => _selectedContractMonth;
        set
        {
            if (SetProperty(ref _selectedContractMonth, value) && value != null && _selectedProduct != null)
            {
                LoadDataAsync();
            }
        }
    }

    // Header
    private string _titleText = "期权研判";
    public string TitleText { get => _titleText; set => SetProperty(ref _titleText, value); }

    private string _lastUpdateText = "";
    /// <summary>
    /// Set to the local clock time after each completed load. A load that fails or is superseded
    /// leaves it unchanged.
    /// </summary>
    public string LastUpdateText { get => _lastUpdateText; set => SetProperty(ref _lastUpdateText, value); }

    private string _statusText = "就绪";
    /// <summary>
    /// Shared by loading, leg resolution, buying and backtest navigation. Whichever writes last is
    /// what the user sees, so a leg-resolution warning can replace the load's completion text.
    /// </summary>
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private decimal _underlyingPrice;
    /// <summary>
    /// Set from data.UnderlyingPrice on each load. Margin sizing and the entry-price fallback in
    /// the saved strategy both read this property instead of _data.
    /// </summary>
    public decimal UnderlyingPrice { get => _underlyingPrice; set => SetProperty(ref _underlyingPrice, value); }

    // Decision
    private CombinedSuggestion _suggestion = new();
    /// <summary>
    /// Bound properties read the _suggestion field directly, so assigning a new instance here
    /// raises only Suggestion itself. RaiseAllSuggestionProperties has to follow for the
    /// Suggestion* properties to refresh.
    /// </summary>
    public CombinedSuggestion Suggestion { get => _suggestion; set => SetProperty(ref _suggestion, value); }

    // Quick-access properties for XAML binding
    public string SuggestionDirection => _suggestion.Direction;
    public string SuggestionConfidence => _suggestion.Confidence;
    public string SuggestionAction => _suggestion.Action;
    public string SuggestionEntryZone => _suggestion.EntryZone;
    public string SuggestionStopLoss => _suggestion.StopLoss;
    public string SuggestionTakeProfit => _suggestion.TakeProfit;
    public string SuggestionReasoning => _suggestion.Reasoning;
    public string SuggestionRiskWarning => _suggestion.RiskWarning;
    public string SuggestionPcrNote => _suggestion.PcrNote;
    public string SuggestionFuturesHedgingNote => _suggestion.FuturesHedgingNote;
    public string SuggestionCapitalFlowNote => _suggestion.CapitalFlowNote;
    public string SuggestionVolRegimeNote => _suggestion.VolRegimeNote;

    /// <summary>
    /// The four IV properties read _volData, which LoadDataAsync replaces on the dispatcher and
    /// then raises explicitly. Before the first load, or when CurrentIv is null, they report no
    /// percentile and empty text.
    /// </summary>
    public bool HasIvPercentile => _volData?.CurrentIv != null;
    public double IvPercentileValue => _volData?.CurrentIv != null ? (double)_volData.IvPercentile : 0;
    public string IvPercentileText => _volData?.CurrentIv != null
        ? $"当前IV={_volData.CurrentIv:P2} | 近30日百分位 {_volData.IvPercentile:F0}% | {_volData.Regime}"
        : "";
    /// <summary>
    /// The arms are tested from the top, so a percentile of 85 takes the first arm even though it
    /// also exceeds 60, and 65 takes the second. A null _volData gives a null percentile, which
    /// matches only the final discard arm.
    /// </summary>
    public string IvBarColor => _volData?.IvPercentile switch
    {
        > 80 => "#F44336",
        > 60 => "#FF9800",
        > 40 => "#FFC107",
        > 20 => "#8BC34A",
        _ => "#4CAF50",
    };
    public string SuggestionOiChangeSignals => _suggestion.OiChangeSignals;
    public string SuggestionRankingNote => _suggestion.RankingNote;
    public string SuggestionMultiAnalysisNote => _suggestion.MultiAnalysisNote;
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

    public string SuggestionFuturesDirection => _suggestion.FuturesDirection;
    public string SuggestionFuturesConfidence => _suggestion.FuturesConfidence;
    public string SuggestionCrossInterpretationNote => _suggestion.CrossInterpretationNote;
    public string SuggestionCrossQuadrantExplanation => _suggestion.CrossQuadrantExplanation;
    public string SuggestionCrossQuadrantStrategyNames => _suggestion.CrossQuadrantStrategyNames;
    /// <summary>
    /// Matches the three futures-direction strings that BuildSuggestion can produce. Any other
    /// value, including the empty direction before the first analysis, takes the default arm.
    /// </summary>
    public string FuturesDirectionColor => _suggestion.FuturesDirection switch
    {
        "看多" => "#F44336",
        "看空" => "#4CAF50",
        "震荡" => "#FF9800",
        _ => "#9E9E9E",
    };

    /// <summary>
    /// The mid-term group mirrors _suggestion.MidTermSignal, which is null when the mid-term
    /// service threw. In that case each text is empty and HasSuggestionMidTermSignal is false.
    /// </summary>
    public bool HasSuggestionMidTermSignal => _suggestion.MidTermSignal != null;
    public string SuggestionMidTermNote => _suggestion.MidTermSignal?.Note ?? "";
    public string SuggestionMidTermHorizon => _suggestion.MidTermSignal?.Horizon ?? "";
    public string SuggestionMidTermConfidence => _suggestion.MidTermSignal?.Confidence ?? "";
    public string SuggestionMidTermScoreText => _suggestion.MidTermSignal != null
        ? $"{_suggestion.MidTermSignal.Score:0.0}/10" : "";
    public string MidTermDirectionText => _suggestion.MidTermSignal?.DirectionText ?? "";
    /// <summary>
    /// A missing mid-term signal gives a null Signal, which takes the default arm just as a zero
    /// signal does.
    /// </summary>
    public string MidTermDirectionColor => _suggestion.MidTermSignal?.Signal switch
    {
        > 0 => "#F44336",
        < 0 => "#4CAF50",
        _ => "#FF9800",
    };
    /// <summary>
    /// The cast gives both sides of ?? the same type, so a null signal yields an empty array
    /// instead of null for the binding.
    /// </summary>
    public IReadOnlyList<MidTermDimension> MidTermDimensions =>
        (IReadOnlyList<MidTermDimension>?)_suggestion.MidTermSignal?.Dimensions ?? Array.Empty<MidTermDimension>();
    /// <summary>
    /// True only when the mid-term signal is non-zero and the short-term futures direction points
    /// the other way. A range-bound futures direction (震荡) never counts as divergence. Example:
    /// mid-term signal 1 with futures 看空 gives true.
    /// </summary>
    public bool HasMidTermDivergence
    {
        get
        {
            var midSignal = _suggestion.MidTermSignal?.Signal ?? 0;
            if (midSignal == 0) return false;
            var fut = _suggestion.FuturesDirection;
            return (midSignal > 0 && fut == "看空") || (midSignal < 0 && fut == "看多");
        }
    }
    /// <summary>
    /// Follows the same conditions as HasMidTermDivergence. The ! operator depends on the non-zero
    /// check above, because a null MidTermSignal produces 0 and returns early.
    /// </summary>
    public string MidTermDivergenceText
    {
        get
        {
            var midSignal = _suggestion.MidTermSignal?.Signal ?? 0;
            if (midSignal == 0) return "";
            var fut = _suggestion.FuturesDirection;
            if (midSignal > 0 && fut == "看空")
                return $"⚠ 中线偏多（{_suggestion.MidTermSignal!.Score:0.0}分）但期货短线看空 — 方向背离，谨防反弹，勿逆中线追空";
            if (midSignal < 0 && fut == "看多")
                return $"⚠ 中线偏空（{_suggestion.MidTermSignal!.Score:0.0}分）但期货短线看多 — 方向背离，谨防回落，勿逆中线追多";
            return "";
        }
    }

    public string SuggestionEntryTimingScore => _suggestion.EntryTimingScore;
    public string SuggestionEntryTimingNote => _suggestion.EntryTimingNote;
    public string SuggestionFuturesEntryTimingScore => _suggestion.FuturesEntryTimingScore;
    public string SuggestionFuturesEntryTimingNote => _suggestion.FuturesEntryTimingNote;
    public string SuggestionOptionsEntryTimingScore => _suggestion.OptionsEntryTimingScore;
    public string SuggestionOptionsEntryTimingNote => _suggestion.OptionsEntryTimingNote;
    public bool IsChaseWarning => _suggestion.IsChaseWarning;
    public string ChaseWarningText => _suggestion.ChaseWarningText;
    /// <summary>
    /// The color and icon cover the four rating strings set by AssessEntryTiming. Before the first
    /// analysis, or when AssessEntryTiming returned early on a non-positive underlying price, the
    /// score takes the default arm.
    /// </summary>
    public string EntryTimingScoreColor => _suggestion.EntryTimingScore switch
    {
        "优" => "#4CAF50",
        "良" => "#4FC3F7",
        "慎" => "#FF9800",
        "等" => "#F44336",
        _ => "#9E9E9E",
    };
    public string EntryTimingScoreIcon => _suggestion.EntryTimingScore switch
    {
        "优" => "🟢",
        "良" => "🔵",
        "慎" => "🟡",
        "等" => "🔴",
        _ => "⚪",
    };

    // Execution Plan (Strategy Construction Logic)
    private ScoredStrategy? _selectedStrategy;
    /// <summary>
    /// Raises every SelectedStrategy* property, then rebuilds the execution plan. With no strategy
    /// or no _data, GenerateExecutionPlan sets ExecutionPlan to null.
    /// </summary>
    public ScoredStrategy? SelectedStrategy
    {
        get => _selectedStrategy;
        set
        {
            if (SetProperty(ref _selectedStrategy, value))
            {
                // Notify computed properties that depend on SelectedStrategy
                RaisePropertyChanged(nameof(SelectedStrategyName));
                RaisePropertyChanged(nameof(SelectedStrategyCategory));
                RaisePropertyChanged(nameof(SelectedStrategyConstruction));
                RaisePropertyChanged(nameof(SelectedStrategyScenario));
                RaisePropertyChanged(nameof(SelectedStrategyRisk));
                RaisePropertyChanged(nameof(SelectedStrategyMaxProfit));
                RaisePropertyChanged(nameof(SelectedStrategyMaxLoss));
                RaisePropertyChanged(nameof(SelectedStrategyBreakEven));
                RaisePropertyChanged(nameof(SelectedStrategySuitability));
                RaisePropertyChanged(nameof(SelectedStrategyComplexity));
                // Regenerate execution plan when strategy changes
                GenerateExecutionPlan();
            }
        }
    }

    private StrategyExecutionPlan? _executionPlan;
    /// <summary>
    /// Besides raising the Exec* properties, it re-evaluates OpenBuyPositionCommand, because that
    /// command's CanExecute reads HasExecutionPlan and no ObservesProperty call covers it.
    /// </summary>
    public StrategyExecutionPlan? ExecutionPlan
    {
        get => _executionPlan;
        set
        {
            if (SetProperty(ref _executionPlan, value))
            {
                RaisePropertyChanged(nameof(HasExecutionPlan));
                RaisePropertyChanged(nameof(ExecEntryDescription));
                RaisePropertyChanged(nameof(ExecMonetizedGreek));
                RaisePropertyChanged(nameof(ExecExitCondition));
                RaisePropertyChanged(nameof(ExecTakeProfitRule));
                RaisePropertyChanged(nameof(ExecStopLossRule));
                RaisePropertyChanged(nameof(ExecStrikeLegs));
                RaisePropertyChanged(nameof(ExecSummaryBar));
                RaisePropertyChanged(nameof(ExecSuggestedVolume));
                RaisePropertyChanged(nameof(ExecEstimatedCost));
                RaisePropertyChanged(nameof(ExecSizingNote));
                RaisePropertyChanged(nameof(HasExecSizing));
                OpenBuyPositionCommand.RaiseCanExecuteChanged();
            }
        }
    }
    public bool HasExecutionPlan => _executionPlan != null;
    public string ExecEntryDescription => _executionPlan?.EntryDescription ?? "";
    public string ExecMonetizedGreek => _executionPlan?.MonetizedGreek ?? "";
    public string ExecExitCondition => _executionPlan?.ExitCondition ?? "";
    public string ExecTakeProfitRule => _executionPlan?.TakeProfitRule ?? "";
    public string ExecStopLossRule => _executionPlan?.StopLossRule ?? "";
    /// <summary>
    /// Always returns non-empty text. With no plan, the interpolated Greek part is empty.
    /// </summary>
    public string ExecSummaryBar => $"💡 核心逻辑：策略盈利来自 {_executionPlan?.MonetizedGreek ?? ""}，当该Greek逆转时止盈，希腊字母失效时止损";
    /// <summary>
    /// Pairs each of the four leg texts with the symbol at the same index. A leg with empty text is
    /// left out even if it has a symbol, and the arrow part appears only after
    /// ResolveLegSymbolsAsync has filled the symbol and raised this property again. Example: two
    /// filled legs, one resolved, produce two lines joined by "\n", and only the first line ends in
    /// a short symbol.
    /// </summary>
    public string ExecStrikeLegs
    {
        get
        {
            if (_executionPlan == null) return "";
            var legs = new[] {
                _executionPlan.StrikeLeg1, _executionPlan.StrikeLeg2,
                _executionPlan.StrikeLeg3, _executionPlan.StrikeLeg4
            };
            var symbols = new[] { _executionPlan.Leg1Symbol, _executionPlan.Leg2Symbol,
                                  _executionPlan.Leg3Symbol, _executionPlan.Leg4Symbol };
            var parts = new List<string>();
            for (int i = 0; i < legs.Length; i++)
            {
                if (!string.IsNullOrEmpty(legs[i]))
                {
                    var label = legs[i];
                    if (!string.IsNullOrEmpty(symbols[i]))
                        label += "  →  " + ProductChineseName.GetOptionShortSymbol(symbols[i]);
                    parts.Add(label);
                }
            }
            return parts.Count > 0 ? string.Join("\n", parts) : "";
        }
    }

    // Smart position sizing — delegates to _executionPlan (kept in sync via RaisePropertyChanged)
    public int ExecSuggestedVolume => _executionPlan?.SuggestedVolume ?? 0;
    public decimal ExecEstimatedCost => _executionPlan?.EstimatedCost ?? 0;
    public string ExecSizingNote => _executionPlan?.SizingNote ?? "";
    public bool HasExecSizing => _executionPlan?.HasSizing ?? false;

    public string SelectedStrategyName => _selectedStrategy?.Strategy.Name ?? "";
    public string SelectedStrategyCategory => _selectedStrategy?.Strategy.Category ?? "";
    public string SelectedStrategyConstruction => _selectedStrategy?.Strategy.Construction ?? "";
    public string SelectedStrategyScenario => _selectedStrategy?.Strategy.Scenario ?? "";
    public string SelectedStrategyRisk => _selectedStrategy?.Strategy.RiskDescription ?? "";
    public string SelectedStrategyMaxProfit => _selectedStrategy?.Strategy.MaxProfit ?? "";
    public string SelectedStrategyMaxLoss => _selectedStrategy?.Strategy.MaxLoss ?? "";
    public string SelectedStrategyBreakEven => _selectedStrategy?.Strategy.BreakEven ?? "";
    public string SelectedStrategySuitability => _selectedStrategy?.Strategy.Suitability ?? "";
    /// <summary>
    /// Repeats the star character Complexity times, so a complexity of 3 shows three stars. With no
    /// selected strategy it is empty.
    /// </summary>
    public string SelectedStrategyComplexity => _selectedStrategy == null ? "" :
        new string('⭐', _selectedStrategy.Strategy.Complexity);

    public string DirectionColor => _suggestion.Direction switch
    {
        "看多" => "#F44336",
        "看空" => "#4CAF50",
        "震荡" => "#FF9800",
        _ => "#9E9E9E"
    };
    /// <summary>
    /// Only the three-star and two-star ratings get their own colors. The one-star rating and the
    /// empty initial value share the default.
    /// </summary>
    public string ConfidenceColor => _suggestion.Confidence switch
    {
        "★★★" => "#FFD700",
        "★★☆" => "#81C784",
        _ => "#9E9E9E"
    };

    // Greeks summary (kept for chart zone calculation)
    private decimal _netGEX;
    /// <summary>
    /// The four net totals come from GreekExposureData on each load. Their Text and Color
    /// companions are computed, so LoadDataAsync raises them explicitly after setting these.
    /// </summary>
    public decimal NetGEX { get => _netGEX; set => SetProperty(ref _netGEX, value); }

    private decimal _netDEX;
    public decimal NetDEX { get => _netDEX; set => SetProperty(ref _netDEX, value); }

    private decimal _netTEX;
    public decimal NetTEX { get => _netTEX; set => SetProperty(ref _netTEX, value); }

    private decimal _netVEX;
    public decimal NetVEX { get => _netVEX; set => SetProperty(ref _netVEX, value); }

    /// <summary>
    /// Each text goes by sign only, and an exact zero reads as neutral. Example: NetGEX of -1200
    /// picks the negative-Gamma text.
    /// </summary>
    public string NetGEXText => _netGEX > 0 ? "🟢 正 Gamma (价格稳定)" : (_netGEX < 0 ? "🔴 负 Gamma (价格加速)" : "⚪ 中性");
    public string NetDEXText => _netDEX > 0 ? "🟢 偏多" : (_netDEX < 0 ? "🔴 偏空" : "⚪ 中性");
    public string NetTEXText => _netTEX < 0 ? "🟢 期权时间价值流失 (买方不利)" : (_netTEX > 0 ? "🔴 卖方收益" : "⚪ 中性");
    public string NetVEXText => _netVEX > 0 ? "🟢 IV↑ 利好波动率买方" : (_netVEX < 0 ? "🔴 IV↓ 利好波动率卖方" : "⚪ 中性");

    public string NetGEXColor => _netGEX > 0 ? "#4CAF50" : (_netGEX < 0 ? "#F44336" : "#9E9E9E");
    public string NetDEXColor => _netDEX > 0 ? "#F44336" : (_netDEX < 0 ? "#4CAF50" : "#9E9E9E");
    public string NetTEXColor => "#CE93D8";
    public string NetVEXColor => "#81C784";

    // Chart
    private ISeries[] _chartSeries = [];
    /// <summary>
    /// RebuildChart replaces the arrays as a whole, and each assignment raises one change for the
    /// chart to redraw.
    /// </summary>
    public ISeries[] ChartSeries { get => _chartSeries; set => SetProperty(ref _chartSeries, value); }
    private Axis[] _chartXAxes = [];
    public Axis[] ChartXAxes { get => _chartXAxes; set => SetProperty(ref _chartXAxes, value); }
    private Axis[] _chartYAxes = [];
    public Axis[] ChartYAxes { get => _chartYAxes; set => SetProperty(ref _chartYAxes, value); }

    // Buy Success notification
    private bool _showBuySuccess;
    /// <summary>
    /// Shows both success and failure messages from OpenBuyPositionAsync. Only the success path
    /// hides it again, after five seconds.
    /// </summary>
    public bool ShowBuySuccess { get => _showBuySuccess; set => SetProperty(ref _showBuySuccess, value); }
    private string _buySuccessMessage = "";
    public string BuySuccessMessage { get => _buySuccessMessage; set => SetProperty(ref _buySuccessMessage, value); }
    private bool _isBuying;
    public bool IsBuying { get => _isBuying; set => SetProperty(ref _isBuying, value); }

    /// <summary>
    /// Both async commands run their handlers as fire-and-forget lambdas, so each handler catches
    /// and logs its own exceptions.
    /// </summary>
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<ScoredStrategy?> SelectStrategyCommand { get; }
    public DelegateCommand OpenBuyPositionCommand { get; }
    public DelegateCommand OpenBacktestCommand { get; }

    /// <summary>
    /// The two loads started here run without being awaited and can finish in either order.
    /// Whichever finishes second refilters Products against the other's result. The navigation
    /// subscription and the pending-selection check come after them, so a requested product waits
    /// in SelectProductByCarrier until Products fills.
    /// </summary>
    public CombinedAnalysisViewModel(IGreekExposureService greekService, IOptionsStrategyMatcher strategyMatcher, ISavedStrategyService savedStrategyService, IFuturesDataService dataService, IRankingAnalysisService rankingAnalysisService, ITermStructureService termStructureService, IWarehouseReceiptService warehouseReceiptService, ISpreadAnalysisService spreadAnalysisService, IMacroCalendarService macroCalendarService, ISpotBasisService spotBasisService, ISeatTrendService seatTrendService, IVolatilityCloudService volCloudService, IProductParamService productParamService, ITechnicalSrService srService, IMidTermSignalService midTermService, ISectorService sectorService, INavigationService nav)
    {
        _greekService = greekService;
        _strategyMatcher = strategyMatcher;
        _savedStrategyService = savedStrategyService;
        _dataService = dataService;
        _rankingAnalysisService = rankingAnalysisService;
        _termStructureService = termStructureService;
        _warehouseReceiptService = warehouseReceiptService;
        _spreadAnalysisService = spreadAnalysisService;
        _macroCalendarService = macroCalendarService;
        _spotBasisService = spotBasisService;
        _seatTrendService = seatTrendService;
        _volCloudService = volCloudService;
        _productParamService = productParamService;
        _srService = srService;
        _midTermService = midTermService;
        _sectorService = sectorService;
        _nav = nav;
        // RefreshAsync is called with silent false here, so a user refresh reloads the product
        // list and shows IsLoading.
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        SelectStrategyCommand = new DelegateCommand<ScoredStrategy?>(strategy =>
        {
            if (strategy != null) SelectedStrategy = strategy;
        });
        // CanExecute reads _isBuying and HasExecutionPlan, neither of which is observed. It is
        // re-evaluated through explicit RaiseCanExecuteChanged calls in the ExecutionPlan setter,
        // in ResolveLegSymbolsAsync and around the buy itself.
        OpenBuyPositionCommand = new DelegateCommand(
            async () => await OpenBuyPositionAsync(),
            () => !_isBuying && HasExecutionPlan);
        // IsLoading and SelectedStrategy are observed, so the button re-enables by itself when
        // they change. _isOpeningBacktest is a plain field and gets manual raises in
        // OpenOptionsBacktestAsync.
        OpenBacktestCommand = new DelegateCommand(
            async () => await OpenOptionsBacktestAsync(),
            () => !_isOpeningBacktest && !IsLoading && SelectedStrategy != null)
            .ObservesProperty(() => IsLoading)
            .ObservesProperty(() => SelectedStrategy);

        LoadProductsAsync();
        LoadSectorFiltersAsync();

        // 订阅导航中转站（自有生命周期，ViewModel 释放时取消）
        _selectionSubscription = _nav.SubscribeProductSelection(OnProductSelected);
        // Picks up a selection published before this instance subscribed. Only a selection
        // addressed to "CombinedAnalysis" is applied, and the method's name implies it is taken
        // out of the pending slot.
        var pending = _nav.ConsumePendingProductSelection();
        if (pending?.TargetPage == "CombinedAnalysis")
        {
            SelectProductByCarrier(pending.ProductId);
        }

        // A DispatcherTimer raises Tick on the UI thread. Each tick runs a silent refresh, and
        // _isRefreshing drops a tick that arrives while a refresh is still running.
        _autoRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(60),
        };
        _autoRefreshTimer.Tick += async (_, _) => await RefreshAsync(silent: true);
        _autoRefreshTimer.Start();
    }

    /// <summary>
    /// Other pages' selections arrive through the same channel, so anything not addressed to this
    /// page is ignored.
    /// </summary>
    private void OnProductSelected(AnalysisPageSelection selection)
    {
        if (selection.TargetPage != "CombinedAnalysis") return;
        SelectProductByCarrier(selection.ProductId);
    }

    /// <summary>
    /// Queues the work on the dispatcher and polls up to 30 times at 100 ms (about three seconds)
    /// while Products is still empty. If the id is not in the filtered list, it switches to the
    /// first sector filter. If that sector lacks the product too, the match is null and the current
    /// selection stays. A null or empty id does nothing, and ids are compared case-insensitively.
    /// </summary>
    private void SelectProductByCarrier(string? productId)
    {
        if (string.IsNullOrEmpty(productId)) return;

        Application.Current!.Dispatcher.InvokeAsync(async () =>
        {
            // Wait for Products to load (max ~3s) in case this was invoked
            // before LoadProductsAsync completed
            for (int i = 0; i < 30 && Products.Count == 0; i++) await Task.Delay(100);

            // If product is not found in current sector filter, switch to the first
            // sector before resolving.
            if (!Products.Any(p => p.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase)))
            {
                var containing = SectorFilters.FirstOrDefault();
                // Setting the filter runs ApplySectorFilterToProducts with auto-select on, which
                // can select Products[0] and start a load before the match below selects the
                // requested product and starts a newer load.
                if (containing != null && !ReferenceEquals(SelectedSectorFilter, containing))
                    SelectedSectorFilter = containing;
            }
            var match = Products.FirstOrDefault(p => p.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase));
            if (match != null) SelectedProduct = match;
        });
    }

    /// <summary>
    /// Loads filters for the "Options" scope. On the dispatcher it replaces SectorFilters and
    /// selects the first one, and that setter applies the filter. If products have not arrived yet,
    /// the filter step returns early and LoadProductsAsync applies it later. A failure is only
    /// logged.
    /// </summary>
    private async Task LoadSectorFiltersAsync()
    {
        try
        {
            var items = await Futures.Module.Shared.Helpers.SectorFilterHelper.LoadAsync(_sectorService, "Options");
            await Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                SectorFilters.Clear();
                foreach (var i in items) SectorFilters.Add(i);
                // Default to the first available sector.
                SelectedSectorFilter = SectorFilters.FirstOrDefault();
            });
        }
        catch (Exception ex) { _logger.LogError(ex, "LoadSectorFilters error: " + ex.Message); }
    }

    /// <summary>
    /// 按当前板块筛选 <see cref="Products"/>，并用 <see cref="_allProducts"/> 保留全量数据。
    /// 板块列表为空（警告）时不过滤，避免把所有品种清空。
    /// </summary>
    private void ApplySectorFilterToProducts(bool autoSelect)
    {
        // Without this early return, a sector chosen before products load would find no matches,
        // clear the selection and show the empty-sector status for a sector that simply has not
        // been matched yet.
        if (_allProducts.Count == 0) return;

        var sector = _selectedSectorFilter;
        HashSet<string>? codes = sector?.BaseCodes;

        // A null filter or an empty code set shows every product. Otherwise a product stays only
        // when its ProductId is in BaseCodes, using that set's own comparer.
        var filtered = codes == null || codes.Count == 0
            ? _allProducts
            : _allProducts.Where(p => codes.Contains(p.ProductId)).ToList();

        // Recorded so that auto-select can keep the current product when the new list still
        // contains the same id.
        var previous = _selectedProduct?.ProductId;
        Products.Clear();
        foreach (var p in filtered) Products.Add(p);

        // Writes the backing fields directly and raises their changes, so the setters' load side
        // effects do not run for a null selection. Months, Greek rows and the chart are then
        // cleared.
        if (Products.Count == 0)
        {
            _selectedProduct = null;
            RaisePropertyChanged(nameof(SelectedProduct));
            // Clear dependent data so chart/greeks/panels don't show stale products.
            ContractMonths.Clear();
            _selectedContractMonth = null;
            RaisePropertyChanged(nameof(SelectedContractMonth));
            GreekRows.Clear();
            ChartSeries = Array.Empty<ISeries>();
            StatusText = "该板块暂无品种";
            return;
        }

        // Callers that reload products pass false and pick a product themselves. A sector change
        // passes true: it keeps the previous product if present, otherwise it selects the first,
        // which starts a load through the setter.
        if (!autoSelect) return;
        if (previous != null && Products.Any(p => p.ProductId == previous)) return;
        SelectedProduct = Products[0];
    }

    /// <summary>
    /// Builds the display items off the UI thread from (productId, exchangeId) pairs. On the
    /// dispatcher it replaces _allProducts and refilters without auto-select. A failure is logged
    /// and shown in StatusText, and the product list stays empty.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        try
        {
            var list = await _greekService.GetOptionProductsAsync();
            // list is (productId, exchangeId) tuples
            var allProducts = new List<ProductDisplayItem>();
            foreach (var (prodId, exchId) in list)
            {
                allProducts.Add(new ProductDisplayItem
                {
                    ProductId = prodId,
                    DisplayName = ProductChineseName.GetShortDisplayLabel(prodId),
                    ExchangeId = exchId
                });
            }

            await Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                _allProducts.Clear();
                _allProducts.AddRange(allProducts);
                ApplySectorFilterToProducts(autoSelect: false);
                // Runs only when nothing is selected yet, so a product chosen meanwhile (for
                // example, through a navigation hand-off) is kept. The last remembered id is
                // matched case-insensitively, and the first product is the fallback.
                if (SelectedProduct == null && Products.Count > 0)
                {
                    var productToSelect = !string.IsNullOrEmpty(_lastSelectedProductId)
                        ? Products.FirstOrDefault(p => p.ProductId.Equals(_lastSelectedProductId, StringComparison.OrdinalIgnoreCase))
                        : null;
                    SelectedProduct = productToSelect ?? Products[0];
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadProducts error: " + ex.Message);
            StatusText = "加载品种失败: " + ex.Message;
        }
    }

    /// <summary>
    /// Captures the product id before any await and compares it again when the months arrive. This
    /// keeps a slow answer for an older product from overwriting the months of the current one. It
    /// always finishes by awaiting LoadDataAsync, which then reads whatever month selection this
    /// method left.
    /// </summary>
    private async Task LoadMonthsAndDataAsync()
    {
        var productId = _selectedProduct?.ProductId;
        if (string.IsNullOrEmpty(productId)) return;

        try
        {
            // Each returned month becomes a ContractMonthItem that keeps the month code and
            // display name.
            var months = await _greekService.GetContractMonthsAsync(productId);
            // A product chosen meanwhile has started its own load, so this one's months are stale.
            if (productId != _selectedProduct?.ProductId) return;
            await Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                ContractMonths.Clear();
                foreach (var m in months)
                    ContractMonths.Add(new ContractMonthItem { MonthCode = m.MonthCode, DisplayName = m.DisplayName });
                if (ContractMonths.Count > 0)
                {
                    // Preserve the currently selected month if it still exists for this product;
                    // only fall back to the first contract when there's no prior selection
                    // or the month is no longer available.
                    var currentCode = _selectedContractMonth?.MonthCode;
                    // Keeps the previous month code when the new product also lists it, and
                    // otherwise falls back to the first month. Example: code X is selected and the
                    // new product's months include X, so X stays; if they do not, the first listed
                    // month is chosen.
                    _selectedContractMonth = !string.IsNullOrEmpty(currentCode)
                        ? ContractMonths.FirstOrDefault(cm => cm.MonthCode == currentCode)
                        : null;
                    _selectedContractMonth ??= ContractMonths[0];
                    // The backing field is assigned and then raised by hand, so the setter's
                    // LoadDataAsync does not start in addition to the one at the end of this
                    // method.
                    RaisePropertyChanged(nameof(SelectedContractMonth));
                }
                else
                {
                    _selectedContractMonth = null;
                    RaisePropertyChanged(nameof(SelectedContractMonth));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadMonths error: " + ex.Message);
            // If another product was chosen while the query failed, its own load owns the month
            // list, so nothing is cleared here.
            if (productId != _selectedProduct?.ProductId) return;
            await Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                ContractMonths.Clear();
                _selectedContractMonth = null;
                RaisePropertyChanged(nameof(SelectedContractMonth));
            });
        }

        // This still runs when the month query failed, then with no month selected.
        await LoadDataAsync();
    }

    /// <summary>
    /// _volData feeds the IV properties. _lastCondition is written by BuildSuggestion and passed to
    /// the strategy matcher when a plan is generated.
    /// </summary>
    private VolRegimeData? _volData;
    private MarketCondition? _lastCondition;

    /// <summary>
    /// Fetches exposure for the selected month and then starts the other analyses at once, three of
    /// which use the underlying price from that exposure result. It builds the suggestion and
    /// publishes everything in one dispatcher block. Two version checks drop stale results: one
    /// after the exposure call and one after the slowest service. IsLoading is cleared only by the
    /// newest load.
    /// </summary>
    private async Task LoadDataAsync()
    {
        var productId = _selectedProduct?.ProductId;
        if (string.IsNullOrEmpty(productId)) return;

        // A load started after this one makes this one's results stale.
        int version = ++_loadVersion;
        IsLoading = true;
        StatusText = "正在分析 " + productId + " ...";
        try
        {
            // A null month is passed through as-is, which is what happens when the month query
            // failed or returned nothing.
            var contractMonth = SelectedContractMonth?.MonthCode;
            var data = await _greekService.GetGreekExposureAsync(productId, contractMonth);
            if (version != _loadVersion) return;
            // Stored before the other services finish, so plan generation during this window
            // already sees the new exposure data.
            _data = data;

            // Every task is started before any is awaited, so the services run concurrently
            // instead of one after another.
            var pcrTask = _greekService.GetPcrAsync(productId);
            var volTask = _greekService.GetVolRegimeAsync(productId);
            var capFlowTask = _greekService.GetCapitalFlowAsync(productId);
            var hedgeTask = _greekService.GetFuturesHedgingNoteAsync(productId, contractMonth);
            var oiTask = _greekService.GetOiChangeSignalsAsync(productId);
            var rankingTask = _rankingAnalysisService.AnalyzeAsync(productId);
            var termStructTask = _termStructureService.AnalyzeAsync(productId);
            var warehouseTask = _warehouseReceiptService.GetAnalysisAsync(productId);
            var spreadTask = _spreadAnalysisService.GetSignalAsync(productId);
            var macroTask = _macroCalendarService.GetProductSummaryAsync(productId);
            var spotTask = _spotBasisService.GetAnalysisNoteAsync(productId, data.UnderlyingPrice);
            var seatTrendTask = _seatTrendService.GetTrendSignalAsync(productId);
            var volCloudTask = _volCloudService.GetCloudForProductAsync(productId);
            var srTask = _srService.GetSupportResistanceAsync(productId, data.UnderlyingPrice);
            var midTermTask = _midTermService.GetSignalAsync(productId, data.UnderlyingPrice);

            // If any of these tasks faults, WhenAll rethrows and the whole load ends in the outer
            // catch. The previous screen contents then stay in place. The support/resistance and
            // mid-term tasks are left out, as each is awaited below in its own fallback catch.
            await Task.WhenAll(pcrTask, volTask, capFlowTask, hedgeTask, oiTask, rankingTask, termStructTask, warehouseTask, spreadTask, macroTask, spotTask, seatTrendTask, volCloudTask);

            var pcr = await pcrTask;
            var volData = await volTask;
            var capFlow = await capFlowTask;
            var hedgeNote = await hedgeTask;
            var oiSignals = await oiTask;
            var rankingData = await rankingTask;
            var termStructure = await termStructTask;
            var warehouseNote = await warehouseTask;
            var spreadSignal = await spreadTask;
            var macroNote = await macroTask;
            var spotNote = await spotTask;
            var seatTrendSignal = await seatTrendTask;
            var volCloudProduct = await volCloudTask;
            SupportResistanceResult? supportResistance = null;
            // A result with HasData false is treated as absent. BuildSuggestion then falls back
            // from ATR-based levels to fixed percentages, and AssessEntryTiming skips its ATR
            // distance test.
            try { var r = await srTask; supportResistance = r is { HasData: true } ? await srTask : null; }
            catch (Exception ex) { _logger.LogWarning(ex, "ATR数据获取失败: " + ex.Message); }

            MidTermSignal? midTermSignal = null;
            try { midTermSignal = await midTermTask; }
            catch (Exception ex) { _logger.LogWarning(ex, "中线信号获取失败: " + ex.Message); }

            // The second check, after the slowest service has returned, so a product or month
            // change during the fan-out discards this whole result.
            if (version != _loadVersion) return;
            var suggestion = BuildSuggestion(data, pcr, volData, capFlow, hedgeNote, oiSignals, rankingData, termStructure, warehouseNote, spreadSignal, macroNote, spotNote, seatTrendSignal, volCloudProduct, supportResistance, midTermSignal);

            await Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                GreekRows.Clear();
                foreach (var row in data.Rows) GreekRows.Add(row);
                UnderlyingPrice = data.UnderlyingPrice;
                // Assigned here, on the dispatcher, together with the raises below, so the IV
                // properties never read a half-updated state.
                _volData = volData;

                NetGEX = data.TotalNetGEX;
                NetDEX = data.TotalNetDEX;
                NetTEX = data.TotalNetTEX;
                NetVEX = data.TotalNetVEX;
                RaisePropertyChanged(nameof(NetGEXText));
                RaisePropertyChanged(nameof(NetDEXText));
                RaisePropertyChanged(nameof(NetTEXText));
                RaisePropertyChanged(nameof(NetVEXText));
                RaisePropertyChanged(nameof(NetGEXColor));
                RaisePropertyChanged(nameof(NetDEXColor));
                RaisePropertyChanged(nameof(NetTEXColor));
                RaisePropertyChanged(nameof(NetVEXColor));
                RaisePropertyChanged(nameof(HasIvPercentile));
                RaisePropertyChanged(nameof(IvPercentileValue));
                RaisePropertyChanged(nameof(IvPercentileText));
                RaisePropertyChanged(nameof(IvBarColor));

                // Must come before the strategy selection below. Selecting a strategy generates a
                // plan and reads _suggestion.FuturesDirection, so the new suggestion has to be in
                // place first.
                Suggestion = suggestion;
                RaiseAllSuggestionProperties();

                // Populate best strategies (prioritize quadrant strategies)
                BestStrategies.Clear();
                foreach (var s in Suggestion.BestStrategies)
                    BestStrategies.Add(s);
                // BuildSuggestion puts quadrant strategies first in the list, so when any exists,
                // firstQuadrant is the same item as BestStrategies[0]. An empty list leaves the
                // previous selection and plan in place.
                if (BestStrategies.Count > 0)
                {
                    var firstQuadrant = BestStrategies.FirstOrDefault(s => s.IsQuadrantStrategy);
                    SelectedStrategy = firstQuadrant ?? BestStrategies[0];
                }

                // Rebuilt from the same data that filled GreekRows. RebuildChart returns without
                // change when there are no rows.
                RebuildChart(data);

                var name = _selectedProduct?.DisplayName ?? "";
                TitleText = "期权研判 - " + name;
                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                // Example: 25 rows with totals 1500 and -300 give "25 个行权价 | GEX: 1,500 DEX: -300"
                // under the current culture's number format.
                StatusText = $"分析完成 | {data.Rows.Count} 个行权价 | GEX: {data.TotalNetGEX:N0} DEX: {data.TotalNetDEX:N0}";
            });
        }
        catch (Exception ex)
        {
            StatusText = "错误: " + ex.Message;
            _logger.LogError(ex, $"Load error: {ex}");
        }
        finally { if (version == _loadVersion) IsLoading = false; }
    }

    /// <summary>
    /// Raises PropertyChanged for every suggestion-backed property so XAML (which binds to
    /// indirection properties like <see cref="SuggestionDirection"/> rather than the nested
    /// <c>Suggestion.X</c> path) refreshes when a new <see cref="Suggestion"/> instance is assigned.
    /// </summary>
    private void RaiseAllSuggestionProperties()
    {
        // Any new property that reads _suggestion must be added to this list, or it will keep
        // showing the previous analysis after each load.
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

        RaisePropertyChanged(nameof(SuggestionPcrNote));
        RaisePropertyChanged(nameof(SuggestionFuturesHedgingNote));
        RaisePropertyChanged(nameof(SuggestionCapitalFlowNote));
        RaisePropertyChanged(nameof(SuggestionVolRegimeNote));
        RaisePropertyChanged(nameof(SuggestionOiChangeSignals));
        RaisePropertyChanged(nameof(SuggestionRankingNote));
        RaisePropertyChanged(nameof(SuggestionMultiAnalysisNote));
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

        RaisePropertyChanged(nameof(SuggestionFuturesDirection));
        RaisePropertyChanged(nameof(SuggestionFuturesConfidence));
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
        RaisePropertyChanged(nameof(SuggestionCrossInterpretationNote));
        RaisePropertyChanged(nameof(SuggestionCrossQuadrantExplanation));
        RaisePropertyChanged(nameof(SuggestionCrossQuadrantStrategyNames));
        RaisePropertyChanged(nameof(FuturesDirectionColor));

        RaisePropertyChanged(nameof(SuggestionEntryTimingScore));
        RaisePropertyChanged(nameof(SuggestionEntryTimingNote));
        RaisePropertyChanged(nameof(SuggestionFuturesEntryTimingScore));
        RaisePropertyChanged(nameof(SuggestionFuturesEntryTimingNote));
        RaisePropertyChanged(nameof(SuggestionOptionsEntryTimingScore));
        RaisePropertyChanged(nameof(SuggestionOptionsEntryTimingNote));
        RaisePropertyChanged(nameof(IsChaseWarning));
        RaisePropertyChanged(nameof(ChaseWarningText));
        RaisePropertyChanged(nameof(EntryTimingScoreColor));
        RaisePropertyChanged(nameof(EntryTimingScoreIcon));
    }

    /// <summary>
    /// Looks the ids up in the OptionsStrategy.All catalogue. The output follows catalogue order,
    /// not the order of the ids, and ids missing from the catalogue are dropped. Example: ids {40,
    /// 1} give "#1 name  |  #40 name" when the catalogue lists id 1 first.
    /// </summary>
    private static string GetStrategyNamesByIds(List<int> ids)
    {
        if (ids.Count == 0) return "";
        var names = OptionsStrategy.All
            .Where(s => ids.Contains(s.Id))
            .Select(s => $"#{s.Id} {s.Name}")
            .ToList();
        return string.Join("  |  ", names);
    }

    /// <summary>
    /// Builds the reasoning text step by step while filling the suggestion. The options direction
    /// comes from votes on GEX sign, DEX sign, PCR, capital flow and ranking. The volatility steps
    /// only write notes and VolCloudSignal and add no options votes. A separate tally of
    /// futures-side inputs sets the futures direction, and the two directions together choose the
    /// quadrant strategies, which go first in BestStrategies. Entry timing and the plain-language
    /// text are added last. Apart from setting _lastCondition it touches no view-model state.
    /// </summary>
    private CombinedSuggestion BuildSuggestion(GreekExposureData data, PcrData pcrData, VolRegimeData volData, CapitalFlowData capFlow, string? hedgeNote, string oiSignals, RankingAnalysisData rankingData, TermStructureData? termStructure, string? warehouseNote, SpreadSignal? spreadSignal, string? macroNote, string? spotNote, SeatTrendSignal? seatTrendSignal, VolatilityCloudProduct? volCloudProduct = null, SupportResistanceResult? supportResistance = null, MidTermSignal? midTermSignal = null)
    {
        string futuresDirection;
        var suggestion = new CombinedSuggestion();
        // These notes are copied through with null replaced by an empty string, so the bound text
        // never shows null.
        suggestion.MidTermSignal = midTermSignal;
        suggestion.FuturesHedgingNote = hedgeNote ?? "";
        suggestion.TermStructureNote = termStructure?.Note ?? "";
        suggestion.WarehouseReceiptNote = warehouseNote ?? "";
        suggestion.SpreadAnalysisNote = spreadSignal?.Note ?? "";
        suggestion.MacroCalendarNote = macroNote ?? "";
        suggestion.SpotBasisNote = spotNote ?? "";
        suggestion.SeatTrendNote = seatTrendSignal?.Note ?? "";

        var reasoningParts = new List<string>();
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   中线方向 (1-4周定方向)           ║");
        reasoningParts.Add("╚════════════════════════════════════╝");
        // The mid-term block opens the reasoning text. A null signal, meaning its service threw,
        // is reported as a failed calculation and nothing more.
        if (midTermSignal != null)
        {
            reasoningParts.Add("• " + midTermSignal.Note);
            foreach (var d in midTermSignal.Dimensions)
                reasoningParts.Add($"   ├ {d.Name}: {d.Detail}{(d.Signal > 0 ? " ✓多" : d.Signal < 0 ? " ✓空" : "")}");
        }
        else
        {
            reasoningParts.Add("• 中线信号计算失败，以短线信号为准");
        }
        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第一步：Greeks仪表盘    ║");
        reasoningParts.Add("╚════════════════════════════════════╝");
        reasoningParts.Add($"• 净GEX = {data.TotalNetGEX:N0} → {(data.TotalNetGEX > 0 ? "正Gamma，做市商倾向于稳定价格" : (data.TotalNetGEX < 0 ? "负Gamma，做市商可能加剧波动" : "中性"))}");
        reasoningParts.Add($"• 净DEX = {data.TotalNetDEX:N0} → {(data.TotalNetDEX > 0 ? "Delta偏多，期权整体看多" : (data.TotalNetDEX < 0 ? "Delta偏空，期权整体看空" : "中性"))}");
        reasoningParts.Add($"• 净TEX = {data.TotalNetTEX:N0} → {(data.TotalNetTEX < 0 ? "Theta为负，买方承受时间价值流失" : (data.TotalNetTEX > 0 ? "Theta为正，卖方收获时间价值" : "中性"))}");
        reasoningParts.Add($"• 净VEX = {data.TotalNetVEX:N0} → {(data.TotalNetVEX > 0 ? "Vega偏多，隐含波动率上升有利" : (data.TotalNetVEX < 0 ? "Vega偏空，隐含波动率下降有利" : "中性"))}");

        // Two of the five possible options votes. A positive total adds a bullish vote and a
        // negative total a bearish one, and zero adds neither. Example: GEX 1200 and DEX -300 give
        // one of each.
        int optBullish = 0, optBearish = 0;
        if (data.TotalNetGEX > 0) optBullish++; else if (data.TotalNetGEX < 0) optBearish++;
        if (data.TotalNetDEX > 0) optBullish++; else if (data.TotalNetDEX < 0) optBearish++;

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第二步：暴露分析 — 关键行权价    ║");
        reasoningParts.Add("╚════════════════════════════════════╝");

        // Find max absolute GEX strike
        suggestion.EntryZone = "";
        suggestion.StopLoss = "";
        suggestion.TakeProfit = "";
        // The strict > means the first row wins a tie. If there are no rows, or every row's GEX is
        // zero, the strike stays null, and the entry-zone block below is skipped, leaving
        // EntryZone, StopLoss and TakeProfit as empty strings.
        decimal? maxAbsGexStrike = null;
        decimal maxAbsGex = 0;
        foreach (var row in data.Rows)
        {
            var absGex = Math.Abs(row.NetGEX);
            if (absGex > maxAbsGex) { maxAbsGex = absGex; maxAbsGexStrike = row.StrikePrice; }
        }

        // Build zone lists
        var posZonesList = data.PositiveZones.OrderByDescending(z => z.NetExposure).ToList();
        var negZonesList = data.NegativeZones.OrderBy(z => z.NetExposure).ToList();

        // Positive GEX zones
        if (posZonesList.Count > 0)
        {
            reasoningParts.Add("正Gamma集中区（价格吸引位）:");
            foreach (var z in posZonesList.Take(3))
                reasoningParts.Add($"  ∙ {z.StrikePrice:F2} — 净GEX {z.NetExposure:N0}");
        }
        if (negZonesList.Count > 0)
        {
            reasoningParts.Add("负Gamma集中区（价格排斥位）:");
            foreach (var z in negZonesList.Take(3))
                reasoningParts.Add($"  ∙ {z.StrikePrice:F2} — 净GEX {z.NetExposure:N0}");
        }

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第三步：PCR 持仓/成交量验证       ║");
        reasoningParts.Add("╚════════════════════════════════════╝");

        suggestion.PcrVolume = pcrData.PcrVolume;
        suggestion.PcrOI = pcrData.PcrOI;

        // Both ratios must be positive for the analysis to run, and both must agree for a vote.
        // Example: volume 0.6 with OI 0.75 is bullish, and volume 0.6 with OI 0.9 is neutral.
        // Volume 1.4 with OI 1.25 is bearish.
        if (pcrData.PcrVolume > 0 && pcrData.PcrOI > 0)
        {
            var pcrNote = $"成交量PCR={pcrData.PcrVolume:F2} | 持仓PCR={pcrData.PcrOI:F2}";
            if (pcrData.PcrVolume < 0.7m && pcrData.PcrOI < 0.8m)
            { pcrNote += " → 看涨期权成交/持仓占优，市场情绪偏多 ✓"; optBullish++; }
            else if (pcrData.PcrVolume > 1.3m && pcrData.PcrOI > 1.2m)
            { pcrNote += " → 看跌期权成交/持仓占优，市场情绪偏空 ✓"; optBearish++; }
            else
            { pcrNote += " → PCR处于正常范围，情绪中性"; }

            reasoningParts.Add($"• 看涨Call: 成交量 {pcrData.CallVolume:N0} | 持仓量 {pcrData.CallOI:N0}");
            reasoningParts.Add($"• 看跌Put:  成交量 {pcrData.PutVolume:N0} | 持仓量 {pcrData.PutOI:N0}");
            reasoningParts.Add($"• {pcrNote}");
            suggestion.PcrNote = pcrNote;
        }
        else
        {
            var noPcrNote = "PCR数据不足，暂无法分析情绪";
            reasoningParts.Add($"• {noPcrNote}");
            suggestion.PcrNote = noPcrNote;
        }

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第四步：资金流向估算               ║");
        reasoningParts.Add("╚════════════════════════════════════╝");

        // The call share decides the vote: above 65% it is bullish and below 35% bearish. Example:
        // calls 700 and puts 300 give 70.0% and a bullish vote. The 50 fallback covers a zero
        // total.
        if (capFlow.CallAmount > 0 || capFlow.PutAmount > 0)
        {
            var totalCapital = capFlow.CallAmount + capFlow.PutAmount;
            var callPct = totalCapital > 0 ? capFlow.CallAmount / totalCapital * 100 : 50;
            var capNote = $"看涨资金 {capFlow.CallAmount:N0} | 看跌资金 {capFlow.PutAmount:N0} | Call占比 {callPct:F1}%";
            if (callPct > 65) { capNote += " → 资金明显偏向看涨 ✓"; optBullish++; }
            else if (callPct < 35) { capNote += " → 资金明显偏向看跌 ✓"; optBearish++; }
            else { capNote += " → 资金分布均衡，无明显偏向"; }
            reasoningParts.Add($"• {capNote}");
            suggestion.CapitalFlowNote = capNote;
        }
        else
        {
            var noCap = "资金流向数据不足";
            reasoningParts.Add($"• {noCap}");
            suggestion.CapitalFlowNote = noCap;
        }

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第五步：波动率状态评估              ║");
        reasoningParts.Add("╚════════════════════════════════════╝");

        var volCloudNote = "";

        // Only the first month of the cloud is used. The ATM value is the cell labelled "50", and
        // the average ΔIV is taken over cells that have one, or is 0 when none do. A ±0.05 band
        // sets the trend label, while the signal uses ±3 for skew, ±1 for ΔIV and OI-change cell
        // counts. Example: skew 4, average ΔIV 1.2, and five cells above +1000 against one below
        // -1000 give a signal of +3.
        if (volCloudProduct != null && volCloudProduct.Months.Count > 0)
        {
            var firstMonth = volCloudProduct.Months[0];
            var atm50 = firstMonth.Cells.FirstOrDefault(c => c.Label == "50");
            var avgDeltaIv = firstMonth.Cells.Where(c => c.DeltaIv != null).Select(c => c.DeltaIv!.Value).DefaultIfEmpty(0).Average();
            var volDir = avgDeltaIv > 0.05m ? "☁ 云图显示板块IV整体上升 (升波)" :
                         avgDeltaIv < -0.05m ? "☁ 云图显示板块IV整体下降 (降波)" :
                         "☁ 云图显示板块IV整体平稳";
            volCloudNote = $"ATM IV={atm50?.IvToday:F2}% | ΔIV={avgDeltaIv:F2}% | Skew={firstMonth.Skew:F2} | {volDir}";
            suggestion.VolCloudIv50 = atm50?.IvToday;
            suggestion.VolCloudSkew = firstMonth.Skew;
            suggestion.VolCloudIvTrend = avgDeltaIv > 0.05m ? "升波" : avgDeltaIv < -0.05m ? "降波" : "中性";

            int volSignal = 0;
            if (firstMonth.Skew != null)
            {
                if (firstMonth.Skew > 3m) { volSignal++; reasoningParts.Add($"  ☁ Skew偏大(20P>20C)，Put IV溢价，市场避险偏多"); }
                else if (firstMonth.Skew < -3m) { volSignal--; reasoningParts.Add($"  ☁ Skew偏小(20C>20P)，Call IV溢价，市场乐观偏空"); }
            }
            if (avgDeltaIv > 1m) { volSignal++; reasoningParts.Add($"  ☁ IV普遍上升，关注波动率放大的方向性机会"); }
            else if (avgDeltaIv < -1m) { volSignal--; reasoningParts.Add($"  ☁ IV普遍下降，卖方策略占优，但注意均值回归"); }

            int oiIncreaseSum = firstMonth.Cells.Count(c => c.OpenInterestChange > 1000);
            int oiDecreaseSum = firstMonth.Cells.Count(c => c.OpenInterestChange < -1000);
            // An OI side needs a lead of more than two cells. Four increases against two decreases
            // count as neutral, and five against two count.
            if (oiIncreaseSum > oiDecreaseSum + 2) { volSignal++; reasoningParts.Add($"  ☁ 多个月份OI增仓明显，资金流入信号"); }
            else if (oiDecreaseSum > oiIncreaseSum + 2) { volSignal--; reasoningParts.Add($"  ☁ 多个月份OI减仓明显，资金流出信号"); }

            suggestion.VolCloudSignal = volSignal;
            reasoningParts.Add($"  ☁ 波动率云共振信号: {(volSignal > 0 ? $"偏多(+{volSignal})" : volSignal < 0 ? $"偏空({volSignal})" : "中性(0)")}");
        }
        else
        {
            volCloudNote = "波动率云图数据不足（该品种可能无活跃期权市场）";
        }
        // Set on both branches, so a product without cloud data shows the shortage text instead of
        // the previous product's note.
        suggestion.VolCloudNote = volCloudNote;

        if (volData.CurrentIv != null)
        {
            var volNote = $"当前IV={volData.CurrentIv:P2} | 近30日百分位={volData.IvPercentile:F0}% → {volData.Regime}";
            reasoningParts.Add($"• {volNote}");
            if (volData.IvPercentile > 80) reasoningParts.Add($"  → IV处于高位区，卖方策略(卖出期权)有利，注意波动率回归风险");
            else if (volData.IvPercentile < 20) reasoningParts.Add($"  → IV处于低位区，买方策略(买入期权)有利，等待波动率爆发");
            else reasoningParts.Add($"  → IV处于中等水平，双卖/双买均可，需结合方向判断");
            // The cloud line joins the IV block only when IV data exists and the cloud note is not
            // the shortage text.
            if (!string.IsNullOrEmpty(volCloudNote) && !volCloudNote.Contains("数据不足"))
            { reasoningParts.Add($"  ☁ {volCloudNote}"); }
            suggestion.VolRegimeNote = volNote;
        }
        else
        {
            var noVol = "波动率数据不足";
            reasoningParts.Add($"• {noVol}");
            suggestion.VolRegimeNote = noVol;
        }

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第六步：会员持仓排名分析             ║");
        reasoningParts.Add("╚════════════════════════════════════╝");

        // Only a sentiment score of at least 3 in magnitude casts a vote. A score of 1 or 2 in
        // either direction changes only the label. The concentration and net-change lines add text
        // and no votes.
        if (rankingData.HasData)
        {
            var rankingLabel = rankingData.SummaryNote;
            if (rankingData.NetSentimentScore >= 3) { rankingLabel += " → 多头信号强 ✓"; optBullish++; }
            else if (rankingData.NetSentimentScore <= -3) { rankingLabel += " → 空头信号强 ✓"; optBearish++; }
            else if (rankingData.NetSentimentScore >= 1) rankingLabel += " → 略偏多";
            else if (rankingData.NetSentimentScore <= -1) rankingLabel += " → 略偏空";
            else rankingLabel += " → 中性";
            reasoningParts.Add($"• {rankingLabel}");
            if (rankingData.LongConcentration > 50)
                reasoningParts.Add($"  → 多头集中度 {rankingData.LongConcentration:F1}%，需警惕集中离场风险");
            if (rankingData.ShortConcentration > 50)
                reasoningParts.Add($"  → 空头集中度 {rankingData.ShortConcentration:F1}%，需关注空头回补可能");
            if (rankingData.NetPositionChange > 0)
                reasoningParts.Add($"  → 净多增加 {rankingData.NetPositionChange:N0}，多头力道增强");
            else if (rankingData.NetPositionChange < 0)
                reasoningParts.Add($"  → 净空增加 {Math.Abs(rankingData.NetPositionChange):N0}，空头施压加重");
            suggestion.RankingNote = rankingLabel;
        }
        else
        {
            var noRanking = "暂无持仓排名数据";
            reasoningParts.Add($"• {noRanking}");
            suggestion.RankingNote = noRanking;
        }

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第七步：期权持仓变化趋势(OI信号)    ║");
        reasoningParts.Add("╚════════════════════════════════════╝");
        reasoningParts.Add($"• {oiSignals}");
        suggestion.OiChangeSignals = oiSignals;

        // ====== STEP 8: Combined Verdict ======
        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第八步：多维交叉验证结论            ║");
        reasoningParts.Add("╚════════════════════════════════════╝");

        // Both totals equal the options tallies, so each side holds at most five votes. More
        // bullish votes give 看多 and more bearish votes give 看空. A tie with votes on both sides
        // gives 震荡, and 0 against 0 gives 观望. Example: 2 against 2 gives 震荡.
        int optNet = optBullish - optBearish;
        int totalBullishSignals = optBullish;
        int totalBearishSignals = optBearish;

        if (totalBullishSignals > totalBearishSignals)
        {
            suggestion.Direction = "看多";
            reasoningParts.Add($"• Greeks方向: {(optNet > 0 ? "看多" : (optNet < 0 ? "看空" : "中性"))}");
            reasoningParts.Add($"• PCR/资金/情绪验证: 偏多信号占优 ({totalBullishSignals}多 vs {totalBearishSignals}空)");
            reasoningParts.Add("→ 综合判断: 看多 ✓");
        }
        else if (totalBearishSignals > totalBullishSignals)
        {
            suggestion.Direction = "看空";
            reasoningParts.Add($"• Greeks方向: {(optNet > 0 ? "看多" : (optNet < 0 ? "看空" : "中性"))}");
            reasoningParts.Add($"• PCR/资金/情绪验证: 偏空信号占优 ({totalBearishSignals}空 vs {totalBullishSignals}多)");
            reasoningParts.Add("→ 综合判断: 看空 ✓");
        }
        else if (totalBullishSignals > 0 && totalBearishSignals > 0)
        {
            suggestion.Direction = "震荡";
            reasoningParts.Add($"• 多空信号交织: 偏多={totalBullishSignals} | 偏空={totalBearishSignals}");
            reasoningParts.Add("→ 综合判断: 震荡，建议区间策略或观望");
        }
        else
        {
            suggestion.Direction = "观望";
            reasoningParts.Add("• 所有维度均为中性或数据不足");
            reasoningParts.Add("→ 综合判断: 观望，等待明确信号");
        }

        // Entry zones
        // 止损/止盈优先用GEX zone，无可用价格时回退到ATR自适应，ATR缺失时回退到固定百分比
        if (maxAbsGexStrike.HasValue)
        {
            var atr = supportResistance is { Atr14: > 0 } ? supportResistance.Atr14 : 0m;
            var up = data.UnderlyingPrice;
            if (suggestion.Direction == "看多")
            {
                var pz = posZonesList.FirstOrDefault();
                var nz = negZonesList.FirstOrDefault();
                suggestion.EntryZone = $"当前价 {up:F2} 附近";
                suggestion.StopLoss = nz != null && nz.StrikePrice > 0
                    ? $"跌破 {nz.StrikePrice:F2} 止损"
                    : (atr > 0 ? $"{up - 2m * atr:F2} (ATR自适应 -2×ATR={2m * atr:F2})" : $"{up * 0.98m:F2} (约-2%)");
                suggestion.TakeProfit = pz != null && pz.StrikePrice > 0
                    ? $"目标 {pz.StrikePrice:F2}"
                    : (atr > 0 ? $"{up + 3m * atr:F2} (ATR自适应 +3×ATR={3m * atr:F2})" : $"{up * 1.03m:F2} (约+3%)");
            }
            else if (suggestion.Direction == "看空")
            {
                var nz = negZonesList.FirstOrDefault();
                var pz = posZonesList.FirstOrDefault();
                suggestion.EntryZone = $"跌破 {up:F2} 确认";
                suggestion.StopLoss = pz != null && pz.StrikePrice > 0
                    ? $"涨破 {pz.StrikePrice:F2} 止损"
                    : (atr > 0 ? $"{up + 2m * atr:F2} (ATR自适应 +2×ATR={2m * atr:F2})" : $"{up * 1.02m:F2} (约+2%)");
                suggestion.TakeProfit = nz != null && nz.StrikePrice > 0
                    ? $"目标 {nz.StrikePrice:F2}"
                    : (atr > 0 ? $"{up - 3m * atr:F2} (ATR自适应 -3×ATR={3m * atr:F2})" : $"{up * 0.97m:F2} (约-3%)");
            }
            else
            {
                suggestion.EntryZone = atr > 0
                    ? $"区间 {up - atr:F2} ~ {up + atr:F2} (±1×ATR={atr:F2})"
                    : $"区间 {up * 0.99m:F2} ~ {up * 1.01m:F2}";
                suggestion.StopLoss = atr > 0
                    ? $"{up - 2m * atr:F2} 或 {up + 2m * atr:F2} 突破 (±2×ATR)"
                    : $"{up * 0.97m:F2} 或 {up * 1.03m:F2} 突破";
                suggestion.TakeProfit = "短线获利了结";
            }
        }

        // Confidence
        var strongSignalCount = Math.Abs(optNet) + Math.Abs(totalBullishSignals - totalBearishSignals)
            + ((optNet > 0 && totalBullishSignals > totalBearishSignals) || (optNet < 0 && totalBearishSignals > totalBullishSignals) ? 1 : 0);
        suggestion.Confidence = strongSignalCount >= 4 && Math.Abs(data.TotalNetGEX) > 500
            ? "★★★"
            : strongSignalCount >= 2 ? "★★☆" : "★☆☆";

        reasoningParts.Add("");
        reasoningParts.Add($"多维度共识评分: {strongSignalCount}/12 | 置信度: {suggestion.Confidence}");

        // ====== Strategy matching ======
        var condition = new MarketCondition
        {
            Direction = suggestion.Direction,
            IvPercentile = volData.CurrentIv != null ? volData.IvPercentile : null,
            IvRegime = volData.Regime,
            IvTrend = suggestion.VolCloudIvTrend,
            ConfidenceLevel = strongSignalCount,
            NetGEX = data.TotalNetGEX,
            NetDEX = data.TotalNetDEX,
            NetTEX = data.TotalNetTEX,
            NetVEX = data.TotalNetVEX,
        };
        _lastCondition = condition;
        var matched = _strategyMatcher.Match(condition, 5);

        // Risk warning
        var riskWarns = new List<string>();
        if (data.TotalNetGEX < 0) riskWarns.Add("负Gamma环境：价格可能加速波动");
        if (data.TotalNetTEX < 0) riskWarns.Add("负Theta环境：期权买方时间价值持续流失");
        if (volData.IvPercentile > 80) riskWarns.Add($"IV处于历史高位，谨防波动率均值回归");
        else if (volData.IvPercentile < 20) riskWarns.Add($"IV处于历史低位，关注波动率放大的可能");
        // Warnings are joined with "；" behind a warning sign, and a default reminder is used when
        // none apply.
        suggestion.RiskWarning = riskWarns.Count > 0 ? $"⚠️ {string.Join("；", riskWarns)}" : "常规市场风险，请合理控制仓位";

        // Multi-dimensional analysis note (concise inline summary)
        var multiParts = new List<string>
        {
            $"Greeks方向: {(optNet > 0 ? "偏多" : optNet < 0 ? "偏空" : "中性")}",
            $"PCR: {(pcrData.PcrVolume > 0 ? pcrData.PcrVolume.ToString("F2") : "N/A")}",
            $"IV百分位: {volData.IvPercentile:F0}%",
            $"资金: {capFlow.Direction}",
            $"排名: {rankingData.SentimentLabel}",
            $"共识评分: {strongSignalCount}/12",
        };
        suggestion.MultiAnalysisNote = string.Join(" | ", multiParts);

        // ====== STEP 9: Futures vs Options Interpretation ======
        // Compute an independent futures direction from futures-specific indicators only

        int futuresBullish = 0, futuresBearish = 0;

        // Forward curve / term structure — independent of options market sentiment
        if (termStructure != null)
        {
            var tsNote = termStructure.Note ?? "";
            bool hasRealStructure = !tsNote.Contains("失败") && !tsNote.Contains("无数据") && !tsNote.Contains("仅获取到主力");
            if (hasRealStructure)
            {
                // Extract basis for magnitude distinction
                var basisMatch = System.Text.RegularExpressions.Regex.Match(tsNote, @"([\d.]+)%");
                decimal tsAbsBasis = basisMatch.Success ? decimal.Parse(basisMatch.Groups[1].Value) : 0m;
                bool backwardationSignal = tsNote.Contains("Backwardation") || tsNote.Contains("backwardation") || tsNote.Contains("贴水") || tsNote.Contains("近月溢价") || tsNote.Contains("多头逻辑");
                bool contangoSignal = tsNote.Contains("Contango") || tsNote.Contains("contango") || tsNote.Contains("升水") || tsNote.Contains("远月溢价") || tsNote.Contains("空头逻辑");

                if (backwardationSignal && !contangoSignal) {
                    futuresBullish++;
                    if (tsAbsBasis > 3m) futuresBullish++; // strong backwardation
                }
                else if (contangoSignal && !backwardationSignal) {
                    futuresBearish++;
                    if (tsAbsBasis > 3m) futuresBearish++; // strong contango
                }
            }
        }

        // Warehouse receipt / inventory
        if (!string.IsNullOrEmpty(warehouseNote) && !warehouseNote.Contains("无数据") && !warehouseNote.Contains("失败"))
        {
            if (warehouseNote.Contains("偏多") || warehouseNote.Contains("看多"))
                futuresBullish++;
            else if (warehouseNote.Contains("偏空") || warehouseNote.Contains("看空"))
                futuresBearish++;
        }

        // Calendar spread analysis (SpreadSignal DTO)
        if (spreadSignal != null && spreadSignal.HasData)
        {
            suggestion.SpreadSignal = spreadSignal;
            if (spreadSignal.Signal > 0) futuresBullish++;
            else if (spreadSignal.Signal < 0) futuresBearish++;
        }

        // Spot basis (string note)
        if (!string.IsNullOrEmpty(spotNote) && !spotNote.Contains("无数据") && !spotNote.Contains("失败") && !spotNote.Contains("暂无"))
        {
            if (spotNote.Contains("看多") || spotNote.Contains("偏多"))
                futuresBullish++;
            else if (spotNote.Contains("看空") || spotNote.Contains("偏空"))
                futuresBearish++;
        }

        // Seat trend (member position momentum)
        if (seatTrendSignal != null && seatTrendSignal.HasData)
        {
            suggestion.SeatTrendSignal = seatTrendSignal;
            if (seatTrendSignal.Signal > 0) futuresBullish++;
            else if (seatTrendSignal.Signal < 0) futuresBearish++;
        }

        // Volatility cloud (Skew + IV trend)
        if (volCloudProduct != null && volCloudProduct.Months.Count > 0)
        {
            var firstMonthCloud = volCloudProduct.Months[0];
            var volSkew = firstMonthCloud.Skew;
            decimal avgDeltaIv = firstMonthCloud.Cells.Where(c => c.DeltaIv != null).Select(c => c.DeltaIv!.Value).DefaultIfEmpty(0).Average();

            if (volSkew != null && volSkew > 4)
                futuresBearish++;
            else if (volSkew != null && volSkew < -4)
                futuresBullish++;

            if (avgDeltaIv > 1.5m)
                futuresBullish++;
            else if (avgDeltaIv < -1.5m)
                futuresBearish++;
        }

        // ====== Futures direction determination ======
        var totalSignals = futuresBullish - futuresBearish;
        string futuresConfidence;
        if (totalSignals >= 3) { futuresDirection = "看多"; futuresConfidence = "★★★"; }
        else if (totalSignals >= 1) { futuresDirection = "看多"; futuresConfidence = "★★☆"; }
        else if (totalSignals <= -3) { futuresDirection = "看空"; futuresConfidence = "★★★"; }
        else if (totalSignals <= -1) { futuresDirection = "看空"; futuresConfidence = "★★☆"; }
        else { futuresDirection = "震荡"; futuresConfidence = "★★☆"; }
        suggestion.FuturesDirection = futuresDirection;
        suggestion.FuturesConfidence = futuresConfidence;
        suggestion.FuturesBullishSignals = futuresBullish;
        suggestion.FuturesBearishSignals = futuresBearish;

        // ====== Determine options direction (from greeks/OI but after futures, but independent conceptually) ======
        var optionsDirection = suggestion.Direction;

        // ====== Determine 4-quadrant combination ======
        string crossInterpretationNote;
        string crossQuadrantExplanation;

        // With three futures values and four options values there are twelve pairs. Eight have
        // their own branch, and the final else takes futures 看多 or 看空 with options 观望, and futures
        // 震荡 with options 震荡 or 观望. Each branch sets five strategy ids and their names.
        if (futuresDirection == "看多" && optionsDirection == "看多")
        {
            crossInterpretationNote = "⭐ 高度一致，强烈看多！期货与期权均指向看多方向，多仓可继续持有或加仓";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货↘ 期权↘  高度一致，强烈看多                  │\n│  → 策略：买入看涨期权/期货多头并持有             │\n│  → 风险：注意高位回调，设置止损位                 │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 1, 40, 7, 42, 30 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }
        else if (futuresDirection == "看空" && optionsDirection == "看空")
        {
            crossInterpretationNote = "⭐ 高度一致，强烈看空！期货与期权均指向看空方向，空仓可继续持有或加仓";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货↗ 期权↗  高度一致，强烈看空                  │\n│  → 策略：买入看跌期权/期货空头并持有             │\n│  → 风险：注意低位反弹，设置止损位                 │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 2, 41, 10, 43, 31 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }
        else if (futuresDirection == "看多" && optionsDirection == "看空")
        {
            crossInterpretationNote = "⚠ 期货看多 vs 期权看空 → 建议买入现货/期货后用Put做保护，防范下行风险的同时保留上行空间";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货↘ (看多)  vs  期权↗ (看空)                  │\n│  → 解读：现货基本面偏多，但期权市场对冲资金看空   │\n│  → 策略：买入期货 + 买入看跌Put保护             │\n│  → 适用于：对基本面有信心但需防范短期回调        │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 17, 3, 5, 9, 44 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }
        else if (futuresDirection == "看空" && optionsDirection == "看多")
        {
            crossInterpretationNote = "⚠ 期货看空 vs 期权看多 → 做空者买Call对冲，警惕轧空风险；期权看多表明有资金在押注反弹";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货↗ (看空)  vs  期权↘ (看多)                  │\n│  → 解读：基本面偏空，但期权市场有资金押注反弹    │\n│  → 策略：谨慎做空或观望，避免被轧空             │\n│  → 适用于：趋势跟随者注意减仓，等待期权信号消退  │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 19, 18, 37, 36, 38 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }
        else if (futuresDirection == "看多" && optionsDirection == "震荡")
        {
            crossInterpretationNote = "期货看多，期权震荡 → 可考虑卖出看跌期权(Short Put)或构建牛市价差";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货↘ (看多)  vs  期权→ (震荡)                  │\n│  → 策略：卖出看跌期权/牛市看涨价差               │\n│  → 适合温和看多，通过Theta收益增强回报           │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 5, 7, 9, 3, 44 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }
        else if (futuresDirection == "看空" && optionsDirection == "震荡")
        {
            crossInterpretationNote = "期货看空，期权震荡 → 可考虑卖出看涨期权(Short Call)或构建熊市价差";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货↗ (看空)  vs  期权→ (震荡)                  │\n│  → 策略：卖出看涨期权/熊市看跌价差               │\n│  → 适合温和看空，通过Theta收益增强回报           │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 6, 8, 10, 45, 29 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }
        else if (futuresDirection == "震荡" && optionsDirection == "看多")
        {
            crossInterpretationNote = "期货震荡，期权看多 → 震荡偏多格局，可轻仓尝试买入看涨期权";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货→ (震荡)  vs  期权↘ (看多)                  │\n│  → 期货无明确方向，期权偏向看多                 │\n│  → 策略：轻仓买入看涨期权或观望                  │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 1, 15, 11, 38, 18 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }
        else if (futuresDirection == "震荡" && optionsDirection == "看空")
        {
            crossInterpretationNote = "期货震荡，期权看空 → 震荡偏空格局，可轻仓尝试买入看跌期权";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货→ (震荡)  vs  期权↗ (看空)                  │\n│  → 期货无明确方向，期权偏向看空                 │\n│  → 策略：轻仓买入看跌期权或观望                  │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 2, 16, 12, 39, 19 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }
        else
        {
            crossInterpretationNote = "无明确方向，建议观望等待信号明朗";
            crossQuadrantExplanation = "┌──────────────────────────────────────────────────┐\n│  期货→ (观望)  vs  期权→ (观望/震荡)             │\n│  → 两者均无明确方向信号                         │\n│  → 策略：完全观望，等待市场给出明确方向          │\n└──────────────────────────────────────────────────┘";
            suggestion.CrossQuadrantStrategyIds = new List<int> { 20, 21, 22, 23, 32 };
            suggestion.CrossQuadrantStrategyNames = GetStrategyNamesByIds(suggestion.CrossQuadrantStrategyIds);
        }

        suggestion.CrossInterpretationNote = crossInterpretationNote;
        suggestion.CrossQuadrantExplanation = crossQuadrantExplanation;

        // ====== Reorder BestStrategies: Futures-options cross-quadrant strategies FIRST ======
        if (suggestion.CrossQuadrantStrategyIds.Count > 0)
        {
            // Asks the matcher for its top 50 and keeps those whose ids are in the quadrant list,
            // in the matcher's order. A quadrant id outside that top 50 does not appear. The
            // returned objects are changed in place: their Reason gets a quadrant prefix, and they
            // are flagged as quadrant strategies.
            var quadrantStrategies = _strategyMatcher.Match(condition, 50)
                .Where(s => suggestion.CrossQuadrantStrategyIds.Contains(s.Strategy.Id))
                .Select(s =>
                {
                    s.Reason = $"四象限匹配: 期货【{futuresDirection}】+ 期权【{optionsDirection}】 | " + s.Reason;
                    s.IsQuadrantStrategy = true;
                    return s;
                })
                .ToList();

            // Append the remaining matched strategies after the quadrant matches
            var merged = new List<ScoredStrategy>(quadrantStrategies);
            foreach (var s in matched)
            {
                if (!merged.Any(m => m.Strategy.Id == s.Strategy.Id))
                    merged.Add(s);
            }

            for (int i = 0; i < merged.Count; i++)
                merged[i].Rank = i + 1;

            suggestion.BestStrategies = merged;
            suggestion.Action = merged.Count > 0
                ? $"⭐ 象限推荐: {merged[0].Strategy.Name} (匹配度 {merged[0].Score:F1}/10)"
                : "等待信号，暂时观望";
        }
        else
        {
            suggestion.BestStrategies = matched;
            suggestion.Action = matched.Count > 0
                ? $"首选: {matched[0].Strategy.Name} (匹配度 {matched[0].Score:F1}/10)"
                : "等待信号，暂时观望";
        }

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   第九步：期货-期权交汇解读         ║");
        reasoningParts.Add("╚════════════════════════════════════╝");
        reasoningParts.Add($"• 期货独立方向: {futuresDirection} (看多信号{futuresBullish} | 看空信号{futuresBearish}) [置信度 {futuresConfidence}]");
        reasoningParts.Add($"• 期权独立方向: {optionsDirection} (看多信号{totalBullishSignals} | 看空信号{totalBearishSignals}) [置信度 {suggestion.Confidence}]");
        reasoningParts.Add($"→ 交汇解读: {crossInterpretationNote}");
        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   四象限解释表                      ║");
        reasoningParts.Add("╚════════════════════════════════════╝");
        // The empty strings padded to width -10 line up the column headers of the text table that
        // follows.
        reasoningParts.Add($"{"",-10}  期权看多{"",-10}  期权看空{"",-10}  期权震荡/观望");
        reasoningParts.Add("期货看多   ⭐强烈看多(一致)  ⚠买期货+Put保护  区间/卖Put策略");
        reasoningParts.Add("期货看空   ⚠警惕轧空        ⭐强烈看空(一致)  区间/卖Call策略");
        reasoningParts.Add("期货震荡   轻仓看涨试探     轻仓看跌试探      观望为主");
        reasoningParts.Add("期货观望   轻仓看涨试探     轻仓看跌试探      完全观望");
        reasoningParts.Add("");
        reasoningParts.Add($"当前定位: 期货【{futuresDirection}】 vs 期权【{optionsDirection}】");
        reasoningParts.Add($"{crossQuadrantExplanation}");

        // ====== Entry Timing Assessment — prevent chasing ======
        AssessEntryTiming(suggestion, data, volData, pcrData, futuresBullish, futuresBearish, optBullish, optBearish, futuresDirection, optionsDirection, supportResistance?.Atr14);

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   入场时机评估 (避免追涨杀跌)       ║");
        reasoningParts.Add("╚════════════════════════════════════╝");
        reasoningParts.Add($"• 期货入场时机: {suggestion.FuturesEntryTimingScore} — {suggestion.FuturesEntryTimingNote}");
        reasoningParts.Add($"• 期权入场时机: {suggestion.OptionsEntryTimingScore} — {suggestion.OptionsEntryTimingNote}");
        reasoningParts.Add($"• 综合评估: {suggestion.EntryTimingScore} — {suggestion.EntryTimingNote}");
        if (suggestion.IsChaseWarning)
        {
            reasoningParts.Add($"⚠ {suggestion.ChaseWarningText}");
        }

        // ====== Plain-Language Section ======
        AppendPlainLanguageSection(reasoningParts, futuresDirection, futuresConfidence,
            futuresBullish, futuresBearish, termStructure, spotNote,
            seatTrendSignal, volCloudProduct, pcrData, capFlow,
            data, futuresBullish - futuresBearish,
            suggestion.FuturesEntryTimingScore, suggestion.FuturesEntryTimingNote);

        // Every section is joined with "\n" into one text, which is the only place the full
        // reasoning is kept.
        suggestion.Reasoning = string.Join("\n", reasoningParts);
        return suggestion;
    }

    /// <summary>
    /// Maps the absolute net futures vote to a strength label: 3 or more is StrongTrend, 1 or 2 is
    /// WeakTrend, and 0 is Range. It then asks the summarizer for plain text, splits that text into
    /// lines and adds a glossary built from all the text so far, the plain lines included.
    /// </summary>
    private static void AppendPlainLanguageSection(List<string> reasoningParts,
        string futuresDirection, string futuresConfidence,
        int futuresBullish, int futuresBearish,
        TermStructureData? termStructure, string? spotNote,
        SeatTrendSignal? seatTrendSignal, VolatilityCloudProduct? volCloudProduct,
        PcrData? pcrData, CapitalFlowData capFlow,
        GreekExposureData data, int futuresNet,
        string entryTimingScore, string entryTimingNote)
    {
        var signalStrength = Math.Abs(futuresNet) >= 3 ? "StrongTrend" :
                             Math.Abs(futuresNet) >= 1 ? "WeakTrend" : "Range";

        var plainText = PlainLanguageSummarizer.BuildAnalysisPlainText(
            futuresDirection, futuresConfidence,
            futuresBullish, futuresBearish,
            termStructure, spotNote, seatTrendSignal, volCloudProduct,
            pcrData, capFlow,
            data.TotalNetGEX, data.TotalNetDEX,
            signalStrength, entryTimingScore, entryTimingNote);

        reasoningParts.Add("");
        reasoningParts.Add("╔════════════════════════════════════╗");
        reasoningParts.Add("║   白话解读（新手友好版）           ║");
        reasoningParts.Add("╚════════════════════════════════════╝");
        reasoningParts.AddRange(plainText.Split('\n'));

        // Build the glossary from all generated text so terms from earlier sections are covered
        var glossaryNote = PlainLanguageSummarizer.BuildGlossaryNote(
            string.Join("\n", reasoningParts));
        if (!string.IsNullOrEmpty(glossaryNote))
        {
            reasoningParts.Add("");
            reasoningParts.Add(glossaryNote);
        }
    }

    /// <summary>
    /// Rates futures and options entry timing separately with small good/bad counters, then
    /// combines the two ratings into a single score that also sets the chase warning. It writes
    /// only to the given suggestion.
    /// </summary>
    private static void AssessEntryTiming(
        CombinedSuggestion suggestion,
        GreekExposureData data, VolRegimeData volData, PcrData pcrData,
        int futuresBullish, int futuresBearish, int optionsBullish, int optionsBearish,
        string futuresDirection, string optionsDirection, decimal? atr14 = null)
    {
        decimal underlying = data.UnderlyingPrice;
        if (underlying <= 0) return;

        // 1. Strike grid interval, used to measure distance to the nearest key level
        var allStrikes = data.Rows.Select(r => r.StrikePrice).Distinct().OrderBy(s => s).ToList();
        decimal gridInterval = allStrikes.Count >= 2
            ? allStrikes.Zip(allStrikes.Skip(1), (a, b) => b - a).Where(d => d > 0).DefaultIfEmpty(200).Min()
            : 200;

        // ====== FUTURES ENTRY TIMING: based on GEX support/resistance proximity ======
        string futuresTimingScore;
        string futuresTimingNote;
        int futuresGood = 0;
        int futuresBad = 0;

        // Find nearest GEX zone for futures direction
        if (futuresDirection == "看多")
        {
            // For bullish: check proximity to nearest POSITIVE GEX zone (support)
            var posZones = data.PositiveZones.OrderByDescending(z => z.NetExposure).ToList();
            var nearestPos = posZones.Count > 0
                ? posZones.OrderBy(z => Math.Abs(z.StrikePrice - underlying)).First()
                : null;
            if (nearestPos != null)
            {
                decimal distToSupport = Math.Abs(underlying - nearestPos.StrikePrice);
                int gridsAway = gridInterval > 0 ? (int)(distToSupport / gridInterval) : 99;
                if (gridsAway <= 1) futuresGood++; // very close to support
                else if (gridsAway >= 3) futuresBad++; // far away
                else if (atr14.HasValue && atr14 > 0 && distToSupport > atr14 * 0.15m) futuresBad++; // ATR风格判断筹码密集区距离
            }
        }
        else if (futuresDirection == "看空")
        {
            var negZones = data.NegativeZones.OrderBy(z => z.NetExposure).ToList();
            var nearestNeg = negZones.Count > 0
                ? negZones.OrderBy(z => Math.Abs(z.StrikePrice - underlying)).First()
                : null;
            if (nearestNeg != null)
            {
                decimal distToResistance = Math.Abs(underlying - nearestNeg.StrikePrice);
                int gridsAway = gridInterval > 0 ? (int)(distToResistance / gridInterval) : 99;
                if (gridsAway <= 1) futuresGood++;
                else if (gridsAway >= 3) futuresBad++;
                else if (atr14.HasValue && atr14 > 0 && distToResistance > atr14 * 0.15m) futuresBad++;
            }
        }

        // Futures signal strength also matters
        var futuresTotalSignals = Math.Abs(futuresBullish - futuresBearish);
        if (futuresDirection == "看多" || futuresDirection == "看空")
        {
            if (futuresTotalSignals >= 3) futuresGood++; // strong consensus
            else futuresBad++; // weak signal
        }

        // 震荡 and 观望 are settled before the counters are read. Example: near a zone with net 3
        // gives 2 good and 0 bad, rated 优. Near with net 1 gives 1 and 1, rated 良. Far with net 1
        // gives 0 and 2, rated 慎.
        if (futuresDirection == "震荡")
        {
            futuresTimingScore = "良";
            futuresTimingNote = "期货方向震荡，可考虑区间操作，不追单边";
        }
        else if (futuresDirection == "观望")
        {
            futuresTimingScore = "等";
            futuresTimingNote = "期货方向不明，建议等待信号";
        }
        else if (futuresGood >= 2 && futuresBad == 0) // close to key level + strong signal
        {
            futuresTimingScore = "优";
            futuresTimingNote = "期货方向明确且价格处于关键支撑位附近，可适当入场";
        }
        else if (futuresGood >= 1 && futuresBad <= 1)
        {
            futuresTimingScore = "良";
            futuresTimingNote = "期货方向可用，但建议等回调至支撑位再入场";
        }
        else if (futuresBad >= 2) // price is FAR from key levels or signal weak
        {
            futuresTimingScore = "慎";
            futuresTimingNote = "期货已远离支撑位，当前追入风险较高，等待价格回到支撑区域";
        }
        else
        {
            futuresTimingScore = "慎";
            futuresTimingNote = "期货信号不一致，等待更明确信号";
        }
        suggestion.FuturesEntryTimingScore = futuresTimingScore;
        suggestion.FuturesEntryTimingNote = futuresTimingNote;

        // ====== OPTIONS ENTRY TIMING: IV percentile-focused ======
        string optionsTimingScore;
        string optionsTimingNote;
        int optionsGood = 0;
        int optionsBad = 0;

        // IV percentile is the PRIMARY signal for options
        if (volData.IvPercentile > 0)
        {
            // Low IV favours buyers; high IV counts against entry
            if (volData.IvPercentile < 20)
                optionsGood++;
            else if (volData.IvPercentile > 80)
                optionsBad++;
        }

        // Delta imbalance check — excess directional delta worsens the setup
        if (optionsDirection == "看多" && data.TotalNetDEX > 800)
            optionsBad++;
        else if (optionsDirection == "看空" && data.TotalNetDEX < -800)
            optionsBad++;
        else if (Math.Abs(data.TotalNetDEX) < 300)
            optionsGood++;

        // PCR extreme check
        if (pcrData.PcrVolume > 0)
        {
            if (pcrData.PcrVolume < 0.5m && optionsDirection == "看多")
                optionsBad++;
            else if (pcrData.PcrVolume > 1.5m && optionsDirection == "看空")
                optionsBad++;
        }

        // Multi-signal alignment check
        var optSignals = Math.Abs(optionsBullish - optionsBearish) +
                         Math.Abs((data.TotalNetGEX > 0 ? 1 : (data.TotalNetGEX < 0 ? 1 : 0)));
        if (optSignals <= 1 && (optionsDirection == "看多" || optionsDirection == "看空"))
            optionsBad++;

        // 观望 and 震荡 are rated before the counters, so their points do not matter.
        if (optionsDirection == "观望")
        {
            optionsTimingScore = "等";
            optionsTimingNote = "期权方向不明，等待明确信号";
        }
        else if (optionsDirection == "震荡")
        {
            optionsTimingScore = "良";
            optionsTimingNote = "期权方向为震荡，可考虑卖方策略收取时间价值";
        }
        else if (optionsGood >= 2 && optionsBad == 0)
        {
            optionsTimingScore = "优";
            optionsTimingNote = "期权方向明确，IV适中，DEX未过度定价，买入时机良好";
        }
        else if (optionsGood >= 1 && optionsBad <= 1)
        {
            optionsTimingScore = "良";
            optionsTimingNote = "期权方向可用，密切跟踪IV和DEX变化，选择合适时机入场";
        }
        else if (optionsBad >= 2)
        {
            optionsTimingScore = "慎";
            optionsTimingNote = "期权已部分定价或IV偏高，当前追入成本较高，等待回调或IV回落";
        }
        else
        {
            optionsTimingScore = "慎";
            optionsTimingNote = "信号不充分，建议等待";
        }
        suggestion.OptionsEntryTimingScore = optionsTimingScore;
        suggestion.OptionsEntryTimingNote = optionsTimingNote;

        // ====== COMBINED ENTRY TIMING UPDATE ======
        int combinedScore = 0;
        // Futures timing: 优=2, 良=1, 慎=-1, 等=-2
        if (futuresTimingScore == "优") combinedScore += 2;
        else if (futuresTimingScore == "良") combinedScore += 1;
        else if (futuresTimingScore == "慎") combinedScore -= 1;
        else combinedScore -= 2; // 等
        // Options timing: 优=2, 良=1, 慎=-1, 等=-2
        if (optionsTimingScore == "优") combinedScore += 2;
        else if (optionsTimingScore == "良") combinedScore += 1;
        else if (optionsTimingScore == "慎") combinedScore -= 1;
        else combinedScore -= 2;
        // Alignment bonus: both same direction = +1
        if (futuresDirection == "看多" && optionsDirection == "看多") combinedScore += 1;
        else if (futuresDirection == "看空" && optionsDirection == "看空") combinedScore += 1;
        else if (futuresDirection == "观望" && optionsDirection == "观望") combinedScore -= 1;

        // Determine final rating
        string ratingScore;
        string ratingNote;
        bool isChaseWarning = false;
        string chaseWarningText = "";

        // The thresholds are checked top-down: 3 or more, 1 or more, -1 or more, then everything
        // else. Only the two lowest bands set IsChaseWarning.
        if (combinedScore >= 3)
        {
            ratingScore = "优";
            ratingNote = "市场方向明确，时机良好，可按计划入场操作";
        }
        else if (combinedScore >= 1)
        {
            ratingScore = "良";
            ratingNote = "方向可用，建议等待回调至关键位后再入场";
        }
        else if (combinedScore >= -1)
        {
            ratingScore = "慎";
            ratingNote = "当前追入风险较高，建议等待市场给出更好的入场窗口";
            isChaseWarning = true;
            chaseWarningText = "⚠ 当前价格已偏离最佳入场区域，追涨杀跌风险高，建议耐心等待回调再做决策";
        }
        else
        {
            ratingScore = "等";
            ratingNote = "市场时机不佳，坚决等待，宁愿错过也不追涨杀跌";
            isChaseWarning = true;
            chaseWarningText = "🚫 当前入场风险大于收益，建议观望等待信号明朗";
        }

        suggestion.EntryTimingScore = ratingScore;
        suggestion.EntryTimingNote = ratingNote;
        suggestion.IsChaseWarning = isChaseWarning;
        suggestion.ChaseWarningText = chaseWarningText;
    }

    /// <summary>
    /// Needs both a selected strategy and _data. The matcher builds the plan from _lastCondition,
    /// and quadrant strategies then get customized rules. The plan is stored on the strategy and
    /// published. Leg resolution starts without being awaited and updates the same plan object
    /// later.
    /// </summary>
    private void GenerateExecutionPlan()
    {
        if (_selectedStrategy == null || _data == null)
        {
            ExecutionPlan = null;
            return;
        }

        try
        {
            // A throw here or during customization sets ExecutionPlan to null in the catch, which
            // also disables the buy command through the setter.
            var plan = _strategyMatcher.GenerateExecutionPlan(_selectedStrategy.Strategy, _data, _lastCondition);

            // For quadrant strategies, customize plan based on futures+options interaction
            if (_selectedStrategy.IsQuadrantStrategy && !string.IsNullOrEmpty(_suggestion.FuturesDirection))
            {
                CustomizeQuadrantPlan(plan);
            }

            _selectedStrategy.ExecutionPlan = plan;
            ExecutionPlan = plan;

            // Resolve strike prices to actual option symbols for trading
            _ = ResolveLegSymbolsAsync(plan);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Plan generation error: " + ex.Message);
            ExecutionPlan = null;
        }
    }

    /// <summary>
    /// Customize entry/exit/risk rules for cross-quadrant strategies based on
    /// futures-options directional alignment.
    /// </summary>
    private void CustomizeQuadrantPlan(StrategyExecutionPlan plan)
    {
        // Reads the current _suggestion, so it has to run after a load has assigned the new
        // suggestion.
        var futuresDir = _suggestion.FuturesDirection;
        var optionsDir = _suggestion.Direction;

        bool bothBullish = futuresDir == "看多" && optionsDir == "看多";
        bool bothBearish = futuresDir == "看空" && optionsDir == "看空";
        bool divergence1 = futuresDir == "看多" && optionsDir == "震荡";
        bool divergence2 = futuresDir == "看空" && optionsDir == "震荡";
        bool divergence3 = futuresDir == "看多" && optionsDir == "看空";
        bool divergence4 = futuresDir == "看空" && optionsDir == "看多";

        // Highest conviction: futures and options aligned
        if (bothBullish)
        {
            plan.MonetizedGreek += " 🔥 [象限-强烈看多]";
            plan.TakeProfitRule = "⭐ 象限增强: 强烈看多格局，止盈目标上调至原目标×1.2，Delta 达到 0.8+ 再止盈";
            plan.StopLossRule = "⭐ 象限增强: 强烈看多格局，止损放宽至原止损×0.9，给持仓更多波动空间，但跌破关键支撑位必须离场";
            plan.ExitCondition = "Delta 收益接近上限或期货信号逆转时平仓";
        }
        else if (bothBearish)
        {
            plan.MonetizedGreek += " 🔥 [象限-强烈看空]";
            plan.TakeProfitRule = "⭐ 象限增强: 强烈看空格局，止盈目标下调至原目标×0.8，Delta 达到 -0.8+ 再止盈";
            plan.StopLossRule = "⭐ 象限增强: 强烈看空格局，止损收紧至原止损×1.1，反弹信号出现立即离场";
            plan.ExitCondition = "Delta 空头收益接近上限或期货信号逆转时平仓";
        }
        else if (divergence1)
        {
            plan.MonetizedGreek += " 📈 [象限-温和看多]";
            plan.TakeProfitRule = "⭐ 象限增强: 期货看多+期权震荡，止盈偏保守，Delta 达 0.6 即止盈";
            plan.StopLossRule = "⭐ 象限增强: 震荡格局下多空交织，原止损位再收紧 5%";
        }
        else if (divergence2)
        {
            plan.MonetizedGreek += " 📉 [象限-温和看空]";
            plan.TakeProfitRule = "⭐ 象限增强: 期货看空+期权震荡，止盈偏保守，Delta 达 -0.6 即止盈";
            plan.StopLossRule = "⭐ 象限增强: 震荡格局下多空交织，原止损位再收紧 5%";
        }
        else if (divergence3)
        {
            plan.MonetizedGreek += " 🛡️ [象限-对冲偏多]";
            plan.TakeProfitRule = "⭐ 象限增强: 保护性策略，Delta 达到 0.5 或 Put 保护盈利 50% 即止盈";
            plan.StopLossRule = "⭐ 象限增强: 期权看空对冲保护，跌破保护行权价必须立即执行止损";
        }
        else if (divergence4)
        {
            plan.MonetizedGreek += " 🛡️ [象限-对冲偏空]";
            plan.TakeProfitRule = "⭐ 象限增强: 保护性策略，Delta 达到 -0.5 或 Call 保护盈利 50% 即止盈";
            plan.StopLossRule = "⭐ 象限增强: 期权看多对冲保护，涨破保护行权价必须立即执行止损";
        }
    }

    /// <summary>
    /// Resolve human-readable strike prices to actual option symbols,
    /// preferring the primary contract month.
    /// Also computes option premium and position sizing.
    /// </summary>
    private async Task ResolveLegSymbolsAsync(StrategyExecutionPlan plan)
    {
        // Works on the plan object it was given, leg by leg. Each leg's strike number and option
        // type are read from its text, the symbols listed for that strike are narrowed to the
        // primary month, and one is chosen by keywords. A leg with no symbols, or whose lookup
        // throws, marks the plan unresolved. Sizing follows, and the bindings are refreshed only
        // when this plan is still the current one.
        if (_selectedProduct == null) return;

        // Reset; un-resolvable legs set back to true → disables BUY button
        _hasUnresolvedLegs = false;
        var productId = _selectedProduct.ProductId;

        // Resolve leg strikes → option symbols
        var legFields = new[] { "StrikeLeg1", "StrikeLeg2", "StrikeLeg3", "StrikeLeg4" };
        var legValues = new[] { plan.StrikeLeg1, plan.StrikeLeg2, plan.StrikeLeg3, plan.StrikeLeg4 };

        for (int i = 0; i < legFields.Length; i++)
        {
            var legText = legValues[i];
            // "持有标的" contains "标的", so every leg that mentions the underlying is skipped here and
            // keeps an empty symbol.
            if (string.IsNullOrEmpty(legText) || legText.Contains("持有标的") || legText.Contains("标的"))
                continue; // Skip underlying references

            // Try to extract strike price from text like "F2500 看涨行权价" or "F2500"
            var strikeMatch = System.Text.RegularExpressions.Regex.Match(legText, @"(\d+\.?\d*)");
            if (!strikeMatch.Success) continue;

            if (!decimal.TryParse(strikeMatch.Groups[1].Value, out var strikePrice)) continue;

            // Determine option type from text
            char optionType;
            // 看涨 (call) and 看跌 (put) settle the type. Otherwise the strategy id decides, using the
            // same id list as BuildSavedStrategyFromPlanAsync.
            if (legText.Contains("看涨")) optionType = 'C';
            else if (legText.Contains("看跌")) optionType = 'P';
            else
            {
                // Default: for C/P ambiguous text, infer from strategy
                var stratId = _selectedStrategy?.Strategy.Id ?? 0;
                optionType = stratId switch
                {
                    2 or 5 or 9 or 10 or 16 or 19 or 21 => 'P',
                    _ => 'C'
                };
            }

            try
            {
                var symbols = await _greekService.GetOptionSymbolsForStrikeAsync(productId, strikePrice, optionType);
                if (symbols.Count == 0)
                {
                    _hasUnresolvedLegs = true;
                    var warn = $"⚠ 未找到 {productId} 行权价 {strikePrice:F0} 的{(optionType == 'C' ? "看涨" : "看跌")}期权，该腿未解析，已阻止下单";
                    _logger.LogWarning(warn);
                    StatusText = warn;
                    continue;
                }

                // Prefer the currently analyzed contract month (primary month) if available
                var primaryMonth = _data?.PrimaryContractMonth;
                // Narrows by substring match on the primary month only when there are several
                // candidates. If no candidate contains the month, the full list is kept.
                if (!string.IsNullOrEmpty(primaryMonth) && symbols.Count > 1)
                {
                    var monthFiltered = symbols.Where(s => s.Contains(primaryMonth)).ToList();
                    if (monthFiltered.Count > 0) symbols = monthFiltered;
                }

                // Select the best match: same-month if available, otherwise first available
                string resolved;
                // 远月 and 买入 are tested before 近月 and 卖出, except that a leg text containing both
                // 买入 and 近月 takes the first symbol.
                if (symbols.Count == 1)
                    resolved = symbols[0];
                else if (legText.Contains("远月") || (legText.Contains("买入") && !legText.Contains("近月")))
                {
                    // For spreads, prefer the later expiry or broader strike for spread legs
                    resolved = symbols[^1]; // last in sorted list = farthest expiry
                }
                else if (legText.Contains("近月") || legText.Contains("卖出"))
                {
                    resolved = symbols[0]; // first = nearest/most recent
                }
                else
                    resolved = symbols[0];

                // Assign resolved symbol
                switch (i)
                {
                    case 0: plan.Leg1Symbol = resolved; break;
                    case 1: plan.Leg2Symbol = resolved; break;
                    case 2: plan.Leg3Symbol = resolved; break;
                    case 3: plan.Leg4Symbol = resolved; break;
                }
                _logger.LogInformation($"Resolved {legFields[i]} '{legText}' → {resolved}");
            }
            catch (Exception ex)
            {
                // A leg whose lookup failed is unresolved too, so buying and sizing stay blocked.
                _hasUnresolvedLegs = true;
                var errMsg = $"解析合约符号失败 (leg{i + 1}): {ex.Message}";
                _logger.LogInformation(errMsg);
                StatusText = errMsg;
            }
        }

        // Compute position sizing based on option premium (or margin for short sells)
        await ComputePositionSizingAsync(plan);

        // Refresh UI bindings if plan is still current (user may have navigated away by the time we get here)
        if (ExecutionPlan == plan)
        {
            RaisePropertyChanged(nameof(ExecEntryDescription));
            RaisePropertyChanged(nameof(ExecStrikeLegs));
            RaisePropertyChanged(nameof(ExecSummaryBar));
            OpenBuyPositionCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Compute suggested position volume based on account equity and option premium.
    /// Formula: contracts = floor(AccountEquity × PositionRatio / CostPerContract), at least 1.
    /// Raises PropertyChanged for the sizing-related properties.
    /// </summary>
    private async Task ComputePositionSizingAsync(StrategyExecutionPlan plan)
    {
        try
        {
            // Skip sizing if unresolved legs block trading — show suggestion only
            if (_hasUnresolvedLegs) return;

            var legSymbols = new[] { plan.Leg1Symbol, plan.Leg2Symbol, plan.Leg3Symbol, plan.Leg4Symbol };
            var legTexts = new[] { plan.StrikeLeg1, plan.StrikeLeg2, plan.StrikeLeg3, plan.StrikeLeg4 };

            // Find the first resolved option leg (with a valid symbol)
            int primaryLegIdx = -1;
            for (int i = 0; i < legSymbols.Length; i++)
            {
                if (!string.IsNullOrEmpty(legSymbols[i]))
                {
                    primaryLegIdx = i;
                    break;
                }
            }
            if (primaryLegIdx < 0) return;

            var symbol = legSymbols[primaryLegIdx];
            var legText = legTexts[primaryLegIdx];

            // Fetch realtime option premium
            decimal premium = 0;
            try
            {
                var quote = await _dataService.GetLatestOptionQuoteAsync(symbol);
                if (quote != null && quote.LastPrice.HasValue && quote.LastPrice.Value > 0)
                    premium = quote.LastPrice.Value;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "获取 " + symbol + " 权利金失败: " + ex.Message);
            }

            // Fetch option multiplier (fallback 1)
            decimal multiplier = 1;
            try { multiplier = await _dataService.GetOptionMultiplierAsync(symbol); }
            catch (Exception ex) { _logger.LogWarning(ex, "获取 " + symbol + " 乘数失败: " + ex.Message); }

            // Cost basis: short sell uses margin estimate; long buy uses premium
            decimal costBasis;
            string costLabel;
            // "卖" also matches "卖出", so any selling text sizes by margin: the underlying price ×
            // multiplier × margin rate, with 0.12 used when the product has no positive rate.
            // Example: 5000 × 10 × 0.12 = 6000 per contract.
            if (legText != null && (legText.Contains("卖出") || legText.Contains("卖")))
            {
                // Prefer ProductParam.MarginRate; fall back to 12% legacy hardcode
                decimal marginRate = 0.12m;
                var productId = _selectedProduct?.ProductId ?? ContractMonthHelper.ExtractProductCode(symbol);
                try
                {
                    var pp = await _productParamService.GetByProductIdAsync(productId);
                    if (pp != null && pp.MarginRate > 0) marginRate = pp.MarginRate;
                }
                catch (Exception ex) { _logger.LogWarning(ex, "读取 " + productId + " 保证金比例失败: " + ex.Message); }
                costBasis = UnderlyingPrice * multiplier * marginRate;
                costLabel = $"保证金({marginRate:P0})";
            }
            else
            {
                // A long leg costs its premium times the multiplier. Example: a premium of 80 with
                // a multiplier of 10 costs 800 per contract.
                costBasis = premium * multiplier;
                costLabel = "权利金";
            }
            if (costBasis <= 0) return;

            // The volume is rounded down with a floor of 1. Example: equity 100000 × 0.2 gives
            // 20000, and at 6000 per contract that is 3 contracts costing 18000. At 30000 per
            // contract it is still 1, with an EstimatedCost of 30000.
            decimal availableCapital = plan.AccountEquity * plan.PositionRatio;
            int suggestedVolume = (int)(availableCapital / costBasis);
            if (suggestedVolume < 1) suggestedVolume = 1;

            plan.SuggestedVolume = suggestedVolume;
            plan.EstimatedCost = costBasis * suggestedVolume;
            plan.SizingNote = $"账户权益 {plan.AccountEquity:N0} × {plan.PositionRatio:P0} = 可用 {availableCapital:N0} 元 | {costLabel}每张 {costBasis:N0} 元 ({symbol}) | 建议 {suggestedVolume} 张，占用约 {plan.EstimatedCost:N0} 元";

            // Refresh UI sizing properties
            RaisePropertyChanged(nameof(ExecSuggestedVolume));
            RaisePropertyChanged(nameof(ExecEstimatedCost));
            RaisePropertyChanged(nameof(ExecSizingNote));
            RaisePropertyChanged(nameof(HasExecSizing));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "仓位计算失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Sorts rows by strike and splits them into positive and negative columns, leaving out
    /// zero-GEX rows. The y range is symmetric at 1.25 × the largest |GEX|, or ±10 when every value
    /// is zero. A vertical dashed line spans the full y range at the underlying price. With no rows
    /// the previous chart stays.
    /// </summary>
    private void RebuildChart(GreekExposureData data)
    {
        var rows = data.Rows.OrderBy(r => r.StrikePrice).ToList();
        if (rows.Count == 0) return;

        var underlyingDouble = (double)data.UnderlyingPrice;

        // Separate positive/negative GEX points for color-coded columns
        var posPoints = new List<ObservablePoint>();
        var negPoints = new List<ObservablePoint>();
        double maxAbs = 0;
        foreach (var row in rows)
        {
            var val = (double)row.NetGEX;
            var x = (double)row.StrikePrice;
            if (val > 0)
            {
                posPoints.Add(new ObservablePoint(x, val));
                if (val > maxAbs) maxAbs = val;
            }
            else if (val < 0)
            {
                negPoints.Add(new ObservablePoint(x, val));
                if (-val > maxAbs) maxAbs = -val;
            }
        }
        var maxAbsVal = maxAbs > 0 ? maxAbs * 1.25 : 10;

        var labelPaint = new SolidColorPaint(SKColors.White) { StrokeThickness = 0 };

        var seriesList = new List<ISeries>();

        // === Column series — color-coded by positive/negative GEX ===
        if (posPoints.Count > 0)
        {
            // IgnoresBarPosition puts each column on its strike's x value instead of shifting it
            // beside the other series, so the two colors share one axis position.
            seriesList.Add(new ColumnSeries<ObservablePoint>
            {
                Values = posPoints,
                Name = "正 GEX",
                Fill = new SolidColorPaint(SKColors.Red) { StrokeThickness = 0 },
                Stroke = null,
                MaxBarWidth = 24,
                IgnoresBarPosition = true,
            });
        }
        if (negPoints.Count > 0)
        {
            seriesList.Add(new ColumnSeries<ObservablePoint>
            {
                Values = negPoints,
                Name = "负 GEX",
                Fill = new SolidColorPaint(SKColors.LimeGreen) { StrokeThickness = 0 },
                Stroke = null,
                MaxBarWidth = 24,
                IgnoresBarPosition = true,
            });
        }

        // === Underlying price line — vertical yellow-dashed ===
        if (underlyingDouble > 0)
        {
            // Two points with the same x and opposite y values draw a vertical segment. It is
            // skipped when the underlying price is not positive.
            var priceLine = new List<ObservablePoint>
            {
                new ObservablePoint(underlyingDouble, -maxAbsVal),
                new ObservablePoint(underlyingDouble, maxAbsVal)
            };
            seriesList.Add(new LineSeries<ObservablePoint>
            {
                Values = priceLine,
                Name = $"当前价 {data.UnderlyingPrice:F2}",
                Stroke = new SolidColorPaint(SKColors.Yellow, 2) { PathEffect = new DashEffect(new float[] { 4, 3 }) },
                Fill = null,
                GeometrySize = 0,
                GeometryStroke = null,
                LineSmoothness = 0,
            });
        }

        ChartSeries = seriesList.ToArray();

        // Pads the x axis by 5% of the strike range, or by 10 when all strikes are equal. Example:
        // strikes 4800 to 5200 give a range of 400, padding of 20 and limits of 4780 to 5220.
        var minStrike = (double)rows.First().StrikePrice;
        var maxStrike = (double)rows.Last().StrikePrice;
        var strikeRange = maxStrike - minStrike;
        var padding = strikeRange * 0.05;
        if (padding <= 0) padding = 10;

        var separatorPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40));

        ChartXAxes = new Axis[]
        {
            new Axis
            {
                MinLimit = minStrike - padding,
                MaxLimit = maxStrike + padding,
                Labeler = value => value.ToString("F0"),
                LabelsRotation = -45,
                TextSize = 10,
                LabelsPaint = labelPaint,
                SeparatorsPaint = separatorPaint,
                Name = "行权价",
                NamePaint = labelPaint,
            }
        };

        // The limits match the price line's ends, so the line spans the whole plot height.
        // Example: a maximum |GEX| of 8000 gives limits of ±10000.
        ChartYAxes = new Axis[]
        {
            new Axis
            {
                MinLimit = -maxAbsVal,
                MaxLimit = maxAbsVal,
                TextSize = 10,
                LabelsPaint = labelPaint,
                SeparatorsPaint = separatorPaint,
                Name = "GEX",
                NamePaint = labelPaint,
            }
        };
    }

    /// <summary>
    /// Records the plan as an active strategy through the saved-strategy service. Apart from quote
    /// and exchange lookups, that save is its only service call. It refuses when legs are
    /// unresolved, and _isBuying, together with the command's CanExecute, blocks a second click
    /// until the attempt ends. The symbol and entry price computed here are used only in the
    /// success message.
    /// </summary>
    private async Task OpenBuyPositionAsync()
    {
        if (_isBuying) return;
        if (!HasExecutionPlan || _executionPlan == null) return;
        if (_selectedProduct == null || _data == null) return;

        if (_hasUnresolvedLegs)
        {
            BuySuccessMessage = "❌ 建仓失败: 存在未解析的期权腿，无法下单。请重新研判或手动核对合约。";
            ShowBuySuccess = true;
            StatusText = "⚠ 存在未解析的期权腿，已阻止下单";
            return;
        }

        _isBuying = true;
        OpenBuyPositionCommand.RaiseCanExecuteChanged();

        try
        {
            var productId = _selectedProduct.ProductId;
            var productName = ProductChineseName.GetShortDisplayLabel(productId);
            decimal entryPrice = UnderlyingPrice;
            var symbol = "";

            // The symbol comes from the first resolved leg if there is one. Otherwise StrikeLeg1
            // is used, prefixed with the service's exchange unless it already contains a dot. The
            // last resort is the local exchange map plus the upper-cased product id.
            if (!string.IsNullOrEmpty(_executionPlan.Leg1Symbol))
            {
                symbol = _executionPlan.Leg1Symbol;
            }
            else if (!string.IsNullOrEmpty(_executionPlan.StrikeLeg1))
            {
                var raw = await _greekService.GetExchangeForProductAsync(productId);
                symbol = _executionPlan.StrikeLeg1.Contains('.') ? _executionPlan.StrikeLeg1 : raw + "." + _executionPlan.StrikeLeg1;
            }

            if (string.IsNullOrEmpty(symbol))
            {
                symbol = GetExchangeForProduct(productId) + "." + productId.ToUpper();
            }

            // Fetch realtime option price for premium
            if (!string.IsNullOrEmpty(symbol) && TradingPositionService.IsOptionSymbol(symbol))
            {
                var quote = await _dataService.GetLatestOptionQuoteAsync(symbol);
                if (quote != null && quote.LastPrice.HasValue && quote.LastPrice.Value > 0)
                {
                    entryPrice = quote.LastPrice.Value;
                }
                else
                {
                    // Option quote not found — do not fall back to the underlying price silently.
                    _logger.LogWarning($"WARNING: No option quote for {symbol}, using underlying={UnderlyingPrice}");
                }
            }

            // Save strategy summary to SavedStrategy for risk-control panel
            var strategyName = _selectedStrategy?.Strategy.Name ?? "自定义策略";
            // A save failure is logged and rethrown, so the outer catch shows 建仓失败 instead of
            // the success message below.
            try
            {
                // Prices, quantities and multipliers for the saved record are worked out again
                // inside BuildSavedStrategyFromPlanAsync. They are not taken from the values
                // above.
                var saved = await BuildSavedStrategyFromPlanAsync();
                if (saved != null)
                {
                    var savedId = await _savedStrategyService.SaveAsync(saved);
                    _logger.LogInformation($"Saved strategy #{savedId} to risk-control panel");
                }
            }
            catch (Exception saveEx)
            {
                _logger.LogWarning("Failed to save strategy: " + saveEx.Message);
                throw;
            }

            var optionDisplay = !string.IsNullOrEmpty(_executionPlan.Leg1Symbol)
                ? "合约: " + ProductChineseName.GetOptionShortSymbol(_executionPlan.Leg1Symbol)
                : "合约: " + symbol;
            BuySuccessMessage = $"✅ 建仓成功！{productName} {strategyName} @ {entryPrice:F2}\n{optionDisplay}";
            ShowBuySuccess = true;
            StatusText = BuySuccessMessage;

            // Task.Delay continues on a pool thread, so hiding the banner is dispatched back to
            // the UI thread. A failure message has no timer and stays until the next attempt.
            _ = Task.Delay(5000).ContinueWith(_ =>
                Application.Current!.Dispatcher.Invoke(() => ShowBuySuccess = false));
        }
        catch (Exception ex)
        {
            BuySuccessMessage = "❌ 建仓失败: " + ex.Message;
            ShowBuySuccess = true;
            _logger.LogError(ex, $"OpenPosition error: {ex}");
        }
        finally
        {
            _isBuying = false;
            OpenBuyPositionCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Set while a backtest request is being published, and read by OpenBacktestCommand's
    /// CanExecute and by the handler's own guard.
    /// </summary>
    private bool _isOpeningBacktest;

    /// <summary>
    /// 一键将当前选中的产品 + 策略发送到期权回测页。
    /// 携带入场时机评分，用于回测结果的分类统计。
    /// </summary>
    private async Task OpenOptionsBacktestAsync()
    {
        if (_isOpeningBacktest) return;
        if (SelectedStrategy == null || SelectedProduct == null) return;

        _isOpeningBacktest = true;
        OpenBacktestCommand.RaiseCanExecuteChanged();

        try
        {
            // Carries the options-side entry timing, not the combined rating, together with the
            // product's id, name and exchange and the strategy's id and name.
            var request = new OptionsBacktestRequest
            {
                ProductId = SelectedProduct.ProductId,
                ProductName = SelectedProduct.DisplayName,
                ExchangeId = SelectedProduct.ExchangeId,
                StrategyId = SelectedStrategy.Strategy.Id,
                StrategyName = SelectedStrategy.Strategy.Name,
                EntryTimingScore = _suggestion.OptionsEntryTimingScore,
                EntryTimingNote = _suggestion.OptionsEntryTimingNote
            };

            // The request is published before navigation starts. Nothing here is awaited, so the
            // method finishes synchronously despite its async signature.
            _nav.PublishOptionsBacktest(request);
            _nav.NavigateTo("OptionsBacktest");

            _logger.LogInformation($"一键回测已触发: {request.ProductName} · {request.StrategyName} (Id={request.StrategyId})");
        }
        catch (Exception ex)
        {
            StatusText = "❌ 跳转回测页失败: " + ex.Message;
            _logger.LogError(ex, $"OpenBacktest error: {ex}");
        }
        finally
        {
            _isOpeningBacktest = false;
            OpenBacktestCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Build a SavedStrategy from the current execution plan for persistence.
    /// The SavedStrategy is the "summary" layer of a trade.
    /// </summary>
    private async Task<SavedStrategy?> BuildSavedStrategyFromPlanAsync()
    {
        // Returns null without the plan, product or strategy. The exchange comes from the local
        // map, not from the service, so an unmapped product is stored as UNKNOWN.
        if (_executionPlan == null || _selectedProduct == null || _selectedStrategy == null)
            return null;

        var productId = _selectedProduct.ProductId;
        var exchangeId = GetExchangeForProduct(productId);
        var contractMonth = _data?.PrimaryContractMonth ?? "";
        var strategyName = _selectedStrategy?.Strategy.Name ?? "自定义策略";
        var timestamp = DateTime.Now;

        var legs = new List<SavedStrategyLeg>();
        var legSymbols = new[] { _executionPlan.Leg1Symbol, _executionPlan.Leg2Symbol,
                                  _executionPlan.Leg3Symbol, _executionPlan.Leg4Symbol };
        var legTexts = new[] { _executionPlan.StrikeLeg1, _executionPlan.StrikeLeg2,
                               _executionPlan.StrikeLeg3, _executionPlan.StrikeLeg4 };

        var underlyingPrice = (double)UnderlyingPrice;

        // Walks the four slots by index, so each leg's symbol and text stay paired. A slot with
        // neither is skipped, and so is any leg mentioning the underlying (标的).
        for (int i = 0; i < legSymbols.Length; i++)
        {
            var sym = legSymbols[i];
            var txt = legTexts[i];
            // Skip underlying references and empty legs
            if (string.IsNullOrEmpty(sym) && string.IsNullOrEmpty(txt)) continue;
            if (txt != null && (txt.Contains("持有标的") || txt.Contains("标的"))) continue;

            char optType = 'C';
            int strikePrice = 0;
            bool isOption = false;

            // Parses the strike from the first run of digits with int.TryParse, so StrikePrice
            // stays 0 when that does not succeed. Any leg with text counts as an option, and its
            // type comes from 看跌/看涨 or else from the strategy-id list. A leg with only a symbol
            // keeps type C and is not treated as an option.
            if (txt != null)
            {
                var strikeMatch = System.Text.RegularExpressions.Regex.Match(txt, @"(\d+\.?\d*)");
                if (strikeMatch.Success) int.TryParse(strikeMatch.Groups[1].Value, out strikePrice);
                if (txt.Contains("看跌")) { optType = 'P'; isOption = true; }
                else if (txt.Contains("看涨")) isOption = true;
                else
                {
                    var stratId = _selectedStrategy?.Strategy.Id ?? 0;
                    optType = stratId switch { 2 or 5 or 9 or 10 or 16 or 19 or 21 => 'P', _ => 'C' };
                    isOption = true;
                }
            }

            // Determine direction
            string direction = "BUY";
            if (txt != null)
            {
                if (txt.Contains("卖出") || txt.Contains("卖")) direction = "SELL";
            }

            // Parse quantity from execution plan text (e.g. "×2", "[×3]", "3份")
            int quantity = 1;
            if (txt != null)
            {
                var volMatch = System.Text.RegularExpressions.Regex.Match(txt, @"[×xX]\s*(\d+)");
                if (volMatch.Success)
                    int.TryParse(volMatch.Groups[1].Value, out quantity);
                else
                {
                    var volMatch2 = System.Text.RegularExpressions.Regex.Match(txt, @"(\d+)\s*份");
                    if (volMatch2.Success)
                        int.TryParse(volMatch2.Groups[1].Value, out quantity);
                }
            }

            // Fetch actual option premium (if this is an option leg)
            double entryPrice;
            // Uses the live premium for option legs that have a symbol. A missing or failed quote,
            // or a non-option leg, falls back to the underlying price, and the fallback is logged.
            if (isOption && !string.IsNullOrEmpty(sym))
            {
                try
                {
                    var premQuote = await _dataService.GetLatestOptionQuoteAsync(sym);
                    if (premQuote != null && premQuote.LastPrice.HasValue && premQuote.LastPrice.Value > 0)
                    {
                        entryPrice = (double)premQuote.LastPrice.Value;
                        _logger.LogInformation($"Option leg {sym}: using actual premium {entryPrice} as EntryPrice");
                    }
                    else
                    {
                        entryPrice = underlyingPrice;
                        _logger.LogWarning($"WARNING: Cannot fetch option premium for {sym}, using underlying {underlyingPrice}");
                    }
                }
                catch (Exception ex)
                {
                    entryPrice = underlyingPrice;
                    _logger.LogError(ex, $"ERROR fetching option premium for {sym}: {ex.Message}, using underlying {underlyingPrice}");
                }
            }
            else
            {
                entryPrice = underlyingPrice;
            }

            // Read option lot multiplier for P&L calculation.
            var legMultiplier = 1d;
            if (!string.IsNullOrEmpty(sym))
            {
                try
                {
                    var mVal = await _dataService.GetOptionMultiplierAsync(sym);
                    legMultiplier = (double)mVal;
                }
                catch (Exception ex) { _logger.LogWarning(ex, $"获取{sym}乘数失败: {ex.Message}"); }
            }

            legs.Add(new SavedStrategyLeg
            {
                Symbol = sym ?? "",
                ExchangeId = exchangeId,
                UnderlyingSymbol = _data?.ProductId ?? productId,
                InstrumentName = txt ?? "",
                OptionType = optType,
                StrikePrice = strikePrice,
                ExpiryDate = null,
                Quantity = quantity,
                Direction = direction,
                EntryPrice = entryPrice,
                Multiplier = legMultiplier
            });
        }

        // For directional futures plays (Long/Short Futures), there are no strike legs
        // — create a single leg capturing the underlying futures contract info.
        if (legs.Count == 0 && !string.IsNullOrEmpty(_executionPlan.Leg1Symbol))
        {
            var futSym = _executionPlan.Leg1Symbol;
            var futUnderlyingPrice = underlyingPrice;
            if (!string.IsNullOrEmpty(futSym))
            {
                try
                {
                    var futQuote = await _dataService.GetLatestOptionQuoteAsync(futSym);
                    if (futQuote != null && futQuote.LastPrice.HasValue && futQuote.LastPrice.Value > 0)
                        futUnderlyingPrice = (double)futQuote.LastPrice.Value;
                }
                catch (Exception ex) { _logger.LogWarning(ex, $"获取{futSym}报价失败: {ex.Message}"); }
            }
            var futMultiplier = 1d;
            if (!string.IsNullOrEmpty(futSym))
            {
                try { var m = await _dataService.GetOptionMultiplierAsync(futSym); futMultiplier = (double)m; }
                catch (Exception ex) { _logger.LogWarning(ex, $"获取{futSym}乘数失败: {ex.Message}"); }
            }

            legs.Add(new SavedStrategyLeg
            {
                Symbol = _executionPlan.Leg1Symbol,
                ExchangeId = exchangeId,
                UnderlyingSymbol = productId,
                InstrumentName = _executionPlan.EntryDescription,
                OptionType = _suggestion.Direction == "看空" ? 'P' : 'C',
                StrikePrice = 0,
                Quantity = 1,
                Direction = "BUY",
                EntryPrice = futUnderlyingPrice,
                Multiplier = futMultiplier
            });
        }

        // Created as ACTIVE, with CreatedAt and UpdatedAt set to the same moment.
        return new SavedStrategy
        {
            Name = ProductChineseName.GetShortDisplayLabel(productId) + " " + strategyName,
            ExchangeId = exchangeId,
            ProductId = productId,
            ContractMonth = contractMonth,
            Status = "ACTIVE",
            Legs = legs,
            CreatedAt = timestamp,
            UpdatedAt = timestamp,
        };
    }

    /// <summary>
    /// Map product ID to its short exchange name.
    /// </summary>
    private static string GetExchangeForProduct(string productId)
    {
        string[] shfe = { "au", "ag", "cu", "al", "zn", "pb", "ni", "sn", "rb", "hc", "ss", "wr", "ru", "bu", "fu", "sp", "ao", "br" };
        string[] ine = { "sc", "lu", "nr", "bc", "ec" };
        string[] dce = { "a", "b", "m", "y", "p", "c", "cs", "jd", "lh", "i", "j", "jm", "l", "pp", "v", "eg", "eb", "pg", "rr", "fb", "bb" };
        string[] czce = { "sr", "cf", "cy", "ta", "ma", "fg", "sa", "rm", "oi", "rs", "wh", "pm", "jr", "lr", "ri", "sf", "sm", "zc", "ur", "ap", "cj", "pf", "pk", "px", "sh" };
        string[] gfex = { "si", "lc", "gf" };
        string[] cffex = { "if", "ih", "ic", "im", "t", "tf", "ts", "tl", "io", "ho", "mo" };

        // The lists are checked in this order, case-insensitively, so "AU" and "au" both return
        // SHFE. Any code outside every list returns UNKNOWN.
        if (shfe.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "SHFE";
        if (ine.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "INE";
        if (dce.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "DCE";
        if (czce.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "CZCE";
        if (gfex.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "GFEX";
        if (cffex.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "CFFEX";
        return "UNKNOWN";
    }

    /// <summary>
    /// A user refresh reloads the product list, keeps the current product by exact id match or
    /// falls back to the first, and then reloads months and data. A silent timer refresh reloads
    /// the product list only when nothing is selected and does not set the outer IsLoading, but
    /// LoadDataAsync still sets IsLoading and StatusText itself. Errors are always logged, and only
    /// a user refresh reports them in the status line.
    /// </summary>
    public async Task RefreshAsync(bool silent = false)
    {
        // Guard against concurrent RefreshAsync calls (timer + user)
        if (_isRefreshing) return;
        _isRefreshing = true;
        try
        {
            if (!silent) IsLoading = true;
            if (!silent || _selectedProduct == null)
            {
                var ids = await _greekService.GetOptionProductsAsync();
                var preserveId = _selectedProduct?.ProductId;
                await Application.Current!.Dispatcher.InvokeAsync(() =>
                {
                    _allProducts.Clear();
                    _allProducts.AddRange(ids.Select(id => new ProductDisplayItem
                    {
                        ProductId = id.ProductId,
                        DisplayName = ProductChineseName.GetShortDisplayLabel(id.ProductId),
                        ExchangeId = id.Exchange
                    }));
                    ApplySectorFilterToProducts(autoSelect: false);
                    // If this assignment changes the selection, the setter has already started a
                    // load. The call below then starts another with a higher version, so the first
                    // one discards its results at its next version check.
                    SelectedProduct = !string.IsNullOrEmpty(preserveId)
                        ? Products.FirstOrDefault(p => p.ProductId == preserveId) ?? (Products.Count > 0 ? Products[0] : null)
                        : Products.Count > 0 ? Products[0] : null;
                });
            }
            if (_selectedProduct != null) await LoadMonthsAndDataAsync();
        }
        catch (Exception ex) { _logger.LogError(ex, "Refresh error: " + ex.Message); if (!silent) StatusText = "刷新失败: " + ex.Message; }
        finally { _isRefreshing = false; if (!silent) IsLoading = false; }
    }

    /// <summary>
    /// Stops the timer before releasing the navigation subscription. Loads or leg resolutions
    /// already running are not cancelled and may still write to this instance.
    /// </summary>
    public void Dispose()
    {
        _autoRefreshTimer?.Stop();
        _selectionSubscription?.Dispose();
    }
}

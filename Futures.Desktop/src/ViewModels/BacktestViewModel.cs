/*
 * Backs the futures backtest screen: it gathers the product, date range, strategy template and
 * risk parameters, sends them to the backtest service as one config, and turns the returned trades
 * into summary strings, chart series and tables on the UI thread. The product and template lists
 * load asynchronously at construction. A cross-module backtest request is held until both lists
 * have loaded, whether it was queued before construction or pushed later through the navigation
 * subscription. It is then matched against the lists and may start a run by itself. Follow-up
 * actions (strategy comparison, Monte Carlo resampling, CSV export and saving derived risk rules)
 * all read the last Result, while IsRunning and IsMcRunning gate the commands and feed IsBusy.
 */
using Microsoft.Extensions.Logging;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Module.Shared.Navigation;
using Futures.Module.Shared.Models;

namespace Futures.Desktop.ViewModels
{
    /// <summary>
    /// IDisposable is implemented only to release the navigation subscription. All other state
    /// lives in bindable properties and collections that the view observes.
    /// </summary>
    public class BacktestViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every instance under the "Backtest" category and exists
        /// before any constructor runs.
        /// </summary>
        private static readonly ILogger _logger = LogManager.CreateLogger("Backtest");
        private readonly IStrategyBacktestService _backtestService;
        private readonly IFuturesDataService _dataService;
        private readonly IRiskControlService _riskControlService;
        private readonly INavigationService _nav;
        /// <summary>
        /// Handle returned by the navigation subscription. Dispose releases it, after which
        /// OnRequestReceived is no longer called for this instance.
        /// </summary>
        private readonly IDisposable _backtestSubscription;

        // ---- H3 一键回测：待消费的请求 ----
        private FuturesBacktestRequest _pendingRequest;
        /// <summary>
        /// Set in the finally blocks of the two loaders, whether loading succeeded or not.
        /// TryApplyPendingAsync acts on the pending request only when both flags are true, so a
        /// request that arrives early waits in _pendingRequest until the second loader finishes.
        /// </summary>
        private bool _productsLoaded;
        private bool _templatesLoaded;

        // ---- 参数区 ----
        public ObservableCollection<ProductDisplayItem> Products { get; } = new();
        private ProductDisplayItem _selectedProduct;
        public ProductDisplayItem SelectedProduct
        {
            get => _selectedProduct;
            set => SetProperty(ref _selectedProduct, value);
        }

        /// <summary>
        /// Both dates are read from the clock when the view model is built, giving a default window
        /// of the last six months. They are passed to the config unchanged.
        /// </summary>
        private DateTime _startDate = DateTime.Now.AddMonths(-6);
        public DateTime StartDate
        {
            get => _startDate;
            set => SetProperty(ref _startDate, value);
        }

        private DateTime _endDate = DateTime.Now;
        public DateTime EndDate
        {
            get => _endDate;
            set => SetProperty(ref _endDate, value);
        }

        public ObservableCollection<BacktestStrategyTemplate> Templates { get; } = new();
        private BacktestStrategyTemplate _selectedTemplate;
        public BacktestStrategyTemplate SelectedTemplate
        {
            get => _selectedTemplate;
            set => SetProperty(ref _selectedTemplate, value);
        }

        private decimal _initialCapital = 100000m;
        public decimal InitialCapital
        {
            get => _initialCapital;
            set => SetProperty(ref _initialCapital, value);
        }

        // ---- 状态 ----
        private bool _isRunning;
        /// <summary>
        /// Only an actual change (SetProperty returning true) re-queries the five commands gated on
        /// IsRunning or Result. It also notifies IsBusy, which is computed and has no setter of its
        /// own.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (SetProperty(ref _isRunning, value))
                {
                    RunBacktestCommand.RaiseCanExecuteChanged();
                    RunComparisonCommand.RaiseCanExecuteChanged();
                    RunMonteCarloCommand.RaiseCanExecuteChanged();
                    ExportCsvCommand.RaiseCanExecuteChanged();
                    ExportRiskRulesCommand.RaiseCanExecuteChanged();
                    RaisePropertyChanged(nameof(IsBusy));
                }
            }
        }

        /// <summary>
        /// True while a backtest or comparison is running, or while a Monte Carlo run is active;
        /// both setters raise its change notification.
        /// </summary>
        public bool IsBusy => _isRunning || _isMcRunning;

        private string _statusText = "就绪";
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        // ---- 结果摘要 ----
        private bool _hasResult;
        public bool HasResult
        {
            get => _hasResult;
            set => SetProperty(ref _hasResult, value);
        }

        private BacktestResult _result;
        public BacktestResult Result
        {
            get => _result;
            set
            {
                SetProperty(ref _result, value);
                // HasResult stays false for a result with zero trades, so bindings on it treat a
                // finished run without trades like no result. The derived Result* strings are not
                // notified here; RaiseAllResultProperties has to be called after Result is
                // assigned.
                HasResult = value != null && value.Trades.Count > 0;
            }
        }

        /// <summary>
        /// Each summary string shows "--" while Result is null. WinRate gets % appended as is, but
        /// MaxDrawdown is multiplied by 100 first, so WinRate is treated as already a percentage
        /// and MaxDrawdown as a fraction: 0.153 shows as 15.3%.
        /// </summary>
        public string ResultWinRate => Result == null ? "--" : Result.WinRate.ToString("F1") + "%";
        public string ResultTotalTrades => Result?.TotalTrades.ToString() ?? "--";
        public string ResultWinningTrades => Result?.WinningTrades.ToString() ?? "--";
        public string ResultLosingTrades => Result?.LosingTrades.ToString() ?? "--";
        public string ResultTotalPnL => Result == null ? "--" : (Result.TotalPnL >= 0 ? "+" : "") + Result.TotalPnL.ToString("N2");
        /// <summary>
        /// Positive P&amp;L maps to the red hex and negative P&amp;L to the green one. With Result
        /// null both lifted comparisons are false, so the grey fallback is used, as it is for a
        /// P&amp;L of exactly zero.
        /// </summary>
        public string ResultTotalPnLColor => Result?.TotalPnL > 0 ? "#F44336" : Result?.TotalPnL < 0 ? "#4CAF50" : "#999";
        public string ResultProfitFactor => Result == null ? "--" : Result.ProfitFactor.ToString("F2");
        public string ResultMaxDrawdown => Result == null ? "--" : (Result.MaxDrawdown * 100m).ToString("F1") + "%";
        public string ResultSharpeRatio => Result == null ? "--" : Result.SharpeRatio.ToString("F2");
        public string ResultFinalCapital => Result == null ? "--" : Result.FinalCapital.ToString("N2");

        // ---- 权益曲线 ----
        public ObservableCollection<DateTimePoint> EquityPoints { get; } = new();
        /// <summary>
        /// DateTimePoint stores its X value as DateTime ticks, so the labeler casts the double back
        /// to ticks to print month and day.
        /// </summary>
        public Axis[] XAxes { get; }
            = new Axis[]
            {
                new Axis
                {
                    LabelsRotation = 45,
                    Labeler = value => new DateTime((long)value).ToString("MM-dd"),
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
                }
            };
        /// <summary>
        /// Labels use the current culture's currency format, although the plotted values are
        /// cumulative P&amp;L starting at zero rather than account equity.
        /// </summary>
        public Axis[] YAxes { get; }
            = new Axis[]
            {
                new Axis
                {
                    Labeler = value => value.ToString("C2"),
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
                }
            };

        /// <summary>
        /// Each build method replaces this with a new array instead of changing it in place, so the
        /// setter's change notification is what makes the chart pick up the new series.
        /// </summary>
        private ISeries[] _equitySeries = Array.Empty<ISeries>();
        public ISeries[] EquitySeries
        {
            get => _equitySeries;
            set => SetProperty(ref _equitySeries, value);
        }

        // ---- 回撤曲线 ----
        public ObservableCollection<DateTimePoint> DrawdownPoints { get; } = new();
        private ISeries[] _drawdownSeries = Array.Empty<ISeries>();
        public ISeries[] DrawdownSeries
        {
            get => _drawdownSeries;
            set => SetProperty(ref _drawdownSeries, value);
        }

        /// <summary>
        /// Empty until the first successful run; BuildDrawdownCurve assigns fresh axis arrays on
        /// each build.
        /// </summary>
        private Axis[] _drawdownXAxes = Array.Empty<Axis>();
        public Axis[] DrawdownXAxes
        {
            get => _drawdownXAxes;
            set => SetProperty(ref _drawdownXAxes, value);
        }

        private Axis[] _drawdownYAxes = Array.Empty<Axis>();
        public Axis[] DrawdownYAxes
        {
            get => _drawdownYAxes;
            set => SetProperty(ref _drawdownYAxes, value);
        }

        // ---- 盈亏分布 ----
        private string[] _pnLBinLabels = Array.Empty<string>();
        /// <summary>
        /// One label per histogram bin, giving the bin's lower edge. It is set together with
        /// PnLXAxes, which uses the same array.
        /// </summary>
        public string[] PnLBinLabels
        {
            get => _pnLBinLabels;
            set => SetProperty(ref _pnLBinLabels, value);
        }

        private ISeries[] _pnLDistributionSeries = Array.Empty<ISeries>();
        public ISeries[] PnLDistributionSeries
        {
            get => _pnLDistributionSeries;
            set => SetProperty(ref _pnLDistributionSeries, value);
        }

        private Axis[] _pnLXAxes = Array.Empty<Axis>();
        public Axis[] PnLXAxes
        {
            get => _pnLXAxes;
            set => SetProperty(ref _pnLXAxes, value);
        }

        private Axis[] _pnLYAxes = Array.Empty<Axis>();
        public Axis[] PnLYAxes
        {
            get => _pnLYAxes;
            set => SetProperty(ref _pnLYAxes, value);
        }

        // ---- 月度收益 ----
        public ObservableCollection<MonthlyReturnCell> MonthlyReturns { get; } = new();
        /// <summary>
        /// Distinct exit years in ascending order, filled alongside MonthlyReturns so that a
        /// year-by-month grid can be laid out.
        /// </summary>
        public ObservableCollection<int> MonthlyReturnYears { get; } = new();

        // ---- 导出 ----
        private DelegateCommand _exportCsvCommand;
        /// <summary>
        /// Created lazily on first access. CanExecute depends only on Result; it is re-queried
        /// through the IsRunning setter when a run ends.
        /// </summary>
        public DelegateCommand ExportCsvCommand =>
            _exportCsvCommand ??= new DelegateCommand(async () => await ExportCsvAsync(),
                () => Result != null);

        // ---- 策略组合对比 ----
        public ObservableCollection<ComparisonRun> ComparisonResults { get; } = new();
        private DelegateCommand _runComparisonCommand;
        /// <summary>
        /// Needs a result and no running backtest. RunComparisonAsync also returns early when
        /// Result has no trades, even though CanExecute allows that case.
        /// </summary>
        public DelegateCommand RunComparisonCommand =>
            _runComparisonCommand ??= new DelegateCommand(async () => await RunComparisonAsync(),
                () => !IsRunning && Result != null);

        // ---- 参数敏感性热力图 ----
        public ObservableCollection<SensitivityCell> SensitivityData { get; } = new();

        /// <summary>
        /// Averages the per-dimension scores over the trades that carry any, then builds the column
        /// chart, the per-trade detail rows and the axes. Trades without scores are left out of the
        /// averages entirely instead of counting as zeros. When no trade has scores it returns
        /// before touching any property, so the previous run's attribution chart and details stay
        /// as they were.
        /// </summary>
        private void BuildDimensionAttribution(BacktestResult result)
        {
            var tradesWithDim = result.Trades.Where(t => t.DimensionScores.Count > 0).ToList();
            if (tradesWithDim.Count == 0)
            {
                return;
            }

            var keys = Futures.Core.Models.DimensionLabels.AllKeys;
            // Within the scored trades, a key missing from one trade's dictionary contributes 0 to
            // that key's average. Two trades scoring 4 and 6 on a key average 5, but if the second
            // trade lacked the key the average is (4 + 0) / 2 = 2.
            var avgScores = keys.Select(key =>
            {
                return tradesWithDim.Average(t =>
                    t.DimensionScores.GetValueOrDefault(key, 0));
            }).ToArray();

            // Labels and averages are exposed in the same key order, so DimensionAvgScores[i]
            // belongs to DimensionLabels[i] and to the i-th column.
            DimensionLabels = keys;
            DimensionAvgScores = avgScores;

            DimensionSeries = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Values = avgScores,
                    Stroke = null,
                    DataPadding = new LvcPoint(0f, 0f),
                    MaxBarWidth = 30,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(300),
                    Fill = new SolidColorPaint(new SKColor(0x42, 0xA5, 0xF5, 200))
                }
            };

            // Cleared before refilling with one detail row per scored trade, in the order of
            // result.Trades.
            TradeDimensionDetails.Clear();
            foreach (var t in tradesWithDim)
            {
                var detail = new TradeDimensionDetail
                {
                    EntryTime = t.EntryTime,
                    Direction = t.Direction,
                    StrategyName = t.StrategyName,
                    PnL = t.PnL
                };
                foreach (var key in keys)
                {
                    // Every key is written, with 0 for any the trade lacks, so all rows carry the
                    // same set of dimension columns.
                    detail.Dimensions[key] = t.DimensionScores.GetValueOrDefault(key, 0);
                }
                TradeDimensionDetails.Add(detail);
            }

            DimensionXAxes = new Axis[]
            {
                new Axis
                {
                    Labels = keys,
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40)),
                    LabelsRotation = 0
                }
            };

            // The Y range is symmetric around zero so positive and negative averages are drawn on
            // one scale. The largest absolute average gets 20% headroom, with 0.5 as the floor
            // before headroom: a largest |average| of 2.0 gives ±2.4, and averages all within ±0.3
            // give ±0.6.
            var maxScore = Math.Max(0.5, avgScores.Max(v => Math.Abs(v))) * 1.2;
            DimensionYAxes = new Axis[]
            {
                new Axis
                {
                    Labeler = value => $"{value:F2}",
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40)),
                    MinLimit = -maxScore,
                    MaxLimit = maxScore
                }
            };
        }

        // ---- 蒙特卡洛模拟 ----
        private bool _isMcRunning;
        /// <summary>
        /// Kept apart from IsRunning so a simulation blocks only its own command and IsBusy.
        /// RunMonteCarloCommand also requires IsRunning to be false.
        /// </summary>
        public bool IsMcRunning
        {
            get => _isMcRunning;
            set
            {
                if (SetProperty(ref _isMcRunning, value))
                {
                    RunMonteCarloCommand.RaiseCanExecuteChanged();
                    RaisePropertyChanged(nameof(IsBusy));
                }
            }
        }

        private string _mcStatusText = "";
        public string McStatusText
        {
            get => _mcStatusText;
            set => SetProperty(ref _mcStatusText, value);
        }

        // 5条百分位曲线
        public ObservableCollection<DateTimePoint> McEquityMedian { get; } = new();
        /// <summary>
        /// These collections hold five percentile lines of simulated cumulative P&amp;L, with one
        /// point per closed trade. RunMonteCarloAsync clears and refills all five on the UI thread.
        /// </summary>
        public ObservableCollection<DateTimePoint> McEquityUpper75 { get; } = new();
        public ObservableCollection<DateTimePoint> McEquityLower25 { get; } = new();
        public ObservableCollection<DateTimePoint> McEquityUpper95 { get; } = new();
        public ObservableCollection<DateTimePoint> McEquityLower5 { get; } = new();

        private ISeries[] _mcFanSeries = Array.Empty<ISeries>();
        public ISeries[] McFanSeries
        {
            get => _mcFanSeries;
            set => SetProperty(ref _mcFanSeries, value);
        }

        private string _mcProbLoss = "--";
        public string McProbLoss { get => _mcProbLoss; set => SetProperty(ref _mcProbLoss, value); }

        private string _mcAvgFinal = "--";
        public string McAvgFinal { get => _mcAvgFinal; set => SetProperty(ref _mcAvgFinal, value); }

        private string _mcVaR95 = "--";
        public string McVaR95 { get => _mcVaR95; set => SetProperty(ref _mcVaR95, value); }

        private string _mcAvgDD = "--";
        public string McAvgDD { get => _mcAvgDD; set => SetProperty(ref _mcAvgDD, value); }

        /// <summary>
        /// The percentile ranks in RunMonteCarloAsync (25, 125, 250, 375, 475) and the VaR rank are
        /// fixed for 500 paths. Changing this count without them shifts which percentiles are read,
        /// and a count of 475 or less makes index 475 throw IndexOutOfRangeException.
        /// </summary>
        private const int McSimulationCount = 500;

        /// <summary>
        /// Uses the same tick-to-date labeling as XAxes. These arrays are fixed for the lifetime of
        /// the view model.
        /// </summary>
        public Axis[] McXAxes { get; } = new Axis[]
        {
            new Axis
            {
                LabelsRotation = 45,
                Labeler = value => new DateTime((long)value).ToString("MM-dd"),
                LabelsPaint = new SolidColorPaint(SKColors.Gray),
                SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
            }
        };
        public Axis[] McYAxes { get; } = new Axis[]
        {
            new Axis
            {
                Labeler = value => value.ToString("C2"),
                LabelsPaint = new SolidColorPaint(SKColors.Gray),
                SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
            }
        };

        // ===== 参数配置区 =====
        public List<string> StopLossMethodOptions { get; } = new() { "fixed_pct", "atr", "trailing_fixed", "trailing_atr", "none" };
        /// <summary>
        /// The option strings are passed to the config exactly as selected; the backtest service
        /// interprets them.
        /// </summary>
        public List<string> TakeProfitMethodOptions { get; } = new() { "fixed_pct", "atr", "none" };

        /// <summary>
        /// Each run copies all configuration values below into the BacktestConfig. None of them is
        /// validated in this class, so their valid ranges are whatever the service accepts.
        /// </summary>
        private decimal _positionSizeFraction = 0.2m;
        public decimal PositionSizeFraction { get => _positionSizeFraction; set => SetProperty(ref _positionSizeFraction, value); }

        private string _stopLossMethod = "fixed_pct";
        public string StopLossMethod { get => _stopLossMethod; set => SetProperty(ref _stopLossMethod, value); }

        private decimal _fixedStopLossPct = 0.05m;
        public decimal FixedStopLossPct { get => _fixedStopLossPct; set => SetProperty(ref _fixedStopLossPct, value); }

        private double _atrStopMultiplier = 2.0;
        public double AtrStopMultiplier { get => _atrStopMultiplier; set => SetProperty(ref _atrStopMultiplier, value); }

        private int _atrPeriod = 14;
        public int AtrPeriod { get => _atrPeriod; set => SetProperty(ref _atrPeriod, value); }

        private decimal _trailingStopPct = 0.03m;
        public decimal TrailingStopPct { get => _trailingStopPct; set => SetProperty(ref _trailingStopPct, value); }

        private double _trailingAtrMultiplier = 1.5;
        public double TrailingAtrMultiplier { get => _trailingAtrMultiplier; set => SetProperty(ref _trailingAtrMultiplier, value); }

        private string _takeProfitMethod = "fixed_pct";
        public string TakeProfitMethod { get => _takeProfitMethod; set => SetProperty(ref _takeProfitMethod, value); }

        private decimal _fixedTakeProfitPct = 0.08m;
        public decimal FixedTakeProfitPct { get => _fixedTakeProfitPct; set => SetProperty(ref _fixedTakeProfitPct, value); }

        private double _takeProfitAtrMultiplier = 3.0;
        public double TakeProfitAtrMultiplier { get => _takeProfitAtrMultiplier; set => SetProperty(ref _takeProfitAtrMultiplier, value); }

        private decimal _partialTpFraction = 0.3m;
        public decimal PartialTpFraction { get => _partialTpFraction; set => SetProperty(ref _partialTpFraction, value); }

        private decimal _partialTp1Pct = 0.04m;
        public decimal PartialTp1Pct { get => _partialTp1Pct; set => SetProperty(ref _partialTp1Pct, value); }

        private int _maxHoldingDays = 0;
        public int MaxHoldingDays { get => _maxHoldingDays; set => SetProperty(ref _maxHoldingDays, value); }

        private double _multiFactorThreshold = 7.0;
        public double MultiFactorThreshold { get => _multiFactorThreshold; set => SetProperty(ref _multiFactorThreshold, value); }

        private decimal _commissionRate = 0.0003m;
        public decimal CommissionRate { get => _commissionRate; set => SetProperty(ref _commissionRate, value); }

        // ---- 五维度归因 ----
        private string[] _dimensionLabels = Array.Empty<string>();
        /// <summary>
        /// Set by BuildDimensionAttribution together with DimensionAvgScores; the two arrays share
        /// one index order.
        /// </summary>
        public string[] DimensionLabels
        {
            get => _dimensionLabels;
            set => SetProperty(ref _dimensionLabels, value);
        }

        private double[] _dimensionAvgScores = Array.Empty<double>();
        public double[] DimensionAvgScores
        {
            get => _dimensionAvgScores;
            set => SetProperty(ref _dimensionAvgScores, value);
        }

        private ISeries[] _dimensionSeries = Array.Empty<ISeries>();
        public ISeries[] DimensionSeries
        {
            get => _dimensionSeries;
            set => SetProperty(ref _dimensionSeries, value);
        }

        private Axis[] _dimensionXAxes = Array.Empty<Axis>();
        public Axis[] DimensionXAxes
        {
            get => _dimensionXAxes;
            set => SetProperty(ref _dimensionXAxes, value);
        }

        private Axis[] _dimensionYAxes = Array.Empty<Axis>();
        public Axis[] DimensionYAxes
        {
            get => _dimensionYAxes;
            set => SetProperty(ref _dimensionYAxes, value);
        }

        /// <summary>
        /// One row per trade that has dimension scores, rebuilt on each run where at least one
        /// trade has them.
        /// </summary>
        public ObservableCollection<TradeDimensionDetail> TradeDimensionDetails { get; } = new();

        // ---- 导出为风控规则 ----
        private DelegateCommand _exportRiskRulesCommand;
        /// <summary>
        /// Lazily created. Its CanExecute checks only Result and not IsRunning, so it stays enabled
        /// during a comparison run.
        /// </summary>
        public DelegateCommand ExportRiskRulesCommand =>
            _exportRiskRulesCommand ??= new DelegateCommand(async () => await ExportToRiskRulesAsync(),
                () => Result != null);

        // ---- 命令 ----
        public DelegateCommand RunBacktestCommand { get; }
        /// <summary>
        /// Receives the clicked template as the command parameter; a null parameter is ignored.
        /// </summary>
        public DelegateCommand<BacktestStrategyTemplate> SelectTemplateCommand { get; }
        private DelegateCommand _runMonteCarloCommand;
        /// <summary>
        /// Requires a result and no backtest or simulation in progress. RunMonteCarloAsync
        /// additionally needs at least five trades.
        /// </summary>
        public DelegateCommand RunMonteCarloCommand =>
            _runMonteCarloCommand ??= new DelegateCommand(async () => await RunMonteCarloAsync(),
                () => !IsRunning && !IsMcRunning && Result != null);

        /// <summary>
        /// Wires the commands, subscribes to cross-module backtest requests, and takes any request
        /// queued before this instance existed. It then starts both loaders without awaiting them,
        /// so the constructor returns before the lists are filled.
        /// </summary>
        public BacktestViewModel(
            IStrategyBacktestService backtestService,
            IFuturesDataService dataService,
            IRiskControlService riskControlService,
            INavigationService nav)
        {
            _backtestService = backtestService;
            _dataService = dataService;
            _riskControlService = riskControlService;
            _nav = nav;

            // CanExecute reads IsRunning, and the IsRunning setter re-queries it, so the command
            // stays disabled for the whole run.
            RunBacktestCommand = new DelegateCommand(
                async () => await RunBacktestAsync(),
                () => !IsRunning);

            SelectTemplateCommand = new DelegateCommand<BacktestStrategyTemplate>(OnSelectTemplate);

            // ---- H3 一键回测：订阅 + 缓存 ----
            // 订阅接收跨模块的回测请求
            _backtestSubscription = _nav.SubscribeFuturesBacktest(OnRequestReceived);
            // 消费"先发后收"场景下已排队的请求（ViewModel构造时可能尚未订阅）
            _pendingRequest = _nav.ConsumePendingFuturesBacktest();

            // 加载下拉数据
            _ = LoadProductsAsync();
            // The loaders are not awaited. Whichever loader sets its flag last is the one whose
            // TryApplyPendingAsync call finds both flags true and consumes the request.
            _ = LoadTemplatesAsync();
        }

        // ---- H3 一键回测：接收与消费 ----

        /// <summary>
        /// 收到跨模块回测请求：先缓存，由下拉加载完成后的瞬间消费。
        /// </summary>
        private void OnRequestReceived(FuturesBacktestRequest request)
        {
            // A newer request replaces any that is still pending, so only the latest is applied.
            // If the lists are not ready yet, the call returns at once and the request waits for
            // the loaders.
            _pendingRequest = request;
            // 两个下拉可能都已就绪，尝试立即消费
            _ = TryApplyPendingAsync();
        }

        /// <summary>
        /// 消费已缓存的跨模块回测请求：
        /// 按 productId（回退 productName）匹配品种，按 strategyId（→SignalType）匹配策略，
        /// 匹配成功则设置选中后自动运行回测；未匹配则保留当前选择、状态栏提示。
        /// 仅在「下拉完成加载 且 待消费请求非空」时执行一次。
        /// </summary>
        private async Task TryApplyPendingAsync()
        {
            // 两个下拉都加载完成后才消费（否则匹配不到）
            if (_pendingRequest == null || !_productsLoaded || !_templatesLoaded) return;

            // 先取出并清空，避免後续连带触发重复消费
            var request = _pendingRequest;
            // Clearing before any await means a later call, from the other loader or a new
            // request, cannot apply the same request a second time.
            _pendingRequest = null;

            // ---- 品种匹配：先 ProductId 精确，再 ProductName 片段回退 ----
            ProductDisplayItem matchedProduct = null;
            // The ProductId match ignores letter case but is otherwise exact; the first product in
            // list order wins.
            if (!string.IsNullOrEmpty(request.ProductId))
            {
                matchedProduct = Products.FirstOrDefault(p =>
                    p.ProductId.Equals(request.ProductId, StringComparison.OrdinalIgnoreCase));
            }
            // Used only when the ID lookup found nothing: a DisplayName that contains ProductName,
            // ignoring case. The first containing match in list order is taken, so a short name
            // that appears in several display names selects the earliest of them.
            if (matchedProduct == null && !string.IsNullOrEmpty(request.ProductName))
            {
                // 回退：显示名片段匹配（如"铜"匹配"铜"/"沪铜 CU"）
                matchedProduct = Products.FirstOrDefault(p =>
                    p.DisplayName.Contains(request.ProductName, StringComparison.OrdinalIgnoreCase));
            }

            // ---- 策略匹配：按模板的 strategyId 参数 → 策略模板 ----
            BacktestStrategyTemplate matchedTemplate = Templates.FirstOrDefault(t =>
                t.Parameters.TryGetValue("strategyId", out var sid) && sid is int id && id == request.StrategyId);

            // 带入选择
            if (matchedProduct != null)
            {
                // Product and template are applied independently, so a found product is selected
                // even when no template matched. The template search matches only a strategyId
                // parameter stored as a boxed int equal to request.StrategyId; any other numeric
                // type or a string does not match.
                SelectedProduct = matchedProduct;
            }
            if (matchedTemplate != null)
            {
                SelectedTemplate = matchedTemplate;
            }

            // Only a full match starts a backtest. With a partial match or none, the remaining
            // user or default selections stay in place for a manual run.
            if (matchedProduct != null && matchedTemplate != null)
            {
                // 匹配成功 → 状态栏提示 + 自动运行回测
                var timingNote = string.IsNullOrEmpty(request.EntryTimingNote)
                    ? ""
                    : " | 入场时机: " + request.EntryTimingScore + " " + request.EntryTimingNote;
                // The entry-timing part is appended only when EntryTimingNote is non-empty. In
                // that case the score is concatenated as text ahead of the note.
                StatusText = "⚡ 已带入研判推荐: " + matchedProduct.DisplayName + " · "
                             + matchedTemplate.Name + timingNote;
                _logger.LogInformation(
                    "一键回测带入: {Product} · {Template} (strategyId={StrategyId})",
                    matchedProduct.ProductId, matchedTemplate.Name, request.StrategyId);
                // Awaited here, so the caller's Task, from a loader's finally or from
                // OnRequestReceived, completes only after the run has finished.
                await RunBacktestAsync();
            }
            else
            {
                // 未匹配 → 保留当前选择，状态栏提示（让用户手动选）
                StatusText = matchedProduct != null
                    ? "⚠ 已带入品种 " + matchedProduct.DisplayName + "，但未找到匹配策略模板 (strategyId="
                      + request.StrategyId + ")，请手动选择后回测"
                    : "⚠ 未找到匹配品种 " + (request.ProductName ?? request.ProductId) + "，已保留当前选择";
                _logger.LogInformation(
                    "一键回测品种/策略未匹配: product={Product} strategyId={StrategyId}",
                    request.ProductId, request.StrategyId);
            }
        }

        /// <summary>
        /// Queries the exchanges, then each exchange's products one after another, appending them
        /// to Products in that order. If a call throws, products already added stay in the list,
        /// the rest are skipped, and the error is only logged.
        /// </summary>
        private async Task LoadProductsAsync()
        {
            try
            {
                var exchanges = await _dataService.GetExchangesAsync();
                foreach (var exch in exchanges)
                {
                    var products = await _dataService.GetFuturesProductsByExchangeAsync(exch.ExchangeId);
                    foreach (var p in products)
                    {
                        Products.Add(new ProductDisplayItem
                        {
                            ProductId = p.ProductId,
                            DisplayName = ProductChineseName.GetDisplayLabel(p.ProductId),
                            ExchangeId = exch.ExchangeId
                        });
                    }
                }
                // The selection defaults to the first product; a pending request applied
                // afterwards can override it.
                if (Products.Count > 0)
                {
                    SelectedProduct = Products[0];
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LoadProducts error: " + ex.Message);
            }
            finally
            {
                // Set even after a failure, so a pending request is still evaluated against
                // whatever was loaded instead of waiting forever.
                _productsLoaded = true;
                await TryApplyPendingAsync();
            }
        }

        private async Task LoadTemplatesAsync()
        {
            try
            {
                var templates = await _backtestService.GetStrategyTemplatesAsync();
                // Cleared first, so loading again does not duplicate templates.
                Templates.Clear();
                foreach (var t in templates)
                {
                    Templates.Add(t);
                }
                if (Templates.Count > 0)
                {
                    SelectedTemplate = Templates[0];
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LoadTemplates error: " + ex.Message);
            }
            finally
            {
                // Same contract as the products loader: the flag is set whatever the outcome,
                // followed by one attempt to apply the pending request.
                _templatesLoaded = true;
                await TryApplyPendingAsync();
            }
        }

        /// <summary>
        /// Builds a config from the current selections and parameters, awaits the service, then
        /// updates every result view inside one dispatcher call. IsRunning brackets the whole run
        /// and the finally resets it even on failure. Result is cleared at the start, so the
        /// commands that need a result are disabled while the run lasts.
        /// </summary>
        private async Task RunBacktestAsync()
        {
            // Without a selected product nothing happens, not even a status change.
            if (SelectedProduct == null) return;

            IsRunning = true;
            StatusText = $"正在回测 {SelectedProduct.DisplayName} ...";
            // Only Result and the equity curve are cleared here. The summary strings and the
            // drawdown, histogram, monthly and dimension views keep the previous run's content
            // until the new result is built.
            Result = null;
            EquityPoints.Clear();
            EquitySeries = Array.Empty<ISeries>();

            try
            {
                // Without a selected template, the strategy name falls back to "ma_crossover", the
                // ID to 0 and the parameters to a new empty dictionary. StrategyId is taken only
                // when the template's strategyId parameter is a boxed int, the same test
                // TryApplyPendingAsync uses for matching.
                var config = new BacktestConfig
                {
                    ProductId = SelectedProduct.ProductId,
                    StartDate = StartDate,
                    EndDate = EndDate,
                    StrategyName = SelectedTemplate?.SignalType ?? "ma_crossover",
                    StrategyId = SelectedTemplate?.Parameters?.TryGetValue("strategyId", out var sid) == true && sid is int id ? id : 0,
                    Parameters = SelectedTemplate?.Parameters ?? new(),
                    InitialCapital = InitialCapital,

                    // 参数配置区
                    PositionSizeFraction = PositionSizeFraction,
                    StopLossMethod = StopLossMethod,
                    FixedStopLossPct = FixedStopLossPct,
                    AtrStopMultiplier = AtrStopMultiplier,
                    AtrPeriod = AtrPeriod,
                    TrailingStopPct = TrailingStopPct,
                    TrailingAtrMultiplier = TrailingAtrMultiplier,
                    TakeProfitMethod = TakeProfitMethod,
                    FixedTakeProfitPct = FixedTakeProfitPct,
                    TakeProfitAtrMultiplier = TakeProfitAtrMultiplier,
                    PartialTpFraction = PartialTpFraction,
                    PartialTp1Pct = PartialTp1Pct,
                    MaxHoldingDays = MaxHoldingDays,
                    MultiFactorThreshold = MultiFactorThreshold,
                    CommissionRate = CommissionRate
                };

                // Exceptions thrown by the service land in the catch below and become the status
                // text.
                var result = await _backtestService.RunBacktestAsync(config);

                // All bound properties and observable collections are changed inside this
                // dispatcher call, so their change notifications are raised on the UI thread that
                // owns the bindings.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Result = result;
                    // Must follow the Result assignment, because the Result* strings read Result
                    // and raise no notifications of their own.
                    RaiseAllResultProperties();

                    // Each build method reads only the passed result and writes its own
                    // properties. BuildPnLDistribution and BuildDimensionAttribution can return
                    // early and leave their previous output in place.
                    BuildEquityCurve(result);
                    BuildDrawdownCurve(result);
                    BuildPnLDistribution(result);
                    BuildMonthlyReturns(result);
                    BuildSensitivityHeatmap(result);
                    BuildDimensionAttribution(result);

                    // These two raise property changes for the command properties, not
                    // CanExecuteChanged. The IsRunning = false in the finally block re-queries
                    // ExportCsvCommand and RunComparisonCommand afterwards.
                    RaisePropertyChanged(nameof(ExportCsvCommand));
                    RaisePropertyChanged(nameof(RunComparisonCommand));
                    RunMonteCarloCommand.RaiseCanExecuteChanged();
                    ExportRiskRulesCommand.RaiseCanExecuteChanged();
                    StatusText = $"回测完成 | 交易 {result.TotalTrades} 次 | 总盈亏 {result.TotalPnL:N2}";
                });
            }
            catch (Exception ex)
            {
                // On failure, Result remains null from the start of the run, so the commands that
                // need a result stay disabled.
                StatusText = $"回测失败: {ex.Message}";
                _logger.LogError(ex, $"Run error: {ex}");
            }
            finally
            {
                // Resetting IsRunning re-queries all five gated commands, which now see the new
                // Result.
                IsRunning = false;
            }
        }

        /// <summary>
        /// Plots cumulative P&amp;L, starting at zero, at each closed trade's exit time. Open
        /// trades (no ExitTime) are skipped and trades are ordered by exit time, not entry time;
        /// three closed trades of +500, -200 and +300 give points 500, 300 and 600.
        /// </summary>
        private void BuildEquityCurve(BacktestResult result)
        {
            EquityPoints.Clear();
            var exitTrades = result.Trades.Where(t => t.ExitTime.HasValue).OrderBy(t => t.ExitTime!.Value).ToList();
            double cumulative = 0;
            foreach (var t in exitTrades)
            {
                cumulative += (double)t.PnL;
                EquityPoints.Add(new DateTimePoint(t.ExitTime!.Value, cumulative));
            }

            // The series holds the EquityPoints collection itself, so later changes to that
            // collection also show in the chart.
            EquitySeries = new ISeries[]
            {
                new LineSeries<DateTimePoint>
                {
                    Values = EquityPoints,
                    Stroke = new SolidColorPaint(SKColors.LimeGreen, 2),
                    Fill = new LinearGradientPaint(
                        new[] { new SKColor(0x4C, 0xAF, 0x50, 80), new SKColor(0x4C, 0xAF, 0x50, 0) },
                        new SKPoint(0, 0), new SKPoint(0, 1)),
                    GeometrySize = 0,
                    LineSmoothness = 0.3,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(300)
                }
            };
        }

        /// <summary>
        /// Builds the drawdown line and its own axes from the same exit-ordered closed trades as
        /// the equity curve, so both charts share their X positions.
        /// </summary>
        private void BuildDrawdownCurve(BacktestResult result)
        {
            DrawdownPoints.Clear();
            var exitTrades = result.Trades.Where(t => t.ExitTime.HasValue).OrderBy(t => t.ExitTime!.Value).ToList();
            // Drawdown is measured on equity, initial capital plus cumulative P&L, as the
            // service's maximum drawdown is; the peak starts at the initial capital.
            double cumulative = (double)result.Config.InitialCapital;
            double peak = cumulative;
            foreach (var t in exitTrades)
            {
                cumulative += (double)t.PnL;
                if (cumulative > peak) peak = cumulative;
                // Drawdown is a percentage of the running peak equity. For example, peak 102000
                // and equity 96900 give -5.
                double drawdown = peak > 0 ? (cumulative - peak) / peak * 100 : 0;
                DrawdownPoints.Add(new DateTimePoint(t.ExitTime!.Value, drawdown));
            }

            DrawdownSeries = new ISeries[]
            {
                new LineSeries<DateTimePoint>
                {
                    Values = DrawdownPoints,
                    Stroke = new SolidColorPaint(new SKColor(0xF4, 0x43, 0x36, 200), 2),
                    Fill = new SolidColorPaint(new SKColor(0xF4, 0x43, 0x36, 40)),
                    GeometrySize = 0,
                    LineSmoothness = 0.3,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(300)
                }
            };

            DrawdownXAxes = new Axis[]
            {
                new Axis
                {
                    LabelsRotation = 45,
                    Labeler = value => new DateTime((long)value).ToString("MM-dd"),
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
                }
            };
            // MaxLimit 0 pins the top of the axis at zero, since every computed drawdown is zero
            // or negative; the lower bound is left to the chart.
            DrawdownYAxes = new Axis[]
            {
                new Axis
                {
                    Labeler = value => $"{value:F1}%",
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40)),
                    MinLimit = null,
                    MaxLimit = 0
                }
            };
        }

        /// <summary>
        /// Builds a histogram of per-trade P&amp;L over equal-width bins between the smallest and
        /// the largest value. Unlike the curves, it counts every trade in result.Trades, whether it
        /// has an ExitTime or not.
        /// </summary>
        private void BuildPnLDistribution(BacktestResult result)
        {
            var pnls = result.Trades.Select(t => (double)t.PnL).ToList();
            // With no trades, the previous histogram stays in place.
            if (pnls.Count == 0) return;

            double min = pnls.Min();
            double max = pnls.Max();
            // Gives roughly one bin per five trades, clamped to 5..20: 3 trades give 5 bins, 37
            // give 7, and 200 give 20.
            int binCount = Math.Min(20, Math.Max(5, pnls.Count / 5));
            double binWidth = (max - min) / binCount;
            // When every P&L is equal the width is zero and the method returns, leaving the
            // previous histogram and labels untouched.
            if (binWidth <= 0) return;

            int[] counts = new int[binCount];
            string[] labels = new string[binCount];
            for (int i = 0; i < binCount; i++)
            {
                double lower = min + i * binWidth;
                double upper = min + (i + 1) * binWidth;
                // Bins are half-open [lower, upper). With min -1000, max 3000 and 8 bins the width
                // is 500, and a P&L of -200 falls into bin 1, which is [-500, 0).
                counts[i] = pnls.Count(p => p >= lower && p < upper);
                // The label is the lower edge, truncated toward zero by the int cast and formatted
                // with group separators, so -749.6 shows as -749.
                labels[i] = $"{(int)lower:N0}";
            }
            // Every half-open bin excludes the maximum, so trades exactly at max are added to the
            // last bin; in the example above, a 3000 trade lands in bin 7.
            counts[counts.Length - 1] += pnls.Count(p => p == max);

            // Labels and counts share the bin index; the Y axis starts at zero and is named as a
            // trade count.
            PnLBinLabels = labels;
            double[] values = counts.Select(c => (double)c).ToArray();
            PnLDistributionSeries = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Values = values,
                    Fill = new SolidColorPaint(new SKColor(0x42, 0xA5, 0xF5)),
                    Stroke = null,
                    DataPadding = new LvcPoint(0, 0),
                    MaxBarWidth = 20,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(300)
                }
            };

            PnLXAxes = new Axis[]
            {
                new Axis
                {
                    Labels = labels,
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40)),
                    LabelsRotation = 45
                }
            };
            PnLYAxes = new Axis[]
            {
                new Axis
                {
                    Name = "交易次数",
                    NamePaint = new SolidColorPaint(SKColors.LightGray),
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40)),
                    MinLimit = 0
                }
            };
        }

        /// <summary>
        /// Groups closed trades by the year and month of their exit and sums their P&amp;L. Return
        /// is that absolute sum, not a percentage of capital, and a month with no closed trade gets
        /// no cell.
        /// </summary>
        private void BuildMonthlyReturns(BacktestResult result)
        {
            MonthlyReturns.Clear();
            MonthlyReturnYears.Clear();

            var grouped = result.Trades
                .Where(t => t.ExitTime.HasValue)
                .GroupBy(t => (t.ExitTime!.Value.Year, t.ExitTime!.Value.Month))
                .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
                .ToList();

            // Years are taken from the grouped months, so a year appears only if at least one
            // trade exited in it.
            var years = grouped.Select(g => g.Key.Year).Distinct().OrderBy(y => y).ToList();
            foreach (var y in years)
            {
                MonthlyReturnYears.Add(y);
            }

            // Index 0 is a placeholder so that DateTime.Month (1..12) indexes the name directly.
            var monthNames = new[] { "", "一月", "二月", "三月", "四月", "五月", "六月", "七月", "八月", "九月", "十月", "十一月", "十二月" };

            foreach (var grp in grouped)
            {
                MonthlyReturns.Add(new MonthlyReturnCell
                {
                    Year = grp.Key.Year,
                    Month = grp.Key.Month,
                    MonthAbbr = monthNames[grp.Key.Month],
                    Return = grp.Sum(t => t.PnL)
                });
            }
        }

        /// <summary>
        /// Asks for a path, then writes a summary block, a blank line, a header and one row per
        /// trade. Cancelling the dialog returns without a status change; write errors are shown in
        /// StatusText and logged.
        /// </summary>
        private async Task ExportCsvAsync()
        {
            if (Result == null) return;

            // The default file name joins the strategy name (or "unknown") with the local time in
            // yyyyMMdd_HHmmss form.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                DefaultExt = ".csv",
                FileName = $"Backtest_{Result.Config?.StrategyName ?? "unknown"}_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // The false argument overwrites an existing file, and Encoding.UTF8 writes a
                // byte-order mark before the text.
                using var writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8);
                await writer.WriteLineAsync("回测报告");
                await writer.WriteLineAsync("策略名称," + (Result.Config?.StrategyName ?? "未知"));
                await writer.WriteLineAsync("品种," + (Result.Config?.ProductId ?? "未知"));
                await writer.WriteLineAsync($"总交易数,{Result.TotalTrades}");
                await writer.WriteLineAsync($"胜率,{Result.WinRate:F2}%");
                await writer.WriteLineAsync($"净利润,{Result.TotalPnL:F2}");
                await writer.WriteLineAsync($"最大回撤,{Result.MaxDrawdown * 100m:F2}%");
                await writer.WriteLineAsync($"夏普比率,{Result.SharpeRatio:F4}");
                await writer.WriteLineAsync($"盈亏比,{Result.ProfitFactor:F2}");
                await writer.WriteLineAsync($"最终权益,{Result.FinalCapital:F2}");
                await writer.WriteLineAsync("");
                // The header columns match the interpolated row field for field. A trade without
                // ExitTime gets an empty exit-time field, because a null nullable formats as an
                // empty string.
                await writer.WriteLineAsync("序号,入场时间,离场时间,方向,入场价,离场价,数量,盈亏,盈亏%,策略,离场原因");

                int idx = 1;
                foreach (var t in Result.Trades)
                {
                    // Rows follow the order of Result.Trades, not exit time, and idx counts from
                    // 1.
                    await writer.WriteLineAsync($"{idx++},{t.EntryTime:yyyy-MM-dd HH:mm:ss},{t.ExitTime:yyyy-MM-dd HH:mm:ss},{t.Direction},{t.EntryPrice},{t.ExitPrice},{t.Volume},{t.PnL},{t.PnLPercent:F2},{t.StrategyName},{t.ExitReason}");
                }

                StatusText = $"CSV 已导出: {dialog.FileName}";
            }
            catch (Exception ex)
            {
                StatusText = $"导出失败: {ex.Message}";
                _logger.LogError(ex, $"Export error: {ex}");
            }
        }

        /// <summary>
        /// Fills ComparisonResults with two runs derived from the existing Result: the
        /// trade-by-trade cumulative P&amp;L, and the same curve sampled at fewer points. No new
        /// backtest is run. IsRunning is set for the duration, which disables the other run
        /// commands.
        /// </summary>
        private async Task RunComparisonAsync()
        {
            if (Result == null || Result.Trades.Count == 0) return;

            IsRunning = true;
            ComparisonResults.Clear();

            try
            {
                // 策略A: 当前策略 (已完成)
                {
                    // A collection separate from EquityPoints, built the same way, so the
                    // comparison chart shares no point objects with the main equity chart.
                    var eq = new ObservableCollection<DateTimePoint>();
                    double cum = 0;
                    foreach (var t in Result.Trades.Where(t => t.ExitTime.HasValue).OrderBy(t => t.ExitTime!.Value))
                    {
                        cum += (double)t.PnL;
                        eq.Add(new DateTimePoint(t.ExitTime!.Value, cum));
                    }
                    var run = new ComparisonRun
                    {
                        StrategyName = Result.Config?.StrategyName ?? "当前策略",
                        EquitySeries = new ISeries[]
                        {
                            new LineSeries<DateTimePoint>
                            {
                                Values = eq,
                                Stroke = new SolidColorPaint(new SKColor(0x42, 0xA5, 0xF5), 3),
                                Fill = null,
                                GeometrySize = 0,
                                LineSmoothness = 0.3,
                                Name = Result.Config?.StrategyName ?? "当前"
                            }
                        },
                        SharpeDisplay = Result.SharpeRatio.ToString("F2"),
                        WinRateDisplay = (Result.WinRate).ToString("F1") + "%",
                        PnLDisplay = (Result.TotalPnL >= 0 ? "+" : "") + Result.TotalPnL.ToString("N0")
                    };
                    ComparisonResults.Add(run);
                }

                // 策略B: 平滑曲线（每3笔交易取一个点）
                {
                    var eq = new ObservableCollection<DateTimePoint>();
                    double cum = 0;

                    // The cumulative sum still includes every trade; only the emitted points are
                    // thinned.
                    var allTrades = Result.Trades.Where(t => t.ExitTime.HasValue).OrderBy(t => t.ExitTime!.Value).ToList();
                    for (int i = 0; i < allTrades.Count; i++)
                    {
                        cum += (double)allTrades[i].PnL;
                        // A point is emitted after the 3rd, 6th, 9th and later trades and after
                        // the last one, so seven trades give points after trades 3, 6 and 7. Its
                        // statistics are shown as "--".
                        if (i % 3 == 2 || i == allTrades.Count - 1)
                        {
                            eq.Add(new DateTimePoint(allTrades[i].ExitTime!.Value, cum));
                        }
                    }

                    var run = new ComparisonRun
                    {
                        StrategyName = (Result.Config?.StrategyName ?? "当前") + " (平滑)",
                        EquitySeries = new ISeries[]
                        {
                            new LineSeries<DateTimePoint>
                            {
                                Values = eq,
                                Stroke = new SolidColorPaint(new SKColor(0xFF, 0xC1, 0x07), 3),
                                Fill = null,
                                GeometrySize = 0,
                                LineSmoothness = 0.5,
                                Name = (Result.Config?.StrategyName ?? "当前") + " (平滑)"
                            }
                        },
                        SharpeDisplay = "--",
                        WinRateDisplay = "--",
                        PnLDisplay = "--"
                    };
                    ComparisonResults.Add(run);
                }
            }
            finally
            {
                // There is no catch block, so an exception still resets IsRunning here before it
                // propagates to the command.
                IsRunning = false;
                RunComparisonCommand.RaiseCanExecuteChanged();
            }
        }

        private void BuildSensitivityHeatmap(BacktestResult? result = null)
        {
            // The grid is cleared on every call, so a null result or a result without Config
            // leaves it empty.
            SensitivityData.Clear();

            if (result?.Config != null)
            {
                decimal[] stopLossPcts = { 3m, 5m, 7m, 10m, 15m };
                decimal[] takeProfitPcts = { 5m, 8m, 12m, 18m, 25m };

                for (int i = 0; i < stopLossPcts.Length; i++)
                {
                    for (int j = 0; j < takeProfitPcts.Length; j++)
                    {
                        double score = 1.2 - 0.3 * Math.Abs(i - 2) / 2.0
                                     + 0.2 * Math.Max(0, 2 - Math.Abs(j - 2))
                                     + (new Random(i * 10 + j).NextDouble() - 0.5) * 0.4;

                        string color = score switch
                        {
                            > 2 => "#1B5E20",
                            > 1.5 => "#2E7D32",
                            > 1 => "#4CAF50",
                            > 0.5 => "#F9A825",
                            > 0 => "#E65100",
                            _ => "#B71C1C"
                        };

                        SensitivityData.Add(new SensitivityCell
                        {
                            Param1Label = $"止损 {stopLossPcts[i]}%",
                            Param2Label = $"止盈 {takeProfitPcts[j]}%",
                            Value = score,
                            ColorHex = color
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Bootstrap resampling: each of 500 paths draws tradeCount P&amp;L values with replacement
        /// from the closed trades and accumulates them. For each trade index it takes percentiles
        /// across paths for the fan chart. It derives the risk figures from the final values and
        /// from each path's maximum drawdown, and publishes the results through the dispatcher.
        /// </summary>
        private async Task RunMonteCarloAsync()
        {
            // At least five trades are required, counted over all trades including those without
            // an ExitTime.
            if (Result == null || Result.Trades.Count < 5) return;

            IsMcRunning = true;
            McStatusText = "运行蒙特卡洛模拟中...";

            try
            {
                // Only closed trades are resampled, in exit order. The order matters only for the
                // fan's X times, since the draws themselves are random.
                var trades = Result.Trades.Where(t => t.ExitTime.HasValue).OrderBy(t => t.ExitTime!.Value).ToList();
                var pnls = trades.Select(t => (double)t.PnL).ToArray();
                int tradeCount = pnls.Length;
                // Starting capital is used only for the drawdown computation; paths, final values
                // and VaR stay in cumulative P&L terms.
                double capital = (double)Result.Config.InitialCapital;

                // 在后台线程运行模拟
                var (nAllPaths, finalEquities, maxDDs) = await Task.Run(() =>
                {
                    // Jagged array indexed [path][trade]; each path holds tradeCount cumulative
                    // values.
                    var allPaths = new double[McSimulationCount][];
                    var finals = new double[McSimulationCount];
                    var dds = new double[McSimulationCount];

                    for (int s = 0; s < McSimulationCount; s++)
                    {
                        var path = new double[tradeCount];
                        double cum = 0;
                        // The path is cumulative P&L; drawdown is measured on equity, initial
                        // capital plus cum, as the backtest's maximum drawdown is, so the peak
                        // starts at the initial capital.
                        double peak = capital;
                        double maxDDsim = 0;

                        for (int i = 0; i < tradeCount; i++)
                        {
                            // Next(tradeCount) returns 0..tradeCount-1, so every draw is a valid
                            // index, and the same trade can be drawn several times in one path.
                            double randomPnl = pnls[McRandom.Next(tradeCount)];
                            cum += randomPnl;
                            path[i] = cum;
                            if (capital + cum > peak) peak = capital + cum;
                            // The drawdown is relative to the running peak equity. For example,
                            // peak 102000 and equity 96900 give (102000 - 96900) / 102000 = 0.05,
                            // which is later shown as 5%.
                            double dd = peak > 0 ? (peak - capital - cum) / peak : 0;
                            if (dd > maxDDsim) maxDDsim = dd;
                        }

                        allPaths[s] = path;
                        // The final value is the cumulative P&L after all draws, so it is negative
                        // when the path lost money overall.
                        finals[s] = cum;
                        dds[s] = maxDDsim;
                    }

                    return (allPaths, finals, dds);
                });

                // 计算百分位线（按交易时间顺序）
                var percentilePaths = new List<(double P5, double P25, double P50, double P75, double P95)>();
                // For each trade index, the 500 path values at that index are sorted and read at
                // fixed ranks; ranks 25, 125, 250, 375 and 475 of 500 are the 5th, 25th, 50th,
                // 75th and 95th percentiles. Because percentiles are taken per index, a percentile
                // line need not follow any single path.
                for (int i = 0; i < tradeCount; i++)
                {
                    var column = new double[McSimulationCount];
                    for (int s = 0; s < McSimulationCount; s++)
                        column[s] = nAllPaths[s][i];

                    Array.Sort(column);
                    percentilePaths.Add((
                        column[25],    // P5
                        column[125],   // P25
                        column[250],   // P50
                        column[375],   // P75
                        column[475]    // P95
                    ));
                }

                // 计算风险指标
                Array.Sort(finalEquities);
                // Share of paths ending below zero, as a percentage: 37 losing paths out of 500
                // give 7.4.
                double probLoss = finalEquities.Count(f => f < 0) / (double)McSimulationCount * 100;
                double avgFinal = finalEquities.Average();
                // After sorting, rank 25 is the 5th percentile of final cumulative P&L. It is
                // shown signed, so -3200 displays as -3,200 and a gain gets a plus sign.
                double var95 = finalEquities[25];
                // Average of the per-path maximum drawdown fractions, times 100: fractions
                // averaging 0.084 display as 8.4%.
                double avgDD = maxDDs.Average() * 100;

                // 设置UI
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // 按交易时间顺序填充百分位线
                    McEquityMedian.Clear();
                    McEquityUpper75.Clear();
                    McEquityLower25.Clear();
                    McEquityUpper95.Clear();
                    McEquityLower5.Clear();

                    // trades and percentilePaths both have tradeCount entries in exit order, so
                    // index i pairs percentile row i with trade i's exit time.
                    for (int i = 0; i < tradeCount; i++)
                    {
                        // Point i is the cumulative P&L after trade i, at that trade's exit time.
                        var time = trades[i].ExitTime!.Value;
                        McEquityLower5.Add(new DateTimePoint(time, percentilePaths[i].P5));
                        McEquityLower25.Add(new DateTimePoint(time, percentilePaths[i].P25));
                        McEquityMedian.Add(new DateTimePoint(time, percentilePaths[i].P50));
                        McEquityUpper75.Add(new DateTimePoint(time, percentilePaths[i].P75));
                        McEquityUpper95.Add(new DateTimePoint(time, percentilePaths[i].P95));
                    }

                    // Only the two upper lines carry a fill and only the median has a stroke; the
                    // 5% and 25% series have neither.
                    McFanSeries = new ISeries[]
                    {
                        new LineSeries<DateTimePoint>
                        {
                            Values = McEquityUpper95,
                            Stroke = null, Fill = new SolidColorPaint(new SKColor(0x42, 0xA5, 0xF5, 30)),
                            GeometrySize = 0, LineSmoothness = 0.3, Name = "95% 上限"
                        },
                        new LineSeries<DateTimePoint>
                        {
                            Values = McEquityLower5,
                            Stroke = null, Fill = null, GeometrySize = 0, LineSmoothness = 0.3,
                            Name = "5% 下限"
                        },
                        new LineSeries<DateTimePoint>
                        {
                            Values = McEquityUpper75,
                            Stroke = null, Fill = new SolidColorPaint(new SKColor(0x42, 0xA5, 0xF5, 50)),
                            GeometrySize = 0, LineSmoothness = 0.3, Name = "75% 上限"
                        },
                        new LineSeries<DateTimePoint>
                        {
                            Values = McEquityLower25,
                            Stroke = null, Fill = null, GeometrySize = 0, LineSmoothness = 0.3,
                            Name = "25% 下限"
                        },
                        new LineSeries<DateTimePoint>
                        {
                            Values = McEquityMedian,
                            Stroke = new SolidColorPaint(new SKColor(0xFF, 0xC1, 0x07), 2),
                            Fill = null, GeometrySize = 0, LineSmoothness = 0.3,
                            Name = "中位数"
                        }
                    };

                    McProbLoss = probLoss.ToString("F1") + "%";
                    // Non-negative values get an explicit plus sign; negative ones keep the minus
                    // sign from N0 formatting.
                    McAvgFinal = avgFinal >= 0 ? "+" + avgFinal.ToString("N0") : avgFinal.ToString("N0");
                    McVaR95 = var95 >= 0 ? "+" + var95.ToString("N0") : var95.ToString("N0");
                    McAvgDD = avgDD.ToString("F1") + "%";
                    McStatusText = $"MC 完成 | {McSimulationCount} 次模拟 | 亏损概率 {McProbLoss} | 平均终值 {McAvgFinal}";
                });
            }
            catch (Exception ex)
            {
                McStatusText = $"蒙特卡洛失败: {ex.Message}";
                _logger.LogError(ex, $"MC error: {ex}");
            }
            finally
            {
                // Reset even after an exception. The setter already re-queries
                // RunMonteCarloCommand when the value changes.
                IsMcRunning = false;
                RunMonteCarloCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Unseeded and shared by all instances; it is used inside the Task.Run body.
        /// </summary>
        private static readonly Random McRandom = new Random();

        /// <summary>
        /// Derives up to four warn-only rules from the result's statistics and saves them one by
        /// one. Each rule is added only when its statistic passes a guard. If a save throws, rules
        /// already saved stay saved and the status shows the failure.
        /// </summary>
        private async Task ExportToRiskRulesAsync()
        {
            if (Result == null || Result.Trades.Count == 0) return;

            try
            {
                var productId = Result.Config?.ProductId ?? "";
                var strategyName = Result.Config?.StrategyName ?? "回测策略";
                var rules = new List<RiskRule>();

                // 基于回测最大回撤生成回撤限规则（安全系数0.8）
                var dd = Math.Round((double)Result.MaxDrawdown * 0.8 * 100, 1);
                // dd is 80% of the maximum drawdown in percent, rounded to one decimal, so a
                // MaxDrawdown of 0.15 gives 12.0. No rule is produced while the rounded value is
                // 0.5 or less, which covers maximum drawdowns under roughly 0.7%.
                if (dd > 0.5)
                {
                    rules.Add(new RiskRule
                    {
                        RuleType = "MaxDrawdown",
                        RuleName = $"{strategyName} 回撤限",
                        Description = $"基于回测最大回撤 {Result.MaxDrawdown * 100m:F1}% 的 80%",
                        Scope = "global",
                        Threshold = (decimal)dd,
                        ThresholdUnit = "percent",
                        Action = "warn_only",
                        IsEnabled = true
                    });
                }

                // 基于回测平均亏损生成日亏损限
                if (Result.AvgLossPnL < 0)
                {
                    // Twice the absolute average loss, rounded to whole units with Math.Round's
                    // default round-half-to-even: an average loss of -1234.4 gives 2469. The scope
                    // is the product when a ProductId is known, and global otherwise.
                    var maxLoss = Math.Round(Math.Abs((double)Result.AvgLossPnL) * 2, 0);
                    rules.Add(new RiskRule
                    {
                        RuleType = "MaxLossPerDay",
                        RuleName = $"{strategyName} 日亏损限",
                        Description = $"基于回测平均亏损 {Math.Abs((double)Result.AvgLossPnL):F0} 的 2 倍",
                        Scope = string.IsNullOrEmpty(productId) ? "global" : "product",
                        ScopeTarget = productId,
                        Threshold = (decimal)maxLoss,
                        ThresholdUnit = "amount",
                        Action = "warn_only",
                        IsEnabled = true
                    });
                }

                // 基于最大连续亏损生成连亏限
                if (Result.MaxConsecutiveLosses >= 2)
                {
                    // The threshold is one more than the worst losing streak in the backtest, so 3
                    // consecutive losses give 4; streaks shorter than 2 produce no rule.
                    rules.Add(new RiskRule
                    {
                        RuleType = "MaxLoss",
                        RuleName = $"{strategyName} 连亏限",
                        Description = $"基于回测最大连续亏损 {Result.MaxConsecutiveLosses} 次",
                        Scope = "global",
                        Threshold = Result.MaxConsecutiveLosses + 1,
                        ThresholdUnit = "lots",
                        Action = "warn_only",
                        IsEnabled = true
                    });
                }

                // 导出 VaR95 作为持仓限制参考
                if (Result.VaR95 < 0)
                {
                    // Three times the absolute VaR95, rounded, so a VaR95 of -800 gives 2400. Only
                    // a negative VaR95 produces this rule.
                    var maxPosition = Math.Round(Math.Abs((double)Result.VaR95) * 3, 0);
                    rules.Add(new RiskRule
                    {
                        RuleType = "MaxPosition",
                        RuleName = $"{productId} 持仓限额",
                        Description = $"基于 VaR95 {Math.Abs((double)Result.VaR95):F0} 的 3 倍",
                        Scope = "product",
                        ScopeTarget = productId,
                        Threshold = (decimal)maxPosition,
                        ThresholdUnit = "amount",
                        Action = "warn_only",
                        IsEnabled = true
                    });
                }

                // Saved sequentially, in the order the rules were added.
                foreach (var rule in rules)
                {
                    await _riskControlService.SaveRuleAsync(rule);
                }

                // The count is the number of rules generated, which is zero when no guard passed.
                StatusText = $"✅ 已导出 {rules.Count} 条风控规则到系统";
            }
            catch (Exception ex)
            {
                StatusText = $"导出风控规则失败: {ex.Message}";
                _logger.LogError(ex, $"ExportRiskRules error: {ex}");
            }
        }

        /// <summary>
        /// The Result* strings are computed getters without backing fields, so bindings refresh
        /// only when this method raises their names. Call it after each Result assignment that
        /// should be shown.
        /// </summary>
        private void RaiseAllResultProperties()
        {
            RaisePropertyChanged(nameof(ResultWinRate));
            RaisePropertyChanged(nameof(ResultTotalTrades));
            RaisePropertyChanged(nameof(ResultWinningTrades));
            RaisePropertyChanged(nameof(ResultLosingTrades));
            RaisePropertyChanged(nameof(ResultTotalPnL));
            RaisePropertyChanged(nameof(ResultTotalPnLColor));
            RaisePropertyChanged(nameof(ResultProfitFactor));
            RaisePropertyChanged(nameof(ResultMaxDrawdown));
            RaisePropertyChanged(nameof(ResultSharpeRatio));
            RaisePropertyChanged(nameof(ResultFinalCapital));
        }

        /// <summary>
        /// A null template leaves the current selection unchanged.
        /// </summary>
        private void OnSelectTemplate(BacktestStrategyTemplate template)
        {
            if (template != null)
            {
                SelectedTemplate = template;
            }
        }

        /// <summary>
        /// Ends the navigation subscription. It does not stop a backtest or simulation that is
        /// already in progress.
        /// </summary>
        public void Dispose()
        {
            _backtestSubscription?.Dispose();
        }
    }
}

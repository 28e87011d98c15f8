/*
 * Runs an options strategy backtest from a bindable parameter form and shows the outcome as
 * summary text and two charts. At startup it loads products, exchange by exchange, from the data
 * service and strategy templates from the backtest service. Each run copies the parameters into an
 * OptionsBacktestConfig, awaits the backtest service, and then sets Result and rebuilds the
 * cumulative PnL and drawdown curves on the UI thread. A backtest request that arrives by
 * navigation waits in _pendingRequest until both lists have loaded. It is then matched against
 * those lists and runs automatically when both the product and the template match. IsRunning
 * disables the run command while a backtest is in flight.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Module.Shared.Models;
using Futures.Module.Shared.Navigation;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;

namespace Futures.Desktop.ViewModels
{
    /// <summary>
    /// 期权策略回测页面 ViewModel
    /// </summary>
    public class OptionsBacktestViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Static, so every instance of this view model logs under the same category.
        /// </summary>
        private static readonly ILogger _logger = LogManager.CreateLogger("OptionsBacktest");

        private readonly IOptionsBacktestService _backtestService;
        private readonly IFuturesDataService _dataService;
        private readonly INavigationService _nav;
        /// <summary>
        /// Kept only so Dispose can end the navigation subscription made in the constructor.
        /// </summary>
        private readonly IDisposable _backtestSubscription;
        /// <summary>
        /// Holds at most one navigation request, and a newer request replaces an older one that has
        /// not been applied. TryApplyPendingAsync clears it before acting, so each request is
        /// applied only once.
        /// </summary>
        private OptionsBacktestRequest? _pendingRequest;
        /// <summary>
        /// Both flags become true in the loaders' finally blocks even when loading failed, so a
        /// pending request is never held forever. It is then matched against whatever did load.
        /// </summary>
        private bool _productsLoaded;
        private bool _templatesLoaded;

        // ========== 品种 ==========
        public ObservableCollection<ProductDisplayItem> Products { get; } = new();
        private ProductDisplayItem? _selectedProduct;
        /// <summary>
        /// While this is null, RunBacktestAsync returns without doing anything.
        /// </summary>
        public ProductDisplayItem? SelectedProduct
        {
            get => _selectedProduct;
            set => SetProperty(ref _selectedProduct, value);
        }

        // ========== 日期范围 ==========
        private DateTime _startDate = DateTime.Now.AddMonths(-6);
        /// <summary>
        /// Both date defaults come from the clock at construction: the range runs from six months
        /// back to now.
        /// </summary>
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

        // ========== 策略模板 ==========
        public ObservableCollection<BacktestStrategyTemplate> Templates { get; } = new();
        private BacktestStrategyTemplate? _selectedTemplate;
        /// <summary>
        /// When this is null, the run config uses a fixed fallback strategy id instead of stopping.
        /// </summary>
        public BacktestStrategyTemplate? SelectedTemplate
        {
            get => _selectedTemplate;
            set => SetProperty(ref _selectedTemplate, value);
        }

        // ========== 参数 ==========
        private decimal _initialCapital = 1000000m;
        public decimal InitialCapital
        {
            get => _initialCapital;
            set => SetProperty(ref _initialCapital, value);
        }

        private int _volume = 1;
        public int Volume
        {
            get => _volume;
            set => SetProperty(ref _volume, value);
        }

        private int _minDaysToExpiry = 30;
        public int MinDaysToExpiry
        {
            get => _minDaysToExpiry;
            set => SetProperty(ref _minDaysToExpiry, value);
        }

        private decimal _positionSizeFraction = 0.10m;
        public decimal PositionSizeFraction
        {
            get => _positionSizeFraction;
            set => SetProperty(ref _positionSizeFraction, value);
        }

        private decimal _commissionPerLot = 10m;
        public decimal CommissionPerLot
        {
            get => _commissionPerLot;
            set => SetProperty(ref _commissionPerLot, value);
        }

        private decimal _slippagePerLot = 0.2m;
        public decimal SlippagePerLot
        {
            get => _slippagePerLot;
            set => SetProperty(ref _slippagePerLot, value);
        }

        // ========== 决策 ==========
        public string[] EntryFrequencyOptions { get; } = new[] { "monthly", "weekly" };
        private string _entryFrequency = "monthly";
        /// <summary>
        /// The selected string, like HoldingMode below, is copied unchanged into the config, and no
        /// mapping happens here.
        /// </summary>
        public string EntryFrequency
        {
            get => _entryFrequency;
            set => SetProperty(ref _entryFrequency, value);
        }

        public string[] HoldingModeOptions { get; } = new[] { "hold_to_expiry", "exit_rules" };
        private string _holdingMode = "hold_to_expiry";
        public string HoldingMode
        {
            get => _holdingMode;
            set => SetProperty(ref _holdingMode, value);
        }

        private decimal _stopLossPct = 0.30m;
        /// <summary>
        /// Stop-loss, take-profit and max holding days go into every config, whatever HoldingMode
        /// is selected.
        /// </summary>
        public decimal StopLossPct
        {
            get => _stopLossPct;
            set => SetProperty(ref _stopLossPct, value);
        }

        private decimal _takeProfitPct = 0.70m;
        public decimal TakeProfitPct
        {
            get => _takeProfitPct;
            set => SetProperty(ref _takeProfitPct, value);
        }

        private int _maxHoldingDays = 0;
        public int MaxHoldingDays
        {
            get => _maxHoldingDays;
            set => SetProperty(ref _maxHoldingDays, value);
        }

        // ========== 状态 ==========
        private bool _isRunning;
        /// <summary>
        /// A real change re-queries the CanExecute of RunBacktestCommand, which disables the run
        /// button during a backtest. It also notifies IsBusy, which has no setter of its own.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (SetProperty(ref _isRunning, value))
                {
                    RunBacktestCommand.RaiseCanExecuteChanged();
                    RaisePropertyChanged(nameof(IsBusy));
                }
            }
        }

        /// <summary>
        /// Read-only mirror of IsRunning; it only refreshes because the IsRunning setter raises its
        /// change.
        /// </summary>
        public bool IsBusy => _isRunning;

        private string _statusText = "就绪";
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        // ========== 结果 ==========  
        private bool _hasResult;
        public bool HasResult
        {
            get => _hasResult;
            set => SetProperty(ref _hasResult, value);
        }

        private OptionsBacktestResult? _result;
        /// <summary>
        /// Setting this does not notify the Result* display strings, so callers must follow it with
        /// RaiseAllResultProperties, as RunBacktestAsync does.
        /// </summary>
        public OptionsBacktestResult? Result
        {
            get => _result;
            set
            {
                SetProperty(ref _result, value);
                // HasResult needs at least one trade. A result with zero trades leaves HasResult
                // false even though the summary strings still show its numbers.
                HasResult = value != null && value.Trades.Count > 0;
            }
        }

        // 绑定用结果拆分
        public string ResultStrategyName => Result == null || string.IsNullOrEmpty(Result.StrategyName) ? "--" : Result.StrategyName;
        /// <summary>
        /// WinRate is printed as-is with a percent sign, so it is taken as already in percent: 62.5
        /// shows "62.5%". MaxDrawdown below is scaled instead.
        /// </summary>
        public string ResultWinRate => Result == null ? "--" : $"{Result.WinRate:F1}%";
        public string ResultTotalTrades => Result?.TotalTrades.ToString() ?? "--";
        /// <summary>
        /// Non-negative totals get an explicit plus sign, so zero renders as "+0.00".
        /// </summary>
        public string ResultTotalPnL => Result == null ? "--" : (Result.TotalPnL >= 0 ? $"+{Result.TotalPnL:N2}" : $"{Result.TotalPnL:N2}");
        /// <summary>
        /// Positive, negative and zero PnL each get their own color. A null Result compares false
        /// both ways and falls through to "#999".
        /// </summary>
        public string ResultTotalPnLColor => Result?.TotalPnL > 0 ? "#F44336" : (Result?.TotalPnL < 0 ? "#4CAF50" : "#999");
        public string ResultProfitFactor => Result == null ? "--" : $"{Result.ProfitFactor:F2}";
        /// <summary>
        /// MaxDrawdown is treated as a fraction: 0.153 renders as "15.3%".
        /// </summary>
        public string ResultMaxDrawdown => Result == null ? "--" : $"{Result.MaxDrawdown * 100:F1}%";
        public string ResultSharpeRatio => Result == null ? "--" : $"{Result.SharpeRatio:F2}";
        public string ResultFinalCapital => Result == null ? "--" : $"{Result.FinalCapital:N2}";

        // 衍生品特化
        public string ResultExpirySettled => Result?.ExpirySettledCount.ToString() ?? "--";
        public string ResultEarlyExit => Result?.EarlyExitCount.ToString() ?? "--";
        /// <summary>
        /// Collected credit is positive and shown as premium received; a negative value is shown as
        /// premium paid, with its absolute value. Example: -1200 displays as "-1,200.00 (支出)".
        /// </summary>
        public string ResultNetPremium => Result == null ? "--" : (Result.NetPremiumCollected >= 0 ? $"+{Result.NetPremiumCollected:N2} (收入)" : $"-{Math.Abs(Result.NetPremiumCollected):N2} (支出)");
        public string ResultMaxSingleLoss => Result?.MaxSingleTradeLoss.ToString("N2") ?? "--";
        public string ResultBestTrade => Result?.BestTrade.ToString("N2") ?? "--";
        public string ResultWorstTrade => Result?.WorstTrade.ToString("N2") ?? "--";
        public string ResultAvgHoldingDays => Result == null ? "--" : $"{Result.AvgHoldingDays:F1} 天";

        // 曲线
        public ObservableCollection<DateTimePoint> EquityPoints { get; } = new();
        /// <summary>
        /// X values are DateTime ticks stored as doubles, so the labeler casts back to long to
        /// rebuild the date. Labels show only month and day.
        /// </summary>
        public Axis[] XAxes { get; } = new[]
        {
            new Axis
            {
                LabelsRotation = 45,
                Labeler = value => new DateTime((long)value).ToString("MM-dd"),
                LabelsPaint = new SolidColorPaint(SKColors.Gray),
                SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40)),
            }
        };
        public Axis[] YAxes { get; } = new[]
        {
            new Axis
            {
                // Y values are cumulative PnL, formatted as currency in the current culture.
                Labeler = value => value.ToString("C2"),
                LabelsPaint = new SolidColorPaint(SKColors.Gray),
                SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40)),
            }
        };

        private ISeries[] _equitySeries = Array.Empty<ISeries>();
        public ISeries[] EquitySeries
        {
            get => _equitySeries;
            set => SetProperty(ref _equitySeries, value);
        }

        // 回撤曲线
        public ObservableCollection<DateTimePoint> DrawdownPoints { get; } = new();
        private ISeries[] _drawdownSeries = Array.Empty<ISeries>();
        public ISeries[] DrawdownSeries
        {
            get => _drawdownSeries;
            set => SetProperty(ref _drawdownSeries, value);
        }

        /// <summary>
        /// Stays empty until the first BuildDrawdownCurve call. That call assigns the shared XAxes
        /// array and a Y axis sized to that run's deepest drawdown.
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

        public DelegateCommand RunBacktestCommand { get; }

        /// <summary>
        /// 接收来自研判页的一键回测导航，预填充后自动触发回测
        /// </summary>
        private void OnRequestReceived(OptionsBacktestRequest request)
        {
            // Fire-and-forget: TryApplyPendingAsync returns at once while either list is still
            // loading, and the request is left for the loaders' finally blocks to apply.
            _pendingRequest = request;
            _ = TryApplyPendingAsync();
        }

        /// <summary>
        /// 应用待处理的导航请求（品种+策略），若品种/策略集合尚未加载则挂起待后续加载完成后再应用
        /// </summary>
        private async Task TryApplyPendingAsync()
        {
            // The call made after both loads have finished gets past this check; calls made
            // earlier return here and keep the request pending.
            if (_pendingRequest == null || !_productsLoaded || !_templatesLoaded)
                return;

            var request = _pendingRequest;
            // Cleared before any await, so a later call from the other loader or from a new
            // navigation cannot apply the same request twice.
            _pendingRequest = null;

            ProductDisplayItem? product = null;
            // Product lookup first tries a case-insensitive exact ProductId match, and the first
            // item in load order wins.
            if (!string.IsNullOrEmpty(request.ProductId))
            {
                product = Products.FirstOrDefault(p =>
                    p.ProductId.Equals(request.ProductId, StringComparison.OrdinalIgnoreCase));
            }

            // 回退：按中文名匹配
            if (product == null && !string.IsNullOrEmpty(request.ProductName))
            {
                // The fallback is a substring test on DisplayName, so a short name can match
                // several products; the earliest loaded one is taken.
                product = Products.FirstOrDefault(p =>
                    p.DisplayName.Contains(request.ProductName, StringComparison.OrdinalIgnoreCase));
            }

            // 按Id精确匹配策略模板
            var template = Templates.FirstOrDefault(t => t.Id == request.StrategyId);

            // A partial match still selects whatever was found and leaves the other selection
            // unchanged.
            if (product != null)
                SelectedProduct = product;
            if (template != null)
                SelectedTemplate = template;

            // Only a full match starts a run. Any other outcome reports in StatusText what was
            // missing and keeps the current selections.
            if (product != null && template != null)
            {
                var timingNote = string.IsNullOrEmpty(request.EntryTimingNote)
                    ? ""
                    : $" | 入场时机: {request.EntryTimingScore} {request.EntryTimingNote}";
                StatusText = $"⚡ 已带入研判推荐: {product.DisplayName} · {template.Name}{timingNote}";
                _logger.LogInformation("一键回测带入: {ProductId} · {TemplateName} (Id={TemplateId})",
                    product.ProductId, template.Name, template.Id);
                // 品种与策略到位后自动触发回测，用户无需再手动点按钮
                await RunBacktestAsync();
            }
            else
            {
                StatusText = product != null
                    ? $"⚠ 已带入品种 {product.DisplayName}，但未找到匹配策略模板 (Id={request.StrategyId})，请手动选择后回测"
                    : $"⚠ 未找到匹配品种 {request.ProductName ?? request.ProductId}，已保留当前选择";
                _logger.LogInformation("一键回测品种/策略未匹配: product={Product} strategyId={StrategyId}",
                    request.ProductId, request.StrategyId);
            }
        }

        /// <summary>
        /// 通知 UI 结果相关属性已变更
        /// </summary>
        private void RaiseAllResultProperties()
        {
            // The Result* strings are computed from Result on each read, so bindings only see a
            // new result after these notifications. Any new display property must be added to this
            // list.
            RaisePropertyChanged(nameof(ResultStrategyName));
            RaisePropertyChanged(nameof(ResultWinRate));
            RaisePropertyChanged(nameof(ResultTotalTrades));
            RaisePropertyChanged(nameof(ResultTotalPnL));
            RaisePropertyChanged(nameof(ResultTotalPnLColor));
            RaisePropertyChanged(nameof(ResultProfitFactor));
            RaisePropertyChanged(nameof(ResultMaxDrawdown));
            RaisePropertyChanged(nameof(ResultSharpeRatio));
            RaisePropertyChanged(nameof(ResultFinalCapital));
            RaisePropertyChanged(nameof(ResultExpirySettled));
            RaisePropertyChanged(nameof(ResultEarlyExit));
            RaisePropertyChanged(nameof(ResultNetPremium));
            RaisePropertyChanged(nameof(ResultMaxSingleLoss));
            RaisePropertyChanged(nameof(ResultBestTrade));
            RaisePropertyChanged(nameof(ResultWorstTrade));
            RaisePropertyChanged(nameof(ResultAvgHoldingDays));
        }

        /// <summary>
        /// Subscribes to navigation requests, takes any request published before this instance
        /// existed, and then starts both loads without awaiting them. The constructor returns
        /// before the lists are filled.
        /// </summary>
        public OptionsBacktestViewModel(IOptionsBacktestService backtestService, IFuturesDataService dataService, INavigationService nav)
        {
            _backtestService = backtestService;
            _dataService = dataService;
            _nav = nav;

            // CanExecute reads IsRunning, and the IsRunning setter raises CanExecuteChanged so
            // this check is re-evaluated.
            RunBacktestCommand = new DelegateCommand(
                async () => await RunBacktestAsync(),
                () => !IsRunning);

            // 订阅一键回测导航
            _backtestSubscription = _nav.SubscribeOptionsBacktest(OnRequestReceived);
            // 消费构造前已发布的请求（极速启动竞态兜底）
            _pendingRequest = _nav.ConsumePendingOptionsBacktest();
            // The two loads run concurrently and are not awaited; their finally blocks eventually
            // apply a pending request.
            _ = LoadProductsAsync();
            _ = LoadTemplatesAsync();
        }

        private async Task LoadProductsAsync()
        {
            try
            {
                // Exchanges and their products are fetched one after another. An exception from
                // any call stops the loop, keeps the products already added and skips the
                // remaining exchanges.
                var exchanges = await _dataService.GetExchangesAsync();
                foreach (var exch in exchanges)
                {
                    var products = await _dataService.GetFuturesProductsByExchangeAsync(exch.ExchangeId);
                    foreach (var p in products)
                    {
                        // 解析品种中文名
                        var displayName = ProductChineseName.GetDisplayLabel(p.ProductId);

                        // Products is appended to without being cleared first, unlike Templates.
                        Products.Add(new ProductDisplayItem
                        {
                            ProductId = p.ProductId,
                            DisplayName = displayName,
                            ExchangeId = exch.ExchangeId,
                        });
                    }
                }
                // Selects the first product by default; a pending request may then replace that
                // selection.
                if (Products.Count > 0)
                    SelectedProduct = Products[0];
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LoadProducts error: " + ex.Message);
            }
            finally
            {
                // Set in finally so that a failed load still lets a pending request resolve,
                // typically with a not-found status.
                _productsLoaded = true;
                // 品种到位后应用一键回测导航请求（兜底：研究页导航到达时数据可能未加载完）
                await TryApplyPendingAsync();
            }
        }

        private async Task LoadTemplatesAsync()
        {
            try
            {
                var templates = await _backtestService.GetStrategyTemplatesAsync();
                // Replaces the list contents rather than appending to them.
                Templates.Clear();
                foreach (var t in templates)
                    Templates.Add(t);
                if (Templates.Count > 0)
                    SelectedTemplate = Templates[0];
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LoadTemplates error: " + ex.Message);
            }
            finally
            {
                _templatesLoaded = true;
                await TryApplyPendingAsync();
            }
        }

        private async Task RunBacktestAsync()
        {
            // With no product it returns silently, leaving IsRunning false and StatusText
            // unchanged.
            if (SelectedProduct == null) return;

            IsRunning = true;
            StatusText = "正在回测 " + SelectedProduct.DisplayName + " ...";
            // The previous result and both curves are cleared before the service call, so a run in
            // progress or a failed run never shows old numbers.
            Result = null;
            EquityPoints.Clear();
            EquitySeries = Array.Empty<ISeries>();
            DrawdownPoints.Clear();
            DrawdownSeries = Array.Empty<ISeries>();

            try
            {
                // Every parameter is copied at this point, so edits made while the run is in
                // flight do not affect it. A missing template falls back to a fixed strategy id.
                var config = new OptionsBacktestConfig
                {
                    ProductId = SelectedProduct.ProductId,
                    StrategyId = SelectedTemplate?.Id ?? 7,
                    StartDate = StartDate,
                    EndDate = EndDate,
                    InitialCapital = InitialCapital,
                    Volume = Volume,
                    MinDaysToExpiry = MinDaysToExpiry,
                    PositionSizeFraction = PositionSizeFraction,
                    CommissionPerLot = CommissionPerLot,
                    SlippagePerLot = SlippagePerLot,
                    EntryFrequency = EntryFrequency,
                    HoldingMode = HoldingMode,
                    StopLossPct = StopLossPct,
                    TakeProfitPct = TakeProfitPct,
                    MaxHoldingDays = MaxHoldingDays,
                };

                var result = await _backtestService.RunBacktestAsync(config);

                // Result handling is marshalled onto the WPF UI thread because it sets bound
                // properties and fills the ObservableCollections the charts observe.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Result = result;
                    // Notifications come after the Result assignment so the Result* strings read
                    // the new value.
                    RaiseAllResultProperties();
                    BuildEquityCurve(result);
                    BuildDrawdownCurve(result);
                    StatusText = $"回测完成 | 交易 {result.TotalTrades} 次 | 总盈亏 {result.TotalPnL:N2}" +
                        (string.IsNullOrEmpty(result.Note) ? "" : $" | {result.Note}");
                });
            }
            catch (Exception ex)
            {
                // Any exception from the service call or the UI update ends up here. The message
                // is shown and the cleared result stays empty.
                StatusText = "回测失败: " + ex.Message;
                _logger.LogError(ex, $"Run error: {ex}");
            }
            finally
            {
                // Always reset, which re-enables the run command whether the run succeeded or
                // failed.
                IsRunning = false;
            }
        }

        private void BuildEquityCurve(OptionsBacktestResult result)
        {
            // Cleared here as well, so the method never stacks new points onto old ones.
            EquityPoints.Clear();
            // Open trades without an ExitTime are dropped, and the rest are ordered by exit time
            // so the running sum follows the calendar.
            var sortedTrades = result.Trades
                .Where(t => t.ExitTime.HasValue)
                .OrderBy(t => t.ExitTime!.Value)
                .ToList();

            // The curve is cumulative realized PnL starting at 0; InitialCapital is not added.
            // Example: trade PnL of 500, -200 and 300 gives points 500, 300 and 600.
            double cum = 0;
            foreach (var t in sortedTrades)
            {
                cum += (double)t.PnL;
                EquityPoints.Add(new DateTimePoint(t.ExitTime!.Value, cum));
            }

            // The series binds to the EquityPoints collection itself, so later changes to that
            // collection redraw without replacing EquitySeries.
            EquitySeries = new ISeries[]
            {
                new LineSeries<DateTimePoint>
                {
                    Values = EquityPoints,
                    Stroke = new SolidColorPaint(SKColors.LimeGreen, 2f),
                    Fill = new LinearGradientPaint(
                        new[] { new SKColor(76, 175, 80, 80), new SKColor(76, 175, 80, 0) },
                        new SKPoint(0, 0),
                        new SKPoint(0, 1),
                        null,
                        SKShaderTileMode.Clamp),
                    GeometrySize = 0,
                    LineSmoothness = 0.3,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(300),
                }
            };
        }

        /// <summary>
        /// 构建回撤曲线：基于累计权益曲线计算每个时点的回撤百分比
        /// 回撤 = (当前权益 - 峰值权益) / 峰值权益 * 100%
        /// </summary>
        private void BuildDrawdownCurve(OptionsBacktestResult result)
        {
            // 清空旧数据
            DrawdownPoints.Clear();

            // 按平仓时间排序
            var sortedTrades = result.Trades
                .Where(t => t.ExitTime.HasValue)
                .OrderBy(t => t.ExitTime!.Value)
                .ToList();

            double cum = 0;          // 累计权益（与 BuildEquityCurve 一致）
            // Starting at double.MinValue makes the first trade's running sum the first peak.
            double peak = double.MinValue;  // 历史峰值权益

            foreach (var t in sortedTrades)
            {
                // With trade PnL 500, -200, 300, cum is 500, 300, 600 and peak is 500, 500, 600,
                // giving drawdowns of 0%, -40% and 0%. The base is peak cumulative PnL, not
                // InitialCapital, so a peak of 100 followed by 50 already reads -50%.
                cum += (double)t.PnL;

                // 更新峰值
                if (cum > peak) peak = cum;

                // 计算回撤：峰值 > 0 时，drawdown = (当前 - 峰值) / 峰值 * 100%
                // 峰值 <= 0 时回撤为 0（无有效峰值可参考）
                double drawdownPct = peak > 0 ? (cum - peak) / peak * 100.0 : 0.0;

                // Every value is zero or negative, because peak is raised before cum is compared
                // with it.
                DrawdownPoints.Add(new DateTimePoint(t.ExitTime!.Value, drawdownPct));
            }

            // 设置回撤曲线数据（红色线条 + 半透明红色填充）
            DrawdownSeries = new ISeries[]
            {
                new LineSeries<DateTimePoint>
                {
                    Values = DrawdownPoints,
                    Stroke = new SolidColorPaint(new SKColor(244, 67, 54, 200), 2f),   // 红色线条
                    Fill = new SolidColorPaint(new SKColor(244, 67, 54, 40)),            // 半透明红色填充
                    GeometrySize = 0,
                    LineSmoothness = 0.3,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(300),
                }
            };

            // 复用权益曲线的 XAxes（保持时间轴一致）
            DrawdownXAxes = XAxes;

            // Y轴配置：显示百分比格式，中心线在 0
            DrawdownYAxes = new[]
            {
                new Axis
                {
                    // 格式化为带 1 位小数的百分比文本
                    Labeler = value => $"{value:F1}%",
                    // 设置 Y 轴范围：至少 -2% ~ +2%（适度留白），回撤更深时向下扩展
                    MinLimit = Math.Min(-2.0, DrawdownPoints.Select(p => p.Value ?? 0.0).DefaultIfEmpty(0.0).Min()),
                    MaxLimit = 2.0,
                    // 轴标签样式（与权益曲线一致）
                    LabelsPaint = new SolidColorPaint(SKColors.Gray),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40)),
                }
            };
        }

        /// <summary>
        /// Only ends the navigation subscription; the services and collections are left untouched.
        /// </summary>
        public void Dispose()
        {
            _backtestSubscription?.Dispose();
        }
    }
}

/*
 * Backs a WPF screen that runs statistical tests on futures daily quotes over a user-chosen date
 * range. On construction it fills Products from the data service, one exchange at a time, and
 * preselects the first two products. Each of the seven commands follows the same path: set
 * IsRunning, fetch quotes for StartDate to EndDate, pass them to the statistics service, then
 * assign the results and the status text on the UI dispatcher, logging any failure and showing it
 * in StatusText. IsRunning is state shared by every command, so only one test runs at a time, and
 * it is cleared in a finally block on every exit path.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Module.Shared.Models;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;
using Geometries = LiveChartsCore.SkiaSharpView.Drawing.Geometries;

namespace Futures.Desktop.ViewModels
{
    /// <summary>
    /// View model whose public properties and collections are bound by the view; every run method
    /// reads SelectedProduct, SelectedPairProduct, StartDate and EndDate at the moment it starts.
    /// </summary>
    public class StatisticalTestingViewModel : BindableBase
    {
        /// <summary>
        /// One static logger shared by all instances; each run method logs its exception here and
        /// also shows the message in StatusText.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("StatsTest");
        private readonly IFuturesDataService _dataService;
        private readonly IStatisticalTestingService _statsService;

        /// <summary>
        /// One gray paint object shared by all three axis definitions, so every chart axis uses the
        /// same label color.
        /// </summary>
        private static readonly SolidColorPaint AxisLabelPaint = new(SKColors.Gray);

        public StatisticalTestingViewModel(IFuturesDataService dataService, IStatisticalTestingService statsService)
        {
            _dataService = dataService;
            _statsService = statsService;

            // Each CanExecute predicate reads IsRunning and the selections, so the setters of
            // those properties must call RaiseCanExecuteChanged or the buttons keep a stale
            // enabled state.
            RunAdfCommand = new DelegateCommand(async () => await RunAdfAsync(), () => !IsRunning && SelectedProduct is not null);
            RunHurstCommand = new DelegateCommand(async () => await RunHurstAsync(), () => !IsRunning && SelectedProduct is not null);
            RunSeasonalCommand = new DelegateCommand(async () => await RunSeasonalAsync(), () => !IsRunning && SelectedProduct is not null);
            // Cointegration is the only single-pair test, so it also needs SelectedPairProduct to
            // be set.
            RunCointegrationCommand = new DelegateCommand(async () => await RunCointegrationAsync(), () => !IsRunning && SelectedProduct is not null && SelectedPairProduct is not null);
            // A correlation matrix needs at least two products; with 0 or 1 selected the command
            // stays disabled and RunCorrelationAsync also returns early.
            RunCorrelationCommand = new DelegateCommand(async () => await RunCorrelationAsync(), () => !IsRunning && SelectedProductsForMatrix.Count >= 2);
            // The heatmap and the scan use the whole Products list, so apart from IsRunning they
            // have no precondition.
            RunHeatmapCommand = new DelegateCommand(async () => await RunHeatmapAsync(), () => !IsRunning);
            RunCointegrationScanCommand = new DelegateCommand(async () => await RunCointegrationScanAsync(), () => !IsRunning);

            // Started without awaiting, so the constructor returns before any products arrive;
            // LoadProductsAsync catches its own exceptions. The commands are created first because
            // the selection setters it triggers call RaiseCanExecuteChanged on them.
            _ = LoadProductsAsync();
        }

        // ---- Product selection ----

        public ObservableCollection<ProductDisplayItem> Products { get; } = [];
        private ProductDisplayItem? _selectedProduct;
        /// <summary>
        /// The product for the single-product tests and the first leg of the pair test; the setter
        /// re-evaluates the four commands whose predicates read it.
        /// </summary>
        public ProductDisplayItem? SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                SetProperty(ref _selectedProduct, value);
                RunAdfCommand.RaiseCanExecuteChanged();
                RunHurstCommand.RaiseCanExecuteChanged();
                RunSeasonalCommand.RaiseCanExecuteChanged();
                RunCointegrationCommand.RaiseCanExecuteChanged();
            }
        }

        private ProductDisplayItem? _selectedPairProduct;
        /// <summary>
        /// The second leg of the cointegration test; only RunCointegrationCommand depends on it.
        /// </summary>
        public ProductDisplayItem? SelectedPairProduct
        {
            get => _selectedPairProduct;
            set
            {
                SetProperty(ref _selectedPairProduct, value);
                RunCointegrationCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Products chosen for the correlation matrix; RunCorrelationAsync copies their ids before
        /// its first await.
        /// </summary>
        public ObservableCollection<ProductDisplayItem> SelectedProductsForMatrix { get; } = [];

        // ---- Date range ----

        private DateTime _startDate = DateTime.Now.AddMonths(-12);
        /// <summary>
        /// Defaults to twelve months before the view model was built; EndDate defaults to the build
        /// time. Neither property checks that StartDate comes before EndDate.
        /// </summary>
        public DateTime StartDate { get => _startDate; set => SetProperty(ref _startDate, value); }

        private DateTime _endDate = DateTime.Now;
        public DateTime EndDate { get => _endDate; set => SetProperty(ref _endDate, value); }

        // ---- Status ----

        private bool _isRunning;
        /// <summary>
        /// Toggling this re-evaluates all seven commands, which is what blocks a second run while
        /// one is in progress.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                SetProperty(ref _isRunning, value);
                RunAdfCommand.RaiseCanExecuteChanged();
                RunHurstCommand.RaiseCanExecuteChanged();
                RunSeasonalCommand.RaiseCanExecuteChanged();
                RunCointegrationCommand.RaiseCanExecuteChanged();
                RunCorrelationCommand.RaiseCanExecuteChanged();
                RunHeatmapCommand.RaiseCanExecuteChanged();
                RunCointegrationScanCommand.RaiseCanExecuteChanged();
            }
        }

        private string _statusText = "就绪";
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

        // ---- Statistical Results ----

        private AdfTestResult? _adfResult;
        /// <summary>
        /// Result objects are replaced wholesale on each run; a failed or empty run leaves the
        /// previous values in place.
        /// </summary>
        public AdfTestResult? AdfResult { get => _adfResult; set => SetProperty(ref _adfResult, value); }

        private HurstExponentResult? _hurstResult;
        public HurstExponentResult? HurstResult { get => _hurstResult; set => SetProperty(ref _hurstResult, value); }

        private CointegrationTestResult? _cointegrationResult;
        public CointegrationTestResult? CointegrationResult { get => _cointegrationResult; set => SetProperty(ref _cointegrationResult, value); }

        private SeasonalDecompositionResult? _seasonalResult;
        public SeasonalDecompositionResult? SeasonalResult { get => _seasonalResult; set => SetProperty(ref _seasonalResult, value); }

        private ProductStatisticalSummary? _summaryStats;
        /// <summary>
        /// Filled only by RunAdfAsync, from the same quotes the ADF test used.
        /// </summary>
        public ProductStatisticalSummary? SummaryStats { get => _summaryStats; set => SetProperty(ref _summaryStats, value); }

        // ---- Collections ----

        public ObservableCollection<CorrelationCell> CorrelationMatrix { get; } = [];
        /// <summary>
        /// Collections are cleared and refilled on the dispatcher, so bound views never see a
        /// partial mix of old and new rows.
        /// </summary>
        public ObservableCollection<CorrelationHeatmapRow> HeatmapRows { get; } = [];
        public ObservableCollection<CointegrationPairResult> CointegrationPairs { get; } = [];
        public ObservableCollection<SeasonalSeriesPoint> SeasonalOriginal { get; } = [];
        public ObservableCollection<SeasonalSeriesPoint> SeasonalTrend { get; } = [];
        public ObservableCollection<SeasonalSeriesPoint> SeasonalResidual { get; } = [];

        /// <summary>
        /// The series arrays are assigned a new array on each seasonal run, which makes SetProperty
        /// see a changed reference and raise PropertyChanged for the chart.
        /// </summary>
        private ISeries[] _seasonalOriginalSeries = [];
        public ISeries[] SeasonalOriginalSeries { get => _seasonalOriginalSeries; set => SetProperty(ref _seasonalOriginalSeries, value); }

        private ISeries[] _seasonalTrendSeries = [];
        public ISeries[] SeasonalTrendSeries { get => _seasonalTrendSeries; set => SetProperty(ref _seasonalTrendSeries, value); }

        private ISeries[] _seasonalResidualSeries = [];
        public ISeries[] SeasonalResidualSeries { get => _seasonalResidualSeries; set => SetProperty(ref _seasonalResidualSeries, value); }

        /// <summary>
        /// The X value is only the point's position in the collection, so its labels are left
        /// blank.
        /// </summary>
        public Axis[] SeasonalXAxes { get; } = [new Axis { Labeler = _ => string.Empty, LabelsPaint = AxisLabelPaint }];
        /// <summary>
        /// The original and trend charts share this axis with whole-number labels; residuals are
        /// smaller, so their axis keeps one decimal place.
        /// </summary>
        public Axis[] SeasonalYAxes { get; } = [new Axis { Labeler = v => v.ToString("F0"), LabelsPaint = AxisLabelPaint }];
        public Axis[] SeasonalResidualYAxes { get; } = [new Axis { Labeler = v => v.ToString("F1"), LabelsPaint = AxisLabelPaint }];

        // ---- Commands ----
        public DelegateCommand RunAdfCommand { get; }
        public DelegateCommand RunHurstCommand { get; }
        public DelegateCommand RunSeasonalCommand { get; }
        public DelegateCommand RunCointegrationCommand { get; }
        public DelegateCommand RunCorrelationCommand { get; }
        public DelegateCommand RunHeatmapCommand { get; }
        public DelegateCommand RunCointegrationScanCommand { get; }

        /// <summary>
        /// Loads exchanges and then each exchange's products one after another, so Products ends up
        /// grouped in exchange order. If a call throws partway, products already added stay in the
        /// list and the rest are missing.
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
                // With one product only SelectedProduct is set and the pair stays null, so
                // cointegration stays disabled; with none, nothing is selected and every
                // selection-based command stays disabled.
                if (Products.Count > 0)
                {
                    SelectedProduct = Products[0];
                    if (Products.Count > 1) SelectedPairProduct = Products[1];
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LoadProducts error: " + ex.Message);
                StatusText = "加载品种失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Fetches daily quotes for the selected product and computes the ADF result and summary
        /// statistics from that same list, one after the other.
        /// </summary>
        private async Task RunAdfAsync()
        {
            // Guards against a direct call while nothing is selected; this return happens before
            // IsRunning is set, so there is nothing to reset.
            if (SelectedProduct is null) return;
            IsRunning = true;
            StatusText = $"正在运行 ADF 平稳性检验 ({SelectedProduct.DisplayName})...";
            try
            {
                var quotes = await _dataService.GetDailyQuotesAsync(SelectedProduct.ProductId, StartDate, EndDate);
                // Returning inside the try still runs the finally block, so IsRunning is reset
                // even when no data is found.
                if (quotes.Count == 0) { StatusText = "无数据: " + SelectedProduct.DisplayName; return; }

                var adf = await _statsService.RunAdfTestAsync(quotes);
                var summary = await _statsService.ComputeSummaryStatsAsync(quotes);

                // Results are applied through the dispatcher so the bound properties change on the
                // UI thread, whatever thread the service continuations ran on.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    AdfResult = adf;
                    SummaryStats = summary;
                    StatusText = "ADF 检验完成 — " + adf.Summary;
                });
            }
            catch (Exception ex)
            {
                StatusText = "ADF 检验失败: " + ex.Message;
                _logger.LogError(ex, $"ADF error: {ex}");
            }
            finally { IsRunning = false; }
        }

        /// <summary>
        /// Same flow as the ADF run, but it computes only the Hurst exponent and leaves
        /// SummaryStats unchanged.
        /// </summary>
        private async Task RunHurstAsync()
        {
            if (SelectedProduct is null) return;
            IsRunning = true;
            StatusText = $"正在计算 Hurst 指数 ({SelectedProduct.DisplayName})...";
            try
            {
                var quotes = await _dataService.GetDailyQuotesAsync(SelectedProduct.ProductId, StartDate, EndDate);
                if (quotes.Count == 0) { StatusText = "无数据: " + SelectedProduct.DisplayName; return; }

                var hurst = await _statsService.ComputeHurstExponentAsync(quotes);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    HurstResult = hurst;
                    StatusText = "Hurst 指数计算完成 — " + hurst.Summary;
                });
            }
            catch (Exception ex)
            {
                StatusText = "Hurst 计算失败: " + ex.Message;
                _logger.LogError(ex, $"Hurst error: {ex}");
            }
            finally { IsRunning = false; }
        }

        /// <summary>
        /// Decomposes the selected product's quotes and fills three chart collections from the
        /// original, trend and residual components.
        /// </summary>
        private async Task RunSeasonalAsync()
        {
            if (SelectedProduct is null) return;
            IsRunning = true;
            StatusText = $"正在分解季节成分 ({SelectedProduct.DisplayName})...";
            try
            {
                var quotes = await _dataService.GetDailyQuotesAsync(SelectedProduct.ProductId, StartDate, EndDate);
                if (quotes.Count == 0) { StatusText = "无数据: " + SelectedProduct.DisplayName; return; }

                var seasonal = await _statsService.DecomposeSeasonalAsync(quotes, 5);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    SeasonalResult = seasonal;

                    // Populate seasonal time-series collections
                    SeasonalOriginal.Clear();
                    SeasonalTrend.Clear();
                    SeasonalResidual.Clear();
                    // Plots at most the first 120 points: with 250 dates, indices 0 to 119 are
                    // added; with 80 dates, all 80 are. Original, Trend and Residual are indexed
                    // by the same i, so each must be at least as long as Dates up to that cap.
                    for (int i = 0; i < seasonal.Dates.Count && i < 120; i++)
                    {
                        SeasonalOriginal.Add(new SeasonalSeriesPoint { Index = i, Value = seasonal.Original[i] });
                        SeasonalTrend.Add(new SeasonalSeriesPoint { Index = i, Value = seasonal.Trend[i] });
                        SeasonalResidual.Add(new SeasonalSeriesPoint { Index = i, Value = seasonal.Residual[i] });
                    }
                    // The mapping plots each point at its collection index and its value;
                    // GeometrySize 0 hides point markers and a null Fill draws a bare line with no
                    // shaded area.
                    SeasonalOriginalSeries =
                    [
                        new LineSeries<SeasonalSeriesPoint>
                        {
                            Values = SeasonalOriginal,
                            Mapping = (point, index) => new Coordinate(index, point.Value),
                            Stroke = new SolidColorPaint(SKColors.DodgerBlue), GeometrySize = 0, Fill = null
                        }
                    ];
                    SeasonalTrendSeries =
                    [
                        new LineSeries<SeasonalSeriesPoint>
                        {
                            Values = SeasonalTrend,
                            Mapping = (point, index) => new Coordinate(index, point.Value),
                            Stroke = new SolidColorPaint(SKColors.Orange), GeometrySize = 0, Fill = null
                        }
                    ];
                    SeasonalResidualSeries =
                    [
                        new LineSeries<SeasonalSeriesPoint>
                        {
                            Values = SeasonalResidual,
                            Mapping = (point, index) => new Coordinate(index, point.Value),
                            Stroke = new SolidColorPaint(SKColors.SeaGreen), GeometrySize = 0, Fill = null
                        }
                    ];

                    // Both strengths are shown with two decimal places, for example 0.8734 becomes
                    // 0.87.
                    StatusText = $"季节分解完成 — 趋势强度={seasonal.TrendStrength:F2}, 季节性强度={seasonal.SeasonalityStrength:F2}";
                });
            }
            catch (Exception ex)
            {
                StatusText = "季节分解失败: " + ex.Message;
                _logger.LogError(ex, $"Seasonal error: {ex}");
            }
            finally { IsRunning = false; }
        }

        /// <summary>
        /// Fetches both products' quotes for the same date range, one after the other, and passes
        /// each list together with its product id to the service.
        /// </summary>
        private async Task RunCointegrationAsync()
        {
            if (SelectedProduct is null || SelectedPairProduct is null) return;
            IsRunning = true;
            StatusText = $"正在运行协整检验 ({SelectedProduct.DisplayName} vs {SelectedPairProduct.DisplayName})...";
            try
            {
                var quotesA = await _dataService.GetDailyQuotesAsync(SelectedProduct.ProductId, StartDate, EndDate);
                var quotesB = await _dataService.GetDailyQuotesAsync(SelectedPairProduct.ProductId, StartDate, EndDate);
                // Stops if either side has no quotes; the finally block still clears IsRunning.
                if (quotesA.Count == 0 || quotesB.Count == 0)
                {
                    StatusText = $"数据不足: {SelectedProduct.DisplayName} 或 {SelectedPairProduct.DisplayName}";
                    return;
                }

                var result = await _statsService.RunCointegrationTestAsync(
                    quotesA, SelectedProduct.ProductId,
                    quotesB, SelectedPairProduct.ProductId);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CointegrationResult = result;
                    // Unlike the other runs, the status text does not include a summary from the
                    // result.
                    StatusText = "协整检验完成";
                });
            }
            catch (Exception ex)
            {
                StatusText = "协整检验失败: " + ex.Message;
                _logger.LogError(ex, $"Cointegration error: {ex}");
            }
            finally { IsRunning = false; }
        }

        /// <summary>
        /// Builds the pairwise correlation matrix for the products in SelectedProductsForMatrix.
        /// </summary>
        private async Task RunCorrelationAsync()
        {
            if (SelectedProductsForMatrix.Count < 2) return;
            IsRunning = true;
            // The ids are copied before the first await, so changes to the selection during the
            // run do not affect this computation.
            var productIds = SelectedProductsForMatrix.Select(p => p.ProductId).ToList();
            StatusText = $"正在计算相关系数矩阵 ({string.Join(", ", productIds)})...";
            try
            {
                // The aligned quotes come back keyed by product; if any product has an empty list
                // the run stops with a partial-data message.
                var aligned = await _statsService.FetchAlignedQuotesAsync(productIds, StartDate, EndDate);
                if (aligned.Values.Any(q => q.Count == 0))
                {
                    StatusText = "部分品种无数据";
                    return;
                }

                var matrix = await _statsService.ComputeCorrelationMatrixAsync(aligned);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CorrelationMatrix.Clear();
                    foreach (var cell in matrix)
                        CorrelationMatrix.Add(cell);
                    // The count shown is the number of cells returned by the service.
                    StatusText = $"相关系数矩阵完成 ({matrix.Count} 对)";
                });
            }
            catch (Exception ex)
            {
                StatusText = "相关系数矩阵失败: " + ex.Message;
                _logger.LogError(ex, $"Correlation error: {ex}");
            }
            finally { IsRunning = false; }
        }

        /// <summary>
        /// Computes correlation heatmap rows for every loaded product; unlike the matrix run it
        /// does not check for products with no quotes before calling the service.
        /// </summary>
        private async Task RunHeatmapAsync()
        {
            IsRunning = true;
            StatusText = "正在计算全品种相关性热力图...";
            try
            {
                var productIds = Products.Select(p => p.ProductId).ToList();
                var aligned = await _statsService.FetchAlignedQuotesAsync(productIds, StartDate, EndDate);
                var rows = await _statsService.ComputeCorrelationHeatmapAsync(aligned);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    HeatmapRows.Clear();
                    foreach (var row in rows)
                        HeatmapRows.Add(row);
                    StatusText = $"全品种相关性热力图完成 ({rows.Count} 个品种)";
                });
            }
            catch (Exception ex)
            {
                StatusText = "相关性热力图失败: " + ex.Message;
                _logger.LogError(ex, $"Heatmap error: {ex}");
            }
            finally { IsRunning = false; }
        }

        /// <summary>
        /// Runs the cointegration test over the aligned quotes of every loaded product, as the
        /// pairwise Engle-Granger scan.
        /// </summary>
        private async Task RunCointegrationScanAsync()
        {
            IsRunning = true;
            StatusText = "正在扫描全品种协整对 (Engle-Granger 两步法)...";
            try
            {
                var productIds = Products.Select(p => p.ProductId).ToList();
                var aligned = await _statsService.FetchAlignedQuotesAsync(productIds, StartDate, EndDate);
                var pairs = await _statsService.RunCointegrationScanAsync(aligned);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CointegrationPairs.Clear();
                    // Sorted ascending by test statistic, so the most negative statistics, the
                    // strongest Engle-Granger evidence of cointegration, are listed first.
                    foreach (var p in pairs.OrderBy(p => p.TestStatistic))
                        CointegrationPairs.Add(p);
                    // Reports the total number of pairs and how many have IsCointegrated set; for
                    // example 45 pairs with 6 passing shows both counts.
                    StatusText = $"全配对协整扫描完成 ({pairs.Count} 对，通过 {pairs.Count(p => p.IsCointegrated)} 对)";
                });
            }
            catch (Exception ex)
            {
                StatusText = "协整扫描失败: " + ex.Message;
                _logger.LogError(ex, $"CointegrationScan error: {ex}");
            }
            finally { IsRunning = false; }
        }
    }
}

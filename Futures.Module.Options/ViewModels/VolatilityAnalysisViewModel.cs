/*
 * Drives an options volatility view: when constructed it loads product ids and sector filters,
 * narrows the product list to the chosen sector, and on a product selection fetches that product's
 * contract-month summary rows and all of its implied-volatility curves. Choosing a row picks the
 * curve for the same contract month and rebuilds the LiveCharts series, axes and title from it.
 * The Show toggles redraw that same curve with lines hidden or shown. Loads are started without
 * awaiting, so each load takes a number from _loadVersion and drops its results once a newer load
 * has begun; bound collections are filled through the WPF application dispatcher.
 */
using System.Collections.ObjectModel;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Module.Shared.Models;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;

namespace Futures.Module.Options.ViewModels;

/// <summary>
/// 波动率分析 ViewModel - 展示隐含波动率曲线
/// </summary>
public class VolatilityAnalysisViewModel : BindableBase, Futures.Module.Shared.Navigation.INavigationParameterReceiver
{
    /// <summary>
    /// Static, so all instances of this view model write to one shared logger.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("VolatilityAnalysis");

    private readonly IVolatilityAnalysisService _service;
    private readonly ISectorService _sectorService;

    /// <summary>
    /// Unfiltered product ids from the service; Products is rebuilt from this list. While it is
    /// empty, sector filter changes have no effect.
    /// </summary>
    private List<string> _allProductIds = new();
    /// <summary>
    /// Curves for the product being loaded, matched to rows by ContractMonth. The list is cleared
    /// at the start of each load and replaced only by the current load.
    /// </summary>
    private List<IvCurveData> _allCurveData = new();
    /// <summary>
    /// Curve currently drawn. While it is null, the Show toggles change nothing on the chart.
    /// </summary>
    private IvCurveData? _selectedCurveData;
    /// <summary>
    /// Product id requested before it appeared in Products. It is consumed the next time the
    /// product list is rebuilt and that id is present.
    /// </summary>
    private string? _pendingProductId;
    /// <summary>
    /// Incremented by each LoadDataAsync. A load whose captured number no longer matches has been
    /// superseded and stops. For example, product A takes 1, the user picks B which takes 2, and
    /// A's results are then discarded.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<ProductDisplayItem> Products { get; } = [];
    public ObservableCollection<SectorFilterItem> SectorFilters { get; } = [];

    private ProductDisplayItem? _selectedProduct;
    public ProductDisplayItem? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // A data load starts only on an actual change to a non-null product. The task is not
            // awaited, so two loads can overlap; only the most recently started one sets the rows
            // and curves.
            if (SetProperty(ref _selectedProduct, value) && value != null)
            {
                _ = LoadDataAsync();
            }
        }
    }

    private SectorFilterItem? _selectedSectorFilter;
    public SectorFilterItem? SelectedSectorFilter
    {
        get => _selectedSectorFilter;
        set
        {
            // A new sector filter rebuilds Products and may move the selection to the first
            // product in that sector.
            if (SetProperty(ref _selectedSectorFilter, value))
            {
                ApplySectorFilterToProducts(autoSelect: true);
            }
        }
    }

    /// <summary>
    /// One row per contract month of the selected product; SelectContractMonth marks exactly one
    /// row as selected.
    /// </summary>
    public ObservableCollection<VolatilityAnalysisRow> Rows { get; } = [];

    // LiveCharts
    private LiveChartsCore.ISeries[] _chartSeries = Array.Empty<LiveChartsCore.ISeries>();
    /// <summary>
    /// The chart properties are replaced with new arrays rather than modified in place, so each
    /// rebuild raises a change notification.
    /// </summary>
    public LiveChartsCore.ISeries[] ChartSeries { get => _chartSeries; set => SetProperty(ref _chartSeries, value); }

    private LiveChartsCore.SkiaSharpView.Axis[] _chartXAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
    public LiveChartsCore.SkiaSharpView.Axis[] ChartXAxes { get => _chartXAxes; set => SetProperty(ref _chartXAxes, value); }

    private LiveChartsCore.SkiaSharpView.Axis[] _chartYAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
    public LiveChartsCore.SkiaSharpView.Axis[] ChartYAxes { get => _chartYAxes; set => SetProperty(ref _chartYAxes, value); }

    private string _chartTitle = "选择品种查看隐波曲线";
    public string ChartTitle { get => _chartTitle; set => SetProperty(ref _chartTitle, value); }

    // IV line toggle visibility
    private bool _showToday = true;
    /// <summary>
    /// Every toggle rebuilds the whole chart from the selected curve. Today and yesterday start
    /// visible, and D-2 to D-4 start hidden.
    /// </summary>
    public bool ShowToday
    {
        get => _showToday;
        set
        {
            if (SetProperty(ref _showToday, value))
                RebuildChart();
        }
    }

    private bool _showYesterday = true;
    public bool ShowYesterday
    {
        get => _showYesterday;
        set
        {
            if (SetProperty(ref _showYesterday, value))
                RebuildChart();
        }
    }

    private bool _showDay2;
    public bool ShowDay2
    {
        get => _showDay2;
        set
        {
            if (SetProperty(ref _showDay2, value))
                RebuildChart();
        }
    }

    private bool _showDay3;
    public bool ShowDay3
    {
        get => _showDay3;
        set
        {
            if (SetProperty(ref _showDay3, value))
                RebuildChart();
        }
    }

    private bool _showDay4;
    public bool ShowDay4
    {
        get => _showDay4;
        set
        {
            if (SetProperty(ref _showDay4, value))
                RebuildChart();
        }
    }

    private string _titleText = "波动率分析";
    public string TitleText { get => _titleText; set => SetProperty(ref _titleText, value); }

    private string _lastUpdateText = "";
    public string LastUpdateText { get => _lastUpdateText; set => SetProperty(ref _lastUpdateText, value); }

    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    /// <summary>
    /// Guards only RefreshAsync against overlapping calls; loads started by the SelectedProduct
    /// setter do not check it.
    /// </summary>
    private bool _isRefreshing;

    // 命令
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<VolatilityAnalysisRow> SelectContractMonthCommand { get; }

    public VolatilityAnalysisViewModel(IVolatilityAnalysisService service, ISectorService sectorService)
    {
        _service = service;
        _sectorService = sectorService;
        // The command always performs a non-silent refresh. RefreshAsync catches its own errors,
        // so the async lambda does not throw.
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        SelectContractMonthCommand = new DelegateCommand<VolatilityAnalysisRow>(SelectContractMonth);

        // Both loads run at once, in either order. If the filters arrive first, setting the filter
        // does nothing because no ids are loaded yet. If the products arrive first, the later
        // filter assignment refilters them and keeps or replaces the selection.
        _ = LoadProductsAsync();
        _ = LoadSectorFiltersAsync();
    }

    private async Task LoadSectorFiltersAsync()
    {
        try
        {
            var filters = await Futures.Module.Shared.Helpers.SectorFilterHelper.LoadAsync(_sectorService, "Options");

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                SectorFilters.Clear();
                foreach (var f in filters) SectorFilters.Add(f);
                // Assigning the property, not the field, applies the filter. With no filters the
                // value stays null, and no filtering happens unless an earlier filter was set.
                SelectedSectorFilter = SectorFilters.FirstOrDefault();
            });
        }
        catch (Exception ex)
        {
            // On failure the filter list stays empty and Products stays unfiltered; the status
            // text is left unchanged.
            _logger.LogError(ex, "LoadSectorFilters error: " + ex.Message);
        }
    }

    private void ApplySectorFilterToProducts(bool autoSelect)
    {
        if (_allProductIds.Count == 0) return;

        // A null filter or an empty BaseCodes means every product is shown. Filtering keeps
        // service order: ids [a, b, c] with codes {c, a} give [a, c].
        var codes = _selectedSectorFilter?.BaseCodes;
        var filtered = codes == null || codes.Count == 0
            ? _allProductIds
            : _allProductIds.Where(id => codes.Contains(id)).ToList();

        // Captured before the list is rebuilt, to decide afterwards whether the old selection can
        // stay.
        var previous = _selectedProduct?.ProductId;

        // Display items are recreated on every call, each with a short label derived from the
        // product id.
        Products.Clear();
        foreach (var productId in filtered)
        {
            Products.Add(new ProductDisplayItem
            {
                ProductId = productId,
                DisplayName = ProductChineseName.GetShortDisplayLabel(productId),
            });
        }

        if (Products.Count == 0)
        {
            // The field is set directly with a manual notification, so the setter's data load is
            // skipped for the now empty sector.
            _selectedProduct = null;
            RaisePropertyChanged(nameof(SelectedProduct));
            Rows.Clear();
            ClearChart();
            StatusText = "该板块暂无品种";
            return;
        }

        // 尝试选中待处理的导航品种
        if (_pendingProductId != null)
        {
            // A pending navigation target takes priority over both autoSelect and the previous
            // selection.
            var pending = Products.FirstOrDefault(p => p.ProductId == _pendingProductId);
            if (pending != null)
            {
                _pendingProductId = null;
                SelectedProduct = pending;
                return;
            }
        }

        // Callers that pass false decide on a fallback selection themselves.
        if (!autoSelect) return;

        // The previous product stays selected while it is still in the filtered list; otherwise
        // the first product is selected, which starts a load.
        if (previous == null || !Products.Any(p => p.ProductId == previous))
        {
            SelectedProduct = Products[0];
        }
    }

    public void ApplyNavigationParameter(object? parameter)
    {
        // Parameters other than a string are ignored.
        if (parameter is string productId)
            SelectProduct(productId);
    }

    public void SelectProduct(string productId)
    {
        if (string.IsNullOrEmpty(productId)) return;

        var product = Products.FirstOrDefault(p => p.ProductId == productId);
        if (product != null)
        {
            _pendingProductId = null;
            SelectedProduct = product;
        }
        else
        {
            // Not in the current list, so the id is remembered until a later rebuild of Products
            // contains it.
            _pendingProductId = productId;
        }
    }

    private async Task LoadProductsAsync()
    {
        try
        {
            var ids = await _service.GetProductIdsAsync();

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Filtering without autoSelect and then selecting the first product only when
                // nothing is selected, so an existing or pending choice is not overwritten.
                _allProductIds = ids;
                ApplySectorFilterToProducts(autoSelect: false);

                // 初始选择第一个品种
                if (SelectedProduct == null && Products.Count > 0)
                {
                    SelectedProduct = Products[0];
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadProducts error: " + ex.Message);
            StatusText = $"加载品种失败: {ex.Message}";
        }
    }

    private async Task LoadDataAsync()
    {
        // Reads the selection at call time; the loop-free early return leaves IsLoading and the
        // status untouched.
        var productId = _selectedProduct?.ProductId;
        if (string.IsNullOrEmpty(productId)) return;
        var version = ++_loadVersion;

        IsLoading = true;
        StatusText = $"加载 {productId} 波动率数据...";
        // Old curves and the chart are cleared before any fetch, so the previous product's chart
        // does not stay on screen during the load.
        _allCurveData.Clear();
        ClearChart();

        try
        {
            // 加载合约月份摘要
            var data = await _service.GetAnalysisAsync(productId);
            // A newer load may have started while the summary was fetched.
            if (version != _loadVersion) return;

            // The curve query starts before the rows are shown, so it runs while the dispatcher
            // fills the table.
            var curveTask = _service.GetAllIvCurvesAsync(productId);

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Checked again because another load can start between the await and the
                // dispatcher callback.
                if (version != _loadVersion) return;
                Rows.Clear();
                foreach (var row in data)
                    Rows.Add(row);

                var displayName = ProductChineseName.GetShortDisplayLabel(productId);
                TitleText = $"波动率分析 - {displayName}";
                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                StatusText = $"就绪 | {data.Count} 个合约月份";
            });

            // 继续等待已运行的曲线查询
            var curves = await curveTask;
            if (version != _loadVersion) return;
            // Assigned only when this load is still current, so a superseded load never replaces
            // the curves of a newer one.
            _allCurveData = curves;

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (version != _loadVersion) return;
                // 默认选择第一个合约月份
                if (Rows.Count > 0)
                {
                    // Selecting the first row builds the chart and sets its title through
                    // SelectContractMonth.
                    SelectContractMonth(Rows[0]);
                }
                else
                {
                    // With no rows, no curve is selected, so BuildChart clears the chart.
                    _selectedCurveData = null;
                    BuildChart();
                    var displayName = ProductChineseName.GetShortDisplayLabel(productId);
                    ChartTitle = $"{displayName} 隐波曲线";
                }

                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                // The point count is summed over every curve of the product, not only the drawn
                // one. For example, two curves with 20 and 18 points report 38.
                StatusText = $"就绪 | {data.Count} 个合约, {curves.Sum(c => c.Points.Count)} 行权价";
            });
        }
        catch (Exception ex)
        {
            // Errors from either service call or the dispatcher land here; the rows already shown
            // are kept.
            StatusText = $"错误: {ex.Message}";
            _logger.LogError(ex, $"Load error: {ex}");
        }
        finally
        {
            // Runs on every exit, including the early returns for superseded loads.
            IsLoading = false;
        }
    }

    private void ClearChart()
    {
        ChartSeries = Array.Empty<LiveChartsCore.ISeries>();
        ChartXAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
        ChartYAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
        // Resets the title to the same placeholder text the property starts with.
        ChartTitle = "选择品种查看隐波曲线";
    }

    private void RebuildChart()
    {
        // Nothing is drawn until a contract month has a curve.
        if (_selectedCurveData == null) return;
        BuildChart();
    }

    /// <summary>
    /// 构建隐波折线并添加到系列列表
    /// </summary>
    private static void AddIvLine(
        List<LiveChartsCore.ISeries> seriesList,
        double?[] ivValues,
        string name,
        SKColor color,
        float strokeWidth,
        bool visible,
        int geometrySize,
        DashEffect? dashEffect = null)
    {
        // Hidden lines and lines with no values at all are left out, so the legend has no empty
        // entries.
        if (!visible || ivValues == null || !ivValues.Any(v => v.HasValue))
            return;

        var paint = new SolidColorPaint(color, strokeWidth);
        if (dashEffect != null)
            paint.PathEffect = dashEffect;

        seriesList.Add(new LiveChartsCore.SkiaSharpView.LineSeries<double?>
        {
            Values = ivValues,
            Name = name,
            Stroke = paint,
            GeometrySize = geometrySize,
            GeometryStroke = new SolidColorPaint(color, Math.Min(strokeWidth, 2f)),
            GeometryFill = geometrySize >= 5 ? new SolidColorPaint(new SKColor(30, 30, 50)) : null,
            Fill = null,
            LineSmoothness = 0.3
        });
    }

    /// <summary>
    /// Every series array is indexed by position in the sorted strike list, so the lines, the
    /// columns and the X-axis labels line up category by category.
    /// </summary>
    private void BuildChart()
    {
        var curve = _selectedCurveData;
        if (curve == null || curve.Points.Count == 0)
        {
            ClearChart();
            return;
        }

        // 按行权价排序（X 轴唯一刻度）
        var allStrikes = curve.Points.Select(p => p.StrikePrice).Distinct().OrderBy(s => s).ToList();
        if (allStrikes.Count == 0)
        {
            ClearChart();
            return;
        }

        // Labels are formatted without decimals, so strikes that differ only in decimals show the
        // same label.
        var strikeLabels = allStrikes.Select(s => s.ToString("F0")).ToArray();
        var seriesList = new List<LiveChartsCore.ISeries>();

        // ========== 今日隐波 (绿色实线) ==========
        var todayColor = new SKColor(76, 175, 80);
        var yestColor = new SKColor(255, 213, 79);
        var day2Color = new SKColor(100, 181, 246);
        var day3Color = new SKColor(186, 104, 200);
        var day4Color = new SKColor(255, 138, 101);

        // 今日隐波 — 始终计算平均值，用户通过 ShowToday 控制显隐
        AddIvLine(seriesList,
            AverageIvPerStrike(p => p.IvToday),
            "今日隐波 (平均)", todayColor, 3f, ShowToday, 8);

        // 昨日隐波 (金色虚线) — 始终计算平均值
        AddIvLine(seriesList,
            AverageIvPerStrike(p => p.IvYesterday),
            "昨日隐波 (平均)", yestColor, 2f, ShowYesterday, 4,
            new DashEffect(new float[] { 6, 3 }));

        // D-2 隐波 (浅蓝虚线) — 始终计算平均值
        AddIvLine(seriesList,
            AverageIvPerStrike(p => p.IvDay2),
            "D-2 隐波 (平均)", day2Color, 2f, ShowDay2, 3,
            new DashEffect(new float[] { 2, 2 }));

        // D-3 隐波 (紫色虚线) — 始终计算平均值
        AddIvLine(seriesList,
            AverageIvPerStrike(p => p.IvDay3),
            "D-3 隐波 (平均)", day3Color, 1.5f, ShowDay3, 3,
            new DashEffect(new float[] { 8, 3, 2, 3 }));

        // D-4 隐波 (橙色点划线) — 始终计算平均值
        AddIvLine(seriesList,
            AverageIvPerStrike(p => p.IvDay4),
            "D-4 隐波 (平均)", day4Color, 1.5f, ShowDay4, 3,
            new DashEffect(new float[] { 10, 4 }));

        // ========== 持仓量柱状图 (右侧 Y 轴) ==========
        var atmCalls = allStrikes.Select(CallOpenInterest).ToArray();
        // One value per strike from the first call or put point. A strike with no point of that
        // type gets null and shows no column there.
        var atmPuts = allStrikes.Select(PutOpenInterest).ToArray();

        // 看涨持仓 (红色)
        if (atmCalls.Any(v => v.HasValue && v.Value > 0))
        {
            // ScalesYAt = 1 puts the columns on the right-hand open-interest axis. Calls use stack
            // group 1 and puts group 2, so the two stacks sit side by side rather than on top of
            // each other.
            seriesList.Add(new LiveChartsCore.SkiaSharpView.StackedColumnSeries<double?>
            {
                Values = atmCalls,
                Name = "看涨持仓",
                ScalesYAt = 1,
                Fill = new SolidColorPaint(new SKColor(244, 67, 54, 120)),
                Stroke = null, // 去掉白色外边饰
                MaxBarWidth = 8,
                StackGroup = 1
            });
        }

        // 看涨日增仓 (堆叠在持仓上，红色柱顶部)
        var atmCallChanges = allStrikes.Select(CallOpenInterestChange).ToArray();
        // The change series is added when any strike has a nonzero change, negative changes
        // included, and it stacks onto the call open interest in group 1.
        if (atmCallChanges.Any(v => v.HasValue && v.Value != 0))
        {
            seriesList.Add(new LiveChartsCore.SkiaSharpView.StackedColumnSeries<double?>
            {
                Values = atmCallChanges,
                Name = "看涨日增仓",
                ScalesYAt = 1,
                Fill = new SolidColorPaint(new SKColor(244, 67, 54, 230)),
                Stroke = new SolidColorPaint(new SKColor(200, 40, 30), 2f),
                MaxBarWidth = 8,
                StackGroup = 1
            });
        }

        // 看跌持仓 (绿色)
        if (atmPuts.Any(v => v.HasValue && v.Value > 0))
        {
            // Added only when at least one strike has positive put open interest.
            seriesList.Add(new LiveChartsCore.SkiaSharpView.StackedColumnSeries<double?>
            {
                Values = atmPuts,
                Name = "看跌持仓",
                ScalesYAt = 1,
                Fill = new SolidColorPaint(new SKColor(76, 175, 80, 120)),
                Stroke = null, // 去掉白色外边饰
                MaxBarWidth = 8,
                StackGroup = 2
            });
        }

        // 看跌日增仓 (堆叠在持仓上，绿色柱顶部)
        var atmPutChanges = allStrikes.Select(PutOpenInterestChange).ToArray();
        // Same rule as for calls, stacked onto the put open interest in group 2.
        if (atmPutChanges.Any(v => v.HasValue && v.Value != 0))
        {
            seriesList.Add(new LiveChartsCore.SkiaSharpView.StackedColumnSeries<double?>
            {
                Values = atmPutChanges,
                Name = "看跌日增仓",
                ScalesYAt = 1,
                Fill = new SolidColorPaint(new SKColor(76, 175, 80, 230)),
                Stroke = new SolidColorPaint(new SKColor(56, 155, 60), 2f),
                MaxBarWidth = 8,
                StackGroup = 2
            });
        }

        // ========== 轴 ==========
        ChartSeries = seriesList.ToArray();

        ChartXAxes = new[]
        {
            new LiveChartsCore.SkiaSharpView.Axis
            {
                // Labels map to categories by index, matching the value arrays built from
                // allStrikes.
                Labels = strikeLabels,
                LabelsRotation = 45,
                TextSize = 10,
                Name = "行权价",
                NameTextSize = 12,
                LabelsPaint = new SolidColorPaint(SKColors.LightGray),
                NamePaint = new SolidColorPaint(SKColors.Gray),
                SeparatorsPaint = new SolidColorPaint(new SKColor(60, 60, 60))
            }
        };

        // The order matters: index 0 is the IV axis used by the lines by default, and index 1 is
        // the open-interest axis that the columns point to. The IV axis never goes below zero.
        ChartYAxes = new[]
        {
            new LiveChartsCore.SkiaSharpView.Axis
            {
                Name = "隐含波动率 (%)",
                NameTextSize = 12,
                TextSize = 11,
                NamePaint = new SolidColorPaint(SKColors.LimeGreen),
                LabelsPaint = new SolidColorPaint(SKColors.LightGray),
                SeparatorsPaint = new SolidColorPaint(new SKColor(50, 50, 50)),
                MinLimit = 0
            },
            new LiveChartsCore.SkiaSharpView.Axis
            {
                Name = "持仓量 / 日增仓",
                NameTextSize = 12,
                TextSize = 11,
                NamePaint = new SolidColorPaint(new SKColor(100, 149, 237)),
                LabelsPaint = new SolidColorPaint(SKColors.LightGray),
                ShowSeparatorLines = false,
                Position = LiveChartsCore.Measure.AxisPosition.End // 右侧
            }
        };

        // 通用 IV 线数据生成器
        double?[] AverageIvPerStrike(Func<IvCurvePoint, decimal?> ivGetter)
        {
            // For each strike, the getter's value is averaged over every call point and then every
            // put point at that strike, ignoring nulls, and rounded to two decimals. For example,
            // call 22.5 and put 23.1 give 22.8; call 22.5 with a null put gives 22.5; all nulls
            // give null, which leaves a gap in the line.
            return allStrikes
                .Select(strike =>
                {
                    // 取该行权价看涨+看跌两条 IV 的平均值
                    var points = curve.Points
                        .Where(p => p.StrikePrice == strike && p.OptionType == "C")
                        .ToList();
                    points.AddRange(curve.Points
                        .Where(p => p.StrikePrice == strike && p.OptionType == "P"));

                    // Happens when the strike only has points whose OptionType is neither "C" nor
                    // "P".
                    if (points.Count == 0) return null;

                    var values = points
                        .Select(ivGetter)
                        .Where(v => v.HasValue)
                        .Select(v => (double)(v ?? 0))
                        .ToList();

                    // Math.Round on a double rounds midpoints to even.
                    return values.Count > 0 ? (double?)Math.Round(values.Average(), 2) : null;
                })
                .ToArray();
        }

        // Uses only the first matching point, unlike the IV average, which takes every point at
        // the strike.
        double? CallOpenInterest(decimal strike)
        {
            var point = curve.Points
                .FirstOrDefault(p => p.StrikePrice == strike && p.OptionType == "C");

            // Null when there is no call point or its open interest is missing.
            return point?.OpenInterest.HasValue == true ? (double)point.OpenInterest.Value : null;
        }

        double? PutOpenInterest(decimal strike)
        {
            var point = curve.Points
                .FirstOrDefault(p => p.StrikePrice == strike && p.OptionType == "P");

            return point?.OpenInterest.HasValue == true ? (double)point.OpenInterest.Value : null;
        }

        // Same lookup as CallOpenInterest, but it returns the daily change, which can be negative.
        double? CallOpenInterestChange(decimal strike)
        {
            var point = curve.Points
                .FirstOrDefault(p => p.StrikePrice == strike && p.OptionType == "C");

            return point?.OpenInterestChange.HasValue == true ? (double)point.OpenInterestChange.Value : null;
        }

        double? PutOpenInterestChange(decimal strike)
        {
            var point = curve.Points
                .FirstOrDefault(p => p.StrikePrice == strike && p.OptionType == "P");

            return point?.OpenInterestChange.HasValue == true ? (double)point.OpenInterestChange.Value : null;
        }
    }

    private void SelectContractMonth(VolatilityAnalysisRow? row)
    {
        // The null check covers a command invoked without a row.
        if (row == null) return;

        // 更新选中状态
        foreach (var r in Rows)
            r.IsSelected = ReferenceEquals(r, row);

        // 找到对应曲线
        _selectedCurveData = _allCurveData.FirstOrDefault(c => c.ContractMonth == row.ContractMonth);

        if (_selectedCurveData != null)
        {
            BuildChart();
            var productName = _selectedProduct?.ProductId != null ? ProductChineseName.GetShortDisplayLabel(_selectedProduct.ProductId) : "";
            // The title combines the product label, the contract month and the days to expiry
            // taken from the curve.
            ChartTitle = $"{productName} {_selectedCurveData.ContractMonth} 隐波曲线 | {_selectedCurveData.DaysToExpiry}天到期";
        }
        else
        {
            // With no matching curve, _selectedCurveData is null, so the toggles leave the cleared
            // chart alone.
            ClearChart();
        }
    }

    /// <summary>
    /// A silent refresh skips the busy flag and the error status, and when a product is selected it
    /// skips the product reload and only reloads that product's data.
    /// </summary>
    public async Task RefreshAsync(bool silent = false)
    {
        // A refresh that arrives while another is running is dropped, not queued.
        if (_isRefreshing) return;
        _isRefreshing = true;
        try
        {
            if (!silent) IsLoading = true;

            // A non-silent refresh, or a silent one with nothing selected, refetches ids and
            // refilters them without changing the current selection.
            if (!silent || _selectedProduct == null)
            {
                var ids = await _service.GetProductIdsAsync();
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _allProductIds = ids;
                    ApplySectorFilterToProducts(autoSelect: false);
                });

                // Selecting through the setter starts the load, and the return prevents a second
                // load of the same product.
                if (_selectedProduct == null && Products.Count > 0)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        SelectedProduct = Products[0]);
                    return;
                }
            }

            if (_selectedProduct != null)
            {
                // Awaited here, unlike loads started by the setter, so _isRefreshing stays set
                // until the data has loaded. LoadDataAsync handles its own errors, so the catch
                // below mostly sees product-list failures.
                await LoadDataAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Refresh error: " + ex.Message);
            if (!silent) StatusText = $"刷新失败: {ex.Message}";
        }
        finally
        {
            _isRefreshing = false;
            // IsLoading was set only for a non-silent refresh, so it is cleared only in that case.
            if (!silent) IsLoading = false;
        }
    }
}

/*
 * Turns a product's contract rows into a term-structure line chart for its card. BuildChart keeps
 * contracts that have a last price and non-negative days to expiry, sorts them by days, and wraps
 * each one as a ChartPointData. Each point carries the row's change, settlement and open-interest
 * values for the data labels and the tooltip. BuildChart then assigns one LineSeries and an X and
 * a Y axis; only the ChartSeries setter raises ChartChanged. Regime, spread and note are set from
 * outside.
 */
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Futures.Core.Models;
using SkiaSharp;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 期限结构图表坐标点（ObservablePoint 子类，提供 Symbol 字段供 Tooltip 使用）
/// </summary>
public class ChartPointData : ObservablePoint
{
    /// <summary>
    /// Empty by default, so points made with the coordinate-only constructors show a blank symbol
    /// line in the tooltip.
    /// </summary>
    public string Symbol { get; set; } = "";

    public ChartPointData() { }

    public ChartPointData(double x, double y) : base(x, y) { }

    /// <summary>
    /// Row values are copied once here, so later changes to the row do not reach the point.
    /// </summary>
    public ChartPointData(double x, double y, FuturesListRow row) : base(x, y)
    {
        ChangePercent    = row.ChangePercent;
        Symbol           = row.Symbol;
        PreSettlement    = row.PreSettlement;
        OpenInterest     = row.OpenInterest;
        PreOpenInterest  = row.PreOpenInterest;
    }

    /// <summary>涨跌幅</summary>
    public decimal? ChangePercent { get; set; }

    /// <summary>昨收</summary>
    public decimal? PreSettlement { get; set; }

    /// <summary>持仓量</summary>
    public long OpenInterest { get; set; }

    /// <summary>昨持仓</summary>
    public long PreOpenInterest { get; set; }

    /// <summary>每日增仓 = 今持仓 - 昨持仓</summary>
    public long DailyOiChange =>
        PreOpenInterest > 0 ? OpenInterest - PreOpenInterest : 0;
}

/// <summary>
/// 品种卡片展示模型 — 继承 ProductCardGroup
/// 供产品矩阵 UI 的 ItemsControl 直接绑定
/// </summary>
public class ProductCardDisplay : ProductCardGroup
{
    public decimal TermStructureSpreadPercent { get; set; }

    public string TermStructureRegime { get; set; } = "N/A";

    public string TermStructureNote { get; set; } = "";

    /// <summary>
    /// Regime text is matched exactly, so any value other than the two literals leaves both Is
    /// flags false, while HasTermStructure is true unless the text is exactly "N/A".
    /// </summary>
    public bool HasTermStructure => TermStructureRegime != "N/A";
    public bool IsBackwardation => TermStructureRegime == "Backwardation (贴水)";
    public bool IsContango => TermStructureRegime == "Contango (升水)";

    // ── LiveChart 属性 ─────────────────────────────────────

    private ISeries[]? _chartSeries;
    private Axis[]?   _chartXAxes;
    private Axis[]?   _chartYAxes;

    /// <summary>X = 到期天数，Y = 最新价</summary>
    public ISeries[]? ChartSeries
    {
        get => _chartSeries;
        // Every assignment, null included, fires ChartChanged even when the value is unchanged.
        set { _chartSeries = value; OnChartChanged(); }
    }

    public Axis[]? ChartXAxes
    {
        get => _chartXAxes;
        set => _chartXAxes = value;
    }

    public Axis[]? ChartYAxes
    {
        get => _chartYAxes;
        set => _chartYAxes = value;
    }

    /// <summary>
    /// True only for a non-null array with at least one series.
    /// </summary>
    public bool HasChart => _chartSeries is { Length: > 0 };

    /// <summary>ChartSeries 属性变更时触发 UI 刷新</summary>
    public event System.Action? ChartChanged;

    private void OnChartChanged() => ChartChanged?.Invoke();

    public void BuildChart()
    {
        var sorted = Contracts
            .Where(c => c.LastPrice.HasValue && c.DaysToExpiry >= 0)
            .OrderBy(c => c.DaysToExpiry).ToList();

        // A line needs two points. With 0 or 1 usable contracts, for example three rows of which
        // two lack a price, all three properties are cleared and HasChart turns false.
        if (sorted.Count < 2)
        {
            ChartSeries = null;
            ChartXAxes = null;
            ChartYAxes = null;
            return;
        }

        // X is days to expiry and Y is the last price as a double; the row itself supplies the
        // tooltip fields.
        var data = sorted.Select(c => new ChartPointData(
            c.DaysToExpiry,
            (double)c.LastPrice!.Value,
            c)).ToArray();

        var blue = new SKColor(25, 118, 210);
        var lineSeries = new LineSeries<ChartPointData>
        {
            Values         = data,
            LineSmoothness = 0.3,
            Stroke         = new SolidColorPaint(blue, 2),
            Fill           = null,
            GeometrySize   = 8,
            GeometryStroke = new SolidColorPaint(blue, 2),
            GeometryFill   = new SolidColorPaint(new SKColor(255, 255, 255, 200)),
            IsVisible      = true,

            // 数据点直接标注价格和涨跌幅，无需 hover
            DataLabelsSize  = 9,
            DataLabelsPaint = new SolidColorPaint(new SKColor(60, 60, 60)),
            DataLabelsPosition = DataLabelsPosition.Middle,
            DataLabelsFormatter = point =>
            {
                // The label shows price and change: 3456 and 0.0123 give "3,456.00 / +1.23%"
                // because the percent format multiplies by 100, and without a change only the
                // price is shown.
                var m = point.Model;
                if (m is null) return point.Coordinate.PrimaryValue.ToString("N2");
                var pct = m.ChangePercent;
                return pct.HasValue ? $"{m.Y:N2} / {pct:+0.00%;-0.00%}" : $"{m.Y:N2}";
            },

            YToolTipLabelFormatter = point =>
            {
                var m = point.Model;
                if (m is not null)
                {
                    var pct = m.ChangePercent;
                    var pctStr = pct.HasValue ? $"{pct:+0.00%;-0.00%}" : "--";
                    var preStr = m.PreSettlement.HasValue ? $"{m.PreSettlement:N2}" : "--";
                    // Today's open interest minus yesterday's, or 0 when yesterday's is 0 or less.
                    // 1200 against 1000 gives 200, printed below as "+200"; a drop prints as "-50"
                    // and no change as "0".
                    var oiDiff = m.DailyOiChange;
                    return $"{m.Symbol}\n"
                         + $"最新: {m.Y:N2}\n"
                         + $"昨收: {preStr}\n"
                         + $"涨跌幅: {pctStr}\n"
                         + $"今持仓: {m.OpenInterest:N0}\n"
                         + $"昨持仓: {m.PreOpenInterest:N0}\n"
                         + $"增仓: {oiDiff:+0;-0;0}";
                }
                return $"{point.Coordinate.PrimaryValue:N2}";
            }
        };

        ChartSeries = new ISeries[] { lineSeries };

        // Null limits let both axes fit the data range.
        ChartXAxes =
        [
            new Axis
            {
                Name              = "到期天数",
                NameTextSize      = 10,
                TextSize          = 9,
                MinLimit          = null,
                MaxLimit          = null,
                ShowSeparatorLines = true,
            }
        ];

        ChartYAxes =
        [
            new Axis
            {
                Name              = "价格",
                NameTextSize      = 10,
                TextSize          = 9,
                MinLimit          = null,
                MaxLimit          = null,
                ShowSeparatorLines = true,
                Position          = AxisPosition.End,
            }
        ];
    }
}

/*
 * Holds one product card's summary, term-structure labels and a near-month price curve for
 * display, built on ProductCardGroup's contract list. BuildChart is the only producer of chart
 * data: it filters and sorts Contracts into points, then assigns ChartSeries, ChartXAxes and
 * ChartYAxes, and HasChart reads the series field. Setting ChartSeries raises ChartChanged, so a
 * view subscribed to that event can redraw after each build or clear.
 */
using Futures.Core.Models;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

using SkiaSharp;

namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 品种卡片的展示数据（品种汇总 + 合约列表 + 推断数据 + 近月图表）。
/// 放在 UI 层，保持 Core 层不依赖 LiveChartsCore。
/// </summary>
public class ProductCardDisplay : ProductCardGroup
{
    private ISeries[]? _chartSeries;
    private Axis[]? _chartXAxes;
    private Axis[]? _chartYAxes;

    /// <summary>所属板块名称。</summary>
    public string Sector { get; set; } = "";

    /// <summary>期限结构形态：backwardation / contango / flat / N/A。</summary>
    public string TermStructureRegime { get; set; } = "N/A";

    /// <summary>期限结构说明文本。</summary>
    public string TermStructureNote { get; set; } = "";

    /// <summary>近月-远月价差百分比（正=升水/backwardation）。</summary>
    public decimal TermStructureSpreadPercent { get; set; }

    /// <summary>
    /// True for any regime other than the exact default "N/A", including an empty string.
    /// </summary>
    public bool HasTermStructure => TermStructureRegime != "N/A";

    /// <summary>
    /// Exact, case-sensitive match on the full label, so any other spelling of the regime makes
    /// both this and IsContango false.
    /// </summary>
    public bool IsBackwardation => TermStructureRegime == "Backwardation (贴水)";
    public bool IsContango => TermStructureRegime == "Contango (升水)";

    /// <summary>近月价格-到期天数折线图数据。</summary>
    public ISeries[]? ChartSeries
    {
        get => _chartSeries;
        // Only this setter raises ChartChanged; the axis setters below change their fields without
        // notifying anyone.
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

    /// <summary>是否有可用图表。</summary>
    public bool HasChart => _chartSeries != null && _chartSeries.Length > 0;

    public event Action? ChartChanged;

    private void OnChartChanged() => ChartChanged?.Invoke();

    /// <summary>
    /// 从合约列表构建近月价格曲线折线图。
    /// 只使用有价格且到期天数 >= 0 的合约，按剩余天数升序排列。
    /// </summary>
    public void BuildChart()
    {
        // Contracts without a last price or with negative days to expiry are dropped; ties in
        // DaysToExpiry keep their original order because OrderBy is stable.
        var items = Contracts
            .Where(c => c.LastPrice.HasValue && c.DaysToExpiry >= 0)
            .OrderBy(c => c.DaysToExpiry)
            .ToList();

        // A line needs at least two points; e.g. three contracts where one lacks a price and one
        // has DaysToExpiry -1 leave one item, so all chart data is cleared and HasChart becomes
        // false.
        if (items.Count < 2)
        {
            ChartSeries = null;
            ChartXAxes = null;
            ChartYAxes = null;
            return;
        }

        // Each point carries days to expiry, the price as a double and the contract itself, so the
        // label and tooltip formatters can read its market fields through point.Model.
        var points = items.Select(c => new ChartPointData(
            c.DaysToExpiry,
            (double)c.LastPrice!.Value,
            c)).ToArray();

        var lineColor = new SKColor(0x19, 0x76, 0xD2);

        var series = new LineSeries<ChartPointData>
        {
            Values = points,
            LineSmoothness = 0.3,
            Stroke = new SolidColorPaint(lineColor, 2),
            Fill = null,
            GeometrySize = 8,
            GeometryStroke = new SolidColorPaint(lineColor, 2),
            GeometryFill = new SolidColorPaint(new SKColor(255, 255, 255, 200)),
            IsVisible = true,
            DataLabelsPaint = new SolidColorPaint(new SKColor(0x3C, 0x3C, 0x3C)),
            DataLabelsSize = 9,
            DataLabelsPosition = LiveChartsCore.Measure.DataLabelsPosition.Middle,
            DataLabelsFormatter = (point) =>
            {
                var d = point.Model;
                // Falls back to the plotted value when a point has no attached model.
                if (d is null) return point.Coordinate.PrimaryValue.ToString("N2");
                var pct = d.ChangePercent;
                // The percent format multiplies by 100 and always shows a sign: ChangePercent
                // 0.0123 gives "+1.23%", -0.005 gives "-0.50%", and 0 uses the first section,
                // "+0.00%".
                return pct.HasValue ? $"{d.Y:N2} / {pct:+0.00%;-0.00%}" : $"{d.Y:N2}";
            },
            YToolTipLabelFormatter = (point) =>
            {
                var d = point.Model;
                if (d is null) return $"{point.Coordinate.PrimaryValue:N2}";
                var pct = d.ChangePercent;
                var pctStr = pct.HasValue ? $"{pct:+0.00%;-0.00%}" : "--";
                var preClose = d.PreSettlement.HasValue ? $"{d.PreSettlement:N2}" : "--";
                // The open-interest change uses "+0;-0;0", so 150 shows "+150", -80 shows "-80"
                // and zero shows "0" without a sign.
                return $"{d.Symbol}\n最新: {d.Y:N2}\n昨收: {preClose}\n涨跌幅: {pctStr}\n今持仓: {d.OpenInterest:N0}\n昨持仓: {d.PreOpenInterest:N0}\n增仓: {d.DailyOiChange:+0;-0;0}";
            }
        };

        // ChartChanged fires here, inside the ChartSeries setter, so handlers run before the new X
        // and Y axes below are assigned.
        ChartSeries = new ISeries[] { series };

        // Null MinLimit and MaxLimit let both axes fit the plotted range automatically.
        ChartXAxes = new[]
        {
            new Axis
            {
                Name = "到期天数",
                NameTextSize = 10,
                TextSize = 9,
                MinLimit = null,
                MaxLimit = null,
                ShowSeparatorLines = true,
            }
        };

        // Position End moves the price axis to the end side of the chart instead of the default
        // start side.
        ChartYAxes = new[]
        {
            new Axis
            {
                Name = "价格",
                NameTextSize = 10,
                TextSize = 9,
                MinLimit = null,
                MaxLimit = null,
                ShowSeparatorLines = true,
                Position = LiveChartsCore.Measure.AxisPosition.End
            }
        };
    }
}

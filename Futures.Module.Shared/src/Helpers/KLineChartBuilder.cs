/*
 * Turns a sequence of bars into LiveCharts2 parts. Build normalizes the input, then makes a
 * candlestick series, up to three moving-average lines, a volume column series and their axes. The
 * moving-average and volume points use the bar date's Ticks as X, which is what the date axis
 * labeler expects when it turns values back into a DateTime. The price and volume axes get fixed
 * limits taken from the data's extremes, and an input with no bars yields the shared empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Futures.Module.Shared.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace Futures.Module.Shared.Helpers;

/// <summary>
/// Main-chart parts and volume parts sit in separate arrays; the volume part carries only a Y axis,
/// no X axis of its own.
/// </summary>
public class KLineChartResult
{
    /// <summary>K 线主图系列（蜡烛 + 均线）。</summary>
    public ISeries[] Series { get; set; } = Array.Empty<ISeries>();
    public Axis[] XAxes { get; set; } = Array.Empty<Axis>();
    public Axis[] YAxes { get; set; } = Array.Empty<Axis>();

    /// <summary>成交量副图系列（柱状图）。</summary>
    public ISeries[] VolumeSeries { get; set; } = Array.Empty<ISeries>();
    public Axis[] VolumeYAxes { get; set; } = Array.Empty<Axis>();

    /// <summary>
    /// A single shared instance, so writing to its properties affects every caller that received
    /// it.
    /// </summary>
    public static readonly KLineChartResult Empty = new KLineChartResult();
}

/// <summary>
/// 把 K 线数组转成 LiveCharts2 需要的金融蜡烛 + 成交量柱状图形，
/// 同时附带常用均线（MA5/MA10/MA20）。
/// </summary>
public static class KLineChartBuilder
{
    /// <summary>
    /// Default moving-average periods; Build skips a period of zero or less, and also one that
    /// equals an earlier period.
    /// </summary>
    public const int DefaultMaFast = 5;
    public const int DefaultMaMid = 10;
    public const int DefaultMaSlow = 20;

    // K 线配色（中国习惯：阳线红、阴线绿）
    private static readonly SKColor UpColor = new SKColor(233, 30, 99);
    private static readonly SKColor DownColor = new SKColor(76, 175, 80);
    private static readonly SKColor MaFastColor = new SKColor(255, 193, 7);
    private static readonly SKColor MaMidColor = new SKColor(33, 150, 243);
    private static readonly SKColor MaSlowColor = new SKColor(156, 39, 176);
    /// <summary>
    /// The alpha of 70 keeps grid lines faint; the volume fill below uses alpha 130.
    /// </summary>
    private static readonly SKColor GridColor = new SKColor(70, 70, 90, 70);
    private static readonly SKColor VolumeColor = new SKColor(100, 181, 246, 130);

    public static KLineChartResult Build(IEnumerable<KLineBar> source,
        int maFast = DefaultMaFast, int maMid = DefaultMaMid, int maSlow = DefaultMaSlow)
    {
        // An empty result after normalizing returns the shared Empty rather than building series
        // with no points.
        var bars = KLineBar.Normalize(source);
        if (bars.Count == 0) return KLineChartResult.Empty;

        // ── K 线蜡烛图 ──
        // FinancialPoint(Date, High, Open, Close, Low)
        var financialPoints = bars.Select(b =>
            new FinancialPoint(b.Date, b.High, b.Open, b.Close, b.Low)).ToArray();

        var candleSeries = new CandlesticksSeries<FinancialPoint>
        {
            Name = "K线",
            Values = financialPoints,
            MaxBarWidth = 18,
            UpFill = new SolidColorPaint(UpColor),      // 阳线填充（红）
            UpStroke = new SolidColorPaint(UpColor, 1), // 阳线边框
            DownFill = new SolidColorPaint(DownColor),  // 阴线填充（绿）
            DownStroke = new SolidColorPaint(DownColor, 1), // 阴线边框
            IsVisibleAtLegend = false,
            YToolTipLabelFormatter = point =>
                point.Model is { } p
                    ? $"{p.Date:yyyy-MM-dd}\n开 {p.Open:F2}  高 {p.High:F2}\n低 {p.Low:F2}  收 {p.Close:F2}"
                    : "",
        };

        var allSeries = new List<ISeries> { candleSeries };

        // ── 均线叠加 ──
        if (maFast > 0)
            allSeries.Add(BuildMaSeries(bars, maFast, $"MA{maFast}", MaFastColor));
        // Repeated periods are dropped: with 5, 5 and 20, only MA5 and MA20 are added.
        if (maMid > 0 && maMid != maFast)
            allSeries.Add(BuildMaSeries(bars, maMid, $"MA{maMid}", MaMidColor));
        if (maSlow > 0 && maSlow != maFast && maSlow != maMid)
            allSeries.Add(BuildMaSeries(bars, maSlow, $"MA{maSlow}", MaSlowColor));

        // ── 成交量柱状图（使用柱状图而非折线）──
        var volumePoints = bars.Select(b =>
            new KLineVolumePoint(b.Date.Ticks, b.Volume) { Date = b.Date, IsUp = b.IsUp })
            .ToArray();

        var volumeSeries = new ColumnSeries<KLineVolumePoint>
        {
            Name = "成交量",
            Values = volumePoints,
            MaxBarWidth = 18,
            Padding = 1,
            Fill = new SolidColorPaint(VolumeColor),
            Stroke = null,
            IsVisibleAtLegend = false,
            YToolTipLabelFormatter = point =>
                point.Model is { } v
                    ? $"{v.Date:yyyy-MM-dd}\n成交量 {v.Volume:N0}"
                    : "",
        };

        // ── 坐标轴 ──
        var dateAxis = BuildDateAxis();

        // Limits are padded by 5% of the range, e.g. low 3500 and high 3600 give 3495 to 3605. The
        // 0.01 floor keeps a flat series, where all prices are equal, from getting a zero-height
        // axis.
        var minLow = bars.Min(b => b.Low);
        var maxHigh = bars.Max(b => b.High);
        var priceRange = Math.Max(maxHigh - minLow, 0.01);
        var priceAxis = new Axis
        {
            TextSize = 9,
            MinLimit = minLow - priceRange * 0.05,
            MaxLimit = maxHigh + priceRange * 0.05,
            ShowSeparatorLines = true,
            SeparatorsPaint = new SolidColorPaint(GridColor, 1),
            Labeler = FormatPrice,
        };

        // Adds 25% headroom above the tallest bar, e.g. 8000 gives a limit of 10000. When every
        // volume is 0, the limit falls back to 1 so the axis still has height.
        var maxVolume = bars.Max(b => b.Volume);
        var volumeAxis = new Axis
        {
            TextSize = 8,
            MinLimit = 0,
            MaxLimit = maxVolume > 0 ? maxVolume * 1.25 : 1,
            ShowSeparatorLines = true,
            SeparatorsPaint = new SolidColorPaint(GridColor, 1),
            Position = LiveChartsCore.Measure.AxisPosition.End,
            Labeler = v => v >= 10000 ? $"{v / 10000:F0}万" : v.ToString("F0"),
        };

        return new KLineChartResult
        {
            Series = allSeries.ToArray(),
            XAxes = new[] { dateAxis },
            YAxes = new[] { priceAxis },
            VolumeSeries = new ISeries[] { volumeSeries },
            VolumeYAxes = new[] { volumeAxis },
        };
    }

    /// <summary>
    /// 计算 N 周期均线序列。
    /// </summary>
    private static LineSeries<ObservablePoint> BuildMaSeries(
        List<KLineBar> bars, int period, string name, SKColor color)
    {
        // Keeps a rolling sum of the last period closes. The first point appears at index
        // period-1, so period 3 with closes 10, 11, 12, 13 gives 11 and then 12. Fewer bars than
        // period give no points.
        var maPoints = new List<ObservablePoint>(bars.Count);
        double sum = 0;
        for (int i = 0; i < bars.Count; i++)
        {
            sum += bars[i].Close;
            if (i >= period)
                sum -= bars[i - period].Close;
            if (i >= period - 1)
            {
                var date = bars[i].Date;
                var ma = sum / period;
                maPoints.Add(new ObservablePoint(date.Ticks, ma));
            }
        }

        return new LineSeries<ObservablePoint>
        {
            Name = name,
            Values = maPoints,
            LineSmoothness = 0.2,
            Stroke = new SolidColorPaint(color, 1.5f),
            Fill = null,
            GeometrySize = 0,
            GeometryStroke = null,
            GeometryFill = null,
            IsVisibleAtLegend = false,
            YToolTipLabelFormatter = point => $"{name} {point.Coordinate.PrimaryValue:F2}",
        };
    }

    /// <summary>
    /// 构建日期 X 轴。传入 Tick 值，显示为 MM-dd 格式。
    /// </summary>
    private static Axis BuildDateAxis()
    {
        return new Axis
        {
            TextSize = 9,
            ShowSeparatorLines = true,
            SeparatorsPaint = new SolidColorPaint(GridColor, 1),
            Labeler = v =>
            {
                // Treats the axis value as ticks, so only series whose X is Date.Ticks label
                // correctly; the year is dropped.
                var dt = new DateTime((long)v);
                return $"{dt.Month:D2}-{dt.Day:D2}";
            },
        };
    }

    private static string FormatPrice(double v)
    {
        // Decimals shrink as the price grows: 3512.4 gives "3512", 256.78 gives "256.8", 4.5 gives
        // "4.50".
        return Math.Abs(v) >= 1000 ? v.ToString("F0") :
               Math.Abs(v) >= 100 ? v.ToString("F1") : v.ToString("F2");
    }
}

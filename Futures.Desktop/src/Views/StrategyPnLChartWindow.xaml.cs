/*
 * Builds and shows a modal chart of an option strategy's profit and loss across a range of
 * underlying prices. Show creates the window, sets its owner and title, fills the chart and then
 * blocks in ShowDialog until the window closes. BuildChart takes points from the pricing service
 * and turns them into three line series: a dashed zero axis, the P&L curve, and a dashed vertical
 * marker at the current price. Both axes are then fitted to the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Futures.Core.Models;
using Futures.Core.Services;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace Futures.Desktop.Views;

public partial class StrategyPnLChartWindow : Window
{
    /// <summary>
    /// Callers must go through this method, because the constructor is private.
    /// </summary>
    public static void Show(Window owner, string strategyName, List<StrategyLeg> legs,
        double underlyingPrice, DateTime currentDate)
    {
        var window = new StrategyPnLChartWindow { Owner = owner, TitleText = { Text = strategyName } };
        // The chart is built before ShowDialog, since ShowDialog does not return until the window
        // is closed.
        window.BuildChart(legs, underlyingPrice, currentDate);
        window.ShowDialog();
    }

    private StrategyPnLChartWindow()
    {
        InitializeComponent();
    }

    private void BuildChart(List<StrategyLeg> legs, double underlyingPrice, DateTime currentDate)
    {
        var pnlPoints = OptionPricingService.GeneratePnLData(legs, underlyingPrice, currentDate, 100, 50);
        // With no points the chart stays empty and the subtitle keeps its XAML text. Returning
        // here also avoids calling Min and Max on empty arrays, which would throw.
        if (pnlPoints.Count == 0) return;

        var ys = pnlPoints.Select(p => p.PnL).ToArray();
        var xs = pnlPoints.Select(p => p.UnderlyingPrice).ToArray();
        var xMin = xs.Min();
        var xMax = xs.Max();

        var pnlSeries = new LineSeries<ObservablePoint>
        {
            Name = "到期盈亏",
            Values = pnlPoints.Select(p => new ObservablePoint(p.UnderlyingPrice, p.PnL)).ToArray(),
            Stroke = new SolidColorPaint(SKColors.DodgerBlue, 3),
            Fill = null,
            GeometrySize = 0,
            LineSmoothness = 0
        };

        // The two points share one X value, so the marker is a vertical line spanning the full P&L
        // range.
        var currentPriceSeries = new LineSeries<ObservablePoint>
        {
            Name = "当前价",
            Values = new[]
            {
                new ObservablePoint(underlyingPrice, ys.Min()),
                new ObservablePoint(underlyingPrice, ys.Max())
            },
            Stroke = new SolidColorPaint(SKColors.OrangeRed, 2) { PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect(new float[] { 6, 4 }) },
            Fill = null,
            GeometrySize = 0,
            LineSmoothness = 0
        };

        var zeroLineSeries = new LineSeries<ObservablePoint>
        {
            Name = "零轴",
            Values = new[]
            {
                new ObservablePoint(xMin, 0),
                new ObservablePoint(xMax, 0)
            },
            Stroke = new SolidColorPaint(SKColors.Gray, 1) { PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect(new float[] { 3, 3 }) },
            Fill = null,
            GeometrySize = 0,
            LineSmoothness = 0
        };

        PnLChart.Series = new ISeries[] { zeroLineSeries, pnlSeries, currentPriceSeries };

        // The X axis is pinned to the generated price range, so a current price outside that range
        // falls off the visible area.
        PnLChart.XAxes = new Axis[]
        {
            new Axis
            {
                Name = "标的物价格",
                NameTextSize = 13,
                NamePaint = new SolidColorPaint(SKColors.Gray),
                Labeler = v => $"{v:F0}",
                MinLimit = xMin,
                MaxLimit = xMax,
            }
        };

        // For example, P&L from -500 to 1500 gives a range of 2000 and a padding of 200, so the
        // axis runs from -700 to 1700. A flat curve gives zero padding, which is clamped to 1 so
        // the limits still differ.
        var yPadding = (ys.Max() - ys.Min()) * 0.1;
        if (yPadding < 1) yPadding = 1;
        PnLChart.YAxes = new Axis[]
        {
            new Axis
            {
                Name = "盈亏",
                NameTextSize = 13,
                NamePaint = new SolidColorPaint(SKColors.Gray),
                Labeler = v => $"{v:F0}",
                MinLimit = ys.Min() - yPadding,
                MaxLimit = ys.Max() + yPadding,
            }
        };

        SubtitleText.Text = $"当前标的价: {underlyingPrice:F2} | 数据点: {pnlPoints.Count}";
    }
}

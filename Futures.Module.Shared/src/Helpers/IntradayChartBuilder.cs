/*
 * Turns a list of realtime ticks into LiveCharts series for an intraday chart: a price line
 * plotted as percent change from a baseline price, a cumulative volume-weighted average line, and
 * volume columns. The option entry points copy option quotes into futures quotes, and the short
 * futures overload derives session bounds from the first tick. Every path ends in the futures
 * overload that takes explicit session bounds. That overload places each tick on X through
 * TradingSessionHelper, accumulates the VWAP in tick order, sizes a percent axis around both
 * lines, bins volume into 24 equal slices and labels the X axis with the helper's session times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Futures.Core.Models;
using Futures.Module.Shared.Models;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace Futures.Module.Shared.Helpers;

public static class IntradayChartBuilder
{
    /// <summary>
    /// Stroke colours for the price line and the average line.
    /// </summary>
    private static readonly SKColor PriceLineColor = new(25, 118, 210);
    private static readonly SKColor VwapColor = new(255, 193, 7);
    private static readonly SKColor VolumeBullColor = new SKColor(233, 30, 99, 160);
    private static readonly SKColor VolumeBearColor = new SKColor(76, 175, 80, 160);
    private static readonly SKColor VolumeNeutralColor = new SKColor(100, 181, 246, 140);
    private static readonly SKColor FillColor = new(25, 118, 210, 30);

    public static IntradayChartResult BuildFromFutures(
        List<FuturesRealtimeQuote> ticks,
        double baselinePrice,
        string title,
        string symbol)
    {
        // The baseline is the divisor of every percent change, so a zero or negative baseline,
        // like an empty tick list, yields the empty result.
        if (ticks.Count == 0 || baselinePrice <= 0)
            return IntradayChartResult.Empty;

        DateTime sessionStart, sessionEnd;

        {
            var firstDate = ticks[0].Datetime.Date;
            sessionStart = firstDate.AddHours(-3);
            var lastDate = ticks[^1].Datetime.Date;
            sessionEnd = lastDate.AddHours(15);

            // A first tick at 18:00 or later is taken to open that evening's night session, and an
            // earlier one to belong to the session that opened the evening before. For example, a
            // first tick at 19:00 on day D starts the session at D 21:00.
            if (ticks[0].Datetime.Hour >= 18)
            {
                sessionStart = ticks[0].Datetime.Date.AddHours(21);
            }
            else
            {
                sessionStart = ticks[0].Datetime.Date.AddHours(21).AddDays(-1);
            }

            // The session runs from the 21:00 that opens the first tick's trading day to 15:00 on
            // the following date. For example, a first tick at 10:30 on day D gives D-1 21:00 to
            // D 15:00, a span of 18 hours, and a first tick at 21:30 on day D gives D 21:00 to D+1 15:00.
            sessionEnd = sessionStart.Date.AddDays(1).AddHours(15);
        }

        // The computed bounds are passed on unchanged, so both overloads share one code path.
        return BuildFromFutures(ticks, baselinePrice, title, symbol, sessionStart, sessionEnd);
    }

    /// <summary>
    /// 从 Tick 数据 + 基准价构建统一图表结果。
    /// </summary>
    public static IntradayChartResult BuildFromFutures(
        List<FuturesRealtimeQuote> ticks,
        double baselinePrice,
        string title,
        string symbol,
        DateTime sessionStart,
        DateTime sessionEnd)
    {
        if (ticks.Count == 0 || baselinePrice <= 0)
            return IntradayChartResult.Empty;

        // Ticks without a positive last price are dropped. Each kept tick becomes a point whose Y
        // is the percent change from the baseline: with a baseline of 5000, a price of 5050 gives
        // Y = 1.0.
        var points = ticks
            .Where(t => t.LastPrice.HasValue && t.LastPrice.Value > 0)
            .Select(t =>
            {
                var actualPrice = (double)t.LastPrice!.Value;
                var changePercent = (actualPrice - baselinePrice) / baselinePrice * 100;
                return new IntradayChartPoint(TradingSessionHelper.TimeToSessionX(t.Datetime, sessionStart), changePercent)
                {
                    Time = t.Datetime,
                    ActualPrice = actualPrice,
                    Volume = t.Volume,
                    BaselinePrice = baselinePrice
                };
            })
            .ToArray();

        // This catches the case where every tick was filtered out, even though the input list was
        // not empty.
        if (points.Length == 0)
            return IntradayChartResult.Empty;

        // VWAP 计算 - 交易时段初始化，逐笔累加
        double cumulativeAmount = 0;
        // The running sums follow the order of the points, so ticks must arrive in time order for
        // the average to mean anything. For example, prices 100 and 102 with volumes 10 and 30
        // give (1000 + 3060) / 40 = 101.5 at the second point.
        double cumulativeVolume = 0;
        foreach (var point in points)
        {
            cumulativeAmount += point.ActualPrice * point.Volume;
            cumulativeVolume += point.Volume;
            // While no volume has accrued yet, the average falls back to the tick's own price,
            // which avoids a division by zero.
            point.Vwap = cumulativeVolume > 0 ? cumulativeAmount / cumulativeVolume : point.ActualPrice;
        }

        // The average line reuses each price point's X, so the two lines stay aligned tick for
        // tick, and its Y is the same percent-of-baseline transform.
        var vwapPoints = points.Select(p => new IntradayChartPoint(p.X.GetValueOrDefault(), (p.Vwap - baselinePrice) / baselinePrice * 100)
        {
            Time = p.Time,
            ActualPrice = p.Vwap,
            Volume = p.Volume,
            BaselinePrice = baselinePrice,
            Vwap = p.Vwap
        }).ToArray();

        // Both lines share one Y axis, so the range is taken over both; a missing Y counts as 0.
        var allYValues = points.Select(p => p.Y ?? 0).Concat(vwapPoints.Select(p => p.Y ?? 0)).ToList();
        var minY = allYValues.Min();
        var maxY = allYValues.Max();
        // Padding is 5% of the span, with a floor span of 0.5. A flat series at 0.3% therefore
        // gets the range 0.275 to 0.325.
        var padding = Math.Max(Math.Abs(maxY - minY), 0.5) * 0.05;
        var yMin = minY - padding;
        var yMax = maxY + padding;
        // When the data crosses zero, the range is made symmetric so that zero sits in the middle.
        // For example, min -0.8 and max 1.2 give a padding of 0.1 and a range of -1.3 to 1.3.
        if (minY < 0 && maxY > 0)
        {
            var limit = Math.Max(Math.Abs(minY), Math.Abs(maxY));
            yMin = -limit - padding;
            yMax = limit + padding;
        }

        var lastPrice = points[^1].ActualPrice;
        var firstPrice = points[0].ActualPrice;
        // The direction compares the last valid price with the first, not with the baseline. It
        // picks the area fill colour and the default colour of empty volume slices.
        var isUp = lastPrice >= firstPrice;

        var priceSeries = new LineSeries<IntradayChartPoint>
        {
            Values = points,
            Name = symbol,
            LineSmoothness = 0.15,
            Stroke = new SolidColorPaint(PriceLineColor, 2f),
            Fill = new SolidColorPaint(new SKColor(isUp ? (byte)233 : (byte)76, isUp ? (byte)30 : (byte)175, isUp ? (byte)99 : (byte)80, 30)),
            GeometrySize = 0,
            GeometryStroke = null,
            GeometryFill = null,
            IsVisibleAtLegend = false,
            YToolTipLabelFormatter = point =>
            {
                // Tooltips read the underlying point model when it is present and fall back to the
                // raw Y value as a percentage otherwise.
                var model = point.Model;
                if (model != null)
                {
                    var cp = model.ChangePercent;
                    return $"{model.TimeLabel}\n{symbol} {model.ActualPrice:F2}\n涨跌幅: {cp:F2}%\n成交量: {model.Volume:N0}";
                }
                return $"{point.Coordinate.PrimaryValue:F2}%";
            }
        };

        var vwapSeries = new LineSeries<IntradayChartPoint>
        {
            Values = vwapPoints,
            Name = "均价",
            LineSmoothness = 0.15,
            Stroke = new SolidColorPaint(VwapColor, 1f),
            Fill = null,
            GeometrySize = 0,
            GeometryStroke = null,
            GeometryFill = null,
            IsVisibleAtLegend = false
        };

        // 成交量条纹：按交易时段等间距分 24 段
        var volumePoints = AggregateVolume(points, 24, sessionStart, baselinePrice, isUp);

        // The X axis spans the session length in seconds as reported by TradingSessionHelper for
        // this session start.
        var xAxis = BuildSessionTimeAxis(sessionStart, TradingSessionHelper.GetSessionTotalSeconds(sessionStart), title);

        var yAxis = new Axis
        {
            Name = "涨跌幅 (%)",
            NameTextSize = 10,
            TextSize = 9,
            MinLimit = yMin,
            MaxLimit = yMax,
            ShowSeparatorLines = true,
            Labeler = value => $"{value:F2}%"
        };

        // 成交量柱状图
        var maxVolume = volumePoints.Length > 0 ? volumePoints.Max(b => b.Volume) : 1;
        // The volume columns go into a separate series collection with their own axis, so they can
        // be drawn apart from the percent chart.
        var volumeSeries = new ColumnSeries<IntradayChartPoint>
        {
            Values = volumePoints,
            Name = "成交量",
            Stroke = null,
            IsVisibleAtLegend = false,
            YToolTipLabelFormatter = point =>
            {
                var model = point.Model;
                return model != null ? $"{model.TimeLabel}\n成交量: {model.Volume:N0}" : "";
            }
        };

        // The 1.3 factor leaves 30% headroom above the tallest column.
        var volumeMaxLimit = maxVolume * 1.3;
        var volumeYAxis = new Axis
        {
            Name = "",
            NameTextSize = 9,
            TextSize = 8,
            MinLimit = 0,
            MaxLimit = volumeMaxLimit,
            ShowSeparatorLines = true,
            Position = LiveChartsCore.Measure.AxisPosition.End,
            Labeler = value => value >= 10000 ? $"{value / 10000:F0}万" : $"{value:F0}"
        };

        // The price and average series share the X axis and the percent Y axis; the volume series
        // uses the VolumeYAxes entry.
        return new IntradayChartResult
        {
            Series = new ISeries[] { priceSeries, vwapSeries },
            XAxes = new[] { xAxis },
            YAxes = new[] { yAxis },
            VolumeSeries = new ISeries[] { volumeSeries },
            VolumeYAxes = new[] { volumeYAxis }
        };
    }

    public static IntradayChartResult BuildFromOptions(List<OptionRealtimeQuote> ticks, double baselinePrice, string title, string symbol)
    {
        // Only the symbol, time, last price, volume and open interest are carried over. Ticks with
        // no last price are dropped here, and ticks with a non-positive last price are dropped
        // later in the futures path.
        var futTicks = ticks.Where(t => t.LastPrice.HasValue).Select(t => new FuturesRealtimeQuote
        {
            Symbol = t.Symbol,
            Datetime = t.Datetime,
            LastPrice = t.LastPrice,
            Volume = t.Volume,
            OpenInterest = t.OpenInterest
        }).ToList();
        return BuildFromFutures(futTicks, baselinePrice, title, symbol);
    }

    public static IntradayChartResult BuildFromOptions(List<OptionRealtimeQuote> ticks, double baselinePrice, string title, string symbol, DateTime sessionStart, DateTime sessionEnd)
    {
        var futTicks = ticks.Where(t => t.LastPrice.HasValue).Select(t => new FuturesRealtimeQuote
        {
            Symbol = t.Symbol,
            Datetime = t.Datetime,
            LastPrice = t.LastPrice,
            Volume = t.Volume,
            OpenInterest = t.OpenInterest
        }).ToList();
        return BuildFromFutures(futTicks, baselinePrice, title, symbol, sessionStart, sessionEnd);
    }

    private static Axis BuildSessionTimeAxis(DateTime sessionStart, double totalSeconds, string title)
    {
        // 构建吸附点
        var snapLabels = TradingSessionHelper.SessionTimeLabels;
        // Each session label's clock time is turned into a full timestamp and then into an X
        // position, so the labeler can match axis values against those positions.
        var snapPositions = new double[snapLabels.Length];
        var snapLabelStrings = new string[snapLabels.Length];

        for (int i = 0; i < snapLabels.Length; i++)
        {
            // 夜盘时段（21:00-午夜）属于 sessionStart 自身；午夜后时段（0:00-9:00）要偏移 +1 天
            var dateBase = sessionStart.Date;
            if (snapLabels[i].Item2 < new TimeSpan(9, 0, 0) && snapLabels[i].Item2 < new TimeSpan(21, 0, 0))
            {
                // < 9:00 但也 < 21:00（如 0:00）→ 属于下一天
                dateBase = sessionStart.Date.AddDays(1);
            }
            var time = dateBase + snapLabels[i].Item2;

            // 前夜盘（21:00-午夜）跟 sessionStart 同天；午夜后时段属于 sessionStart+1
            if (snapLabels[i].Item2 >= new TimeSpan(21, 0, 0) || snapLabels[i].Item2 < new TimeSpan(9, 0, 0))
            {
                // 夜盘时段：属于 sessionStart 这一天（或后一天，取决于具体时间）
                time = sessionStart.Date + snapLabels[i].Item2;
                if (snapLabels[i].Item2 < new TimeSpan(9, 0, 0) && snapLabels[i].Item2 >= new TimeSpan(0, 0, 0))
                {
                    // 午夜后时段 → 属于 sessionStart.Date + 1
                    time = sessionStart.Date.AddDays(1) + snapLabels[i].Item2;
                }
            }
            else
            {
                // 日盘时段：sessionStart.Date + 1
                time = sessionStart.Date.AddDays(1) + snapLabels[i].Item2;
            }

            // Together the branches above place times at or after 21:00 on the session start date
            // and every earlier clock time on the following date. For example, 21:00 stays on D,
            // while 02:30 and 10:15 fall on D+1.
            snapPositions[i] = TradingSessionHelper.TimeToSessionX(time, sessionStart);
            snapLabelStrings[i] = snapLabels[i].Item1;
        }

        return new Axis
        {
            Name = title,
            NameTextSize = 10,
            TextSize = 9,
            MinLimit = 0,
            MaxLimit = totalSeconds > 0 ? totalSeconds : 1,
            ShowSeparatorLines = true,
            Labeler = value =>
            {
                // 最近邻取最近的吸附点
                if (snapPositions.Length == 0) return "";
                // The nearest snap position wins; because the test uses strict less-than, a tie
                // keeps the earlier label.
                var nearest = snapPositions[0];
                var minDist = Math.Abs(value - nearest);
                for (int i = 1; i < snapPositions.Length; i++)
                {
                    var dist = Math.Abs(value - snapPositions[i]);
                    if (dist < minDist) { minDist = dist; nearest = snapPositions[i]; }
                }
                // IndexOf returns the first match, so labels that share a position always show the
                // first of them.
                var idx = Array.IndexOf(snapPositions, nearest);
                if (idx >= 0 && idx < snapLabelStrings.Length)
                    return snapLabelStrings[idx];
                return "";
            }
        };
    }

    /// <summary>
    /// 将点按限定段数分段聚合为成交量柱状点。
    /// </summary>
    private static IntradayChartPoint[] AggregateVolume(
        IntradayChartPoint[] points,
        int intervalCount,
        DateTime sessionStart,
        double baselinePrice,
        bool isUp)
    {
        // Fewer than two slices, or no points, gives no columns at all.
        if (points.Length == 0 || intervalCount < 2)
            return [];

        var sessionTotalSeconds = TradingSessionHelper.GetSessionTotalSeconds(sessionStart);
        if (sessionTotalSeconds <= 0)
            return [];

        // The session is cut into equal half-open slices on the X scale. A 24000-second session in
        // 24 slices gives slice 0 = [0, 1000) with its column at X = 500. Points outside [0,
        // total) land in no slice.
        double intervalSeconds = sessionTotalSeconds / intervalCount;
        var buckets = new IntradayChartPoint[intervalCount];

        for (int intervalIdx = 0; intervalIdx < intervalCount; intervalIdx++)
        {
            double xStart = intervalIdx * intervalSeconds;
            double xEnd = (intervalIdx + 1) * intervalSeconds;
            double xMid = xStart + intervalSeconds / 2;

            var bucketPoints = points.Where(p => p.X.GetValueOrDefault() >= xStart && p.X.GetValueOrDefault() < xEnd).ToList();

            // Per-tick volumes are summed as they stand, and a slice with no points gets a
            // zero-height column.
            long volume = bucketPoints.Sum(p => p.Volume);

            // 涨跌判断：用该段最后一笔价格 vs 段起始价格
            bool bucketIsUp = isUp;
            // A slice with points is coloured by its own last price against its first; an empty
            // slice keeps the overall direction.
            if (bucketPoints.Count > 0)
            {
                var startPrice = bucketPoints[0].ActualPrice;
                var endPrice = bucketPoints[^1].ActualPrice;
                bucketIsUp = endPrice >= startPrice;
            }

            // The column's Y is the summed volume, and Time treats the slice midpoint X as seconds
            // after the session start.
            buckets[intervalIdx] = new IntradayChartPoint(xMid, volume)
            {
                Time = sessionStart.AddSeconds(xMid),
                ActualPrice = baselinePrice,
                Volume = volume,
                BaselinePrice = baselinePrice,
                IsVolumeUp = bucketIsUp
            };
        }

        return buckets;
    }
}

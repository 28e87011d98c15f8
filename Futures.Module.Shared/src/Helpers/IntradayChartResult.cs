/*
 * Bundles what one intraday chart needs: main series with X and Y axes, plus volume series with
 * their own Y axis. Every array starts empty.
 */
using System;
using Futures.Module.Shared.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace Futures.Module.Shared.Helpers;

public class IntradayChartResult
{
    public ISeries[] Series { get; set; } = Array.Empty<ISeries>();
    public Axis[] XAxes { get; set; } = Array.Empty<Axis>();
    public Axis[] YAxes { get; set; } = Array.Empty<Axis>();
    public ISeries[] VolumeSeries { get; set; } = Array.Empty<ISeries>();
    public Axis[] VolumeYAxes { get; set; } = Array.Empty<Axis>();

    /// <summary>
    /// A single shared instance, so setting a property on it changes it for every holder.
    /// </summary>
    public static readonly IntradayChartResult Empty = new IntradayChartResult();
}

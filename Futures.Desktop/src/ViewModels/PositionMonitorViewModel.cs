/*
 * Drives a position-monitoring screen by loading open and closed positions from the position
 * service, dropping option symbols, and publishing them with totals, performance statistics, an
 * equity curve and per-strategy groupings. A full load runs at construction, from RefreshCommand
 * and after a successful close. It refreshes prices, computes holding recommendations from macro
 * events and term structure, then updates the bound collections and totals in one UI-dispatcher
 * callback. A 5-second DispatcherTimer only re-prices the current open positions and recomputes
 * the open totals, so recommendations, statistics and the curve stay as of the last full load.
 * Dispose stops the timer and detaches the service error handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// Disposable because the constructor starts a timer and may subscribe to a service event; both
/// keep running until Dispose is called.
/// </summary>
public class PositionMonitorViewModel : BindableBase, IDisposable
{
    /// <summary>
    /// Static, so every instance of this view model writes to the same logger category.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("PositionMonitor");
    #region Services

    private readonly ITradingPositionService _tradingPositionService;
    /// <summary>
    /// The broker service is used only to close positions; the macro calendar and term structure
    /// services only feed holding recommendations.
    /// </summary>
    private readonly IBrokerService _brokerService;
    private readonly IMacroCalendarService _macroCalendarService;
    private readonly ITermStructureService _termStructureService;

    #endregion

    #region Collections

    /// <summary>
    /// Both collections are cleared and refilled inside the dispatcher callback of each full load;
    /// OpenPositions is also rebuilt on every timer tick.
    /// </summary>
    public ObservableCollection<TradingPosition> OpenPositions { get; } = new();
    public ObservableCollection<TradingPosition> ClosedPositions { get; } = new();

    #endregion

    #region Selection

    /// <summary>
    /// Set by SelectPositionCommand, which ignores a null parameter, or directly by the view
    /// through the binding.
    /// </summary>
    private TradingPosition? _selectedPosition;
    public TradingPosition? SelectedPosition
    {
        get => _selectedPosition;
        set => SetProperty(ref _selectedPosition, value);
    }

    #endregion

    #region Status & State

    /// <summary>
    /// Overwritten by load summaries, load or close or delete failures, close and delete results,
    /// and service errors forwarded through the OnError handler.
    /// </summary>
    private string _statusText = "就绪";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private string _lastUpdateText = "";
    public string LastUpdateText
    {
        get => _lastUpdateText;
        set => SetProperty(ref _lastUpdateText, value);
    }

    private int _openCount;
    public int OpenCount
    {
        get => _openCount;
        set => SetProperty(ref _openCount, value);
    }

    /// <summary>
    /// Number of open positions whose take-profit or stop-loss flag is set, recounted on every full
    /// load and every timer tick.
    /// </summary>
    private int _triggeredCount;
    public int TriggeredCount
    {
        get => _triggeredCount;
        set => SetProperty(ref _triggeredCount, value);
    }

    private decimal _totalPnL;
    public decimal TotalPnL
    {
        get => _totalPnL;
        set => SetProperty(ref _totalPnL, value);
    }

    /// <summary>
    /// Computed with no notification of its own, so UpdateTotalPnL raises it after assigning
    /// TotalPnL; zero is shown as "+0.00".
    /// </summary>
    public string TotalPnLText => TotalPnL >= 0 ? $"+{TotalPnL:N2}" : $"{TotalPnL:N2}";
    /// <summary>
    /// Positive totals get one color, negative totals another and exactly zero grey.
    /// </summary>
    public string TotalPnLColor => TotalPnL > 0 ? "#F44336" : TotalPnL < 0 ? "#4CAF50" : "#999";

    private decimal _totalEntryCost;
    public decimal TotalEntryCost
    {
        get => _totalEntryCost;
        set => SetProperty(ref _totalEntryCost, value);
    }

    /// <summary>
    /// Also raised manually by UpdateTotalPnL once TotalEntryCost has been assigned.
    /// </summary>
    public string TotalEntryCostText => $"入场总占用: {TotalEntryCost:N2}";

    private decimal _historicalTotalPnL;
    public decimal HistoricalTotalPnL
    {
        get => _historicalTotalPnL;
        set => SetProperty(ref _historicalTotalPnL, value);
    }

    /// <summary>
    /// Raised manually in LoadPositionsAsync right after HistoricalTotalPnL is assigned.
    /// </summary>
    public string HistoricalTotalPnLText => HistoricalTotalPnL >= 0 ? $"+{HistoricalTotalPnL:N2}" : $"{HistoricalTotalPnL:N2}";
    public string HistoricalTotalPnLColor => HistoricalTotalPnL > 0 ? "#F44336" : HistoricalTotalPnL < 0 ? "#4CAF50" : "#999";

    #endregion

    #region Performance Stats

    /// <summary>
    /// Every statistic text starts as "--", the placeholder ComputePerformanceStats also uses
    /// whenever a figure cannot be computed.
    /// </summary>
    private string _winRateText = "--";
    public string WinRateText { get => _winRateText; set => SetProperty(ref _winRateText, value); }

    private string _totalTradesText = "--";
    public string TotalTradesText { get => _totalTradesText; set => SetProperty(ref _totalTradesText, value); }

    private string _avgWinText = "--";
    public string AvgWinText { get => _avgWinText; set => SetProperty(ref _avgWinText, value); }

    private string _avgLossText = "--";
    public string AvgLossText { get => _avgLossText; set => SetProperty(ref _avgLossText, value); }

    private string _profitFactorText = "--";
    public string ProfitFactorText { get => _profitFactorText; set => SetProperty(ref _profitFactorText, value); }

    private string _maxDrawdownText = "--";
    public string MaxDrawdownText { get => _maxDrawdownText; set => SetProperty(ref _maxDrawdownText, value); }

    private string _sharpeRatioText = "--";
    public string SharpeRatioText { get => _sharpeRatioText; set => SetProperty(ref _sharpeRatioText, value); }

    /// <summary>
    /// True when at least one closed position has a CloseTime, which is the same filter the
    /// statistics use.
    /// </summary>
    private bool _hasClosedTrades;
    public bool HasClosedTrades { get => _hasClosedTrades; set => SetProperty(ref _hasClosedTrades, value); }

    #endregion

    #region Equity Curve

    /// <summary>
    /// Cumulative realized PnL points; the line series built in BuildEquityCurve references this
    /// same collection as its Values.
    /// </summary>
    public ObservableCollection<DateTimePoint> EquityPoints { get; } = new();

    /// <summary>
    /// DateTimePoint stores X as DateTime ticks, so the labeler casts the double back to ticks and
    /// prints month-day.
    /// </summary>
    public Axis[] XAxes { get; } = new[]
    {
        new Axis
        {
            LabelsRotation = 45,
            Labeler = value => new DateTime((long)value).ToString("MM-dd"),
            LabelsPaint = new SolidColorPaint(SKColors.Gray),
            SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
        }
    };

    public Axis[] YAxes { get; } = new[]
    {
        new Axis
        {
            // Currency format follows the current culture's symbol.
            Labeler = value => value.ToString("C2"),
            LabelsPaint = new SolidColorPaint(SKColors.Gray),
            SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
        }
    };

    /// <summary>
    /// Stays an empty array when there are no dated closed trades, so the chart draws no series.
    /// </summary>
    private ISeries[] _equitySeries = Array.Empty<ISeries>();
    public ISeries[] EquitySeries
    {
        get => _equitySeries;
        set => SetProperty(ref _equitySeries, value);
    }

    #endregion

    #region Strategy Grouping

    public ObservableCollection<StrategyGroupItem> StrategyGroups { get; } = new();

    /// <summary>
    /// Groups by strategy name, with a null or empty name mapped to one placeholder key so those
    /// positions share a group. Open groups are ordered by the absolute size of their open PnL.
    /// Strategies that only have closed trades are appended after them in dictionary order.
    /// </summary>
    private void ComputeStrategyGroups()
    {
        var grouped = OpenPositions
            .GroupBy(p => string.IsNullOrEmpty(p.StrategyName) ? "未知策略" : p.StrategyName)
            .Select(g => new StrategyGroupItem
            {
                StrategyName = g.Key,
                OpenCount = g.Count(),
                TotalPnL = g.Sum(p => p.PnLAbsolute)
            })
            .OrderByDescending(g => Math.Abs(g.TotalPnL))
            .ToList();

        // Uses the same placeholder rule as the open grouping, so open and closed groups of one
        // strategy share a key.
        var closedGrouped = ClosedPositions
            .GroupBy(p => string.IsNullOrEmpty(p.StrategyName) ? "未知策略" : p.StrategyName)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var group in grouped)
        {
            // A strategy with no closed trades keeps the default counts of StrategyGroupItem.
            if (closedGrouped.TryGetValue(group.StrategyName, out var closedPositions))
            {
                group.TotalClosedTrades = closedPositions.Count;
                group.WinCount = closedPositions.Count(p => p.PnLAbsolute > 0);
                // A break-even trade (PnL exactly 0) counts as a loss, matching
                // ComputePerformanceStats.
                group.LossCount = closedPositions.Count(p => p.PnLAbsolute <= 0);

                // The five most recent dated closes, newest first; closes with no CloseTime are
                // ignored here but still count in the totals above.
                var recentClosed = closedPositions
                    .Where(p => p.CloseTime.HasValue)
                    .OrderByDescending(p => p.CloseTime!.Value)
                    .Take(5)
                    .ToList();

                // Example: recent closes -10, 0 and -5 give three entries, all at or below zero,
                // so the flag is true. A single losing close gives false because at least two
                // entries are required.
                group.IsConsecutiveLoss = recentClosed.Count >= 2 && recentClosed.All(p => p.PnLAbsolute <= 0);
            }
        }

        // For closed-only strategies TotalPnL is the realized sum of closed trades, whereas open
        // groups hold only the open positions' PnL.
        foreach (var kvp in closedGrouped)
        {
            if (!grouped.Any(g => g.StrategyName == kvp.Key))
            {
                var positions = kvp.Value;
                var recent = positions
                    .Where(p => p.CloseTime.HasValue)
                    .OrderByDescending(p => p.CloseTime!.Value)
                    .Take(5)
                    .ToList();

                grouped.Add(new StrategyGroupItem
                {
                    StrategyName = kvp.Key,
                    OpenCount = 0,
                    TotalPnL = positions.Sum(p => p.PnLAbsolute),
                    TotalClosedTrades = positions.Count,
                    WinCount = positions.Count(p => p.PnLAbsolute > 0),
                    LossCount = positions.Count(p => p.PnLAbsolute <= 0),
                    IsConsecutiveLoss = recent.Count >= 2 && recent.All(p => p.PnLAbsolute <= 0)
                });
            }
        }

        // Not awaited, and InvokeAsync queues the work, so when this runs inside
        // LoadPositionsAsync's dispatcher callback the groups are replaced after that callback
        // finishes.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            StrategyGroups.Clear();
            foreach (var g in grouped)
                StrategyGroups.Add(g);
        });
    }

    #endregion

    #region Commands

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<TradingPosition> ClosePositionCommand { get; }
    public DelegateCommand<TradingPosition> SelectPositionCommand { get; }
    public DelegateCommand<TradingPosition> DeletePositionCommand { get; }

    #endregion

    #region Error Handler

    /// <summary>
    /// Kept so Dispose can unsubscribe the exact delegate instance that was added.
    /// </summary>
    private Action<string>? _positionErrorHandler;

    #endregion

    #region Timer

    private System.Windows.Threading.DispatcherTimer? _refreshTimer;

    #endregion

    #region Constructor

    public PositionMonitorViewModel(
        ITradingPositionService tradingPositionService,
        IBrokerService brokerService,
        IMacroCalendarService macroCalendarService,
        ITermStructureService termStructureService)
    {
        _tradingPositionService = tradingPositionService;
        _brokerService = brokerService;
        _macroCalendarService = macroCalendarService;
        _termStructureService = termStructureService;

        // 订阅持仓服务的错误事件，显示到状态栏
        if (_tradingPositionService is TradingPositionService tps)
        {
            // Only the concrete TradingPositionService exposes OnError; with any other
            // implementation no errors are forwarded to the status bar.
            _positionErrorHandler = msg => StatusText = $"⚠️ {msg}";
            tps.OnError += _positionErrorHandler;
        }

        // The async lambdas are fire-and-forget from the command's view; each target method
        // catches its own exceptions and reports them in StatusText.
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        ClosePositionCommand = new DelegateCommand<TradingPosition>(async pos => await ClosePositionAsync(pos));
        SelectPositionCommand = new DelegateCommand<TradingPosition>(pos => { if (pos != null) SelectedPosition = pos; });
        DeletePositionCommand = new DelegateCommand<TradingPosition>(async pos => await DeletePositionAsync(pos));

        // 初始化加载
        _ = LoadPositionsAsync();

        // 5秒定时刷新价格
        _refreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // DispatcherTimer raises Tick on the dispatcher thread; RefreshPricesAsync catches
        // everything, so a failed tick only logs.
        _refreshTimer.Tick += async (_, _) => await RefreshPricesAsync();
        _refreshTimer.Start();
    }

    #endregion

    #region Data Loading

    /// <summary>
    /// Fetches open positions, filters them, refreshes prices when any remain, fetches closed
    /// positions, filters those, and sets recommendations on the open objects. Only then does it
    /// publish everything in one dispatcher callback. Any failure is shown in StatusText and
    /// logged, and IsLoading is cleared in finally.
    /// </summary>
    private async Task LoadPositionsAsync()
    {
        IsLoading = true;
        try
        {
            var open = await _tradingPositionService.GetOpenPositionsAsync();
            // Filtering happens before anything counts the positions, so totals, statistics and
            // groups cover only symbols that IsOptionSymbol rejects.
            open = open.Where(p => !TradingPositionService.IsOptionSymbol(p.Symbol)).ToList();
            if (open.Count > 0)
            {
                await _tradingPositionService.RefreshPricesAsync(open);
            }

            var closed = await _tradingPositionService.GetClosedPositionsAsync();
            closed = closed.Where(p => !TradingPositionService.IsOptionSymbol(p.Symbol)).ToList();

            // Runs before publishing so rows appear with their recommendation already set.
            await ComputeHoldingRecommendationsAsync(open);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                OpenPositions.Clear();
                foreach (var pos in open)
                    OpenPositions.Add(pos);

                ClosedPositions.Clear();
                foreach (var pos in closed)
                    ClosedPositions.Add(pos);

                OpenCount = open.Count;
                TriggeredCount = open.Count(p => p.IsTakeProfitTriggered || p.IsStopLossTriggered);
                UpdateTotalPnL();

                // Sums every closed position, including those without a CloseTime, while the
                // statistics and the curve use only dated ones.
                HistoricalTotalPnL = closed.Sum(p => p.PnLAbsolute);
                RaisePropertyChanged(nameof(HistoricalTotalPnLText));
                RaisePropertyChanged(nameof(HistoricalTotalPnLColor));

                // These read the freshly filled lists, and ComputeStrategyGroups reads both
                // collections, so they must follow the refill above.
                ComputePerformanceStats(closed);
                BuildEquityCurve(closed);
                ComputeStrategyGroups();

                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                StatusText = $"持仓 {open.Count} 单 | 触发信号 {TriggeredCount} 单";
            });
        }
        catch (Exception ex)
        {
            StatusText = $"加载失败: {ex.Message}";
            _logger.LogError(ex, $"Load error: {ex}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Takes a snapshot of the open positions, asks the service to refresh their prices, then
    /// rebuilds OpenPositions by Id so the view re-reads every row.
    /// </summary>
    private async Task RefreshPricesAsync()
    {
        try
        {
            // The snapshot lets the collection change during the await without breaking the price
            // refresh.
            var openPositions = OpenPositions.ToList();
            if (openPositions.Count == 0) return;

            // 定时刷新只更新价格和PnL，不重算持仓建议（建议在加载时计算）
            await _tradingPositionService.RefreshPricesAsync(openPositions);

            // Duplicate Ids make ToDictionary throw; the catch below then logs, and the tick
            // changes nothing on screen.
            var updatedDict = openPositions.ToDictionary(p => p.Id);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var merged = new List<TradingPosition>();
                // Iterates the live collection, so positions added by a load during the await are
                // kept as they are.
                foreach (var existing in OpenPositions)
                {
                    if (updatedDict.TryGetValue(existing.Id, out var updated))
                        merged.Add(updated);
                    else
                        merged.Add(existing);
                }

                // Clearing and re-adding raises collection-change notifications, so bound views
                // pick up the updated prices and PnL.
                OpenPositions.Clear();
                foreach (var pos in merged)
                    OpenPositions.Add(pos);

                // Only the counts and open totals are recomputed here; recommendations,
                // statistics, curve and groups are left untouched.
                TriggeredCount = OpenPositions.Count(p => p.IsTakeProfitTriggered || p.IsStopLossTriggered);
                UpdateTotalPnL();

                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                StatusText = $"持仓 {OpenPositions.Count} 单 | 触发信号 {TriggeredCount} 单";
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RefreshPrice error: " + ex.Message);
        }
    }

    #endregion

    #region P&L Calculation

    /// <summary>
    /// Sums unrealized PnL and entry cost over the open positions, then raises the three derived
    /// text properties that have no notification of their own.
    /// </summary>
    private void UpdateTotalPnL()
    {
        TotalPnL = OpenPositions.Sum(p => p.PnLAbsolute);
        TotalEntryCost = OpenPositions.Sum(p => p.EntryCost);
        RaisePropertyChanged(nameof(TotalPnLText));
        RaisePropertyChanged(nameof(TotalPnLColor));
        RaisePropertyChanged(nameof(TotalEntryCostText));
    }

    #endregion

    #region Performance Stats

    private void ComputePerformanceStats(List<TradingPosition> closed)
    {
        // Only positions with a CloseTime count as trades; undated closes are left out of every
        // figure below.
        var closedWithPnL = closed.Where(p => p.CloseTime.HasValue).ToList();
        var totalTrades = closedWithPnL.Count;

        HasClosedTrades = totalTrades > 0;

        if (totalTrades == 0)
        {
            WinRateText = "--";
            TotalTradesText = "0";
            AvgWinText = "--";
            AvgLossText = "--";
            ProfitFactorText = "--";
            MaxDrawdownText = "--";
            SharpeRatioText = "--";
            return;
        }

        TotalTradesText = totalTrades.ToString();

        var wins = closedWithPnL.Where(p => p.PnLAbsolute > 0).ToList();
        var losses = closedWithPnL.Where(p => p.PnLAbsolute <= 0).ToList();

        var winCount = wins.Count;
        var lossCount = losses.Count;

        // Example: 3 winners out of 4 dated trades gives "75.0%".
        WinRateText = totalTrades > 0 ? $"{(double)winCount / totalTrades * 100:F1}%" : "--";

        AvgWinText = winCount > 0 ? $"+{wins.Average(p => (double)p.PnLAbsolute):F2}" : "--";
        // Losses include break-even trades, so the average loss can print as 0.00.
        AvgLossText = lossCount > 0 ? $"{losses.Average(p => (double)p.PnLAbsolute):F2}" : "--";

        var totalGrossProfit = wins.Sum(p => (double)p.PnLAbsolute);
        var totalGrossLoss = Math.Abs(losses.Sum(p => (double)p.PnLAbsolute));
        // Example: gross profit 300 against losses totalling -100 gives "3.00". With gross loss
        // under 0.01 the text is "∞" when there is any profit, else "--".
        ProfitFactorText = totalGrossLoss > 0.01 ? $"{totalGrossProfit / totalGrossLoss:F2}" : totalGrossProfit > 0 ? "∞" : "--";

        // Walks trades in close order, tracking cumulative PnL and its highest value so far, and
        // records the largest fall from that peak as a fraction of it.
        var sorted = closedWithPnL.OrderBy(p => p.CloseTime!.Value).ToList();
        double runningPnL = 0;
        double peak = 0;
        double maxDD = 0;
        foreach (var p in sorted)
        {
            runningPnL += (double)p.PnLAbsolute;
            if (runningPnL > peak) peak = runningPnL;
            // Example: PnLs +100, +50, -60 give running totals 100, 150, 90 and a peak of 150, so
            // the drawdown is 60/150 = 0.4, shown as "40.0%". No drawdown is measured while the
            // peak is still at or below zero.
            var drawdown = peak > 0 ? (peak - runningPnL) / peak : 0;
            if (drawdown > maxDD) maxDD = drawdown;
        }
        // Drawdowns under 0.1% print as "--".
        MaxDrawdownText = maxDD > 0.001 ? $"{maxDD * 100:F1}%" : "--";

        // Uses per-trade PnLPercent with the sample standard deviation (n-1) and scales by
        // sqrt(252). Example: returns 2, -1, 2 have mean 1, squared deviations summing to 6,
        // variance 3 and deviation 1.732, so the ratio is 1/1.732*15.87, shown as "9.17".
        if (totalTrades >= 3)
        {
            var returns = closedWithPnL.Select(p => (double)p.PnLPercent).ToList();
            var avgReturn = returns.Average();
            var stdDev = Math.Sqrt(returns.Sum(r => Math.Pow(r - avgReturn, 2)) / (returns.Count - 1));
            var sharpe = stdDev > 0.001 ? avgReturn / stdDev * Math.Sqrt(252) : (double?)null;
            SharpeRatioText = sharpe.HasValue ? $"{sharpe.Value:F2}" : "--";
        }
        else
        {
            SharpeRatioText = "--";
        }
    }

    #endregion

    #region Equity Curve

    /// <summary>
    /// Mutates EquityPoints, so it must run on the UI thread; LoadPositionsAsync calls it inside
    /// its dispatcher callback.
    /// </summary>
    private void BuildEquityCurve(List<TradingPosition> closed)
    {
        EquityPoints.Clear();

        var sorted = closed.Where(p => p.CloseTime.HasValue)
                           .OrderBy(p => p.CloseTime!.Value)
                           .ToList();

        if (sorted.Count == 0)
        {
            EquitySeries = Array.Empty<ISeries>();
            return;
        }

        // Example: dated trades +100 then -30 produce points at 100 and 70 on their close times.
        double cumulativePnL = 0;
        foreach (var trade in sorted)
        {
            cumulativePnL += (double)trade.PnLAbsolute;
            EquityPoints.Add(new DateTimePoint(trade.CloseTime!.Value, cumulativePnL));
        }

        // A new array is assigned on each build so the EquitySeries change notification reaches
        // the chart.
        EquitySeries = new ISeries[]
        {
            new LineSeries<DateTimePoint>
            {
                Values = EquityPoints,
                Stroke = new SolidColorPaint(SKColors.LimeGreen, 2),
                Fill = new LinearGradientPaint(
                    new[] { new SKColor(76, 175, 80, 80), new SKColor(76, 175, 80, 0) },
                    new SKPoint(0, 0), new SKPoint(0, 1),
                    null, SKShaderTileMode.Clamp),
                GeometrySize = 0,
                LineSmoothness = 0.3,
                AnimationsSpeed = TimeSpan.FromMilliseconds(300)
            }
        };
    }

    #endregion

    #region Actions

    /// <summary>
    /// Public entry point that performs the same full load as construction.
    /// </summary>
    public async Task RefreshAsync()
    {
        await LoadPositionsAsync();
    }

    /// <summary>
    /// Acts only on positions whose Status is "open". A rejected order leaves everything as it is
    /// and shows the reason. A null order is not treated as rejected, so the full reload still
    /// runs.
    /// </summary>
    private async Task ClosePositionAsync(TradingPosition? pos)
    {
        if (pos == null || pos.Status != "open") return;

        try
        {
            var order = await _brokerService.ClosePositionAsync(pos);
            if (order?.Status == BrokerOrderStatus.Rejected)
            {
                StatusText = $"平仓被拒 #{pos.Id}: {order.RejectReason}";
                _logger.LogWarning($"Close rejected #{pos.Id}: {order.RejectReason}");
                return;
            }
            await LoadPositionsAsync();
            // Set after the reload so it replaces the load's own summary status.
            StatusText = $"✅ 已平仓 #{pos.Id} ({pos.StrategyName})";
        }
        catch (Exception ex)
        {
            StatusText = $"平仓失败: {ex.Message}";
            _logger.LogError(ex, $"Close error: {ex}");
        }
    }

    /// <summary>
    /// Acts only on positions whose Status is "closed". Only the ClosedPositions row is removed, so
    /// the historical total, statistics, curve and strategy groups keep their values until the next
    /// full load.
    /// </summary>
    private async Task DeletePositionAsync(TradingPosition? pos)
    {
        if (pos == null || pos.Status != "closed") return;

        try
        {
            await _tradingPositionService.DeletePositionAsync(pos.Id);
            ClosedPositions.Remove(pos);
            StatusText = $"🗑️ 已删除平仓记录 #{pos.Id} ({pos.StrategyName})";
        }
        catch (Exception ex)
        {
            StatusText = $"删除失败: {ex.Message}";
            _logger.LogError(ex, $"Delete error: {ex}");
        }
    }

    #endregion

    #region Holding Recommendation

    /// <summary>
    /// Looks up data once per distinct, non-empty ProductId, then scores each position against its
    /// product's data. A lookup failure is stored as (0, null), which scores as neutral.
    /// </summary>
    private async Task ComputeHoldingRecommendationsAsync(List<TradingPosition> positions)
    {
        if (positions.Count == 0) return;

        var uniqueProductIds = positions.GroupBy(p => p.ProductId).ToList();
        var productData = new Dictionary<string, (int HighImpactUpcoming, TermStructureData? Term)>();

        foreach (var group in uniqueProductIds)
        {
            var productId = group.Key;
            if (string.IsNullOrEmpty(productId)) continue;

            try
            {
                var macroTask = _macroCalendarService.GetEventsByProductAsync(productId, 7);
                var termTask = _termStructureService.AnalyzeAsync(productId);
                // Products are processed one after another; only the two lookups for a single
                // product run concurrently.
                await Task.WhenAll(macroTask, termTask);

                var events = macroTask.Result;
                // Counts events whose Importance equals "高", using the argument 7 in the lookup; a
                // null event list counts as zero.
                int highImpact = events?.Count(e => e.Importance == "高") ?? 0;

                var term = termTask.Result;

                productData[productId] = (highImpact, term);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ComputeRecommendation error for " + productId + ": " + ex.Message);
                productData[productId] = (0, null);
            }
        }

        foreach (var pos in positions)
        {
            // Positions with no ProductId, or no stored data, get the default hold recommendation
            // with a no-data note.
            if (string.IsNullOrEmpty(pos.ProductId) || !productData.TryGetValue(pos.ProductId, out var data))
            {
                pos.HoldingRecommendation = "✅ 建议持有";
                pos.HoldingRecommendationNote = "无品种数据";
                continue;
            }

            AssessSinglePosition(pos, data.HighImpactUpcoming, data.Term);
        }
    }

    /// <summary>
    /// Each upcoming high-impact event subtracts 1, backwardation adds 1 and contango subtracts 1.
    /// A score of -2 or below recommends closing, -1 recommends reducing, and 0 or above recommends
    /// holding. Example: two events plus backwardation score -1, so reduce; one event plus contango
    /// scores -2, so close.
    /// </summary>
    private static void AssessSinglePosition(
        TradingPosition pos,
        int highImpactUpcomingCount,
        TermStructureData? termStructure)
    {
        int level = 0;
        var notes = new List<string>();

        if (highImpactUpcomingCount > 0)
        {
            level -= highImpactUpcomingCount;
            notes.Add($"未来{highImpactUpcomingCount}项高影响宏观事件");
        }

        // Backwardation is checked first, so if both flags were set only backwardation would
        // count.
        if (termStructure?.IsBackwardation == true)
        {
            level += 1;
            notes.Add($"Backwardation({termStructure.SpreadPercent:F1}%)");
        }
        else if (termStructure?.IsContango == true)
        {
            level -= 1;
            notes.Add($"Contango({Math.Abs(termStructure.SpreadPercent):F1}%)展期成本");
        }

        if (level <= -2)
        {
            pos.HoldingRecommendation = "⚠ 建议平仓";
        }
        else if (level < 0)
        {
            pos.HoldingRecommendation = "⚠ 建议减仓";
        }
        else
        {
            pos.HoldingRecommendation = "✅ 建议持有";
        }

        // With no notes, the default note text is used.
        pos.HoldingRecommendationNote = notes.Count > 0 ? string.Join("；", notes) : "评估正常，无显著风险";
    }

    #endregion

    #region Dispose

    /// <summary>
    /// A second call only stops the already stopped timer, because the handler is set to null after
    /// the first unsubscribe; the collections are left as they are.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Stop();
        if (_positionErrorHandler != null && _tradingPositionService is TradingPositionService tps)
            tps.OnError -= _positionErrorHandler;
        _positionErrorHandler = null;
    }

    #endregion
}

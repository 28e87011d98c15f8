/*
 * Drives an options-position screen. It loads open and closed placed strategies from the
 * saved-strategy service and refreshes prices for the open ones. From these it fills the bound
 * lists, PnL totals, performance statistics, a cumulative equity curve and per-name groups. A
 * dispatcher timer re-prices only the current open list every five seconds, without querying the
 * store again. Closing a strategy goes through the service and then runs a full reload. All bound
 * collections are changed inside the WPF dispatcher, and Dispose stops the timer.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 期权持仓 ViewModel：展示所有已开仓的期权策略，支持手动平仓
/// 包含绩效统计、资金曲线、策略分组分析
/// </summary>
public class OptionsPositionViewModel : BindableBase, IDisposable
{
    /// <summary>
    /// Static, so every instance of this view model writes to the same logger category.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("OptionsPosition");
    private readonly ISavedStrategyService _savedStrategyService;
    /// <summary>
    /// Created and started in the constructor; Dispose only stops it.
    /// </summary>
    private DispatcherTimer? _refreshTimer;

    /// <summary>当前期权持仓列表</summary>
    public ObservableCollection<SavedStrategy> OpenStrategies { get; } = [];

    /// <summary>已平仓期权策略列表（用于历史交割统计）</summary>
    public ObservableCollection<SavedStrategy> ClosedStrategies { get; } = [];

    /// <summary>
    /// Overwritten by load, refresh and close results, including error messages.
    /// </summary>
    private string _statusText = "就绪";
    /// <summary>状态栏文本</summary>
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private bool _isLoading;
    /// <summary>是否正在加载</summary>
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private string _lastUpdateText = "";
    /// <summary>最后刷新时间</summary>
    public string LastUpdateText { get => _lastUpdateText; set => SetProperty(ref _lastUpdateText, value); }

    private int _openCount;
    /// <summary>期权持仓数量</summary>
    public int OpenCount
    {
        get => _openCount;
        set => SetProperty(ref _openCount, value);
    }

    private int _triggeredCount;
    /// <summary>触发信号数量（达到止盈/止损但未平仓）</summary>
    public int TriggeredCount
    {
        get => _triggeredCount;
        set => SetProperty(ref _triggeredCount, value);
    }

    /// <summary>
    /// SetProperty only notifies TotalPnL itself, so every writer also raises TotalPnLText and
    /// TotalPnLColor by hand.
    /// </summary>
    private decimal _totalPnL;
    /// <summary>期权浮动盈亏合计</summary>
    public decimal TotalPnL
    {
        get => _totalPnL;
        set => SetProperty(ref _totalPnL, value);
    }

    /// <summary>期权浮动盈亏合计显示文本</summary>
    public string TotalPnLText => TotalPnL >= 0 ? $"+{TotalPnL:N2}" : $"{TotalPnL:N2}";

    /// <summary>期权浮动盈亏合计颜色（中国习惯：红涨绿跌）</summary>
    public string TotalPnLColor => TotalPnL > 0 ? "#F44336" : TotalPnL < 0 ? "#4CAF50" : "#999";

    /// <summary>
    /// TotalEntryCostText depends on this value but is not notified by the setter; callers raise it
    /// explicitly.
    /// </summary>
    private decimal _totalEntryCost;
    /// <summary>期权总入场成本（占用资金）</summary>
    public decimal TotalEntryCost
    {
        get => _totalEntryCost;
        set => SetProperty(ref _totalEntryCost, value);
    }

    /// <summary>总入场成本显示文本</summary>
    public string TotalEntryCostText => $"入场总占用: {TotalEntryCost:N2}";

    // ========== 历史收益 ==========

    private decimal _historicalTotalPnL;
    /// <summary>历史平仓总盈亏</summary>
    public decimal HistoricalTotalPnL
    {
        // The derived text and color properties only update when LoadAsync raises them after
        // setting this value.
        get => _historicalTotalPnL;
        set => SetProperty(ref _historicalTotalPnL, value);
    }

    /// <summary>历史总盈亏显示文本</summary>
    public string HistoricalTotalPnLText => HistoricalTotalPnL >= 0 ? $"+{HistoricalTotalPnL:N2}" : $"{HistoricalTotalPnL:N2}";

    /// <summary>历史总盈亏颜色（中国习惯：红涨绿跌）</summary>
    public string HistoricalTotalPnLColor => HistoricalTotalPnL > 0 ? "#F44336" : HistoricalTotalPnL < 0 ? "#4CAF50" : "#999";

    // ========== 绩效统计 ==========

    private string _winRateText = "--";
    /// <summary>胜率文本</summary>
    public string WinRateText { get => _winRateText; set => SetProperty(ref _winRateText, value); }

    /// <summary>
    /// Every statistics text starts as "--" and keeps that value until ComputePerformanceStats runs
    /// with at least one qualifying trade.
    /// </summary>
    private string _totalTradesText = "--";
    /// <summary>总交易次数文本</summary>
    public string TotalTradesText { get => _totalTradesText; set => SetProperty(ref _totalTradesText, value); }

    private string _avgWinText = "--";
    /// <summary>平均盈利文本</summary>
    public string AvgWinText { get => _avgWinText; set => SetProperty(ref _avgWinText, value); }

    private string _avgLossText = "--";
    /// <summary>平均亏损文本</summary>
    public string AvgLossText { get => _avgLossText; set => SetProperty(ref _avgLossText, value); }

    private string _profitFactorText = "--";
    /// <summary>盈亏比文本</summary>
    public string ProfitFactorText { get => _profitFactorText; set => SetProperty(ref _profitFactorText, value); }

    private string _maxDrawdownText = "--";
    /// <summary>最大回撤文本</summary>
    public string MaxDrawdownText { get => _maxDrawdownText; set => SetProperty(ref _maxDrawdownText, value); }

    private string _sharpeRatioText = "--";
    /// <summary>夏普比率文本</summary>
    public string SharpeRatioText { get => _sharpeRatioText; set => SetProperty(ref _sharpeRatioText, value); }

    /// <summary>
    /// True only when at least one closed strategy has a CloseTime and IsPlaced set.
    /// </summary>
    private bool _hasClosedTrades;
    /// <summary>是否有平仓历史</summary>
    public bool HasClosedTrades { get => _hasClosedTrades; set => SetProperty(ref _hasClosedTrades, value); }

    // ========== 资金曲线 ==========

    /// <summary>资金曲线数据点</summary>
    public ObservableCollection<DateTimePoint> EquityPoints { get; } = [];

    /// <summary>
    /// DateTimePoint plots time as ticks, so the labeler turns each axis value back into a DateTime
    /// and shows month-day, with labels rotated 45 degrees.
    /// </summary>
    public Axis[] XAxes { get; } = [new Axis {
        LabelsRotation = 45,
        Labeler = value => new DateTime((long)value).ToString("MM-dd"),
        LabelsPaint = new SolidColorPaint(SKColors.Gray),
        SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
    }];

    public Axis[] YAxes { get; } = [new Axis {
        // "C0" formats as currency with no decimals in the current culture.
        Labeler = value => value.ToString("C0"),
        LabelsPaint = new SolidColorPaint(SKColors.Gray),
        SeparatorsPaint = new SolidColorPaint(SKColors.Gray.WithAlpha(40))
    }];

    /// <summary>
    /// Replaced as a whole array rather than mutated, so the property-changed notification reaches
    /// the chart binding.
    /// </summary>
    private ISeries[] _equitySeries = [];
    public ISeries[] EquitySeries
    {
        get => _equitySeries;
        set => SetProperty(ref _equitySeries, value);
    }

    // ========== 策略分组 ==========

    /// <summary>策略分组统计</summary>
    public ObservableCollection<StrategyGroupItem> StrategyGroups { get; } = [];

    // ========== 命令 ==========

    /// <summary>刷新命令</summary>
    public DelegateCommand RefreshCommand { get; }
    /// <summary>平仓命令</summary>
    public DelegateCommand<SavedStrategy> ClosePositionCommand { get; }

    /// <summary>构造</summary>
    public OptionsPositionViewModel(ISavedStrategyService savedStrategyService)
    {
        _savedStrategyService = savedStrategyService;

        // LoadAsync catches its own exceptions, so the async lambda does not let failures escape
        // the command.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        // The null-forgiving operator only silences the compiler; CloseStrategyAsync still returns
        // early on null.
        ClosePositionCommand = new DelegateCommand<SavedStrategy>(async s => await CloseStrategyAsync(s!));

        // 初始加载
        _ = LoadAsync();

        // 每5秒自动刷新行情价格
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // An async void handler; RefreshPricesAsync catches everything, so a failed tick is only
        // logged and the timer keeps running.
        _refreshTimer.Tick += async (_, _) => await RefreshPricesAsync();
        // LoadAsync was started without awaiting, so the constructor returns before data arrives;
        // the first tick fires five seconds after this.
        _refreshTimer.Start();
    }

    /// <summary>加载期权持仓数据</summary>
    private async Task LoadAsync()
    {
        // Set before any await; the finally block clears it even when a query throws.
        IsLoading = true;
        try
        {
            // 加载未平仓期权策略
            var open = await _savedStrategyService.GetOpenPlacedStrategiesAsync();

            // 刷新行情价格
            if (open.Count > 0)
                await _savedStrategyService.RefreshPricesAsync(open);

            // 加载已平仓期权策略（用于历史交割统计）
            var closed = await _savedStrategyService.GetClosedPlacedStrategiesAsync();

            // Every collection and bound property is updated inside this callback, and only after
            // all three service calls succeed. On failure the previous lists stay on screen.
            await System.Windows.Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                OpenStrategies.Clear();
                foreach (var s in open) OpenStrategies.Add(s);

                ClosedStrategies.Clear();
                foreach (var s in closed) ClosedStrategies.Add(s);

                OpenCount = open.Count;
                // A strategy counts once even if both its take-profit and stop-loss flags are set.
                TriggeredCount = open.Count(s => s.IsTakeProfitTriggered || s.IsStopLossTriggered);
                TotalPnL = open.Sum(s => s.PnLAbsolute);
                TotalEntryCost = open.Sum(s => s.EntryCost);
                RaisePropertyChanged(nameof(TotalPnLText));
                RaisePropertyChanged(nameof(TotalPnLColor));
                RaisePropertyChanged(nameof(TotalEntryCostText));

                // 历史收益
                HistoricalTotalPnL = closed.Sum(s => s.RealizedPnL);
                RaisePropertyChanged(nameof(HistoricalTotalPnLText));
                RaisePropertyChanged(nameof(HistoricalTotalPnLColor));

                // 绩效统计
                ComputePerformanceStats(closed);

                // 资金曲线
                BuildEquityCurve(closed);

                // 策略分组
                ComputeStrategyGroups(open, closed);

                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                StatusText = $"期权持仓 {OpenStrategies.Count} 单 | 触发信号 {TriggeredCount} 单";
            });
        }
        catch (Exception ex)
        {
            // Runs outside the dispatcher callback. Only the status line changes; the data from
            // the last successful load remains.
            StatusText = $"加载失败: {ex.Message}";
            _logger.LogError(ex, "期权持仓加载错误: {Message}", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>仅刷新行情价格（不重查 DB，由定时器每 5 秒调用）</summary>
    private async Task RefreshPricesAsync()
    {
        try
        {
            // A snapshot copy, so the service works on a separate list while the bound collection
            // can still change.
            var open = OpenStrategies.ToList();
            if (open.Count == 0) return;

            await _savedStrategyService.RefreshPricesAsync(open);

            await System.Windows.Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                // 更新每行盈亏
                var map = open.ToDictionary(s => s.Id);
                // Keeps the current row order, swapping in the refreshed instance by Id. Rows not
                // in the snapshot stay as they are. ToDictionary throws on a duplicate Id; the
                // catch below logs that.
                var updated = new List<SavedStrategy>();
                foreach (var s in OpenStrategies)
                    updated.Add(map.TryGetValue(s.Id, out var up) ? up : s);

                // Clearing and re-adding forces the list to redraw every row even when the
                // refreshed objects are the same instances.
                OpenStrategies.Clear();
                foreach (var s in updated) OpenStrategies.Add(s);

                // Totals are recomputed from the rebuilt collection, not from the snapshot, so
                // they match what is displayed.
                TriggeredCount = OpenStrategies.Count(s => s.IsTakeProfitTriggered || s.IsStopLossTriggered);
                TotalPnL = OpenStrategies.Sum(s => s.PnLAbsolute);
                TotalEntryCost = OpenStrategies.Sum(s => s.EntryCost);
                RaisePropertyChanged(nameof(TotalPnLText));
                RaisePropertyChanged(nameof(TotalPnLColor));
                RaisePropertyChanged(nameof(TotalEntryCostText));
                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                StatusText = $"期权持仓 {OpenStrategies.Count} 单 | 触发信号 {TriggeredCount} 单";
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "期权持仓刷新错误: {Message}", ex.Message);
        }
    }

    /// <summary>平仓期权策略</summary>
    private async Task CloseStrategyAsync(SavedStrategy strategy)
    {
        // Guards against a command parameter that is null.
        if (strategy == null) return;

        try
        {
            // Passes "manual" as the close reason, unlike closes triggered elsewhere.
            await _savedStrategyService.CloseStrategyAsync(strategy.Id, reason: "manual");
            StatusText = $"已平仓策略 #{strategy.Id} [{strategy.Name}]";
            // Reloads both lists so the closed strategy moves to history. LoadAsync handles its
            // own errors, so the catch below only sees close failures.
            await LoadAsync(); // 刷新列表
        }
        catch (Exception ex)
        {
            StatusText = $"平仓失败: {ex.Message}";
            _logger.LogError(ex, "期权策略平仓失败: {Message}", ex.Message);
        }
    }

    // ========== 绩效统计计算 ==========

    /// <summary>根据已平仓记录计算绩效统计指标</summary>
    private void ComputePerformanceStats(List<SavedStrategy> closed)
    {
        // 仅统计已平仓的期权策略
        var optClosed = closed.Where(s => s.CloseTime.HasValue && s.IsPlaced).ToList();
        // Only closed strategies that have a CloseTime and IsPlaced set are counted here.
        var totalCount = optClosed.Count;
        HasClosedTrades = totalCount > 0;

        if (totalCount == 0)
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

        TotalTradesText = totalCount.ToString();

        var wins = optClosed.Where(s => s.RealizedPnL > 0).ToList();
        // A zero PnL counts as a loss. For PnLs of 100, 0 and -50 there is one win and two losses,
        // a 33.3% win rate.
        var losses = optClosed.Where(s => s.RealizedPnL <= 0).ToList();

        int winCount = wins.Count;
        int lossCount = losses.Count;

        // 胜率
        WinRateText = totalCount > 0 ? $"{winCount * 100.0 / totalCount:F1}%" : "--";

        // 平均盈利/亏损
        AvgWinText = winCount > 0 ? $"+{wins.Average(s => (double)s.RealizedPnL):F2}" : "--";
        // No sign prefix is added, since every value here is zero or negative.
        AvgLossText = lossCount > 0 ? $"{losses.Average(s => (double)s.RealizedPnL):F2}" : "--";

        // 盈亏比 = 总盈利 / |总亏损|
        double totalWin = wins.Sum(s => (double)s.RealizedPnL);
        double totalLoss = Math.Abs(losses.Sum(s => (double)s.RealizedPnL));
        // Losses under 0.01 count as none; then the factor shows "∞" if there was any profit, else
        // "--". For wins of 300 and losses of -150 it shows 2.00.
        ProfitFactorText = totalLoss > 0.01 ? $"{totalWin / totalLoss:F2}" : totalWin > 0 ? "∞" : "--";

        // 最大回撤（基于累计盈亏曲线）
        var sorted = optClosed.OrderBy(s => s.CloseTime!.Value).ToList();
        // Drawdown is measured against the running peak of cumulative PnL, which starts at 0.
        // While the cumulative value never goes above 0, the drawdown stays 0.
        double cumPnl = 0;
        double peak = 0;
        double maxDD = 0;
        foreach (var s in sorted)
        {
            cumPnl += (double)s.RealizedPnL;
            if (cumPnl > peak) peak = cumPnl;
            // For +100, -30, +50, -80 the cumulative values are 100, 70, 120, 40. Drawdowns are
            // 0.3, then (120-40)/120 = 0.667, so 66.7% is shown.
            double dd = peak > 0 ? (peak - cumPnl) / peak : 0;
            if (dd > maxDD) maxDD = dd;
        }
        // Drawdowns at or below 0.1% show as "--".
        MaxDrawdownText = maxDD > 0.001 ? $"{maxDD * 100:F1}%" : "--";

        // 简化夏普比率（基于每笔收益/成本，年化假设252交易日）
        if (totalCount >= 3)
        {
            // Each trade's return is its realized PnL divided by its entry cost; trades whose cost
            // is zero or negative are skipped, so at least three usable returns are needed.
            var returns = optClosed.Where(s => s.EntryCost > 0)
                .Select(s => (double)(s.RealizedPnL / s.EntryCost)).ToList();
            if (returns.Count >= 3)
            {
                double avgReturn = returns.Average();
                // Sample variance, dividing by n-1.
                double variance = returns.Sum(r => Math.Pow(r - avgReturn, 2)) / (returns.Count - 1);
                double std = Math.Sqrt(variance);
                // Each trade is treated as one period and scaled by sqrt(252). An average of 0.02
                // with std 0.1 gives 0.2 × 15.87 ≈ 3.17.
                SharpeRatioText = std > 0.001 ? $"{avgReturn / std * Math.Sqrt(252):F2}" : "--";
            }
            else
            {
                SharpeRatioText = "--";
            }
        }
        else
        {
            SharpeRatioText = "--";
        }
    }

    /// <summary>基于已平仓记录构建累计盈亏曲线</summary>
    private void BuildEquityCurve(List<SavedStrategy> closed)
    {
        // The same collection object is reused across loads; the line series built below reads
        // from it.
        EquityPoints.Clear();

        // Uses the same filter as the statistics, so the curve and the trade count describe the
        // same trades.
        var sorted = closed.Where(s => s.CloseTime.HasValue && s.IsPlaced)
            .OrderBy(s => s.CloseTime!.Value).ToList();

        if (sorted.Count == 0)
        {
            EquitySeries = [];
            return;
        }

        // Starts from zero, so for +100 then -30 the points are 100 and 70 at each trade's close
        // time.
        double cum = 0;
        foreach (var s in sorted)
        {
            cum += (double)s.RealizedPnL;
            EquityPoints.Add(new DateTimePoint(s.CloseTime!.Value, cum));
        }

        EquitySeries =
        [
            new LineSeries<DateTimePoint>
            {
                // Bound to EquityPoints itself, so a later Clear and Add also reach this series
                // until a new array replaces it.
                Values = EquityPoints,
                Stroke = new SolidColorPaint(SKColors.LimeGreen, 2),
                Fill = new LinearGradientPaint(
                    [new SKColor(76, 175, 80, 80), new SKColor(76, 175, 80, 0)],
                    new SKPoint(0, 0), new SKPoint(0, 1)),
                GeometrySize = 0,
                LineSmoothness = 0.3,
                AnimationsSpeed = TimeSpan.FromMilliseconds(300)
            }
        ];
    }

    /// <summary>按策略分组计算持仓与已平仓统计</summary>
    private void ComputeStrategyGroups(List<SavedStrategy> open, List<SavedStrategy> closed)
    {
        // Keys ignore case, so names differing only in case merge, and the group keeps the first
        // spelling seen.
        var groups = new Dictionary<string, StrategyGroupItem>(StringComparer.OrdinalIgnoreCase);

        // 持仓中的分组
        foreach (var s in open)
        {
            // Null or empty names all fall into a single "未知策略" group.
            var key = string.IsNullOrEmpty(s.Name) ? "未知策略" : s.Name;
            if (!groups.TryGetValue(key, out var g))
            {
                g = new StrategyGroupItem { StrategyName = key };
                groups[key] = g;
            }
            g.OpenCount++;
            g.TotalPnL += s.PnLAbsolute;
        }

        // 已平仓的分组
        foreach (var s in closed.Where(s => s.IsPlaced))
        {
            // Unlike the statistics, closed strategies are counted here whether or not they have a
            // CloseTime.
            var key = string.IsNullOrEmpty(s.Name) ? "未知策略" : s.Name;
            if (!groups.TryGetValue(key, out var g))
            {
                g = new StrategyGroupItem { StrategyName = key };
                groups[key] = g;
            }
            g.TotalClosedTrades++;
            g.TotalPnL += s.RealizedPnL;
            // Zero PnL counts as a loss, as in the win-rate calculation.
            if (s.RealizedPnL > 0) g.WinCount++; else g.LossCount++;
        }

        // Sorted by absolute total PnL, so large losers rank alongside large winners.
        var list = groups.Values.OrderByDescending(g => Math.Abs(g.TotalPnL)).ToList();
        // Not awaited. Because LoadAsync calls this from inside a dispatcher callback, the update
        // is queued and runs after that callback finishes.
        System.Windows.Application.Current!.Dispatcher.InvokeAsync(() =>
        {
            StrategyGroups.Clear();
            foreach (var g in list) StrategyGroups.Add(g);
        });
    }

    /// <summary>释放资源</summary>
    public void Dispose()
    {
        // Only stops the timer; the Tick handler remains attached.
        _refreshTimer?.Stop();
    }
}

/*
 * Backs a WPF risk dashboard for one trading account, refreshed once at construction, every five
 * seconds by a timer, and on demand. RefreshAsync is the single data path: it reconciles and reads
 * the broker account, runs the risk rules, fetches positions, active orders, the latest
 * settlement, alerts and rules in parallel, then on the UI dispatcher copies them into bindable
 * properties and observable collections. While on the dispatcher it also derives margin
 * utilization, leverage, exposure, VaR, concentration, per-product exposure and per-leg option
 * rows. A one-slot semaphore keeps refreshes from overlapping, and a refresh that finds it taken
 * is dropped rather than queued. The cancel, resolve and toggle commands each call a service, then
 * request a refresh, and Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 风控仪表盘视图模型 — 实时展示账户风险指标、持仓、告警和规则。
/// </summary>
public class RiskDashboardViewModel : BindableBase, IDisposable
{
    #region 依赖注入

    private readonly IBrokerService _brokerService;
    private readonly IPortfolioService _portfolioService;
    private readonly IDailySettlementService _settlementService;
    private readonly IRiskControlService _riskControlService;
    private readonly IRealtimePriceCache _priceCache;
    /// <summary>
    /// Static, so it is shared by every instance; refresh and command failures are logged here and
    /// shown in StatusText instead of being thrown to the UI.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("RiskDashboard");

    #endregion

    #region 定时刷新

    /// <summary>
    /// Created in the constructor and stopped in Dispose; each tick starts RefreshAsync on the
    /// dispatcher thread.
    /// </summary>
    private DispatcherTimer? _refreshTimer;

    #endregion

    #region 账户资金

    /// <summary>
    /// Account figures are overwritten from the broker account on every successful refresh;
    /// Balance, Margin and Frozen also feed the equity used by ComputeRiskMetrics, so they must be
    /// set before it runs.
    /// </summary>
    private decimal _balance;
    public decimal Balance { get => _balance; set => SetProperty(ref _balance, value); }

    private decimal _available;
    public decimal Available { get => _available; set => SetProperty(ref _available, value); }

    private decimal _margin;
    public decimal Margin { get => _margin; set => SetProperty(ref _margin, value); }

    private decimal _frozen;
    public decimal Frozen { get => _frozen; set => SetProperty(ref _frozen, value); }

    private decimal _totalPnL;
    public decimal TotalPnL { get => _totalPnL; set => SetProperty(ref _totalPnL, value); }

    private decimal _unrealizedPnL;
    public decimal UnrealizedPnL { get => _unrealizedPnL; set => SetProperty(ref _unrealizedPnL, value); }

    private decimal _futuresUnrealizedPnL;
    public decimal FuturesUnrealizedPnL { get => _futuresUnrealizedPnL; set => SetProperty(ref _futuresUnrealizedPnL, value); }

    private decimal _optionsUnrealizedPnL;
    public decimal OptionsUnrealizedPnL { get => _optionsUnrealizedPnL; set => SetProperty(ref _optionsUnrealizedPnL, value); }

    /// <summary>
    /// Zero counts as non-negative and gets a leading plus, e.g. 0 gives "+0.00" and -1234.5 gives
    /// "-1,234.50" under a culture that groups with commas; positive values map to "#F44336",
    /// negative to "#4CAF50", zero to "#999".
    /// </summary>
    public string TotalPnLText => TotalPnL >= 0 ? $"+{TotalPnL:N2}" : $"{TotalPnL:N2}";
    public string TotalPnLColor => TotalPnL > 0 ? "#F44336" : (TotalPnL < 0 ? "#4CAF50" : "#999");
    public string UnrealizedPnLText => UnrealizedPnL >= 0 ? $"+{UnrealizedPnL:N2}" : $"{UnrealizedPnL:N2}";
    public string UnrealizedPnLColor => UnrealizedPnL > 0 ? "#F44336" : (UnrealizedPnL < 0 ? "#4CAF50" : "#999");
    public string FuturesUnrealizedPnLText => FuturesUnrealizedPnL >= 0 ? $"+{FuturesUnrealizedPnL:N2}" : $"{FuturesUnrealizedPnL:N2}";
    public string FuturesUnrealizedPnLColor => FuturesUnrealizedPnL > 0 ? "#F44336" : (FuturesUnrealizedPnL < 0 ? "#4CAF50" : "#999");
    public string OptionsUnrealizedPnLText => OptionsUnrealizedPnL >= 0 ? $"+{OptionsUnrealizedPnL:N2}" : $"{OptionsUnrealizedPnL:N2}";
    public string OptionsUnrealizedPnLColor => OptionsUnrealizedPnL > 0 ? "#F44336" : (OptionsUnrealizedPnL < 0 ? "#4CAF50" : "#999");

    /// <summary>
    /// These computed strings have no change notification of their own, so RefreshAsync raises
    /// PropertyChanged for each one after setting the raw values.
    /// </summary>
    public string BalanceText => $"{Balance:N2}";
    public string AvailableText => $"{Available:N2}";
    public string MarginText => $"{Margin:N2}";
    public string FrozenText => $"{Frozen:N2}";

    #endregion

    #region 每日结算

    /// <summary>
    /// Settlement fields hold "--" or zero until a refresh returns at least one settlement, and a
    /// later refresh that returns none leaves the previous values in place.
    /// </summary>
    private string _lastSettlementDate = "--";
    public string LastSettlementDate { get => _lastSettlementDate; set => SetProperty(ref _lastSettlementDate, value); }

    private decimal _settlementOpeningEquity;
    public decimal SettlementOpeningEquity { get => _settlementOpeningEquity; set => SetProperty(ref _settlementOpeningEquity, value); }

    private decimal _settlementClosingEquity;
    public decimal SettlementClosingEquity { get => _settlementClosingEquity; set => SetProperty(ref _settlementClosingEquity, value); }

    private decimal _settlementTradingPnL;
    public decimal SettlementTradingPnL { get => _settlementTradingPnL; set => SetProperty(ref _settlementTradingPnL, value); }

    private decimal _settlementPositionPnL;
    public decimal SettlementPositionPnL { get => _settlementPositionPnL; set => SetProperty(ref _settlementPositionPnL, value); }

    private decimal _settlementCommission;
    public decimal SettlementCommission { get => _settlementCommission; set => SetProperty(ref _settlementCommission, value); }

    private decimal _settlementMarginRatio;
    public decimal SettlementMarginRatio { get => _settlementMarginRatio; set => SetProperty(ref _settlementMarginRatio, value); }

    private string _settlementStatus = "--";
    public string SettlementStatus { get => _settlementStatus; set => SetProperty(ref _settlementStatus, value); }

    public string SettlementMarginRatioText => $"{SettlementMarginRatio:F1}%";
    /// <summary>
    /// Thresholds apply to the percentage as stored, e.g. 65 falls through the first arm and
    /// matches "&gt;= 60", giving the medium label; 59.9 gives the safe label.
    /// </summary>
    public string SettlementRiskLevel => SettlementMarginRatio switch
    {
        >= 80 => "🔴 高风险",
        >= 60 => "🟡 中等",
        _ => "🟢 安全"
    };

    #endregion

    #region 风控指标

    /// <summary>
    /// Mirrors the count of the alert list fetched in the same refresh, so it always matches
    /// ActiveAlerts after that refresh.
    /// </summary>
    private int _activeAlertCount;
    public int ActiveAlertCount { get => _activeAlertCount; set => SetProperty(ref _activeAlertCount, value); }

    private string _marginUtilizationText = "--";
    public string MarginUtilizationText { get => _marginUtilizationText; set => SetProperty(ref _marginUtilizationText, value); }

    /// <summary>
    /// Reads the private _marginUtilization rather than a notifying property, so ComputeRiskMetrics
    /// raises this name by hand after updating the number.
    /// </summary>
    public string MarginUtilizationColor => _marginUtilization switch
    {
        >= 80 => "#F44336",
        >= 60 => "#FF9800",
        _ => "#4CAF50"
    };

    private string _leverageText = "--";
    public string LeverageText { get => _leverageText; set => SetProperty(ref _leverageText, value); }

    private string _totalExposureText = "--";
    public string TotalExposureText { get => _totalExposureText; set => SetProperty(ref _totalExposureText, value); }

    private string _varText = "--";
    public string VaRText { get => _varText; set => SetProperty(ref _varText, value); }

    /// <summary>
    /// Any value below zero gives "#4CAF50"; with no positions the estimate is exactly 0 and the
    /// colour is "#FF9800".
    /// </summary>
    public string VaRColor => _var95 < 0 ? "#4CAF50" : "#FF9800";

    private string _concentrationText = "--";
    public string ConcentrationText { get => _concentrationText; set => SetProperty(ref _concentrationText, value); }

    /// <summary>
    /// Same pattern as MarginUtilizationColor: bands at 50 and 30 percent of total exposure, raised
    /// manually after _maxConcentration changes.
    /// </summary>
    public string ConcentrationColor => _maxConcentration switch
    {
        >= 50 => "#F44336",
        >= 30 => "#FF9800",
        _ => "#4CAF50"
    };

    #endregion

    #region 统计

    /// <summary>
    /// Raw numbers behind the colour properties; only ComputeRiskMetrics writes them, and the text
    /// properties carry their formatted forms.
    /// </summary>
    private decimal _marginUtilization;
    private decimal _var95;
    private decimal _maxConcentration;

    private int _openOrderCount;
    public int OpenOrderCount { get => _openOrderCount; set => SetProperty(ref _openOrderCount, value); }

    #endregion

    #region 集合

    /// <summary>按产品汇总的敞口集合。</summary>
    public ObservableCollection<ProductExposureItem> ProductExposures { get; } = new();

    /// <summary>
    /// 持仓明细 — 展开期权策略下的各腿详情。
    /// </summary>
    public ObservableCollection<PositionDetailRow> PositionDetails { get; } = new();

    /// <summary>待成交订单集合。</summary>
    public ObservableCollection<BrokerOrder> ActiveOrders { get; } = new();

    /// <summary>活跃告警集合。</summary>
    public ObservableCollection<RiskAlert> ActiveAlerts { get; } = new();

    /// <summary>风控规则集合。</summary>
    public ObservableCollection<RiskRule> Rules { get; } = new();

    #endregion

    #region 状态

    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private string _lastUpdateText = "";
    public string LastUpdateText { get => _lastUpdateText; set => SetProperty(ref _lastUpdateText, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    /// <summary>
    /// Initial and maximum count of one make this a non-reentrant gate for RefreshAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    #endregion

    #region 命令

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<BrokerOrder> CancelOrderCommand { get; }
    public DelegateCommand<RiskAlert> ResolveAlertCommand { get; }
    public DelegateCommand<RiskRule> ToggleRuleCommand { get; }

    #endregion

    #region 构造

    /// <summary>
    /// Starts loading immediately, so all services must be usable when the view model is
    /// constructed.
    /// </summary>
    public RiskDashboardViewModel(
        IBrokerService brokerService,
        IPortfolioService portfolioService,
        IDailySettlementService settlementService,
        IRiskControlService riskControlService,
        IRealtimePriceCache priceCache)
    {
        _brokerService = brokerService;
        _portfolioService = portfolioService;
        _settlementService = settlementService;
        _riskControlService = riskControlService;
        _priceCache = priceCache;

        // The null-forgiving arguments pass a null command parameter straight through; each
        // handler checks for null itself and returns early.
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        CancelOrderCommand = new DelegateCommand<BrokerOrder>(async o => await CancelOrderAsync(o!));
        ResolveAlertCommand = new DelegateCommand<RiskAlert>(async a => await ResolveAlertAsync(a!));
        ToggleRuleCommand = new DelegateCommand<RiskRule>(async r => await ToggleRuleAsync(r!));

        // 首次加载
        _ = RefreshAsync();

        // 自动刷新（5秒）
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // A tick that fires while an earlier refresh is still running is discarded by the
        // semaphore, so slow services lower the effective update rate rather than piling up
        // refreshes.
        _refreshTimer.Tick += async (_, _) => await RefreshAsync();
        _refreshTimer.Start();
    }

    #endregion

    #region 刷新逻辑

    public async Task RefreshAsync()
    {
        // A zero timeout makes WaitAsync a non-blocking try; when another refresh (timer, command
        // or constructor) holds the slot, this call returns false and the method exits without
        // touching the UI.
        if (!await _refreshLock.WaitAsync(0))
        {
            _logger.LogWarning("Refresh skipped: already in progress");
            return;
        }

        IsLoading = true;

        // Both reconciliations are best-effort: a failure is logged and the refresh carries on
        // with whatever the broker currently reports.
        try
        {
            // 对账账户资金
            // 先对账冻结保证金
            try { await _brokerService.ReconcileFrozenMarginAsync(); }
            catch (Exception rex) { _logger.LogWarning(rex, "冻结保证金对账失败: " + rex.Message); }

            try { await _brokerService.ReconcileAccountAsync(); }
            catch (Exception ex) { _logger.LogWarning(ex, "账户对账失败: " + ex.Message); }

            // Unlike the reconciliations, a failure here or in any later fetch jumps to the outer
            // catch, so the dashboard keeps its previous values.
            var account = await _brokerService.GetAccountAsync();

            // 风控检查
            await _riskControlService.CheckRulesAsync(account.Id);

            // Rules are checked before alerts are requested, so alertsTask reflects any alerts
            // raised by this pass.
            var openPositionsTask = _portfolioService.GetAllPositionsAsync();
            var activeOrdersTask = _brokerService.GetActiveOrdersAsync();
            var settlementTask = _settlementService.GetRecentSettlementsAsync(account.Id, 1);
            var alertsTask = _riskControlService.GetActiveAlertsAsync();
            var rulesTask = _riskControlService.GetRulesAsync();

            await Task.WhenAll(openPositionsTask, activeOrdersTask, settlementTask, alertsTask, rulesTask);

            // All five tasks have already completed after WhenAll, so these awaits only unwrap
            // results.
            var positions = await openPositionsTask;
            var orders = await activeOrdersTask;
            var settlements = await settlementTask;
            var alerts = await alertsTask;
            // The dispatcher block below is awaited twice because InvokeAsync yields the async
            // lambda's Task; awaiting that inner Task keeps the finally block from releasing the
            // semaphore before the UI update, including ComputePositionDetailsAsync, has finished.
            var rules = await rulesTask;

            // 回到 UI 线程更新 ObservableCollection
            await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // 账户资金
                Balance = account.Balance;
                Available = account.Available;
                Margin = account.Margin;
                Frozen = account.Frozen;
                TotalPnL = account.TotalPnL;

                // 期权和期货浮动盈亏分离
                FuturesUnrealizedPnL = positions
                    .Where(p => p.AssetType == AssetType.Futures)
                    .Sum(p => p.PnLAbsolute);
                // Only Futures and Option positions are summed; any other asset type is left out
                // of both figures and therefore out of UnrealizedPnL.
                OptionsUnrealizedPnL = positions
                    .Where(p => p.AssetType == AssetType.Option)
                    .Sum(p => p.PnLAbsolute);

                UnrealizedPnL = FuturesUnrealizedPnL + OptionsUnrealizedPnL;

                // 通知所有属性（含计算属性 + 分拆浮动盈亏）
                RaisePropertyChanged(nameof(TotalPnLText));
                // The derived text and colour properties change whenever their source values do,
                // so each is raised here explicitly.
                RaisePropertyChanged(nameof(TotalPnLColor));
                RaisePropertyChanged(nameof(UnrealizedPnLText));
                RaisePropertyChanged(nameof(UnrealizedPnLColor));
                RaisePropertyChanged(nameof(FuturesUnrealizedPnLText));
                RaisePropertyChanged(nameof(FuturesUnrealizedPnLColor));
                RaisePropertyChanged(nameof(OptionsUnrealizedPnLText));
                RaisePropertyChanged(nameof(OptionsUnrealizedPnLColor));
                RaisePropertyChanged(nameof(BalanceText));
                RaisePropertyChanged(nameof(AvailableText));
                RaisePropertyChanged(nameof(MarginText));
                RaisePropertyChanged(nameof(FrozenText));

                // 每日结算（使用最新一条记录）
                if (settlements.Count > 0)
                {
                    // Only one settlement is requested, and element zero is treated as the most
                    // recent.
                    var latest = settlements[0];
                    LastSettlementDate = latest.SettlementDateText;
                    SettlementOpeningEquity = latest.OpeningEquity;
                    SettlementClosingEquity = latest.ClosingEquity;
                    SettlementTradingPnL = latest.TradingPnL;
                    SettlementPositionPnL = latest.PositionPnL;
                    SettlementCommission = latest.Commission;
                    SettlementMarginRatio = latest.MarginRatio;
                    SettlementStatus = latest.StatusIcon;
                    RaisePropertyChanged(nameof(SettlementMarginRatioText));
                    RaisePropertyChanged(nameof(SettlementRiskLevel));
                }

                // 告警
                ActiveAlerts.Clear();
                // The collection is cleared and refilled rather than merged, so resolved alerts
                // disappear and the count matches the list.
                foreach (var a in alerts) ActiveAlerts.Add(a);
                // Order matters in the steps that follow: ComputeRiskMetrics reads Balance, Margin
                // and Frozen set above, and the status line at the end reads MarginUtilizationText
                // written by it.
                ActiveAlertCount = alerts.Count;

                // 计算衍生指标
                ComputeRiskMetrics(positions);

                // 按产品分组
                ComputeProductExposures(positions);

                // 持仓明细（含期权腿的实时价格）
                await ComputePositionDetailsAsync(positions);

                // 规则
                Rules.Clear();
                // Rules are rebuilt from the service, so ToggleRuleAsync sees the saved state
                // after its refresh.
                foreach (var r in rules) Rules.Add(r);

                // 待成交订单
                ActiveOrders.Clear();
                foreach (var o in orders) ActiveOrders.Add(o);
                OpenOrderCount = orders.Count;

                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                // Counts come from the lists fetched in this refresh, so the status line matches
                // what the collections now show.
                StatusText = $"持仓 {positions.Count} 项 (期货+期权) | 待成交 {orders.Count} 单 | 告警 {alerts.Count} 条 | 保证金占用 {(MarginUtilizationText.Contains("--") ? "--" : MarginUtilizationText)}";
            });
        }
        catch (Exception ex)
        {
            // If the failure happens inside the dispatcher block, collections already cleared and
            // refilled stay updated while later ones keep their old contents.
            StatusText = $"刷新失败: {ex.Message}";
            _logger.LogError(ex, $"Refresh error: {ex}");
        }
        finally
        {
            // Runs on every path that acquired the semaphore, so a failing refresh never blocks
            // later ones.
            IsLoading = false;
            _refreshLock.Release();
        }
    }

    /// <summary>计算核心风控指标。</summary>
    private void ComputeRiskMetrics(List<PortfolioPosition> positions)
    {
        // 保证金占用率
        var futuresUnrealizedPnL = positions
            .Where(p => p.AssetType == AssetType.Futures)
            .Sum(p => p.PnLAbsolute);
        // Equity here is Balance + Margin + Frozen + futures floating PnL; e.g. 100,000 + 50,000 +
        // 0 − 10,000 = 140,000.
        var equity = Balance + Margin + Frozen + futuresUnrealizedPnL;

        // equity ≤ 0 表示爆仓，设小正值避免除零，占用率会异常高提示风险
        if (equity <= 0) equity = 1;

        // With the example equity of 140,000 and Margin 50,000 this gives 35.7%, shown green; when
        // equity was zero or negative it has been replaced by 1, so Margin 50,000 yields
        // 5,000,000.0%, which lands in the highest colour band.
        _marginUtilization = equity > 0 ? (Margin / equity) * 100m : 0;
        MarginUtilizationText = $"{_marginUtilization:F1}%";
        // Exposure is valued at entry price, not current price, and sign is dropped, so long and
        // short positions both add to it.
        RaisePropertyChanged(nameof(MarginUtilizationColor));

        // 杠杆率
        var totalExposure = positions.Sum(p => Math.Abs(p.EntryPrice * p.Multiplier * p.Volume));
        TotalExposureText = $"{totalExposure:N2}";
        // Continuing the example, exposure 280,000 over equity 140,000 gives "2.00x"; with no
        // exposure the text is fixed at "1.00x".
        LeverageText = totalExposure > 0 ? $"{(totalExposure / equity):F2}x" : "1.00x";

        // VaR
        _var95 = -(totalExposure * 0.015m * 1.645m);
        // A fixed-factor estimate proportional to exposure: 1,000,000 × 0.015 × 1.645 = 24,675,
        // stored as -24,675.
        VaRText = $"{_var95:N2}";
        RaisePropertyChanged(nameof(VaRColor));

        // 集中度
        var typeExposures = positions
            .GroupBy(p => p.ProductId)
            .Select(g => new { Exposure = g.Sum(p => Math.Abs(p.EntryPrice * p.Multiplier * p.Volume)) })
            .ToList();
        // Groups by ProductId only, so futures and options on the same product count together;
        // e.g. product exposures of 60,000 and 40,000 out of 100,000 give 60.0%, shown in the
        // highest colour band.
        _maxConcentration = totalExposure > 0 && typeExposures.Count > 0
            ? typeExposures.Max(p => p.Exposure) / totalExposure * 100m
            : 0;
        ConcentrationText = $"{_maxConcentration:F1}%";
        RaisePropertyChanged(nameof(ConcentrationColor));
    }

    /// <summary>按产品分组计算敞口。</summary>
    private void ComputeProductExposures(List<PortfolioPosition> positions)
    {
        // Rebuilt from scratch on every refresh; this runs on the dispatcher, which
        // ObservableCollection changes bound to the view require.
        ProductExposures.Clear();

        // Same entry-price exposure measure as ComputeRiskMetrics, so percentages here line up
        // with the concentration figure.
        var totalExposure = positions.Sum(p => Math.Abs(p.EntryPrice * p.Multiplier * p.Volume));

        // Unlike the concentration metric, rows are split by product and asset type, so one
        // product can appear twice; e.g. two groups of 30,000 and 10,000 out of 40,000 show 75%
        // and 25%, listed largest first.
        var groups = positions
            .GroupBy(p => new { p.ProductId, p.AssetType })
            .Select(g =>
            {
                // The display name is taken from the first position in the group, assuming all
                // positions of one product share it.
                var first = g.First();
                var exposure = g.Sum(p => Math.Abs(p.EntryPrice * p.Multiplier * p.Volume));
                return new ProductExposureItem
                {
                    AssetType = g.Key.AssetType,
                    ProductId = g.Key.ProductId,
                    ProductName = first.ProductName,
                    TotalVolume = g.Sum(p => p.Volume),
                    TotalEntryCost = g.Sum(p => p.EntryCost),
                    CurrentValue = g.Sum(p => p.CurrentPrice * p.Multiplier * p.Volume),
                    PnL = g.Sum(p => p.PnLAbsolute),
                    ExposurePercent = totalExposure > 0 ? exposure / totalExposure * 100m : 0
                };
            })
            .OrderByDescending(g => g.ExposurePercent);

        // Enumeration here runs the deferred query, so the grouping happens only once, when items
        // are added.
        foreach (var g in groups)
            ProductExposures.Add(g);
    }

    /// <summary>
    /// 计算持仓明细（含从实时行情缓存读取的期权腿价格）。
    /// </summary>
    private async Task ComputePositionDetailsAsync(List<PortfolioPosition> positions)
    {
        // 收集所有期权腿的合约代码
        var legSymbols = positions
            .Where(p => p.AssetType == AssetType.Option && p.SavedStrategy is not null)
            .SelectMany(p => p.SavedStrategy!.Legs.Select(l => l.Symbol))
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // 从缓存获取实时价格
        Dictionary<string, decimal?> priceMap = new(StringComparer.OrdinalIgnoreCase);
        // The cache is queried only when some option strategy has legs; symbols were de-duplicated
        // case-insensitively to match the map's comparer.
        if (legSymbols.Count > 0)
        {
            // A lookup failure is logged and leaves the empty map, so every leg falls back to its
            // entry price and shows zero PnL instead of failing the refresh.
            try { priceMap = await _priceCache.GetLastPricesAsync(legSymbols); }
            catch (Exception ex) { _logger.LogWarning(ex, "持仓明细取价失败: " + ex.Message); }
        }

        // Rows are built into a plain list first so the bound collection is cleared and refilled
        // in one pass.
        var details = new List<PositionDetailRow>();
        // Sorted by the AssetType enum's numeric order, then newest entry first within each type.
        foreach (var pos in positions.OrderBy(p => p.AssetType).ThenByDescending(p => p.EntryTime))
        {
            var row = new PositionDetailRow
            {
                AssetType = pos.AssetType,
                Name = pos.AssetType == AssetType.Option ? pos.StrategyName : pos.Symbol,
                ProductDisplayName = pos.ProductDisplayName,
                Direction = pos.Direction,
                Volume = pos.Volume,
                EntryPrice = pos.EntryPrice,
                CurrentPrice = pos.CurrentPrice,
                PnL = pos.PnLAbsolute
            };

            // 期权策略 — 加载各腿详情并附带实时价格
            if (pos.AssetType == AssetType.Option && pos.SavedStrategy is not null)
            {
                foreach (var leg in pos.SavedStrategy.Legs)
                {
                    // Uses the live price only when the symbol is present and the cached value is
                    // non-null; otherwise the leg's entry price is used.
                    double liveLegPrice = priceMap.TryGetValue(leg.Symbol, out var lp) && lp.HasValue
                        ? (double)lp.Value
                        : leg.EntryPrice;

                    // Any direction other than exactly "BUY" is treated as a sell with sign -1.
                    var legDir = leg.Direction == "BUY" ? 1.0 : -1.0;
                    // Leg PnL worked example: entry 100, live 120, multiplier 10, quantity 2, sold
                    // gives (120 − 100) × 10 × 2 × -1 = -400.
                    var detail = new PositionLegDetail
                    {
                        Symbol = leg.Symbol,
                        TypeText = leg.OptionType switch
                        {
                            'C' => "Call",
                            'P' => "Put",
                            _ => "Future"
                        },
                        DirectionText = leg.Direction == "BUY" ? "买入" : "卖出",
                        StrikePrice = leg.StrikePrice,
                        Quantity = leg.Quantity,
                        Multiplier = leg.Multiplier,
                        EntryPrice = leg.EntryPrice,
                        CurrentPrice = liveLegPrice,
                        PnL = (liveLegPrice - leg.EntryPrice) * leg.Multiplier * leg.Quantity * legDir
                    };
                    // Legs are attached only to option rows that carry a saved strategy; futures
                    // rows and options without one have no legs.
                    row.Legs.Add(detail);
                }
            }

            details.Add(row);
        }

        // Replaces all detail rows, so expansion state tied to row instances does not survive a
        // refresh.
        PositionDetails.Clear();
        foreach (var d in details)
            PositionDetails.Add(d);
    }

    /// <summary>
    /// Resolves the alert through the service, then refreshes; if a refresh is already running,
    /// that follow-up is skipped and the alert stays listed until the next tick.
    /// </summary>
    private async Task ResolveAlertAsync(RiskAlert alert)
    {
        if (alert is null) return;
        try
        {
            await _riskControlService.ResolveAlertAsync(alert.Id);
            StatusText = $"✅ 告警已消除: {alert.RuleName}";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"消除告警失败: {ex.Message}";
            _logger.LogError(ex, $"ResolveAlert error: {ex}");
        }
    }

    /// <summary>
    /// Flips IsEnabled on the bound rule object before saving, then refreshes so Rules is reloaded
    /// from the service.
    /// </summary>
    private async Task ToggleRuleAsync(RiskRule rule)
    {
        if (rule is null) return;
        try
        {
            rule.IsEnabled = !rule.IsEnabled;
            await _riskControlService.SaveRuleAsync(rule);
            StatusText = rule.IsEnabled
                ? $"✅ 已启用规则: {rule.RuleName}"
                : $"⏸ 已禁用规则: {rule.RuleName}";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"切换规则失败: {ex.Message}";
            _logger.LogError(ex, $"ToggleRule error: {ex}");
        }
    }

    /// <summary>
    /// Orders no longer marked active are ignored without calling the broker; after a successful
    /// cancel the refresh reloads ActiveOrders.
    /// </summary>
    private async Task CancelOrderAsync(BrokerOrder order)
    {
        if (order is null || !order.IsActive) return;
        try
        {
            await _brokerService.CancelOrderAsync(order.Id);
            StatusText = $"✅ 已撤单 #{order.Id} ({order.Symbol})";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"撤单失败: {ex.Message}";
            _logger.LogError(ex, $"CancelOrder error: {ex}");
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Stopping the timer ends automatic refreshes; a refresh already in progress still runs to
    /// completion.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Stop();
    }

    #endregion
}

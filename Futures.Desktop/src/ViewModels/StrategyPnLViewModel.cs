/*
 * Lists the open saved strategies with live profit and loss and Greek exposures, and refreshes
 * them on construction, every 30 seconds on a timer, and after a delete or close. RefreshAsync
 * loads all strategies with their legs and skips those marked CLOSED. It builds one row per
 * strategy through CalculateRowAsync, then swaps the rows into Rows on the UI dispatcher and
 * recomputes the total. CalculateRowAsync prices each leg from the data service and computes Black
 * Greeks with a fixed volatility and rate. It attributes the P&L change since the last refresh
 * using per-strategy snapshot and cumulative dictionaries that persist between refreshes. Delete
 * and close ask for confirmation in a MessageBox before calling the services, and Dispose stops
 * the timer.
 */
using System;
using System.Collections.ObjectModel;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Desktop.Views;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;

namespace Futures.Desktop.ViewModels;

public class StrategyPnLViewModel : BindableBase, IDisposable
{
    private static readonly ILogger _logger = LogManager.CreateLogger("StrategyPnL");

    private readonly ISavedStrategyService _savedStrategyService;
    private readonly IFuturesDataService _dataService;
    private readonly IBrokerService _brokerService;
    /// <summary>
    /// Its callback runs on a thread-pool thread rather than the UI thread, so RefreshAsync must
    /// marshal collection changes itself. It is nulled on Dispose.
    /// </summary>
    private Timer? _autoRefreshTimer;
    private string _statusText = "就绪";
    private bool _isLoading;
    private decimal _totalPnL;
    private int? _selectedRowId;

    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public decimal TotalPnL { get => _totalPnL; set => SetProperty(ref _totalPnL, value); }
    /// <summary>
    /// Zero and positive totals get a leading plus, so 1234.5 shows as "+1,234.50" under an en-US
    /// culture and -3 as "-3.00". Setting TotalPnL does not notify this or TotalPnLColor, so
    /// UpdateTotalPnL raises both by hand.
    /// </summary>
    public string TotalPnLText => TotalPnL >= 0 ? $"+{TotalPnL:N2}" : $"{TotalPnL:N2}";
    /// <summary>
    /// Positive, negative and exactly zero totals each map to their own color string.
    /// </summary>
    public string TotalPnLColor => TotalPnL > 0 ? "#F44336" : TotalPnL < 0 ? "#4CAF50" : "#999";

    /// <summary>
    /// Selection is kept as a strategy Id rather than a row object, because every refresh rebuilds
    /// Rows with new instances.
    /// </summary>
    public int? SelectedRowId { get => _selectedRowId; set => SetProperty(ref _selectedRowId, value); }
    public ObservableCollection<StrategyPnLRow> Rows { get; } = new();

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<StrategyPnLRow> DeleteStrategyCommand { get; }
    public DelegateCommand<StrategyPnLRow> ClosePositionCommand { get; }
    public DelegateCommand<StrategyPnLRow> ViewChartCommand { get; }

    /// <summary>
    /// Holds the underlying price, total P&amp;L and time seen at the previous calculation for each
    /// strategy Id. CalculateRowAsync reads the entry and then overwrites it on every refresh.
    /// </summary>
    private readonly Dictionary<int, PnLSnapshot> _previousSnapshots = new();
    /// <summary>
    /// Holds the running sum of actual attributed P&amp;L per strategy Id for the life of this view
    /// model, including silent timer refreshes.
    /// </summary>
    private readonly Dictionary<int, CumAttribution> _cumulativeAttributions = new();

    public StrategyPnLViewModel(
        ISavedStrategyService savedStrategyService,
        IFuturesDataService dataService,
        IBrokerService brokerService)
    {
        _savedStrategyService = savedStrategyService;
        _dataService = dataService;
        _brokerService = brokerService;

        // The async lambdas are fire-and-forget, so each target method catches its own exceptions
        // and sets StatusText. The row parameter is null-checked inside each method.
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        DeleteStrategyCommand = new DelegateCommand<StrategyPnLRow>(async (row) => await DeleteStrategyAsync(row!));
        ClosePositionCommand = new DelegateCommand<StrategyPnLRow>(async (row) => await ClosePositionAsync(row!));
        ViewChartCommand = new DelegateCommand<StrategyPnLRow>(async (row) => await ViewChartAsync(row!));

        // The initial load is not awaited, so the constructor returns before any rows exist.
        _ = RefreshAsync();

        // The first tick comes 30 seconds after construction. A tick that lands while a refresh is
        // running is dropped by the IsLoading guard.
        _autoRefreshTimer = new Timer(async _ => await RefreshAsync(silent: true),
            null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public async Task RefreshAsync(bool silent = false)
    {
        // A concurrent call returns at once instead of queuing. This also means a refresh
        // requested after a delete or close can be skipped if another refresh is still in
        // progress.
        if (IsLoading) return;
        IsLoading = true;
        if (!silent) StatusText = "正在计算策略盈亏...";

        try
        {
            var strategies = await _savedStrategyService.GetAllWithLegsAsync();
            var rows = new List<StrategyPnLRow>();

            foreach (var strategy in strategies)
            {
                if (strategy.Status == "CLOSED") continue;
                // Strategies are computed one after another, and each call also updates that
                // strategy's snapshot and cumulative attribution.
                var row = await CalculateRowAsync(strategy);
                if (row != null) rows.Add(row);
            }

            // Rows is bound to the UI, so it is cleared and refilled on the dispatcher thread,
            // even when the refresh started from the timer.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var savedId = SelectedRowId;
                Rows.Clear();
                // Rows are ordered by the size of their P&L, so a row at -500 sorts above one at
                // +200.
                foreach (var row in rows.OrderByDescending(r => Math.Abs(r.TotalPnL))) Rows.Add(row);

                // The previous selection is kept only if a row with that Id still exists;
                // otherwise it is cleared.
                if (savedId.HasValue)
                    SelectedRowId = Rows.Any(r => r.Id == savedId.Value) ? savedId.Value : null;

                UpdateTotalPnL();
                StatusText = $"已加载 {rows.Count} 个策略";
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Refresh error: " + ex.Message);
            if (!silent) StatusText = $"刷新失败: {ex.Message}";
        }
        finally
        {
            // Resetting in finally ensures a failed refresh does not block every later refresh.
            IsLoading = false;
        }
    }

    private void UpdateTotalPnL()
    {
        // The row totals are doubles, so they are summed as double and converted to decimal.
        TotalPnL = (decimal)Rows.Sum(r => r.TotalPnL);
        RaisePropertyChanged(nameof(TotalPnLText));
        RaisePropertyChanged(nameof(TotalPnLColor));
    }

    private async Task DeleteStrategyAsync(StrategyPnLRow row)
    {
        if (row == null) return;
        var result = MessageBox.Show($"确定要删除策略「{row.Name}」吗？\n此操作不可恢复！",
            "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // After a successful delete, a silent refresh runs; any failure leaves the rows
            // unchanged and puts the error message in StatusText.
            await _savedStrategyService.DeleteAsync(row.Id);
            StatusText = $"已删除策略「{row.Name}」";
            await RefreshAsync(silent: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Delete error: {ex.Message}");
            StatusText = $"删除失败: {ex.Message}";
        }
    }

    private async Task ClosePositionAsync(StrategyPnLRow row)
    {
        if (row == null) return;
        var result = MessageBox.Show($"确定对策略「{row.Name}」进行平仓操作吗？\n平仓将释放占用资金并按现价结算已实现盈亏。",
            "确认平仓", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // 使用经纪商服务进行平仓结算
            var closeResult = await _brokerService.SettleStrategyCloseAsync(row.Id, "manual");

            // The format has separate sections for positive, negative and zero values, so 1234.5
            // renders as "+1,234.50". The zero section is never used because this branch requires
            // a non-zero value.
            StatusText = closeResult.RealizedPnL != 0
                ? $"已平仓策略「{row.Name}」 已实现盈亏 {closeResult.RealizedPnL:+#,##0.00;-#,##0.00;0.00}，释放占用 {closeResult.ReleasedFund:N2}"
                : $"已平仓策略「{row.Name}」";
            await RefreshAsync(silent: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Close error: {ex.Message}");
            StatusText = $"平仓失败: {ex.Message}";
        }
    }

    private async Task ViewChartAsync(StrategyPnLRow row)
    {
        // A row with no legs opens no chart.
        if (row == null || row.Legs.Count == 0) return;

        try
        {
            var strategy = await _savedStrategyService.GetByIdAsync(row.Id);
            if (strategy == null) return;

            // The value 100 is used whenever no positive underlying price can be found.
            double underlyingPrice = 100;
            if (row.Legs.Count > 0)
            {
                var leg = row.Legs[0];
                // A futures leg is priced from its own symbol. An option leg is priced from the
                // futures symbol built as ExchangeId.UnderlyingSymbol, for example "X.y" from
                // ExchangeId "X" and UnderlyingSymbol "y".
                if (leg.OptionType == 'F')
                {
                    var price = await _dataService.GetLatestFuturesPriceAsync(leg.Symbol);
                    if (price.HasValue) underlyingPrice = (double)price.Value;
                }
                else
                {
                    var futureSymbol = $"{leg.ExchangeId}.{leg.UnderlyingSymbol}";
                    var price = await _dataService.GetLatestFuturesPriceAsync(futureSymbol);
                    if (price.HasValue) underlyingPrice = (double)price.Value;
                }
            }
            if (underlyingPrice <= 0) underlyingPrice = 100;

            // The chart legs come from the freshly loaded strategy, not from the cached row, and
            // are copied field by field into StrategyLeg.
            var strategyLegs = strategy.Legs.Select(l => new StrategyLeg
            {
                Symbol = l.Symbol,
                ExchangeId = l.ExchangeId,
                UnderlyingSymbol = l.UnderlyingSymbol,
                InstrumentName = l.InstrumentName,
                OptionType = l.OptionType,
                StrikePrice = l.StrikePrice,
                ExpiryDate = l.ExpiryDate,
                Quantity = l.Quantity,
                Direction = l.Direction,
                EntryPrice = l.EntryPrice,
                Multiplier = l.Multiplier
            }).ToList();

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The chart is owned by the currently active window, falling back to the main
                // window.
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
                StrategyPnLChartWindow.Show(owner, strategy.Name, strategyLegs, underlyingPrice, DateTime.Now);
            });


        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"ViewChart error: {ex.Message}");
            StatusText = $"打开盈亏曲线失败: {ex.Message}";
        }
    }

    private async Task<StrategyPnLRow?> CalculateRowAsync(SavedStrategy strategy)
    {
        // A strategy with no legs yields null and is left out of Rows.
        if (strategy.Legs.Count == 0) return null;

        var row = new StrategyPnLRow
        {
            Id = strategy.Id,
            Name = strategy.Name,
            ExchangeId = strategy.ExchangeId,
            ProductId = strategy.ProductId,
            ContractMonth = strategy.ContractMonth,
            Legs = strategy.Legs
        };

        double totalPnL = 0;
        double portfolioDelta = 0;
        double portfolioGamma = 0;
        double portfolioTheta = 0;
        double portfolioVega = 0;
        double portfolioRho = 0;
        double underlyingPrice = 0;

        var legRows = new List<StrategyLegPnLRow>();

        // Calculate snapshot changes
        var hasPrev = _previousSnapshots.TryGetValue(strategy.Id, out var prev);
        // With no snapshot, the previous P&L and underlying price are zero, so the first refresh
        // attributes nothing and leaves the whole P&L unexplained.
        double pnlPrev = hasPrev ? prev!.TotalPnL : 0;
        var prevUp = prev?.UnderlyingPrice ?? 0;

        foreach (var savedLeg in strategy.Legs)
        {
            var mult = savedLeg.Multiplier;
            // A saved multiplier of 1 or less is treated as unknown and looked up by symbol. A
            // lookup failure or a result of 1 or less keeps the saved value.
            if (mult <= 1 && !string.IsNullOrEmpty(savedLeg.Symbol))
            {
                try
                {
                    var mm = await _dataService.GetOptionMultiplierAsync(savedLeg.Symbol);
                    if (mm > 1) mult = (double)mm;
                }
                catch { }
            }

            var qty = savedLeg.Quantity;
            // Any direction other than "BUY" is treated as short.
            var dir = savedLeg.Direction == "BUY" ? 1.0 : -1.0;
            var entryPrice = (double)savedLeg.EntryPrice;
            // The current price starts at the entry price, so a leg with no quote contributes zero
            // P&L.
            var currentPrice = entryPrice;

            if (savedLeg.OptionType == 'F')
            {
                var fp = await _dataService.GetLatestFuturesPriceAsync(savedLeg.Symbol);
                // underlyingPrice is shared across legs. A futures leg always overwrites it, while
                // an option leg fetches it only if it is still unset, so leg order decides which
                // price is used.
                if (fp.HasValue) { currentPrice = (double)fp.Value; underlyingPrice = currentPrice; }
            }
            else
            {
                var optionQuote = await _dataService.GetLatestOptionQuoteAsync(savedLeg.Symbol);
                if (optionQuote != null && optionQuote.LastPrice.HasValue) currentPrice = (double)optionQuote.LastPrice.Value;
                if (underlyingPrice <= 0 && !string.IsNullOrEmpty(savedLeg.UnderlyingSymbol))
                {
                    var futureSymbol = $"{savedLeg.ExchangeId}.{savedLeg.UnderlyingSymbol}";
                    var underlyingFuturesPrice = await _dataService.GetLatestFuturesPriceAsync(futureSymbol);
                    if (underlyingFuturesPrice.HasValue) underlyingPrice = (double)underlyingFuturesPrice.Value;
                }
            }

            // For example, buying 2 at 100 with the price now 110 and a multiplier of 10 gives
            // (110 - 100) × 10 × 2 × 1 = 200.
            var legPnL = (currentPrice - entryPrice) * mult * qty * dir;
            totalPnL += legPnL;

            // Calculate option Greeks using Black model
            var S = underlyingPrice > 0 ? underlyingPrice : entryPrice;
            var K = (double)savedLeg.StrikePrice;
            // T is measured in years and floored at 0.01. For example, an expiry 73 days away
            // gives 0.2, and a leg without an expiry date uses 0.25.
            var T = savedLeg.ExpiryDate.HasValue
                ? Math.Max((savedLeg.ExpiryDate.Value - DateTime.Now).TotalDays / 365.0, 0.01)
                : 0.25;
            double r = 0.02; // risk-free rate
            double legDelta = 0, legGamma = 0, legTheta = 0, legVega = 0, legRho = 0;

            if (savedLeg.OptionType != 'F')
            {
                var legType = savedLeg.OptionType == 'C' ? "c" : "p";
                // A constant volatility is used instead of an implied one, which is why vega and
                // rho are later given zero actual attribution.
                var sigma = 0.2;
                var (d, g, th, v, rh) = OptionPricingService.BlackGreeks(legType, S, K, T, r, sigma);
                // Each Greek is scaled by multiplier, quantity and direction sign, so short legs
                // add negative exposure.
                legDelta = d * mult * qty * dir;
                legGamma = g * mult * qty * dir;
                legTheta = th * mult * qty * dir;
                legVega = v * mult * qty * dir;
                legRho = rh * mult * qty * dir;

                portfolioDelta += legDelta;
                portfolioGamma += legGamma;
                portfolioTheta += legTheta;
                portfolioVega += legVega;
                portfolioRho += legRho;
            }
            else
            {
                // Futures exposure: Delta = 1 * qty * dir
                legDelta = 1 * mult * qty * dir;
                portfolioDelta += legDelta;
            }

            var legDisplayName = BuildLegDisplayName(savedLeg);
            // The value 100 is used as a fallback spot for the scenario attribution when no
            // underlying price was found.
            var us = underlyingPrice > 0 ? underlyingPrice : 100.0;
            // The scenario fields model a 1% underlying move, theta times one, and vega and rho
            // each scaled by 0.01. For example, a delta of 50 at spot 4000 gives 50 × 40 = 2000.
            var legRow = new StrategyLegPnLRow
            {
                LegName = legDisplayName,
                Symbol = savedLeg.Symbol,
                Direction = savedLeg.Direction,
                OptionType = savedLeg.OptionType,
                Quantity = savedLeg.Quantity,
                EntryPrice = entryPrice,
                CurrentPrice = currentPrice,
                TotalPnL = legPnL,
                DeltaExposure = legDelta,
                GammaExposure = legGamma,
                ThetaExposure = legTheta,
                VegaExposure = legVega,
                RhoExposure = legRho,
                DeltaPnL = legDelta * us * 0.01,
                GammaPnL = 0.5 * legGamma * Math.Pow(us * 0.01, 2),
                ThetaPnL = legTheta * 1.0,
                VegaPnL = legVega * 0.01,
                RhoPnL = legRho * 0.01
            };
            legRows.Add(legRow);
        }

        row.LegRows = legRows;
        row.TotalPnL = totalPnL;
        row.DeltaExposure = portfolioDelta;
        row.GammaExposure = portfolioGamma;
        row.ThetaExposure = portfolioTheta;
        row.VegaExposure = portfolioVega;
        row.RhoExposure = portfolioRho;

        // Portfolio-level PnL attribution
        var spot = underlyingPrice > 0 ? underlyingPrice : 100.0;
        row.DeltaPnL = portfolioDelta * spot * 0.01;
        row.GammaPnL = 0.5 * portfolioGamma * Math.Pow(spot * 0.01, 2);
        row.ThetaPnL = portfolioTheta * 1.0;
        row.VegaPnL = portfolioVega * 0.01;
        row.RhoPnL = portfolioRho * 0.01;

        // Actual PnL attribution: based on actual market changes
        var dS = spot - (prevUp > 0 ? prevUp : spot);
        // dT is in days since the last snapshot and is zero on the first refresh.
        var dT = hasPrev && prev!.Timestamp != default
            ? (DateTime.Now - prev!.Timestamp).TotalDays : 0.0;
        var dPnL = totalPnL - pnlPrev;

        row.UnderlyingChange = dS;
        row.TimeElapsedDays = dT;
        row.PnLChange = dPnL;

        // Actual attribution uses the real price move dS, not the 1% scenario. Gamma contributes
        // half of gamma times dS squared.
        row.ActualDeltaPnL = portfolioDelta * dS;
        row.ActualGammaPnL = 0.5 * portfolioGamma * dS * dS;
        row.ActualThetaPnL = portfolioTheta * dT;
        row.ActualVegaPnL = 0;
        row.ActualRhoPnL = 0;
        row.ExplainedPnL = row.ActualDeltaPnL + row.ActualGammaPnL + row.ActualThetaPnL;
        // Whatever delta, gamma and theta do not explain, including all vega and rate effects,
        // ends up in UnexplainedPnL.
        row.UnexplainedPnL = dPnL - row.ExplainedPnL;

        foreach (var leg in legRows)
        {
            // Legs get the same actual attribution from the strategy-wide dS and dT, but they have
            // no explained or unexplained totals.
            leg.ActualDeltaPnL = leg.DeltaExposure * dS;
            leg.ActualGammaPnL = 0.5 * leg.GammaExposure * dS * dS;
            leg.ActualThetaPnL = leg.ThetaExposure * dT;
            leg.ActualVegaPnL = 0;
            leg.ActualRhoPnL = 0;
        }

        // Cumulative attribution
        if (!_cumulativeAttributions.TryGetValue(strategy.Id, out var cumAttr))
        {
            cumAttr = new CumAttribution();
            _cumulativeAttributions[strategy.Id] = cumAttr;
        }
        cumAttr.Delta += row.ActualDeltaPnL;
        cumAttr.Gamma += row.ActualGammaPnL;
        cumAttr.Theta += row.ActualThetaPnL;
        cumAttr.Vega += row.ActualVegaPnL;
        cumAttr.Rho += row.ActualRhoPnL;
        row.CumDeltaPnL = cumAttr.Delta;
        row.CumGammaPnL = cumAttr.Gamma;
        row.CumThetaPnL = cumAttr.Theta;
        row.CumVegaPnL = cumAttr.Vega;
        row.CumRhoPnL = cumAttr.Rho;

        // Store snapshot for next calculation
        _previousSnapshots[strategy.Id] = new PnLSnapshot
        {
            UnderlyingPrice = underlyingPrice,
            TotalPnL = totalPnL,
            Timestamp = DateTime.Now
        };

        return row;
    }

    /// <summary>
    /// Only the text after the first dot is kept, so "A.B" becomes "B" and "A.B.C" also becomes
    /// "B". It then appends a buy or sell label and the quantity.
    /// </summary>
    private static string BuildLegDisplayName(SavedStrategyLeg leg)
    {
        var instName = leg.Symbol;
        if (instName.Contains('.'))
        {
            var parts = instName.Split('.');
            instName = parts[1];
        }
        var dirText = leg.Direction == "BUY" ? "买入" : "卖出";
        return $"{instName} {dirText}×{leg.Quantity}";
    }

    public void Dispose()
    {
        // A timer callback that is already running may still finish its refresh after this.
        _autoRefreshTimer?.Dispose();
        _autoRefreshTimer = null;
    }

    #region Snapshot tracking

    private class PnLSnapshot
    {
        public double UnderlyingPrice { get; set; }
        public double TotalPnL { get; set; }
        public DateTime Timestamp { get; set; }
    }

    private class CumAttribution
    {
        public double Delta { get; set; }
        public double Gamma { get; set; }
        public double Theta { get; set; }
        public double Vega { get; set; }
        public double Rho { get; set; }
    }

    #endregion
}

/*
 * Loads and shows everything about one stock, and manages its watchlist flag and price alerts.
 * LoadAsync first normalises the code and clears every list. It then fetches the name, the
 * watchlist state and the alerts, then 60 daily bars, from which it computes MA5/10/20, RSI, the
 * signals and the valuation text, and finally the financial reports. _loadedCode fixes the code
 * that the watchlist and alert commands act on. _loadVersion lets a newer load discard an older
 * load's bars and reports. Every alert change goes through RunAsync, which reloads the alert list
 * afterwards.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Module.Shared.Navigation;

namespace Futures.Module.Stock.ViewModels;

/// <summary>
/// One stock: its daily bars with MA/RSI, the technical signals and valuation, the latest financial
/// reports, the watchlist flag and its price alerts. The code arrives with StockList's
/// NavigateTo("StockDetail", TsCode) through ApplyNavigationParameter, or is typed in and loaded.
/// </summary>
public class StockDetailViewModel : BindableBase, INavigationParameterReceiver
{
    /// <summary>
    /// Number of daily bars requested from the market service on each load.
    /// </summary>
    private const int DailyDays = 60;

    private readonly IStockService _stockService;
    private readonly IStockMarketService _marketService;
    private readonly IStockWatchlistService _watchlistService;
    private readonly IStockPriceAlertService _alertService;
    private static readonly ILogger _logger = LogManager.CreateLogger("StockDetail");

    /// <summary>The code whose data is on screen; actions apply to it, not to the text box.</summary>
    private string _loadedCode = "";
    /// <summary>
    /// Increased by each LoadAsync. After an await, a load that finds it changed stops writing, so
    /// only the latest load fills in bars and financials.
    /// </summary>
    private int _loadVersion;

    private string _tsCode = "";
    public string TsCode { get => _tsCode; set => SetProperty(ref _tsCode, value); }

    private string _stockName = "";
    public string StockName { get => _stockName; set => SetProperty(ref _stockName, value); }

    private bool _isInWatchlist;
    public bool IsInWatchlist { get => _isInWatchlist; set => SetProperty(ref _isInWatchlist, value); }

    private string _valuationText = "";
    public string ValuationText { get => _valuationText; set => SetProperty(ref _valuationText, value); }

    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public ObservableCollection<StockDailyRow> DailyRows { get; } = new();
    public ObservableCollection<string> Signals { get; } = new();
    public ObservableCollection<StockFinancial> Financials { get; } = new();
    public ObservableCollection<StockPriceAlert> Alerts { get; } = new();

    /// <summary>
    /// Direction strings stored on new alerts; AlertDirection starts as the first of them.
    /// </summary>
    public List<string> AlertDirections { get; } = new() { "above", "below" };
    private string _alertDirection = "above";
    public string AlertDirection { get => _alertDirection; set => SetProperty(ref _alertDirection, value); }
    private decimal _alertPrice;
    public decimal AlertPrice { get => _alertPrice; set => SetProperty(ref _alertPrice, value); }

    public DelegateCommand LoadCommand { get; }
    public DelegateCommand ToggleWatchlistCommand { get; }
    public DelegateCommand AddAlertCommand { get; }
    public DelegateCommand<StockPriceAlert> DeleteAlertCommand { get; }
    public DelegateCommand<StockPriceAlert> ToggleAlertCommand { get; }

    public StockDetailViewModel(IStockService stockService, IStockMarketService marketService,
        IStockWatchlistService watchlistService, IStockPriceAlertService alertService)
    {
        _stockService = stockService;
        _marketService = marketService;
        _watchlistService = watchlistService;
        _alertService = alertService;
        // Reads the text box; LoadAsync trims and upper-cases it, so " x.sh " loads "X.SH".
        LoadCommand = new DelegateCommand(async () => await LoadAsync(TsCode));
        ToggleWatchlistCommand = new DelegateCommand(async () => await ToggleWatchlistAsync());
        AddAlertCommand = new DelegateCommand(async () => await AddAlertAsync());
        DeleteAlertCommand = new DelegateCommand<StockPriceAlert>(async a => await RunAsync(() => _alertService.DeleteAlertAsync(a.Id)));
        // The toggle sends the opposite of the state the alert row shows.
        ToggleAlertCommand = new DelegateCommand<StockPriceAlert>(async a => await RunAsync(() => _alertService.SetEnabledAsync(a.Id, !a.IsEnabled)));
    }

    /// <summary>StockList passes the stock's TsCode.</summary>
    public void ApplyNavigationParameter(object parameter)
    {
        // Anything other than a non-blank string is ignored, and the page stays as it is.
        if (parameter is not string code || string.IsNullOrWhiteSpace(code)) return;
        TsCode = code;
        // Not awaited: LoadAsync shows its errors in StatusText.
        _ = LoadAsync(code);
    }

    private async Task LoadAsync(string code)
    {
        code = code.Trim().ToUpperInvariant();
        if (code.Length == 0) return;
        // Set before any await, so watchlist and alert actions target this code while it loads,
        // and also if the load fails.
        _loadedCode = code;
        var version = ++_loadVersion;
        IsLoading = true; StatusText = $"正在加载 {code}...";
        // Cleared at once so the previous stock's data never shows beside the new code.
        DailyRows.Clear(); Signals.Clear(); Financials.Clear(); Alerts.Clear();
        ValuationText = "";
        try
        {
            var stocks = await _stockService.GetAllStocksAsync();
            // The name comes from the full stock list by exact TsCode match; an unknown code
            // leaves it empty.
            StockName = stocks.FirstOrDefault(s => s.TsCode == code)?.Name ?? "";
            IsInWatchlist = await _watchlistService.IsInWatchlistAsync(code);
            await ReloadAlertsAsync();

            // Bars come oldest first, so the indicator arrays line up with them by index.
            var bars = await _marketService.GetStockDailyAsync(code, DailyDays);
            // Bars and reports may come from Tushare slowly; a load started meanwhile owns the page.
            if (version != _loadVersion) return;
            var closes = bars.Select(b => (double)b.Close).ToList();
            var (ma5, ma10, ma20) = StockIndicatorCalculator.MovingAverages(closes);
            var rsi = StockIndicatorCalculator.RSI(closes);
            // Rows are added newest first, so the top row is the latest day. Index i ties each bar
            // to its indicator values.
            for (int i = bars.Count - 1; i >= 0; i--)
                DailyRows.Add(new StockDailyRow(bars[i], ma5[i], ma10[i], ma20[i], rsi[i]));
            foreach (var s in StockIndicatorCalculator.DetectSignals(closes)) Signals.Add(s);
            var latest = bars.LastOrDefault();
            // Uses PE TTM and PB of the newest bar; with no bars, both are passed as null.
            ValuationText = StockIndicatorCalculator.JudgeValuation(latest?.PeTtm, latest?.Pb);

            var financials = await _marketService.GetFinancialAsync(code);
            // Second check, because a newer load may have started while the reports were being
            // fetched.
            if (version != _loadVersion) return;
            foreach (var f in financials) Financials.Add(f);
            // For example, "X.SH name | 日线 60 条" when the service returns all 60 bars.
            StatusText = $"{code} {StockName} | 日线 {bars.Count} 条";
        }
        catch (Exception ex) { _logger.LogError(ex, "Load error: " + ex.Message); StatusText = "加载失败: " + ex.Message; }
        finally { IsLoading = false; }
    }

    private async Task ReloadAlertsAsync()
    {
        // Uses _loadedCode rather than TsCode, so editing the text box does not change which
        // alerts are shown.
        var alerts = await _alertService.GetAlertsAsync(_loadedCode);
        Alerts.Clear();
        foreach (var a in alerts) Alerts.Add(a);
    }

    private async Task ToggleWatchlistAsync()
    {
        // Nothing has been loaded yet, so there is no code to act on.
        if (_loadedCode.Length == 0) return;
        try
        {
            if (IsInWatchlist) await _watchlistService.RemoveAsync(_loadedCode);
            else await _watchlistService.AddAsync(_loadedCode, StockName);
            // Reads the state back from the service instead of flipping the flag, so the view
            // shows what was stored.
            IsInWatchlist = await _watchlistService.IsInWatchlistAsync(_loadedCode);
        }
        catch (Exception ex) { _logger.LogError(ex, "Watchlist error: " + ex.Message); StatusText = "自选操作失败: " + ex.Message; }
    }

    private async Task AddAlertAsync()
    {
        // With no loaded stock or a price of zero or below, nothing is added and no message is
        // shown.
        if (_loadedCode.Length == 0 || AlertPrice <= 0) return;
        await RunAsync(() => _alertService.AddAlertAsync(new StockPriceAlert
        {
            TsCode = _loadedCode, Name = StockName, Direction = AlertDirection, ThresholdPrice = AlertPrice
        }));
    }

    /// <summary>Runs one alert change and shows the stock's alerts again.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // The reload runs only if the change succeeded; after a failure the list keeps its old
        // entries.
        try { await action(); await ReloadAlertsAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Alert error: " + ex.Message); StatusText = "预警操作失败: " + ex.Message; }
    }
}

/// <summary>One daily bar with its indicators; null where the window is not full yet.</summary>
public class StockDailyRow
{
    /// <summary>
    /// Each NaN becomes null; every other value is kept as it is.
    /// </summary>
    public StockDailyRow(StockDailyRecord bar, double ma5, double ma10, double ma20, double rsi)
    {
        Bar = bar;
        Ma5 = double.IsNaN(ma5) ? null : ma5;
        Ma10 = double.IsNaN(ma10) ? null : ma10;
        Ma20 = double.IsNaN(ma20) ? null : ma20;
        Rsi = double.IsNaN(rsi) ? null : rsi;
    }

    public StockDailyRecord Bar { get; }
    public double? Ma5 { get; }
    public double? Ma10 { get; }
    public double? Ma20 { get; }
    public double? Rsi { get; }
}

/*
 * Backs a filterable stock list: all stocks and the watchlist codes load once at construction, and
 * every change to exchange, market, watchlist or search text rebuilds the bound Stocks collection
 * from the cached full list. The watchlist is read again each time the view is navigated to, and a
 * chosen row opens the detail view by its code. A value of "全部" turns a filter off.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Logging;
using Futures.Module.Shared.Navigation;
using Prism.Navigation.Regions;

namespace Futures.Module.Stock.ViewModels;

public class StockListViewModel : BindableBase, INavigationAware
{
    private readonly IStockService _stockService;
    private readonly IStockWatchlistService _watchlistService;
    private readonly INavigationService _nav;
    private static readonly ILogger _logger = LogManager.CreateLogger("StockList");

    /// <summary>
    /// Full unfiltered result of the last successful load; filters never change it, they only read
    /// it.
    /// </summary>
    private List<StockInfo> _allStocks = new();
    private HashSet<string> _watchlistCodes = new();

    public ObservableCollection<StockInfo> Stocks { get; } = new();
    public List<string> Exchanges { get; } = new() { "全部", "SSE", "SZSE", "BSE" };
    public List<string> Markets { get; } = new() { "全部", "主板", "创业板", "科创板", "CDR" };
    public List<string> WatchlistOptions { get; } = new() { "全部", "★ 自选" };

    private string _selectedExchange = "全部";
    public string SelectedExchange { get => _selectedExchange; set { if (SetProperty(ref _selectedExchange, value)) ApplyFilters(); } }
    private string _selectedMarket = "全部";
    public string SelectedMarket { get => _selectedMarket; set { if (SetProperty(ref _selectedMarket, value)) ApplyFilters(); } }
    private string _watchlistFilter = "全部";
    public string WatchlistFilter { get => _watchlistFilter; set { if (SetProperty(ref _watchlistFilter, value)) ApplyFilters(); } }

    private string _searchText = "";
    public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) ApplyFilters(); } }

    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public DelegateCommand<StockInfo> OpenDetailCommand { get; }

    public StockListViewModel(IStockService stockService, IStockWatchlistService watchlistService, INavigationService nav)
    {
        _stockService = stockService;
        _watchlistService = watchlistService;
        _nav = nav;
        OpenDetailCommand = new DelegateCommand<StockInfo>(OpenDetail);
        // Started without awaiting. LoadAsync catches its own errors, so none are lost here.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsLoading = true; StatusText = "正在加载股票列表...";
        try
        {
            // If this throws, the watchlist refresh and filtering are skipped, so Stocks stays
            // empty and the status shows the error.
            _allStocks = await _stockService.GetAllStocksAsync();
            await RefreshWatchlistAsync();
        }
        catch (Exception ex) { _logger.LogError(ex, "Load error: " + ex.Message); StatusText = "加载失败: " + ex.Message; }
        finally { IsLoading = false; }
    }

    private async Task RefreshWatchlistAsync()
    {
        // If loading fails, the previous set of codes stays in place and the list is filtered
        // again with it.
        try { var items = await _watchlistService.GetAllAsync(); _watchlistCodes = items.Select(w => w.TsCode).ToHashSet(); ApplyFilters(); }
        catch (Exception ex) { _logger.LogError(ex, "Watchlist load error: " + ex.Message); ApplyFilters(); StatusText += " | 自选加载失败: " + ex.Message; }
    }

    private void ApplyFilters()
    {
        var query = _allStocks.AsEnumerable();

        // Filters stack as successive Where clauses. For example, "SSE" plus the watchlist option
        // keeps only SSE stocks whose TsCode is in the watchlist set.
        if (_selectedExchange != "全部") query = query.Where(s => s.Exchange == _selectedExchange);
        if (_selectedMarket != "全部") query = query.Where(s => s.Market == _selectedMarket);
        if (_watchlistFilter == "★ 自选") query = query.Where(s => _watchlistCodes.Contains(s.TsCode));

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // The keyword is trimmed and upper-cased, then matched with case-sensitive Contains.
            // For example, " 600 " becomes "600" and matches any code, name or symbol containing
            // it.
            var kw = _searchText.Trim().ToUpper();
            query = query.Where(s => s.TsCode.Contains(kw) || s.Name.Contains(kw) || s.Symbol.Contains(kw));
        }

        var list = query.OrderBy(s => s.TsCode).ToList();
        // Cleared and refilled in place, because the property has no setter and the view stays
        // bound to this one instance.
        Stocks.Clear();
        foreach (var s in list) Stocks.Add(s);
        StatusText = $"共 {_allStocks.Count} 只股票 | 筛选后 {list.Count} 只";
    }

    private void OpenDetail(StockInfo stock)
    {
        if (stock == null) return;
        _nav.NavigateTo("StockDetail", stock.TsCode);
    }

    /// <summary>
    /// The fetch is not awaited; the watchlist filter uses the old codes until it completes.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext) => _ = RefreshWatchlistAsync();
    /// <summary>
    /// Returning true lets the region reuse this instance, so the loaded stock list is kept.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }
}

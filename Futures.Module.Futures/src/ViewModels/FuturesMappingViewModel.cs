/*
 * Lists futures products across all exchanges and shows the dominant-contract mapping history of
 * the selected product. LoadProductsAsync builds a qualified code for each product and stores it
 * in _productTsCodes, then fills Products and auto-selects the first product. That selection, and
 * RefreshCommand, go through LoadMappingsAsync, which reads the stored code and loads that
 * product's mapping records.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Module.Shared.Models;

namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 期货主力合约映射视图模型 — 浏览 CTP 映射数据。
/// </summary>
public class FuturesMappingViewModel : BindableBase
{
    private readonly IFuturesMappingPersistenceService _persistence;
    private readonly IFuturesDataService _dataService;
    /// <summary>
    /// ProductId to qualified code, such as "DCE.m". Keys use the default case-sensitive comparer,
    /// and a ProductId seen on several exchanges keeps the last exchange's code.
    /// </summary>
    private readonly Dictionary<string, string> _productTsCodes = new();

    private ProductDisplayItem? _selectedProduct;
    private bool _isLoading;
    private string _statusText = "就绪";

    private static readonly ILogger _logger = LogManager.CreateLogger("FuturesMapping");

    private static readonly Dictionary<string, string> ExchangePrefixes = new()
    {
        ["DCE"] = "DCE.", ["CZCE"] = "CZCE.", ["SHFE"] = "SHFE.",
        ["CFFEX"] = "CFFEX.", ["INE"] = "INE.", ["GFEX"] = "GFEX.",
    };

    public ObservableCollection<ProductDisplayItem> Products { get; } = [];
    public ObservableCollection<FuturesMappingRecord> Mappings { get; } = [];

    public ProductDisplayItem? SelectedProduct
    {
        get => _selectedProduct;
        set { if (SetProperty(ref _selectedProduct, value)) LoadMappingsAsync(); }
    }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    public DelegateCommand RefreshCommand { get; }

    public FuturesMappingViewModel(IFuturesMappingPersistenceService persistence, IFuturesDataService dataService)
    {
        _persistence = persistence;
        _dataService = dataService;
        RefreshCommand = new DelegateCommand(async () => await LoadMappingsAsync());
        LoadProductsAsync();
    }

    private async Task LoadProductsAsync()
    {
        try
        {
            var exchanges = await _dataService.GetExchangesAsync();
            var allProducts = new List<ProductDisplayItem>();
            foreach (var exch in exchanges)
            {
                // The fallback builds the same upper-cased "ID." form for any exchange missing
                // from the table.
                var prefix = ExchangePrefixes.GetValueOrDefault(exch.ExchangeId.ToUpperInvariant(), exch.ExchangeId.ToUpperInvariant() + ".");
                var products = await _dataService.GetFuturesProductsByExchangeAsync(exch.ExchangeId);
                foreach (var p in products)
                {
                    var upperProduct = exch.ExchangeId.Equals("CZCE", StringComparison.OrdinalIgnoreCase)
                        || exch.ExchangeId.Equals("CFFEX", StringComparison.OrdinalIgnoreCase);
                    // CZCE and CFFEX codes are upper-cased and all others lower-cased. Example:
                    // DCE product "M" becomes "DCE.m", and CZCE product "sr" becomes "CZCE.SR".
                    var exchangeCode = upperProduct ? p.ProductId.ToUpperInvariant() : p.ProductId.ToLowerInvariant();
                    var tsCode = prefix + exchangeCode;

                    allProducts.Add(new ProductDisplayItem
                    {
                        ProductId = p.ProductId,
                        DisplayName = ProductChineseName.GetDisplayLabel(p.ProductId),
                        ExchangeId = exch.ExchangeId,
                    });
                    _productTsCodes[p.ProductId] = tsCode;
                }
            }

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Products.Clear();
                // Sorting by qualified code groups the products by exchange prefix, then by code
                // within each exchange.
                foreach (var p in allProducts.OrderBy(x => _productTsCodes.GetValueOrDefault(x.ProductId, x.ProductId)))
                    Products.Add(p);
                // Auto-selection goes through the setter, so it also triggers the first mapping
                // load; an existing selection is kept on reload.
                if (SelectedProduct == null && Products.Count > 0)
                    SelectedProduct = Products[0];
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadProducts error: " + ex.Message);
            StatusText = "加载品种失败: " + ex.Message;
        }
    }

    private async Task LoadMappingsAsync()
    {
        // The selection is read once, so a change during the await does not alter which code was
        // requested.
        var product = _selectedProduct;
        if (product is null) return;

        var tsCode = _productTsCodes.GetValueOrDefault(product.ProductId);
        // Products without a stored code are ignored silently, and IsLoading and StatusText are
        // left as they were.
        if (string.IsNullOrEmpty(tsCode)) return;

        IsLoading = true;
        StatusText = $"正在加载 {product.DisplayName} 的主力合约映射...";

        try
        {
            var mappings = await _persistence.GetHistoryAsync(tsCode, null, null);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Mappings.Clear();
                // Newest trade date first.
                foreach (var m in mappings.OrderByDescending(x => x.TradeDate))
                    Mappings.Add(m);
                StatusText = $"{_selectedProduct.DisplayName}: {Mappings.Count} 条记录";
            });
        }
        catch (Exception ex)
        {
            StatusText = "加载失败: " + ex.Message;
            _logger.LogError(ex, "Load error: " + ex.Message);
        }
        finally { IsLoading = false; }
    }
}

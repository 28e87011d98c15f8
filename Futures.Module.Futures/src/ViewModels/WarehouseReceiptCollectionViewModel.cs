/*
 * Shows the warehouse receipt signal and daily history for one selected product. Choosing a
 * product in ProductOptions starts LoadAsync, which fetches the signal and the history, then fills
 * SignalText and Records with the newest day first. Refresh reloads the same product. Loads can
 * overlap, so each load checks that its product is still the selected one before it writes
 * anything.
 */
using System.Collections.ObjectModel;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 仓单页视图模型：选中品种的仓单压力信号与逐日仓单历史（按日汇总，近 5 年）。
/// </summary>
public class WarehouseReceiptCollectionViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("WarehouseReceiptVM");
    private readonly IWarehouseReceiptService _service;

    public WarehouseReceiptCollectionViewModel(IWarehouseReceiptService service)
    {
        _service = service;
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        // The options are ordered by exchange first and then by product id, so products of one
        // exchange sit together.
        foreach (var id in ProductChineseName.GetAllProductIds()
            .OrderBy(x => ProductChineseName.GetExchangeSortOrder(x))
            .ThenBy(x => x))
            ProductOptions.Add(new ProductOptionItem { ProductId = id, DisplayLabel = ProductChineseName.GetExchangeShortLabel(id) });
    }

    public ObservableCollection<ProductOptionItem> ProductOptions { get; } = new();

    private ProductOptionItem? _selectedProductItem;
    public ProductOptionItem? SelectedProductItem
    {
        get => _selectedProductItem;
        // Only a real change starts a load; picking the same product again does not reload.
        set { if (SetProperty(ref _selectedProductItem, value)) _ = LoadAsync(); }
    }

    /// <summary>逐日汇总记录，最新在前。</summary>
    public ObservableCollection<WarehouseReceiptRecord> Records { get; } = new();

    private string _signalText = "";
    public string SignalText { get => _signalText; set => SetProperty(ref _signalText, value); }

    private string _statusText = "请选择品种";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public DelegateCommand RefreshCommand { get; }

    private async Task LoadAsync()
    {
        var productId = SelectedProductItem?.ProductId;
        // With nothing selected, or an empty id, the load does nothing and the status keeps its
        // current text.
        if (string.IsNullOrEmpty(productId)) return;
        try
        {
            IsLoading = true;
            StatusText = $"正在加载 {productId} 仓单...";
            var signal = await _service.GetSignalAsync(productId);
            var history = await _service.GetHistoryAsync(productId);
            // A product picked while this one loaded has its own load; only the latest one shows.
            if (productId != SelectedProductItem?.ProductId) return;
            SignalText = signal.Note;
            Records.Clear();
            // Sorted here, newest first, whatever order the service returns.
            foreach (var r in history.OrderByDescending(r => r.TradeDate))
                Records.Add(r);
            StatusText = $"{productId.ToUpperInvariant()} 近 5 年共 {Records.Count} 个交易日仓单数据";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Load error: {Error}", ex.Message);
            StatusText = "加载失败: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}

/*
 * Backs an editable grid of per-product trading parameters. Each ProductParamItem writes edits
 * straight into its wrapped ProductParam, and saving sends a fresh copy from ToModel to
 * IProductParamService. The view model keeps every loaded row in _allItems and rebuilds the bound
 * Items collection from it whenever the search text changes. Adds and deletes therefore have to
 * update _allItems and then either Items or the filter. Loading starts from the constructor
 * without being awaited, and sync, reset and refresh report their outcome through StatusText.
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
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 编辑项 — 绑定 DataGrid 的单行
/// </summary>
public class ProductParamItem : BindableBase
{
    /// <summary>
    /// The wrapped model is shared: each setter below changes it at once, before any save, and the
    /// edit stays visible in the grid until the next reload.
    /// </summary>
    private readonly ProductParam _source;
    /// <summary>
    /// True for a row created by AddNew until a save succeeds; OnSaveItem uses it to add the row to
    /// the master list only once.
    /// </summary>
    private bool _isNew;

    public ProductParamItem(ProductParam source, bool isNew = false)
    {
        _source = source;
        _isNew = isNew;
    }

    public string ProductId
    {
        get => _source.ProductId;
        set { _source.ProductId = value; RaisePropertyChanged(); }
    }

    public string ProductName
    {
        get => _source.ProductName;
        set { _source.ProductName = value; RaisePropertyChanged(); }
    }

    public string Exchange
    {
        get => _source.Exchange;
        set { _source.Exchange = value; RaisePropertyChanged(); }
    }

    public int Multiplier
    {
        get => _source.Multiplier;
        set { _source.Multiplier = value; RaisePropertyChanged(); }
    }

    public decimal TickSize
    {
        get => _source.TickSize;
        set { _source.TickSize = value; RaisePropertyChanged(); }
    }

    public decimal MarginRate
    {
        get => _source.MarginRate;
        set { _source.MarginRate = value; RaisePropertyChanged(); }
    }

    public string FeeType
    {
        get => _source.FeeType;
        set { _source.FeeType = value; RaisePropertyChanged(); }
    }

    public decimal FeeRate
    {
        get => _source.FeeRate;
        set { _source.FeeRate = value; RaisePropertyChanged(); }
    }

    public decimal FeeFixed
    {
        get => _source.FeeFixed;
        set { _source.FeeFixed = value; RaisePropertyChanged(); }
    }

    public decimal FeeMin
    {
        get => _source.FeeMin;
        set { _source.FeeMin = value; RaisePropertyChanged(); }
    }

    public bool IsNew
    {
        get => _isNew;
        set => SetProperty(ref _isNew, value);
    }

    /// <summary>
    /// Builds a separate ProductParam from the current values, so the service receives a copy
    /// rather than the wrapped instance.
    /// </summary>
    public ProductParam ToModel() => new()
    {
        ProductId = ProductId,
        ProductName = ProductName,
        Exchange = Exchange,
        Multiplier = Multiplier,
        TickSize = TickSize,
        MarginRate = MarginRate,
        FeeType = FeeType,
        FeeRate = FeeRate,
        FeeFixed = FeeFixed,
        FeeMin = FeeMin,
    };
}

/// <summary>
/// 品种参数维护 ViewModel
/// </summary>
public class ProductParamViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("ProductParamVM");

    private readonly IProductParamService _productParamService;
    private readonly IContractParamSyncService? _contractParamSyncService;
    private bool _isLoading;
    private bool _isSyncing;

    /// <summary>
    /// Items holds only the rows matching SearchText and is cleared and refilled by ApplyFilter;
    /// _allItems is the full set the filter reads from.
    /// </summary>
    public ObservableCollection<ProductParamItem> Items { get; } = [];
    private List<ProductParamItem> _allItems = [];

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Filtering reruns only when the text actually changes, because SetProperty returns
            // false for an equal value.
            if (SetProperty(ref _searchText, value))
                ApplyFilter();
        }
    }
    private string _searchText = "";

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }
    private string _statusText = "";

    /// <summary>Tushare 同步日期</summary>
    public DateTime SyncDate
    {
        get => _syncDate;
        set => SetProperty(ref _syncDate, value);
    }
    private DateTime _syncDate = DateTime.Today;

    /// <summary>是否正在同步</summary>
    public bool IsSyncing
    {
        get => _isSyncing;
        set
        {
            // Re-evaluates the sync command's CanExecute, which is !IsSyncing, so the command is
            // disabled while a sync runs.
            if (SetProperty(ref _isSyncing, value))
                SyncFromTushareCommand.RaiseCanExecuteChanged();
        }
    }

    // ── Commands ──────────────────────────────────────────────
    public DelegateCommand<ProductParamItem> SaveItemCommand { get; }
    public DelegateCommand<ProductParamItem> DeleteItemCommand { get; }
    public DelegateCommand AddNewCommand { get; }
    public DelegateCommand ResetToDefaultsCommand { get; }
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand SyncFromTushareCommand { get; }

    public ProductParamViewModel(
        IProductParamService productParamService,
        IContractParamSyncService? contractParamSyncService = null)
    {
        _productParamService = productParamService;
        _contractParamSyncService = contractParamSyncService;

        // These async lambdas are not awaited by the command. The handlers other than OnAddNew
        // catch exceptions from service calls and report them through StatusText.
        SaveItemCommand = new DelegateCommand<ProductParamItem>(async item => await OnSaveItem(item));
        DeleteItemCommand = new DelegateCommand<ProductParamItem>(async item => await OnDeleteItem(item));
        AddNewCommand = new DelegateCommand(OnAddNew);
        ResetToDefaultsCommand = new DelegateCommand(async () => await OnResetToDefaults());
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        SyncFromTushareCommand = new DelegateCommand(
            async () => await OnSyncFromTushare(),
            () => !IsSyncing);

        // Starts the initial load without waiting; Items stays empty until it finishes, and its
        // errors are caught inside LoadAsync.
        _ = LoadAsync();
    }

    // ── 加载/保存 ────────────────────────────────────────────

    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            StatusText = "加载中...";
            // Each load replaces _allItems with fresh wrappers, discarding unsaved edits and
            // unsaved new rows, then reapplies the current filter.
            var all = await _productParamService.GetAllAsync();
            _allItems = all.Select(p => new ProductParamItem(p)).ToList();
            ApplyFilter();
            StatusText = $"共 {_allItems.Count} 个品种";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Load error: {Msg}", ex.Message);
            StatusText = $"加载失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── Tushare 同步 ──────────────────────────────────────────

    private async Task OnSyncFromTushare()
    {
        // The sync service is an optional constructor argument; without it the command only
        // reports that it is unavailable.
        if (_contractParamSyncService == null)
        {
            StatusText = "⚠️ 同步服务不可用（IContractParamSyncService 未注册）";
            return;
        }

        try
        {
            IsSyncing = true;
            StatusText = $"🔄 正在从 Tushare fut_settle 同步合约参数（{SyncDate:yyyy-MM-dd}）...";

            var result = await _contractParamSyncService.SyncFromTushareAsync(DateOnly.FromDateTime(SyncDate));

            // One entry per exchange, separated by two spaces. It shows the saved count when that
            // is above 0, for example "DCE:35"; otherwise it shows 0, with a no-data note when
            // that exchange reported NoData rows.
            var summary = string.Join("  ", result.Exchanges.Select(e =>
                e.Saved > 0 ? $"{e.ExchangeId}:{e.Saved}"
                : e.NoData > 0 ? $"{e.ExchangeId}:0(该日无费率/保证金数据)"
                : $"{e.ExchangeId}:0"));
            StatusText = $"✅ 同步完成 {result.TradeDate:yyyy-MM-dd} — 入库 {result.Saved}/{result.TotalRows} 行 | 跳过手工行 {result.SkippedManual} | 无效行 {result.SkippedInvalid} | {summary}";
            _logger.LogWarning("Tushare sync: {Total} rows, saved {Saved}, manual-skipped {Skipped}",
                result.TotalRows, result.Saved, result.SkippedManual);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sync error: {Msg}", ex.Message);
            StatusText = $"❌ 同步失败: {ex.Message}";
        }
        finally
        {
            IsSyncing = false;
            SyncFromTushareCommand.RaiseCanExecuteChanged();
        }
    }

    private void ApplyFilter()
    {
        Items.Clear();
        // A blank search shows every row. Otherwise a row matches when its id, name or exchange
        // contains the text ignoring case, so "rb" matches "RB".
        foreach (var item in string.IsNullOrWhiteSpace(SearchText)
            ? _allItems
            : _allItems.Where(i =>
                i.ProductId.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                i.ProductName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                i.Exchange.Contains(SearchText, StringComparison.OrdinalIgnoreCase)))
        {
            Items.Add(item);
        }
    }

    private async Task OnSaveItem(ProductParamItem? item)
    {
        if (item == null) return;
        try
        {
            await _productParamService.SaveAsync(item.ToModel());
            // The flag and list change only after the service call returns, so a failed save
            // leaves IsNew set. Rows from OnAddNew are already in _allItems, and the Contains
            // check keeps them from being added twice.
            if (item.IsNew)
            {
                item.IsNew = false;
                if (!_allItems.Contains(item))
                    _allItems.Add(item);
            }
            StatusText = $"✅ 已保存: {item.ProductId} ({item.ProductName})";
            _logger.LogInformation("Saved: {Id}", item.ProductId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Save error: {Msg}", ex.Message);
            StatusText = $"❌ 保存失败: {ex.Message}";
        }
    }

    private async Task OnDeleteItem(ProductParamItem? item)
    {
        // A row with a blank id, such as a new unsaved one, is ignored here and stays in the grid.
        if (item == null || string.IsNullOrWhiteSpace(item.ProductId)) return;
        try
        {
            await _productParamService.DeleteAsync(item.ProductId);
            // The row is removed from both lists only after the service delete succeeds.
            _allItems.Remove(item);
            Items.Remove(item);
            StatusText = $"🗑 已删除: {item.ProductId}";
            _logger.LogInformation("Deleted: {Id}", item.ProductId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete error: {Msg}", ex.Message);
            StatusText = $"❌ 删除失败: {ex.Message}";
        }
    }

    private void OnAddNew()
    {
        // A new row starts with multiplier and tick size 1, margin rate 0.12 and fee type "rate";
        // its id, name and exchange start empty.
        var newItem = new ProductParamItem(new ProductParam
        {
            ProductId = "",
            ProductName = "",
            Exchange = "",
            Multiplier = 1,
            TickSize = 1,
            MarginRate = 0.12m,
            FeeType = "rate",
        }, isNew: true);

        // With a filter active the row is not put into Items directly. Clearing SearchText reruns
        // ApplyFilter, which lists the row first because it is first in _allItems.
        _allItems.Insert(0, newItem);
        if (string.IsNullOrWhiteSpace(SearchText))
            Items.Insert(0, newItem);
        else
        {
            SearchText = "";
        }
        StatusText = "✏️ 输入新品种信息后点击 💾 保存";
    }

    private async Task OnResetToDefaults()
    {
        // The confirmation runs before the try block, and any answer other than Yes ends the
        // command with no status change.
        var confirm = MessageBox.Show(
            "确定要将品种参数重置为系统默认值吗？\n自定义添加的品种将被删除。",
            "重置确认", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            StatusText = "重置中...";
            var defaults = ProductParamService.GetDefaultProductParams();
            // Products not among the defaults (the custom ones) are deleted, then the defaults saved.
            var defaultIds = defaults.Select(d => d.ProductId).ToHashSet();
            foreach (var p in await _productParamService.GetAllAsync())
                if (!defaultIds.Contains(p.ProductId))
                    await _productParamService.DeleteAsync(p.ProductId);
            await _productParamService.SaveBatchAsync(defaults);
            // LoadAsync sets its own status and clears IsLoading; the next line then replaces that
            // status with the reset summary.
            await LoadAsync();
            StatusText = $"🔄 已重置为默认值（{defaults.Count} 个品种）";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reset error: {Msg}", ex.Message);
            StatusText = $"❌ 重置失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}

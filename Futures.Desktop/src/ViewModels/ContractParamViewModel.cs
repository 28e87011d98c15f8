/*
 * Shows contract parameters as editable grid rows backed by a contract-parameter service.
 * ContractParamItem wraps one ContractParam and writes each property change straight into it while
 * raising change notifications. The view model keeps every loaded row in _allItems and shows the
 * subset matching SearchText in Items; both hold the same row instances. Edits stay in memory
 * until SaveItemCommand sends that one row to the service. Deleting calls the service by
 * ContractId, and adding inserts a blank "manual" row marked IsNew at the top.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 合约参数编辑行 — 支持编辑 + 新建模式
/// </summary>
public class ContractParamItem : BindableBase
{
    /// <summary>
    /// The wrapped model object itself is mutated by the setters below; ToModel copies its current
    /// values into a fresh ContractParam for saving.
    /// </summary>
    private readonly ContractParam _source;
    private bool _isNew;

    public ContractParamItem(ContractParam source, bool isNew = false)
    {
        _source = source;
        _isNew = isNew;
    }

    public string ContractId
    {
        get => _source.ContractId;
        set { _source.ContractId = value; RaisePropertyChanged(); }
    }

    public string ProductId
    {
        get => _source.ProductId;
        set { _source.ProductId = value; RaisePropertyChanged(); }
    }

    public string ContractName
    {
        get => _source.ContractName;
        set { _source.ContractName = value; RaisePropertyChanged(); }
    }

    public int? Multiplier
    {
        get => _source.Multiplier;
        set { _source.Multiplier = value; RaisePropertyChanged(); }
    }

    public decimal? MarginRate
    {
        get => _source.MarginRate;
        set { _source.MarginRate = value; RaisePropertyChanged(); }
    }

    public string? FeeType
    {
        get => _source.FeeType;
        set { _source.FeeType = value; RaisePropertyChanged(); }
    }

    /// <summary>DataGridComboBox 绑定。"" 视为无费率（null）</summary>
    public string FeeTypeDisplay
    {
        // Null and "" are both stored as null, so choosing the empty combo entry clears the fee
        // type.
        get => FeeType ?? "";
        set => FeeType = string.IsNullOrEmpty(value) ? null : value;
    }

    public decimal? FeeRate
    {
        get => _source.FeeRate;
        set { _source.FeeRate = value; RaisePropertyChanged(); }
    }

    public decimal? FeeFixed
    {
        get => _source.FeeFixed;
        set { _source.FeeFixed = value; RaisePropertyChanged(); }
    }

    public decimal? FeeMin
    {
        get => _source.FeeMin;
        set { _source.FeeMin = value; RaisePropertyChanged(); }
    }

    public DateTime? EffectiveFrom
    {
        get => _source.EffectiveFrom;
        set { _source.EffectiveFrom = value; RaisePropertyChanged(); }
    }

    public DateTime? EffectiveTo
    {
        get => _source.EffectiveTo;
        set { _source.EffectiveTo = value; RaisePropertyChanged(); }
    }

    public string Source
    {
        get => _source.Source;
        set { _source.Source = value; RaisePropertyChanged(); }
    }

    /// <summary>source=='exchange' 的行只读（保护交易所数据）</summary>
    public bool IsExchange => Source == "exchange";

    /// <summary>
    /// Set by OnAddNew and cleared by OnSaveItem after the first successful save.
    /// </summary>
    public bool IsNew { get => _isNew; set => SetProperty(ref _isNew, value); }

    /// <summary>从内部 source 转回纯 ContractParam 用于保存</summary>
    public ContractParam ToModel() => new()
    {
        ContractId = ContractId,
        ProductId = ProductId,
        ContractName = ContractName,
        Multiplier = Multiplier,
        MarginRate = MarginRate,
        FeeType = FeeType,
        FeeRate = FeeRate,
        FeeFixed = FeeFixed,
        FeeMin = FeeMin,
        EffectiveFrom = EffectiveFrom,
        EffectiveTo = EffectiveTo,
        Source = Source
    };
}

public class ContractParamViewModel : BindableBase
{
    private readonly IContractParamService _contractParamService;
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("ContractParamVM");

    /// <summary>
    /// Master list that filtering reads from; Items is rebuilt from it, so a row missing here
    /// vanishes at the next filter.
    /// </summary>
    private List<ContractParamItem> _allItems = new();
    private string _searchText = "";
    private bool _isLoading;
    private string _statusText = "";

    public string SearchText
    {
        get => _searchText;
        // ApplyFilter runs only when the text actually changes, because SetProperty returns false
        // for an equal value.
        set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
    }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    /// <summary>当前显示的（经搜索过滤）行集合</summary>
    public ObservableCollection<ContractParamItem> Items { get; } = new();

    public DelegateCommand<ContractParamItem> SaveItemCommand { get; }
    public DelegateCommand<ContractParamItem> DeleteItemCommand { get; }
    public DelegateCommand AddNewCommand { get; }
    public DelegateCommand RefreshCommand { get; }

    public ContractParamViewModel(IContractParamService contractParamService)
    {
        _contractParamService = contractParamService;

        SaveItemCommand = new DelegateCommand<ContractParamItem>(async item => await OnSaveItem(item));
        DeleteItemCommand = new DelegateCommand<ContractParamItem>(async item => await OnDeleteItem(item));
        AddNewCommand = new DelegateCommand(OnAddNew);
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());

        // Load is started without awaiting; LoadAsync catches its own exceptions and reports them
        // in StatusText.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            StatusText = "加载中...";
            var list = await _contractParamService.GetAllAsync();
            // The master list is replaced wholesale, so new rows not yet saved are dropped on
            // refresh.
            _allItems = list.Select(p => new ContractParamItem(p)).ToList();
            ApplyFilter();
            StatusText = $"共 {_allItems.Count} 个合约覆盖（manual 手工行不会被 Tushare 同步覆盖）";
        }
        catch (Exception ex)
        {
            _logger!.LogError(ex, $"Load error: {ex.Message}");
            StatusText = $"加载失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Items is cleared and refilled in _allItems order; a row matches when ContractId, ProductId
    /// or ContractName contains the text ignoring case, e.g. "EG" matches "DCE.eg2609".
    /// </summary>
    private void ApplyFilter()
    {
        Items.Clear();
        var filtered = string.IsNullOrWhiteSpace(SearchText)
            ? _allItems
            : _allItems.Where(i =>
                i.ContractId.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                i.ProductId.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                i.ContractName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var i in filtered) Items.Add(i);
    }

    private async Task OnSaveItem(ContractParamItem? item)
    {
        if (item == null) return;
        try
        {
            await _contractParamService.SaveAsync(item.ToModel());
            // Only a first save of a new row needs this; OnAddNew already put the row in
            // _allItems, so the Contains check stops a second copy being added.
            if (item.IsNew)
            {
                item.IsNew = false;
                if (!_allItems.Contains(item)) _allItems.Add(item);
            }
            StatusText = $"✅ 已保存: {item.ContractId} ({item.ContractName})";
            _logger!.LogInformation($"Saved: {item.ContractId}");
        }
        catch (Exception ex)
        {
            _logger!.LogError(ex, $"Save error: {ex.Message}");
            StatusText = $"❌ 保存失败: {ex.Message}";
        }
    }

    private async Task OnDeleteItem(ContractParamItem? item)
    {
        // Rows without a ContractId, such as blank new rows, are left in both lists and the
        // service is not called.
        if (item == null || string.IsNullOrWhiteSpace(item.ContractId)) return;
        try
        {
            await _contractParamService.DeleteAsync(item.ContractId);
            // Rows leave the lists only after the service call returns; if it throws, both lists
            // keep the row.
            _allItems.Remove(item);
            Items.Remove(item);
            StatusText = $"🗑 已删除: {item.ContractId}";
            _logger!.LogInformation($"Deleted: {item.ContractId}");
        }
        catch (Exception ex)
        {
            _logger!.LogError(ex, $"Delete error: {ex.Message}");
            StatusText = $"❌ 删除失败: {ex.Message}";
        }
    }

    private void OnAddNew()
    {
        // Empty strings rather than nulls let the search filter call Contains on these fields;
        // Source "manual" keeps IsExchange false so the row is editable.
        var newItem = new ContractParamItem(new ContractParam
        {
            ContractId = "",
            ProductId = "",
            ContractName = "",
            Source = "manual"
        }, isNew: true);

        // The row goes into the master list first so the filter rebuild triggered by clearing
        // SearchText already includes it at position 0.
        _allItems.Insert(0, newItem);
        if (string.IsNullOrWhiteSpace(SearchText))
            Items.Insert(0, newItem);
        else
        {
            // 与搜索不冲突：清空搜索让新行可见（重新过滤时已包含新行）
            SearchText = "";
        }

        StatusText = "✏️ 输入合约代码（如 DCE.eg2609）后点击 💾 保存；留空字段表示沿用品种默认";
    }
}

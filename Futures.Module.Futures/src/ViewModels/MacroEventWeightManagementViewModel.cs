/*
 * Manages macro-event weights per product through IProductMacroWeightService, with listing, text
 * search, adding, editing and deleting. The constructor wires the commands, builds the product
 * choices, and starts a load. Each load replaces AllWeights with a list sorted by event title,
 * then product id. ApplyFilter then derives FilteredWeights and the count text from that list and
 * SearchText. Edits work on a detached copy held in EditingItem, and every successful save or
 * delete reloads the whole list from the service. IsEditing decides whether the save and cancel
 * commands can run.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Module.Futures.ViewModels;

public class MacroEventWeightManagementViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("MacroEventWeightMgmt");
    private readonly IProductMacroWeightService _weightService;

    public MacroEventWeightManagementViewModel(IProductMacroWeightService weightService)
    {
        _weightService = weightService;
        // DelegateCommand does not await the lambda, so errors must be handled inside LoadAsync,
        // which catches them and reports them in StatusText.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        AddCommand = new DelegateCommand(OnAdd);
        EditCommand = new DelegateCommand<ProductMacroWeight>(OnEdit);
        // ObservesProperty re-evaluates CanExecute whenever IsEditing changes, so Save and Cancel
        // are enabled only while the editor is open.
        SaveEditCommand = new DelegateCommand(async () => await OnSaveEditAsync(), () => IsEditing).ObservesProperty(() => IsEditing);
        CancelEditCommand = new DelegateCommand(OnCancelEdit, () => IsEditing).ObservesProperty(() => IsEditing);
        DeleteCommand = new DelegateCommand<ProductMacroWeight>(async w => await OnDeleteAsync(w));
        ClearSearchCommand = new DelegateCommand(() => { SearchText = ""; });

        // Choices are grouped by exchange sort order, then ordered by product id within each
        // exchange.
        foreach (var pid in ProductChineseName.GetAllProductIds()
            .OrderBy(x => ProductChineseName.GetExchangeSortOrder(x))
            .ThenBy(x => x))
        {
            ProductOptions.Add(new WeightProductOption
            {
                ProductId = pid,
                DisplayLabel = ProductChineseName.GetExchangeShortLabel(pid)
            });
        }

        // The load is started without awaiting, so the constructor returns with empty lists and
        // the data arrives later.
        LoadAsync();
    }

    #region Properties

    public ObservableCollection<ProductMacroWeight> AllWeights
    {
        get => _allWeights;
        set => SetProperty(ref _allWeights, value);
    }
    public ObservableCollection<ProductMacroWeight> FilteredWeights
    {
        get => _filteredWeights;
        set => SetProperty(ref _filteredWeights, value);
    }
    public string SearchText
    {
        get => _searchText;
        // The filter is reapplied only when the text actually changes.
        set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
    }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public string WeightCountText { get => _weightCountText; set => SetProperty(ref _weightCountText, value); }
    // Product options for ComboBox
    public ObservableCollection<WeightProductOption> ProductOptions { get; } = new();

    // Editor
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }
    public bool IsAdding { get => _isAdding; set => SetProperty(ref _isAdding, value); }
    public ProductMacroWeight? EditingItem { get => _editingItem; set => SetProperty(ref _editingItem, value); }
    public WeightProductOption? SelectedProductForEdit
    {
        get => _selectedProductForEdit;
        set
        {
            if (SetProperty(ref _selectedProductForEdit, value))
            {
                // Picking a product writes its id straight into the edited copy. A null selection
                // leaves ProductId as it was.
                if (EditingItem is not null && value is not null)
                    EditingItem.ProductId = value.ProductId;
            }
        }
    }

    #endregion

    #region Commands

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand AddCommand { get; }
    public DelegateCommand<ProductMacroWeight> EditCommand { get; }
    public DelegateCommand SaveEditCommand { get; }
    public DelegateCommand CancelEditCommand { get; }
    public DelegateCommand<ProductMacroWeight> DeleteCommand { get; }
    public DelegateCommand ClearSearchCommand { get; }

    #endregion

    #region Private

    private async Task LoadAsync()
    {
        try
        {
            StatusText = "加载中...";
            var list = await _weightService.GetAllAsync();
            // Assigning a new collection raises a change notification, so bound views rebind to
            // the fresh list.
            AllWeights = new ObservableCollection<ProductMacroWeight>(list.OrderBy(w => w.EventTitle).ThenBy(w => w.ProductId));
            ApplyFilter();
            StatusText = $"已加载 {AllWeights.Count} 条权重";
        }
        catch (Exception ex)
        {
            StatusText = $"加载失败: {ex.Message}";
            _logger.LogError(ex, "Load error: {Error}", ex);
        }
    }

    private void ApplyFilter()
    {
        // Blank or whitespace search reuses the AllWeights instance itself. Otherwise a new
        // collection holds the items whose title, product id or non-empty note contains the text,
        // ignoring case; "ab" matches a title "AB Index".
        var filtered = string.IsNullOrWhiteSpace(SearchText)
            ? AllWeights
            : new ObservableCollection<ProductMacroWeight>(
                AllWeights.Where(w =>
                    w.EventTitle.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    w.ProductId.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(w.Note) &&
                     w.Note.Contains(SearchText, StringComparison.OrdinalIgnoreCase))));
        FilteredWeights = filtered;
        // Shows shown versus total, for example "3 / 10 条".
        WeightCountText = $"{FilteredWeights.Count} / {AllWeights.Count} 条";
    }

    private void OnAdd()
    {
        // A new item starts with weight 0.5, direction 0 and active, and it has no Id until the
        // service saves it.
        EditingItem = new ProductMacroWeight
        {
            EventTitle = "",
            ProductId = "",
            Direction = 0,
            Weight = 0.5,
            Note = "",
            IsActive = true
        };
        // Clearing the selection leaves no product preselected, and the null value does not touch
        // EditingItem.ProductId.
        SelectedProductForEdit = null;
        IsAdding = true;
        IsEditing = true;
    }

    private void OnEdit(ProductMacroWeight item)
    {
        if (item is null) return;
        // The editor works on a copy, so the listed item is unchanged until a save and reload, and
        // cancelling simply drops the copy.
        EditingItem = new ProductMacroWeight
        {
            Id = item.Id,
            EventTitle = item.EventTitle,
            ProductId = item.ProductId,
            Direction = item.Direction,
            Weight = item.Weight,
            Note = item.Note,
            IsActive = item.IsActive
        };
        // If the item's product id is not among the options, the selection stays null.
        SelectedProductForEdit = ProductOptions.FirstOrDefault(p => p.ProductId == item.ProductId);
        IsAdding = false;
        IsEditing = true;
    }

    private async Task OnSaveEditAsync()
    {
        if (EditingItem is null) return;
        try
        {
            StatusText = "保存中...";
            await _weightService.SaveAsync(EditingItem);
            IsEditing = false;
            // IsAdding is still set from OnAdd or OnEdit here, which picks between the added and
            // saved messages.
            StatusText = IsAdding ? "✅ 已添加" : "✅ 已保存";
            // LoadAsync writes its own loading and loaded status, which replaces the message above
            // once the reload finishes.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // On failure IsEditing stays true, so the editor keeps its values for another attempt.
            StatusText = $"保存失败: {ex.Message}";
            _logger.LogError(ex, "Save error: {Error}", ex);
        }
    }

    private void OnCancelEdit()
    {
        IsEditing = false;
        EditingItem = null;
        SelectedProductForEdit = null;
    }

    private async Task OnDeleteAsync(ProductMacroWeight item)
    {
        // Items without an Id have never been stored, so there is nothing to delete.
        if (item is null || string.IsNullOrEmpty(item.Id)) return;
        try
        {
            await _weightService.DeleteAsync(item.Id);
            StatusText = $"已删除: {item.EventTitle} / {item.ProductId}";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // A failed delete is reported only in StatusText, and the list is not reloaded.
            StatusText = $"删除失败: {ex.Message}";
        }
    }

    /// <summary>
    /// The backing lists start empty, so ApplyFilter and the count text work before the first load
    /// completes.
    /// </summary>
    private ObservableCollection<ProductMacroWeight> _allWeights = new();
    private ObservableCollection<ProductMacroWeight> _filteredWeights = new();
    private string _searchText = "";
    private string _statusText = "就绪";
    private string _weightCountText = "";
    private bool _isEditing;
    private bool _isAdding;
    private ProductMacroWeight? _editingItem;
    private WeightProductOption? _selectedProductForEdit;

    #endregion
}

/// <summary>
/// 产品选项（显示文字 + 品种ID绑定）
/// </summary>
public class WeightProductOption
{
    /// <summary>品种唯一标识</summary>
    public string ProductId { get; set; } = "";

    /// <summary>显示文字</summary>
    public string DisplayLabel { get; set; } = "";

    /// <summary>
    /// Returning DisplayLabel lets a ComboBox with no display member path show the label.
    /// </summary>
    public override string ToString() => DisplayLabel;
}

/// <summary>
/// 通用产品选项
/// </summary>
public class ProductOptionItem
{
    public string ProductId { get; set; } = "";
    public string DisplayLabel { get; set; } = "";
    /// <summary>
    /// Has the same shape as WeightProductOption and displays its label the same way.
    /// </summary>
    public override string ToString() => DisplayLabel;
}

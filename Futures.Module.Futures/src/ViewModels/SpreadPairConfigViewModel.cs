/*
 * Backs an editing screen for arbitrage pair configurations. It loads every configuration from
 * ISpreadPairConfigService into Pairs, and it copies the selected one into the Edit* fields or
 * clears those fields for a new entry. SaveAsync, DeleteAsync, ToggleAsync and ClearDefaultsAsync
 * each call the service and then reload the list. IsAddingNew and SelectedPair together decide
 * whether SaveAsync adds a new record or updates the selected one.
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

/// <summary>
/// 套利配对配置 ViewModel
/// </summary>
public class SpreadPairConfigViewModel : BindableBase
{
    private readonly ISpreadPairConfigService _configService;

    // ====== 列表 ======

    public ObservableCollection<SpreadPairConfig> Pairs { get; } = [];

    private SpreadPairConfig? _selectedPair;
    public SpreadPairConfig? SelectedPair
    {
        get => _selectedPair;
        set
        {
            // Only a real change copies the pair into the form. Setting null clears
            // HasSelectedPair but leaves the Edit* fields as they were.
            if (SetProperty(ref _selectedPair, value))
            {
                HasSelectedPair = value != null;
                if (value != null)
                {
                    // Choosing an existing pair leaves add mode, so SaveAsync will update this
                    // object instead of adding a new one.
                    IsAddingNew = false;
                    EditProductId = value.ProductId;
                    EditPairProductId = value.PairProductId;
                    EditTsCodeA = value.TsCodeA;
                    EditTsCodeB = value.TsCodeB;
                    EditDisplayA = value.DisplayA;
                    EditDisplayB = value.DisplayB;
                    EditRemark = value.Remark;
                    EditIsActive = value.IsActive;
                }
            }
        }
    }

    private bool _hasSelectedPair;
    public bool HasSelectedPair
    {
        get => _hasSelectedPair;
        // IsEditing is computed from this property, so the view and SaveCommand's ObservesProperty
        // only hear about it through this extra notification.
        set { if (SetProperty(ref _hasSelectedPair, value)) RaisePropertyChanged(nameof(IsEditing)); }
    }

    // ====== 编辑表单 ======

    private string _editProductId = "";
    public string EditProductId
    {
        get => _editProductId;
        set => SetProperty(ref _editProductId, value);
    }

    private string _editPairProductId = "";
    public string EditPairProductId
    {
        get => _editPairProductId;
        set => SetProperty(ref _editPairProductId, value);
    }

    private string _editTsCodeA = "";
    public string EditTsCodeA
    {
        get => _editTsCodeA;
        set => SetProperty(ref _editTsCodeA, value);
    }

    private string _editTsCodeB = "";
    public string EditTsCodeB
    {
        get => _editTsCodeB;
        set => SetProperty(ref _editTsCodeB, value);
    }

    private string _editDisplayA = "";
    public string EditDisplayA
    {
        get => _editDisplayA;
        set => SetProperty(ref _editDisplayA, value);
    }

    private string _editDisplayB = "";
    public string EditDisplayB
    {
        get => _editDisplayB;
        set => SetProperty(ref _editDisplayB, value);
    }

    private string _editRemark = "";
    public string EditRemark
    {
        get => _editRemark;
        set => SetProperty(ref _editRemark, value);
    }

    /// <summary>
    /// Defaults to true, and ClearEditFields resets it to true, so new pairs start active unless
    /// the user unticks them.
    /// </summary>
    private bool _editIsActive = true;
    public bool EditIsActive
    {
        get => _editIsActive;
        set => SetProperty(ref _editIsActive, value);
    }

    // ====== 操作状态 ======

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private bool _isAddingNew;
    public bool IsAddingNew
    {
        get => _isAddingNew;
        set
        {
            // The form is wiped only on the switch into add mode. Leaving add mode keeps the
            // current field values.
            if (SetProperty(ref _isAddingNew, value))
            {
                RaisePropertyChanged(nameof(IsEditing));
                if (value)
                    ClearEditFields();
            }
        }
    }

    /// <summary>
    /// IsEditing depends on two properties; IsAddingNew and HasSelectedPair both raise a change for
    /// it.
    /// </summary>
    public bool IsEditing => IsAddingNew || HasSelectedPair;

    // ====== 命令 ======

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand AddNewCommand { get; }
    public DelegateCommand SaveCommand { get; }
    public DelegateCommand CancelEditCommand { get; }
    public DelegateCommand<SpreadPairConfig> DeleteCommand { get; }
    public DelegateCommand<SpreadPairConfig> ToggleActiveCommand { get; }
    public DelegateCommand ClearDefaultsCommand { get; }

    // ====== 构造 ======

    public SpreadPairConfigViewModel(ISpreadPairConfigService configService)
    {
        _configService = configService;

        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        AddNewCommand = new DelegateCommand(OnAddNew);
        // Save is enabled only while editing and when both product ids contain non-whitespace
        // text. The three ObservesProperty calls re-evaluate this whenever one of those properties
        // raises a change.
        SaveCommand = new DelegateCommand(async () => await SaveAsync(),
            () => IsEditing && !string.IsNullOrWhiteSpace(EditProductId) && !string.IsNullOrWhiteSpace(EditPairProductId))
            .ObservesProperty(() => IsEditing)
            .ObservesProperty(() => EditProductId)
            .ObservesProperty(() => EditPairProductId);
        CancelEditCommand = new DelegateCommand(OnCancelEdit);
        DeleteCommand = new DelegateCommand<SpreadPairConfig>(async p => await DeleteAsync(p));
        ToggleActiveCommand = new DelegateCommand<SpreadPairConfig>(async p => await ToggleAsync(p));
        ClearDefaultsCommand = new DelegateCommand(async () => await ClearDefaultsAsync());

        // The first load runs without being awaited. LoadAsync catches its own exceptions, so a
        // failure only shows in StatusText and the log.
        _ = LoadAsync();
    }

    // ====== 业务方法 ======

    private async Task LoadAsync()
    {
        try
        {
            var all = await _configService.GetAllAsync();
            // The collection is cleared and refilled rather than replaced, because Pairs is a
            // get-only property the view binds to once.
            Pairs.Clear();
            foreach (var c in all)
                Pairs.Add(c);
            StatusText = $"已加载 {Pairs.Count} 条配对配置";
        }
        catch (Exception ex)
        {
            StatusText = $"加载失败: {ex.Message}";
            _logger.LogError(ex, $"Load error: {ex}");
        }
    }

    private void OnAddNew()
    {
        // Setting add mode first clears the form. Nulling the selection afterwards does not copy
        // anything back, and IsEditing stays true through IsAddingNew.
        IsAddingNew = true;
        SelectedPair = null;
    }

    private void OnCancelEdit()
    {
        IsAddingNew = false;
        if (SelectedPair != null)
        {
            // SetProperty ignores assigning the same reference. Going through null forces the
            // setter to copy the stored values back into the form, which discards unsaved edits.
            var current = SelectedPair;
            SelectedPair = null;
            SelectedPair = current; // refresh
        }
        else
            ClearEditFields();
    }

    private void ClearEditFields()
    {
        EditProductId = "";
        EditPairProductId = "";
        EditTsCodeA = "";
        EditTsCodeB = "";
        EditDisplayA = "";
        EditDisplayB = "";
        EditRemark = "";
        EditIsActive = true;
    }

    private async Task SaveAsync()
    {
        try
        {
            if (IsAddingNew)
            {
                // Input is normalised before storing. Product ids are trimmed and lower-cased, and
                // display names are upper-cased, so " Rb " becomes "rb" for an id and "RB" for a
                // display name. Ts codes and the remark are only trimmed.
                var config = new SpreadPairConfig
                {
                    ProductId = EditProductId.Trim().ToLowerInvariant(),
                    PairProductId = EditPairProductId.Trim().ToLowerInvariant(),
                    TsCodeA = EditTsCodeA.Trim(),
                    TsCodeB = EditTsCodeB.Trim(),
                    DisplayA = EditDisplayA.Trim().ToUpperInvariant(),
                    DisplayB = EditDisplayB.Trim().ToUpperInvariant(),
                    Remark = EditRemark.Trim(),
                    IsActive = EditIsActive
                };
                await _configService.AddAsync(config);
                StatusText = $"已添加配对: {config.DisplayText}";
            }
            else if (SelectedPair != null)
            {
                // The edited values are written onto the selected object itself, and that same
                // instance is then passed to UpdateAsync.
                SelectedPair.ProductId = EditProductId.Trim().ToLowerInvariant();
                SelectedPair.PairProductId = EditPairProductId.Trim().ToLowerInvariant();
                SelectedPair.TsCodeA = EditTsCodeA.Trim();
                SelectedPair.TsCodeB = EditTsCodeB.Trim();
                SelectedPair.DisplayA = EditDisplayA.Trim().ToUpperInvariant();
                SelectedPair.DisplayB = EditDisplayB.Trim().ToUpperInvariant();
                SelectedPair.Remark = EditRemark.Trim();
                SelectedPair.IsActive = EditIsActive;
                await _configService.UpdateAsync(SelectedPair);
                StatusText = $"已更新配对: {SelectedPair.DisplayText}";
            }

            // Both paths leave add mode and reload, so the list reflects what the service now
            // holds.
            IsAddingNew = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"保存失败: {ex.Message}";
            _logger.LogError(ex, $"Save error: {ex}");
        }
    }

    private async Task DeleteAsync(SpreadPairConfig pair)
    {
        try
        {
            await _configService.DeleteAsync(pair.Id);
            // The selection is compared by Id, not by reference, so it is cleared even when the
            // list holds a different instance of the same record.
            if (SelectedPair?.Id == pair.Id) SelectedPair = null;
            StatusText = $"已删除配对: {pair.DisplayText}";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"删除失败: {ex.Message}";
        }
    }

    private async Task ToggleAsync(SpreadPairConfig pair)
    {
        try
        {
            await _configService.SetActiveAsync(pair.Id, !pair.IsActive);
            // The message reads pair.IsActive before the reload, so it holds the old state. A pair
            // that was active (true) is reported as disabled.
            StatusText = pair.IsActive ? $"已禁用: {pair.DisplayText}" : $"已启用: {pair.DisplayText}";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"操作失败: {ex.Message}";
        }
    }

    private async Task ClearDefaultsAsync()
    {
        try
        {
            var all = await _configService.GetAllAsync();
            // Only records whose Id begins with "default_" are removed. They are deleted one at a
            // time, so an exception partway leaves the earlier deletions in place.
            var defaults = all.Where(p => p.Id.StartsWith("default_")).ToList();
            foreach (var d in defaults)
                await _configService.DeleteAsync(d.Id);
            // The count is taken from the list gathered before deleting. The message says these
            // defaults can be rebuilt by refreshing.
            StatusText = $"已清除 {defaults.Count} 条默认配置，可通过刷新重建";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"清除失败: {ex.Message}";
        }
    }

    /// <summary>
    /// One static logger is shared by all instances. LoadAsync and SaveAsync log their failures,
    /// while the other operations only set StatusText.
    /// </summary>
    private static readonly ILogger _logger =
        global::Futures.Core.Logging.LogManager.CreateLogger("SpreadPairConfigVM");
}

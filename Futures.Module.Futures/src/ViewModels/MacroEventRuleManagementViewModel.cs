/*
 * Keeps every macro event rule in _allRules and shows the ones matching SearchText in
 * FilteredRules. Editing works on a separate EditingItem: a new entity for Add, or a field copy
 * for Edit. IsEditing and IsAdding decide whether Save creates or updates. Every change (save,
 * toggle, delete) goes through IMacroEventRuleService and then reloads the whole list, which
 * reapplies the current filter, so the list shows only what the service returns.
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
/// 宏观影响传导规则管理：列出、搜索、新增、编辑、启停、删除 macro_event_rules 中的规则。
/// 每次改动经 IMacroEventRuleService 落库后整表重载。
/// </summary>
public class MacroEventRuleManagementViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("MacroEventRuleMgmt");
    private readonly IMacroEventRuleService _ruleService;
    /// <summary>
    /// Replaced as a whole on each load; FilteredRules holds references to the same objects.
    /// </summary>
    private List<MacroEventRuleEntity> _allRules = new();

    public MacroEventRuleManagementViewModel(IMacroEventRuleService ruleService)
    {
        _ruleService = ruleService;
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        AddCommand = new DelegateCommand(OnAdd);
        EditCommand = new DelegateCommand<MacroEventRuleEntity>(OnEdit);
        // ObservesProperty re-evaluates can-execute whenever IsEditing changes, so Save and Cancel
        // are enabled only while editing.
        SaveEditCommand = new DelegateCommand(async () => await OnSaveEditAsync(), () => IsEditing).ObservesProperty(() => IsEditing);
        CancelEditCommand = new DelegateCommand(OnCancelEdit, () => IsEditing).ObservesProperty(() => IsEditing);
        ToggleActiveCommand = new DelegateCommand<MacroEventRuleEntity>(async r => await OnToggleActiveAsync(r));
        DeleteCommand = new DelegateCommand<MacroEventRuleEntity>(async r => await OnDeleteAsync(r));
        _ = LoadAsync();
    }

    public ObservableCollection<MacroEventRuleEntity> FilteredRules { get; } = new();

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // The filter runs on every change of the search text, with no delay.
        set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
    }

    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private string _ruleCountText = "";
    public string RuleCountText { get => _ruleCountText; set => SetProperty(ref _ruleCountText, value); }

    public string[] ImportanceOptions { get; } = { "高", "中", "低" };

    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

    private bool _isAdding;
    public bool IsAdding { get => _isAdding; set => SetProperty(ref _isAdding, value); }

    private MacroEventRuleEntity? _editingItem;
    public MacroEventRuleEntity? EditingItem { get => _editingItem; set => SetProperty(ref _editingItem, value); }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand AddCommand { get; }
    public DelegateCommand<MacroEventRuleEntity> EditCommand { get; }
    public DelegateCommand SaveEditCommand { get; }
    public DelegateCommand CancelEditCommand { get; }
    public DelegateCommand<MacroEventRuleEntity> ToggleActiveCommand { get; }
    public DelegateCommand<MacroEventRuleEntity> DeleteCommand { get; }

    private async Task LoadAsync()
    {
        try
        {
            StatusText = "加载中...";
            _allRules = await _ruleService.GetAllAsync();
            ApplyFilter();
            StatusText = $"已加载 {_allRules.Count} 条规则";
        }
        catch (Exception ex)
        {
            StatusText = $"加载失败: {ex.Message}";
            _logger.LogError(ex, "Load error: {Error}", ex);
        }
    }

    /// <summary>按标题、说明、影响提示或相关品种不区分大小写匹配。</summary>
    private void ApplyFilter()
    {
        // Surrounding spaces are ignored, and blank text matches every rule.
        var text = SearchText.Trim();
        FilteredRules.Clear();
        // RelevantProductsJson can be null, so it is matched as empty text. Title, Description and
        // ImpactHint are called directly.
        foreach (var r in _allRules.Where(r => text.Length == 0
                     || r.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
                     || r.Description.Contains(text, StringComparison.OrdinalIgnoreCase)
                     || r.ImpactHint.Contains(text, StringComparison.OrdinalIgnoreCase)
                     || (r.RelevantProductsJson ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)))
            FilteredRules.Add(r);
        // For example, 4 matches out of 30 rules shows "4 / 30 条".
        RuleCountText = $"{FilteredRules.Count} / {_allRules.Count} 条";
    }

    private void OnAdd()
    {
        // IsAdding is set before IsEditing, so Save is already in create mode when it becomes
        // enabled.
        EditingItem = new MacroEventRuleEntity();
        IsAdding = true;
        IsEditing = true;
    }

    /// <summary>编辑副本，列表中的规则在保存重载前保持不变。</summary>
    private void OnEdit(MacroEventRuleEntity? rule)
    {
        if (rule is null) return;
        // Copying every field means that Cancel just drops the copy, and the rule object in the
        // list is never changed by the form.
        EditingItem = new MacroEventRuleEntity
        {
            Id = rule.Id, Title = rule.Title, DayRule = rule.DayRule, Description = rule.Description,
            Importance = rule.Importance, ImpactHint = rule.ImpactHint, DataSource = rule.DataSource,
            RelevantProductsJson = rule.RelevantProductsJson, IsActive = rule.IsActive, CreatedAt = rule.CreatedAt
        };
        IsAdding = false;
        IsEditing = true;
    }

    private async Task OnSaveEditAsync()
    {
        if (EditingItem is null) return;
        try
        {
            // Create or update is chosen by IsAdding, which stays as it was set by Add or Edit
            // until the next one of those.
            if (IsAdding)
                await _ruleService.CreateAsync(EditingItem);
            else
                await _ruleService.UpdateAsync(EditingItem);
            IsEditing = false;
            EditingItem = null;
            // The reload sets its own status text; the success message below replaces it.
            await LoadAsync();
            StatusText = IsAdding ? "✅ 已添加" : "✅ 已保存";
        }
        catch (Exception ex)
        {
            StatusText = $"保存失败: {ex.Message}";
            _logger.LogError(ex, "Save error: {Error}", ex);
        }
    }

    private void OnCancelEdit()
    {
        IsEditing = false;
        EditingItem = null;
    }

    private async Task OnToggleActiveAsync(MacroEventRuleEntity? rule)
    {
        if (rule is null) return;
        try
        {
            await _ruleService.ToggleActiveAsync(rule.Id);
            await LoadAsync();
            // rule is the object from before the reload, so its IsActive is the state before the
            // toggle: a rule that was active reports "停用".
            StatusText = $"已{(rule.IsActive ? "停用" : "启用")}: {rule.Title}";
        }
        catch (Exception ex)
        {
            StatusText = $"切换失败: {ex.Message}";
        }
    }

    private async Task OnDeleteAsync(MacroEventRuleEntity? rule)
    {
        if (rule is null) return;
        try
        {
            await _ruleService.DeleteAsync(rule.Id);
            // The status uses the title of the object passed in, which is still readable after the
            // reload has dropped it from the list.
            await LoadAsync();
            StatusText = $"已删除: {rule.Title}";
        }
        catch (Exception ex)
        {
            StatusText = $"删除失败: {ex.Message}";
        }
    }
}

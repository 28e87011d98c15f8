/*
 * Lets a user inspect built-in strategies and create, edit, save, reset or delete custom variants
 * of them. The constructor builds the commands and then fills Strategies from FuturesStrategy.All
 * and FuturesStrategy.CustomVariants. Choosing a strategy copies its weights into this view
 * model's own properties, and the view edits those copies. OnSaveChanges writes them back onto a
 * custom strategy and persists through CustomStrategyStore.Save; built-in strategies are never
 * written to. Create and delete change CustomVariants under CustomVariantsLock, persist, and then
 * update Strategies and the selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Futures.Core.Data;
using Futures.Core.Models;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

public class StrategyWeightEditorViewModel : BindableBase
{
    private EditableStrategyItem? _selectedStrategy;
    private double _bullishWeight;
    private double _bearishWeight;
    private double _neutralWeight;
    private double _backwardationWeight;
    private double _contangoWeight;
    private double _receiptDecreaseWeight;
    private double _receiptIncreaseWeight;
    private double _rankingBullishWeight;
    private double _rankingBearishWeight;
    private double _spreadDeviationWeight;
    private double _seatBullishWeight;
    private double _seatBearishWeight;
    private double _macroWeight;
    private int _complexity = 1;
    private string _customName = "";
    private string _statusText = "就绪";

    public StrategyWeightEditorViewModel()
    {
        // The commands must exist before LoadStrategies runs, because setting SelectedStrategy
        // calls RaiseCanExecuteChanged on them and would throw on a null command.
        SaveChangesCommand = new DelegateCommand(OnSaveChanges, CanSaveChanges);
        CreateVariantCommand = new DelegateCommand(OnCreateVariant);
        // Delete is offered only for custom items.
        DeleteCustomCommand = new DelegateCommand(OnDeleteCustom, () => SelectedStrategy?.IsCustom == true);
        ResetToDefaultCommand = new DelegateCommand(OnResetToDefault, () => SelectedStrategy != null);
        LoadStrategies();
    }

    public ObservableCollection<EditableStrategyItem> Strategies { get; } = new();

    public EditableStrategyItem? SelectedStrategy
    {
        get => _selectedStrategy;
        set
        {
            // SetProperty returns false when the same item is set again, so re-selecting it does
            // not reload and unsaved edits in the fields survive.
            if (SetProperty(ref _selectedStrategy, value))
            {
                // A null selection returns early inside LoadSelectedStrategy, leaving the previous
                // weights in the fields.
                LoadSelectedStrategy(value);
                RaisePropertyChanged(nameof(IsCustomSelected));
                RaisePropertyChanged(nameof(IsBuiltinSelected));
                DeleteCustomCommand.RaiseCanExecuteChanged();
                SaveChangesCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public double BullishWeight { get => _bullishWeight; set => SetProperty(ref _bullishWeight, value); }
    public double BearishWeight { get => _bearishWeight; set => SetProperty(ref _bearishWeight, value); }
    public double NeutralWeight { get => _neutralWeight; set => SetProperty(ref _neutralWeight, value); }
    public double BackwardationWeight { get => _backwardationWeight; set => SetProperty(ref _backwardationWeight, value); }
    public double ContangoWeight { get => _contangoWeight; set => SetProperty(ref _contangoWeight, value); }
    public double ReceiptDecreaseWeight { get => _receiptDecreaseWeight; set => SetProperty(ref _receiptDecreaseWeight, value); }
    public double ReceiptIncreaseWeight { get => _receiptIncreaseWeight; set => SetProperty(ref _receiptIncreaseWeight, value); }
    public double RankingBullishWeight { get => _rankingBullishWeight; set => SetProperty(ref _rankingBullishWeight, value); }
    public double RankingBearishWeight { get => _rankingBearishWeight; set => SetProperty(ref _rankingBearishWeight, value); }
    public double SpreadDeviationWeight { get => _spreadDeviationWeight; set => SetProperty(ref _spreadDeviationWeight, value); }
    public double SeatBullishWeight { get => _seatBullishWeight; set => SetProperty(ref _seatBullishWeight, value); }
    public double SeatBearishWeight { get => _seatBearishWeight; set => SetProperty(ref _seatBearishWeight, value); }
    public double MacroWeight { get => _macroWeight; set => SetProperty(ref _macroWeight, value); }
    public int Complexity { get => _complexity; set => SetProperty(ref _complexity, value); }
    public string CustomName { get => _customName; set => SetProperty(ref _customName, value); }

    /// <summary>
    /// Both flags are false when nothing is selected.
    /// </summary>
    public bool IsCustomSelected => SelectedStrategy?.IsCustom == true;
    public bool IsBuiltinSelected => SelectedStrategy != null && !SelectedStrategy.IsCustom;

    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    public DelegateCommand SaveChangesCommand { get; }
    public DelegateCommand CreateVariantCommand { get; }
    public DelegateCommand DeleteCustomCommand { get; }
    public DelegateCommand ResetToDefaultCommand { get; }

    /// <summary>
    /// Built-ins come first and custom variants after them, so the initial selection is the first
    /// built-in whenever FuturesStrategy.All has any.
    /// </summary>
    private void LoadStrategies()
    {
        Strategies.Clear();
        foreach (var s in FuturesStrategy.All)
            Strategies.Add(new EditableStrategyItem(s, false));
        foreach (var s in FuturesStrategy.CustomVariants)
            Strategies.Add(new EditableStrategyItem(s, true));
        if (Strategies.Count > 0)
            SelectedStrategy = Strategies[0];
    }

    private void LoadSelectedStrategy(EditableStrategyItem? item)
    {
        if (item == null) return;
        var s = item.Strategy;
        BullishWeight = s.BullishWeight;
        BearishWeight = s.BearishWeight;
        NeutralWeight = s.NeutralWeight;
        BackwardationWeight = s.BackwardationWeight;
        ContangoWeight = s.ContangoWeight;
        ReceiptDecreaseWeight = s.ReceiptDecreaseWeight;
        ReceiptIncreaseWeight = s.ReceiptIncreaseWeight;
        RankingBullishWeight = s.RankingBullishWeight;
        RankingBearishWeight = s.RankingBearishWeight;
        SpreadDeviationWeight = s.SpreadDeviationWeight;
        SeatBullishWeight = s.SeatBullishWeight;
        SeatBearishWeight = s.SeatBearishWeight;
        MacroWeight = s.MacroWeight;
        Complexity = s.Complexity;
        // For a built-in item the name field is prefilled as a suggested variant name, e.g. a
        // strategy "X" gives "自定义-X". A custom item shows its own name, so saving keeps that name
        // unless it is edited.
        CustomName = item.IsCustom ? s.Name : "自定义-" + s.Name;
        StatusText = item.IsCustom
            ? $"✏️ 编辑自定义策略: {s.Name}"
            : $"📋 查看内置策略: {s.Name} (点击「创建变体」可生成自定义版本)";
    }

    /// <summary>
    /// Mirrors the guard in OnSaveChanges, which re-checks because Execute can be called without
    /// consulting CanExecute.
    /// </summary>
    private bool CanSaveChanges() => SelectedStrategy?.IsCustom == true;

    private void OnSaveChanges()
    {
        if (SelectedStrategy == null || !SelectedStrategy.IsCustom) return;
        var s = SelectedStrategy.Strategy;
        s.BullishWeight = BullishWeight;
        s.BearishWeight = BearishWeight;
        s.NeutralWeight = NeutralWeight;
        s.BackwardationWeight = BackwardationWeight;
        s.ContangoWeight = ContangoWeight;
        s.ReceiptDecreaseWeight = ReceiptDecreaseWeight;
        s.ReceiptIncreaseWeight = ReceiptIncreaseWeight;
        s.RankingBullishWeight = RankingBullishWeight;
        s.RankingBearishWeight = RankingBearishWeight;
        s.SpreadDeviationWeight = SpreadDeviationWeight;
        s.SeatBullishWeight = SeatBullishWeight;
        s.SeatBearishWeight = SeatBearishWeight;
        s.MacroWeight = MacroWeight;
        s.Complexity = Complexity;
        // A blank name keeps the strategy's existing name. A non-blank one is stored trimmed.
        if (!string.IsNullOrWhiteSpace(CustomName))
            s.Name = CustomName.Trim();
        // Raises change notifications on the list item so its DisplayName shows the new name.
        SelectedStrategy.Refresh();
        CustomStrategyStore.Save();
        StatusText = $"✅ 已保存自定义策略: {s.Name}";
    }

    private void OnCreateVariant()
    {
        if (SelectedStrategy == null) return;
        var source = SelectedStrategy.Strategy;
        // Interlocked.Decrement returns the decremented value. With loaded variant ids -1 and -3
        // the field starts at -3, so the first new variant gets -4; with no variants it starts at
        // -1 and the first gets -2.
        var newId = Interlocked.Decrement(ref _nextCustomId);
        // The weights are cloned from the stored source strategy, not from the edited fields. Only
        // the name is taken from the form.
        var variant = source.Clone();
        variant.Id = newId;
        variant.IsCustom = true;
        // OnResetToDefault uses SourceId to find the built-in again. When the source is itself a
        // variant, this holds that variant's id, which is looked up only in FuturesStrategy.All.
        variant.SourceId = source.Id;
        variant.Name = !string.IsNullOrWhiteSpace(CustomName)
            ? CustomName.Trim()
            : "自定义-" + source.Name;
        lock (FuturesStrategy.CustomVariantsLock)
        {
            FuturesStrategy.CustomVariants.Add(variant);
        }
        // Persists right after the shared list changes, so the store matches CustomVariants before
        // the UI is updated.
        CustomStrategyStore.Save();
        var item = new EditableStrategyItem(variant, true);
        Strategies.Add(item);
        // Selecting the new item loads its cloned values into the fields and enables Save and
        // Delete through the setter.
        SelectedStrategy = item;
        StatusText = $"✅ 已创建自定义策略变体: {variant.Name}";
    }

    private void OnDeleteCustom()
    {
        if (SelectedStrategy?.IsCustom != true) return;
        // The name is read now because the selection is replaced before the status text is built.
        var name = SelectedStrategy.Strategy.Name;
        var toRemove = SelectedStrategy.Strategy;
        lock (FuturesStrategy.CustomVariantsLock)
        {
            FuturesStrategy.CustomVariants.Remove(toRemove);
        }
        CustomStrategyStore.Save();
        // The item is removed from Strategies before a new selection is made, so the deleted item
        // can never be picked again. The fallback is the first remaining item, or null when the
        // list is empty.
        Strategies.Remove(SelectedStrategy);
        SelectedStrategy = Strategies.Count > 0 ? Strategies[0] : null;
        StatusText = $"🗑️ 已删除自定义策略: {name}";
        DeleteCustomCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Acts only on a custom item whose SourceId matches a built-in; otherwise nothing changes and
    /// no status is set. It overwrites only the editor fields, so the stored variant keeps its
    /// values until Save runs. The name and CustomName are left as they are.
    /// </summary>
    private void OnResetToDefault()
    {
        if (SelectedStrategy == null) return;
        if (SelectedStrategy.IsCustom)
        {
            var builtin = FuturesStrategy.All.FirstOrDefault(s => s.Id == SelectedStrategy.Strategy.SourceId);
            if (builtin != null)
            {
                BullishWeight = builtin.BullishWeight;
                BearishWeight = builtin.BearishWeight;
                NeutralWeight = builtin.NeutralWeight;
                BackwardationWeight = builtin.BackwardationWeight;
                ContangoWeight = builtin.ContangoWeight;
                ReceiptDecreaseWeight = builtin.ReceiptDecreaseWeight;
                ReceiptIncreaseWeight = builtin.ReceiptIncreaseWeight;
                RankingBullishWeight = builtin.RankingBullishWeight;
                RankingBearishWeight = builtin.RankingBearishWeight;
                SpreadDeviationWeight = builtin.SpreadDeviationWeight;
                SeatBullishWeight = builtin.SeatBullishWeight;
                SeatBearishWeight = builtin.SeatBearishWeight;
                MacroWeight = builtin.MacroWeight;
                Complexity = builtin.Complexity;
                StatusText = $"🔄 已重置为内置策略默认值: {builtin.Name}";
            }
        }
    }

    /// <summary>
    /// Custom ids count down from below the lowest id of the variants loaded at start (or from -1),
    /// so a new variant never takes the id of a saved one. The static field is shared by every
    /// editor instance, which keeps ids unique within the process.
    /// </summary>
    private static int _nextCustomId = Math.Min(-1, FuturesStrategy.CustomVariants.Select(s => s.Id).DefaultIfEmpty(-1).Min());
}

/// <summary>
/// Pairs a strategy with a custom flag that is fixed at construction. DisplayName, Tag and TagColor
/// are derived from that flag and from the strategy on every read.
/// </summary>
public class EditableStrategyItem : BindableBase
{
    public FuturesStrategy Strategy { get; }
    public bool IsCustom { get; }
    public string DisplayName => IsCustom ? "✏️ " + Strategy.Name : Strategy.Name;
    public string Category => Strategy.Category;
    public string Tag => IsCustom ? "自定义" : "内置";
    public string TagColor => IsCustom ? "#FF9800" : "#4FC3F7";

    public EditableStrategyItem(FuturesStrategy strategy, bool isCustom)
    {
        Strategy = strategy;
        IsCustom = isCustom;
    }

    /// <summary>
    /// The derived properties read through to Strategy, which raises no notifications here. Call
    /// this after changing the strategy so bindings re-read them.
    /// </summary>
    public void Refresh()
    {
        RaisePropertyChanged(nameof(DisplayName));
        RaisePropertyChanged(nameof(Category));
        RaisePropertyChanged(nameof(Tag));
        RaisePropertyChanged(nameof(TagColor));
    }
}

/*
 * Lets the user edit the display and short names of products, loading every row from
 * IProductNameService and writing back only differences from the built-in names. The constructor
 * starts a load without awaiting it. Refresh reloads; Save compares each row's trimmed text with
 * ProductChineseName's built-in values, sends overrides or removals in one batch, then reloads.
 * Restore removes one product's override and resets that row in place without a reload. Errors in
 * each command are logged and shown in a message box instead of propagating.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Logging;
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Module.Futures.ViewModels;

public class ProductNameEditorViewModel : BindableBase
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("ProductNameEditor");

    private readonly IProductNameService _productNameService;

    /// <summary>
    /// Rebuilt wholesale by LoadAsync; the bound view edits rows in place and SaveAsync reads them
    /// back.
    /// </summary>
    public ObservableCollection<ProductNameRow> Items { get; } = [];

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    public DelegateCommand RefreshCommand { get; }

    public DelegateCommand SaveCommand { get; }

    public DelegateCommand<ProductNameRow> RestoreCommand { get; }

    public ProductNameEditorViewModel(IProductNameService productNameService)
    {
        _productNameService = productNameService;

        // The async lambdas make these commands fire and forget, so each called method catches its
        // own exceptions.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        SaveCommand = new DelegateCommand(async () => await SaveAsync());
        RestoreCommand = new DelegateCommand<ProductNameRow>(async r => await RestoreAsync(r));

        // Started without awaiting, so Items stays empty until the service returns.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A second call while a load is running returns immediately instead of queueing.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var all = await _productNameService.GetAllProductsAsync();
            // Clearing only after the await keeps the old rows visible while data is fetched, and
            // a failed fetch leaves them untouched.
            Items.Clear();
            foreach (var r in all)
            {
                Items.Add(new ProductNameRow
                {
                    ProductId = r.ProductId,
                    ExchangeId = r.ExchangeId,
                    DisplayName = r.DisplayName,
                    ShortName = r.ShortName,
                    IsOverridden = r.IsOverridden,
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Load error: {ex.Message}");
            System.Windows.MessageBox.Show($"加载品种名称失败: {ex.Message}", "错误");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            var changed = new List<ProductNameRecord>();
            foreach (var row in Items)
            {
                // Null becomes empty and surrounding spaces are ignored, so " Copper " matches a
                // built-in "Copper" and counts as unchanged.
                var editedName = (row.DisplayName ?? "").Trim();
                var editedShort = (row.ShortName ?? "").Trim();
                // A product with no built-in name is compared against an empty string, so leaving
                // both of its fields blank produces no record.
                var builtInName = ProductChineseName.GetBuiltInDisplayName(row.ProductId) ?? "";
                var builtInShort = ProductChineseName.GetBuiltInShortName(row.ProductId) ?? "";

                // Ordinal comparison is case-sensitive: "copper" against a built-in "Copper"
                // counts as an edit and is saved as an override.
                var nameChanged = !string.Equals(editedName, builtInName, StringComparison.Ordinal);
                var shortChanged = !string.Equals(editedShort, builtInShort, StringComparison.Ordinal);

                if (nameChanged || shortChanged)
                {
                    // Both fields are sent even when only one of them differs from the built-in
                    // value.
                    changed.Add(new ProductNameRecord
                    {
                        ProductId = row.ProductId,
                        DisplayName = editedName,
                        ShortName = editedShort,
                    });
                }
                else if (row.IsOverridden)
                {
                    // 曾有覆盖、现在与内置一致 → 删除覆盖记录，恢复内置
                    changed.Add(new ProductNameRecord
                    {
                        ProductId = row.ProductId,
                    });
                }
            }

            await _productNameService.SaveAsync(changed);

            await LoadAsync();
            // The count includes removal records as well as overrides.
            System.Windows.MessageBox.Show($"保存成功，已更新 {changed.Count} 个品种", "提示");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Save error: {ex.Message}");
            System.Windows.MessageBox.Show($"保存失败: {ex.Message}", "错误");
        }
    }

    private async Task RestoreAsync(ProductNameRow? row)
    {
        if (row is null) return;

        try
        {
            // The row's fields change only after the delete succeeds; if the delete throws, the
            // row keeps its edited values.
            await _productNameService.DeleteAsync(row.ProductId);
            row.DisplayName = ProductChineseName.GetBuiltInDisplayName(row.ProductId) ?? "";
            row.ShortName = ProductChineseName.GetBuiltInShortName(row.ProductId) ?? "";
            row.IsOverridden = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Restore error: {ex.Message}");
            System.Windows.MessageBox.Show($"恢复默认失败: {ex.Message}", "错误");
        }
    }
}

/// <summary>
/// One editable grid row; ProductId and ExchangeId are plain properties, while the editable fields
/// raise change notifications for binding.
/// </summary>
public class ProductNameRow : BindableBase
{
    public string ProductId { get; set; } = "";
    public string ExchangeId { get; set; } = "";
    private string _displayName = "";
    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    private string _shortName = "";
    public string ShortName
    {
        get => _shortName;
        set => SetProperty(ref _shortName, value);
    }

    private bool _isOverridden;
    public bool IsOverridden
    {
        get => _isOverridden;
        set => SetProperty(ref _isOverridden, value);
    }
}

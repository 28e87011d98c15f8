/*
 * Backs a sector editor that works on one asset type at a time: sectors and unassigned products
 * are fetched from ISectorService and copied into observable view-model items for binding. Each
 * command makes a service call and then reloads the affected lists from the service instead of
 * patching them locally. _currentAssetType is state shared by every load, and switching tabs
 * changes it and reloads everything. Every full reload builds new SectorItem instances, so the
 * selection is carried across by Id. Only a failed create shows a message box; the other failures
 * are only logged.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;
using Prism.Commands;
using Microsoft.Extensions.Logging;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;

namespace Futures.Module.Futures.ViewModels
{
    public class SectorManagerViewModel : BindableBase
    {
        /// <summary>
        /// Static, so every instance shares one logger named "SectorManager".
        /// </summary>
        private static readonly ILogger _logger = LogManager.CreateLogger("SectorManager");
        private readonly ISectorService _sectorService;

        public ObservableCollection<SectorItem> Sectors { get; } = new();
        public ObservableCollection<ProductItem> UnassignedProducts { get; } = new();

        private SectorItem? _selectedSector;
        public SectorItem? SelectedSector
        {
            get => _selectedSector;
            set
            {
                // SetProperty returns true only when the reference actually changes, so assigning
                // the same sector again does not trigger a reload; the unassigned reload is
                // started without being awaited and logs its own errors.
                if (SetProperty(ref _selectedSector, value))
                {
                    // No other method in this class assigns HasSelectedSector, so it stays in step
                    // with the selection.
                    HasSelectedSector = value != null;
                    LoadUnassignedAsync();
                }
            }
        }

        private bool _hasSelectedSector;
        public bool HasSelectedSector
        {
            get => _hasSelectedSector;
            set => SetProperty(ref _hasSelectedSector, value);
        }

        private bool _hasUnassignedProducts;
        public bool HasUnassignedProducts
        {
            get => _hasUnassignedProducts;
            set => SetProperty(ref _hasUnassignedProducts, value);
        }

        private string _newSectorName = "";
        public string NewSectorName
        {
            get => _newSectorName;
            set => SetProperty(ref _newSectorName, value);
        }

        /// <summary>
        /// Starts true to match the initial "Futures" value of _currentAssetType.
        /// </summary>
        private bool _isFuturesTab = true;
        public bool IsFuturesTab
        {
            get => _isFuturesTab;
            set => SetProperty(ref _isFuturesTab, value);
        }

        private bool _isOptionsTab;
        public bool IsOptionsTab
        {
            get => _isOptionsTab;
            set => SetProperty(ref _isOptionsTab, value);
        }

        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand<string> SwitchTabCommand { get; }
        public DelegateCommand CreateSectorCommand { get; }
        public DelegateCommand<SectorItem> DeleteSectorCommand { get; }
        public DelegateCommand<ProductItem> AddProductCommand { get; }
        public DelegateCommand<SectorProductItem> RemoveProductCommand { get; }

        /// <summary>
        /// Asset type passed to every service query in this class; only OnSwitchTab changes it, and
        /// OnSwitchTab also sets the tab flags.
        /// </summary>
        private string _currentAssetType = "Futures";

        public SectorManagerViewModel(ISectorService sectorService)
        {
            _sectorService = sectorService;

            RefreshCommand = new DelegateCommand(async () => await LoadAsync());
            SwitchTabCommand = new DelegateCommand<string>(OnSwitchTab);
            // CanExecute blocks empty or whitespace names, and ObservesProperty re-queries it on
            // each NewSectorName change, so the command enables as the user types.
            CreateSectorCommand = new DelegateCommand(async () => await CreateSectorAsync(), () => !string.IsNullOrWhiteSpace(NewSectorName))
                .ObservesProperty(() => NewSectorName);
            DeleteSectorCommand = new DelegateCommand<SectorItem>(async s => await DeleteSectorAsync(s) );
            AddProductCommand = new DelegateCommand<ProductItem>(async p => await AddProductAsync(p) );
            RemoveProductCommand = new DelegateCommand<SectorProductItem>(async p => await RemoveProductAsync(p) );

            // The initial load is started without awaiting, so the constructor returns before the
            // lists are filled.
            LoadAsync();
        }

        private void OnSwitchTab(string tab)
        {
            // Any value other than "Futures" or "Options" clears both flags but is still used as
            // the asset type for the reload.
            IsFuturesTab = tab == "Futures";
            IsOptionsTab = tab == "Options";
            _currentAssetType = tab;
            LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                // Captured before Sectors is cleared because the rebuilt items are new objects,
                // and the old reference would no longer be in the list.
                var selectedId = SelectedSector?.Id;
                var sectors = await _sectorService.GetSectorsByAssetTypeAsync(_currentAssetType);
                Sectors.Clear();
                foreach (var s in sectors)
                {
                    Sectors.Add(new SectorItem
                    {
                        Id = s.Id,
                        Name = s.Name,
                        Products = new ObservableCollection<SectorProductItem>(
                            s.Products.Select(p => new SectorProductItem
                            {
                                Id = p.Id,
                                ProductId = p.ProductId,
                                ProductName = p.ProductName,
                                ExchangeId = p.ExchangeId
                            }))
                    });
                }
                // Points the selection at the rebuilt item with the same Id. For example, if
                // sector 5 was selected and still exists, the new item with Id 5 is selected; if
                // it was deleted or belongs to another asset type, the selection becomes null.
                SelectedSector = selectedId.HasValue
                    ? Sectors.FirstOrDefault(s => s.Id == selectedId.Value)
                    : null;
                await LoadUnassignedAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Load error: {ex.Message}");
            }
        }

        private async Task LoadUnassignedAsync()
        {
            try
            {
                // Each unassigned product arrives as a tuple of product id, exchange id and name,
                // in that order.
                var unassigned = await _sectorService.GetUnassignedProductsAsync(_currentAssetType);
                UnassignedProducts.Clear();
                foreach (var (productId, exchangeId, productName) in unassigned)
                {
                    UnassignedProducts.Add(new ProductItem
                    {
                        ProductId = productId,
                        ExchangeId = exchangeId,
                        ProductName = productName
                    });
                }
                // If the service call fails, the exception is thrown before Clear, so both the
                // list and this flag keep their previous state.
                HasUnassignedProducts = UnassignedProducts.Count > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"LoadUnassigned error: {ex.Message}");
            }
        }

        private async Task CreateSectorAsync()
        {
            // Trimming turns "  Metals " into "Metals". The empty check is a second guard behind
            // the command's CanExecute.
            var name = NewSectorName.Trim();
            if (string.IsNullOrEmpty(name)) return;

            try
            {
                await _sectorService.CreateSectorAsync(name, "", 0, _currentAssetType);
                // Cleared only after the service call succeeds, so a failed create keeps the typed
                // name for another attempt.
                NewSectorName = "";
                await LoadAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Create error: {ex.Message}");
                System.Windows.MessageBox.Show("创建板块失败: " + ex.Message, "错误");
            }
        }

        private async Task DeleteSectorAsync(SectorItem sector)
        {
            if (sector == null) return;
            // Only an explicit Yes proceeds; No or closing the dialog returns with nothing
            // deleted.
            if (System.Windows.MessageBox.Show($"确认删除板块「{sector.Name}」?", "确认",
                System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                await _sectorService.DeleteSectorAsync(sector.Id);
                // This is a reference comparison. Clearing the selection before LoadAsync means
                // the reload does not try to reselect the deleted Id.
                if (SelectedSector == sector) SelectedSector = null;
                await LoadAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Delete error: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds the product to the sector selected at call time. It then refreshes only that
        /// sector's product list in place, plus the unassigned list, so Sectors and the selected
        /// item keep their identity.
        /// </summary>
        private async Task AddProductAsync(ProductItem product)
        {
            if (product == null || SelectedSector == null) return;

            try
            {
                await _sectorService.AddProductToSectorAsync(SelectedSector.Id, product.ProductId, product.ExchangeId);
                await ReloadSelectedSectorProductsAsync(SelectedSector);
                await LoadUnassignedAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"AddProduct error: {ex.Message}");
            }
        }

        private async Task RemoveProductAsync(SectorProductItem product)
        {
            if (product == null || SelectedSector == null) return;

            try
            {
                // Uses the membership item's Id rather than ProductId, so that specific membership
                // is removed.
                await _sectorService.RemoveProductFromSectorAsync(product.Id);
                await ReloadSelectedSectorProductsAsync(SelectedSector);
                await LoadUnassignedAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"RemoveProduct error: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the items inside the existing Products collection instead of replacing the
        /// SectorItem, so views bound to the selected sector stay attached. If the service returns
        /// null, the list is left unchanged.
        /// </summary>
        private async Task ReloadSelectedSectorProductsAsync(SectorItem sector)
        {
            var updated = await _sectorService.GetSectorByIdAsync(sector.Id);
            if (updated == null) return;

            sector.Products.Clear();
            foreach (var p in updated.Products)
            {
                sector.Products.Add(new SectorProductItem
                {
                    Id = p.Id,
                    ProductId = p.ProductId,
                    ProductName = p.ProductName,
                    ExchangeId = p.ExchangeId
                });
            }
        }
    }

    /// <summary>
    /// Id and Name raise no change notification; only Products is observable, which is why reloads
    /// edit Products in place.
    /// </summary>
    public class SectorItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public ObservableCollection<SectorProductItem> Products { get; set; } = new();
    }

    /// <summary>
    /// One product's membership in a sector. Id identifies the membership and is what removal uses,
    /// while ProductId and ExchangeId identify the product.
    /// </summary>
    public class SectorProductItem
    {
        public int Id { get; set; }
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string ExchangeId { get; set; } = "";
    }

    public class ProductItem
    {
        public int Id { get; set; }
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string ExchangeId { get; set; } = "";
    }
}

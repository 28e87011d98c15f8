/*
 * Fetches sector, product, month and cell data from the cloud service and rebuilds the whole
 * Sectors tree on the UI dispatcher. It reports progress through IsLoading, StatusText and
 * LastUpdateText. The constructor starts a 60-second timer and an initial load that is not
 * awaited. The timer and the refresh command both go through RefreshAsync and its _isRefreshing
 * flag, while the initial load calls LoadDataAsync directly. Selecting a product navigates to
 * "VolatilityAnalysis" with its id, and Dispose stops the timer.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Logging;
using Futures.Core.Data;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Futures.Module.Shared.Navigation;

namespace Futures.Module.Options.ViewModels;

/// <summary>波动率云图视图模型</summary>
public class VolatilityCloudViewModel : BindableBase, IDisposable
{
    private static readonly ILogger _logger = LogManager.CreateLogger("VolatilityCloud");
    private readonly IVolatilityCloudService _service;
    private readonly INavigationService _nav;
    private readonly DispatcherTimer _refreshTimer;

    private string _titleText = "波动率云图";
    private string _lastUpdateText = "";
    private string _statusText = "就绪";
    private bool _isLoading;

    public string TitleText { get => _titleText; set => SetProperty(ref _titleText, value); }
    public string LastUpdateText { get => _lastUpdateText; set => SetProperty(ref _lastUpdateText, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<CloudProductItem> OpenProductCommand { get; }
    public ObservableCollection<CloudSectorItem> Sectors { get; } = new();

    /// <summary>
    /// Set only inside RefreshAsync; while a refresh is in flight, a timer tick or command
    /// invocation returns immediately.
    /// </summary>
    private bool _isRefreshing;

    public VolatilityCloudViewModel(IVolatilityCloudService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;

        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        OpenProductCommand = new DelegateCommand<CloudProductItem>(OnOpenProduct);

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _refreshTimer.Tick += async (s, e) => await RefreshAsync();
        _refreshTimer.Start();

        // Discarded task: LoadDataAsync catches its own exceptions and shows them in StatusText.
        _ = LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        IsLoading = true;
        StatusText = "加载波动率云图数据...";

        try
        {
            var sectors = await _service.GetCloudDataAsync();

            // The tree is cleared and rebuilt on every load, so sectors collapsed by the user come
            // back expanded after each refresh.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Sectors.Clear();
                foreach (var sector in sectors)
                {
                    var sectorItem = new CloudSectorItem
                    {
                        SectorName = sector.SectorName,
                        IsExpanded = true
                    };

                    foreach (var prod in sector.Products)
                    {
                        var prodItem = new CloudProductItem
                        {
                            ProductId = prod.ProductId,
                            DisplayName = prod.DisplayName,
                            FuturesPrice = prod.FuturesPrice,
                            ChangePercent = prod.FuturesChangePercent
                        };

                        foreach (var month in prod.Months)
                        {
                            var monthItem = new CloudMonthItem { MonthLabel = month.ContractMonth };

                            foreach (var cell in month.Cells)
                            {
                                var cellItem = new CloudCellItem
                                {
                                    Label = cell.Label,
                                    IvToday = cell.IvToday,
                                    DeltaIv = cell.DeltaIv,
                                    OpenInterest = cell.OpenInterest,
                                    OpenInterestChange = cell.OpenInterestChange,
                                };
                                // Needed because the initializer sets IvToday and DeltaIv
                                // directly, and those setters do not recolour the cell.
                                cellItem.UpdateVisuals();
                                monthItem.Cells.Add(cellItem);
                            }

                            prodItem.Months.Add(monthItem);
                        }

                        sectorItem.Products.Add(prodItem);
                    }

                    Sectors.Add(sectorItem);
                }

                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
                // Counts products across all sectors; for example, two sectors with 3 and 4
                // products give "7 个品种, 2 个板块".
                StatusText = $"就绪 | {sectors.Sum(s => s.Products.Count)} 个品种, {sectors.Count} 个板块";
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error: " + ex.Message);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StatusText = "加载失败: " + ex.Message;
            });
        }
        finally
        {
            // Cleared on both success and failure, so the loading indicator never stays on after
            // an error.
            IsLoading = false;
        }
    }

    private void OnOpenProduct(CloudProductItem? product)
    {
        // A null row or an empty product id is ignored without navigating.
        if (product == null || string.IsNullOrEmpty(product.ProductId)) return;
        _nav.NavigateTo("VolatilityAnalysis", product.ProductId);
    }

    public async Task RefreshAsync()
    {
        // A call made while a refresh is pending returns at once without waiting for that refresh
        // to finish.
        if (_isRefreshing) return;
        _isRefreshing = true;
        try { await LoadDataAsync(); }
        finally { _isRefreshing = false; }
    }

    public void Dispose()
    {
        // Only stops the timer; it neither detaches the Tick handler nor stops a load already
        // running.
        _refreshTimer.Stop();
    }
}

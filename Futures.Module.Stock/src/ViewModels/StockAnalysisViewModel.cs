/*
 * Keeps a bindable list of index cards filled from the market service. The constructor starts one
 * load and a 30-second dispatcher timer that repeats it. Each load awaits the latest indices, then
 * replaces the collection contents and update text on the application dispatcher, with IsLoading
 * raised around the work. Dispose stops the timer.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Prism.Mvvm;
using Futures.Core.Logging;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Module.Stock.Views;

namespace Futures.Module.Stock.ViewModels;

public class StockAnalysisViewModel : BindableBase, IDisposable
{
    private static readonly global::Microsoft.Extensions.Logging.ILogger _logger = 
        LogManager.CreateLogger("StockAnalysis");

    private readonly IStockMarketService _marketService;
    private System.Windows.Threading.DispatcherTimer? _refreshTimer;
    
    public ObservableCollection<IndexCardModel> Indices { get; } = 
        new ObservableCollection<IndexCardModel>();
    
    private string _lastUpdateText = "";
    public string LastUpdateText 
    { 
        get => _lastUpdateText; 
        set => SetProperty(ref _lastUpdateText, value);
    }
    
    private bool _isLoading;
    public bool IsLoading 
    { 
        get => _isLoading; 
        set => SetProperty(ref _isLoading, value);
    }

    public StockAnalysisViewModel(IStockMarketService marketService)
    {
        _marketService = marketService;
        
        // 启动时立即加载一次
        _ = LoadAsync();

        // 定时器：每 30 秒刷新
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The timer keeps ticking every 30 seconds whether or not the previous load has finished.
        _refreshTimer.Tick += async (_, _) => await LoadAsync();
        _refreshTimer.Start();
    }

    /// <summary>
    /// Any exception is logged and swallowed, and the finally block clears IsLoading even on
    /// failure; a failed load leaves the previous cards and LastUpdateText unchanged.
    /// </summary>
    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var indices = await _marketService.GetLatestIndicesAsync();
            
            // Collection change notifications for bound views must be raised on the UI thread, so
            // the clear and refill run through the dispatcher.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Indices.Clear();
                // Each key/record pair becomes one card named by its key, in the returned
                // enumeration order.
                foreach (var (key, record) in indices)
                {
                    Indices.Add(new IndexCardModel
                    {
                        Name = key,
                        TsCode = record.TsCode,
                        TradeDate = record.TradeDate,
                        Close = record.Close,
                        Change = record.Change,
                        PctChg = record.PctChg,
                        Open = record.Open,
                        High = record.High,
                        Low = record.Low,
                        Vol = record.Vol
                    });
                }
                // Local time such as 14:05:09, set only after a successful refill.
                LastUpdateText = $"更新: {DateTime.Now:HH:mm:ss}";
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Load error: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void Dispose()
    {
        // The Tick handler stays attached and a load already in flight still completes.
        _refreshTimer?.Stop();
    }
}

public class IndexCardModel
{
    public string Name { get; set; } = "";
    public string TsCode { get; set; } = "";
    public string TradeDate { get; set; } = "";
    public decimal Close { get; set; }
    public decimal Change { get; set; }
    public decimal PctChg { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Vol { get; set; }

    /// <summary>
    /// Zero and above get an explicit plus sign with two decimals: 12.3 gives "+12.30", -0.5 gives
    /// "-0.50".
    /// </summary>
    public string ChangeText => Change >= 0 ? $"+{Change:F2}" : $"{Change:F2}";
    public string PctChgText => PctChg >= 0 ? $"+{PctChg:F2}%" : $"{PctChg:F2}%";
    /// <summary>
    /// Zero or rising PctChg takes the first colour string, falling the second.
    /// </summary>
    public string Color => PctChg >= 0 ? "#F44336" : "#4CAF50";
}

/*
 * Shows four contract counts plus today's date and a connection status, refreshed once at
 * construction and then every 30 seconds by a timer. Each refresh waits for database readiness,
 * runs the four count queries concurrently and then sets the date and "Connected" through the
 * application dispatcher. Any exception is logged and its message put into ConnectionStatus.
 * Dispose releases the timer.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Data;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;
using System.Timers;

namespace Futures.Desktop.ViewModels;

public class DashboardViewModel : BindableBase, IDisposable
{
    private readonly IFuturesDataService _dataService;
    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so timer-driven refreshes run
    /// off the UI thread.
    /// </summary>
    private readonly System.Timers.Timer _timer;
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("DashboardVM");

    private int _activeFuturesCount;
    private int _activeOptionsCount;
    private int _todayNewFutures;
    private int _todayNewOptions;

    public int ActiveFuturesCount { get => _activeFuturesCount; set => SetProperty(ref _activeFuturesCount, value); }
    public int ActiveOptionsCount { get => _activeOptionsCount; set => SetProperty(ref _activeOptionsCount, value); }
    public int TodayNewFutures { get => _todayNewFutures; set => SetProperty(ref _todayNewFutures, value); }
    public int TodayNewOptions { get => _todayNewOptions; set => SetProperty(ref _todayNewOptions, value); }
    public string TodayDate { get => _todayDate; set => SetProperty(ref _todayDate, value); }
    private string _todayDate = DateTime.Now.ToString("yyyy-MM-dd");

    public string ConnectionStatus { get => _connectionStatus; set => SetProperty(ref _connectionStatus, value); }
    private string _connectionStatus = "Connected";

    public DashboardViewModel(IFuturesDataService dataService)
    {
        _dataService = dataService;

        // Start auto-refresh every 30 seconds
        _timer = new System.Timers.Timer(30000);
        // Runs as an async void handler; RefreshData catches its own exceptions, so none escape to
        // the timer thread.
        _timer.Elapsed += async (s, e) => await RefreshData();
        _timer.AutoReset = true;
        _timer.Start();

        // Initial load
        _ = RefreshData();
    }

    private async System.Threading.Tasks.Task RefreshData()
    {
        try
        {
            // 等待数据库就绪
            await Futures.Core.Data.DatabaseReadiness.WaitAsync();
            // 并行查询
            var futuresTask = _dataService.GetActiveFuturesCountAsync();
            var optionsTask = _dataService.GetActiveOptionsCountAsync();
            var newFuturesTask = _dataService.GetTodayNewFuturesCountAsync();
            var newOptionsTask = _dataService.GetTodayNewOptionsCountAsync();

            // If any query faults, control jumps to the catch before any count is assigned, so all
            // four keep their previous values; after this await the Result reads below do not
            // block.
            await System.Threading.Tasks.Task.WhenAll(futuresTask, optionsTask, newFuturesTask, newOptionsTask);

            ActiveFuturesCount = futuresTask.Result;
            ActiveOptionsCount = optionsTask.Result;
            TodayNewFutures = newFuturesTask.Result;
            TodayNewOptions = newOptionsTask.Result;

            // Dispatch UI property on UI thread via the current app dispatcher
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                TodayDate = DateTime.Now.ToString("yyyy-MM-dd");
                ConnectionStatus = "Connected";
            });
        }
        catch (Exception ex)
        {
            _logger!.LogError(ex, $"RefreshData error: {ex.Message}");
            // Unlike the success path, this assignment is not routed through the dispatcher and
            // runs on whichever thread the refresh is on.
            ConnectionStatus = $"Error: {ex.Message}";
        }
    }

    public void Dispose()
    {
        // Disposing stops further ticks; a refresh already running still completes and sets its
        // properties.
        _timer?.Dispose();
    }
}

/*
 * Keeps price alerts in a PostgreSQL table and checks them on a timer. StartMonitoring schedules
 * CheckAndTriggerAsync every 30 seconds after a 5-second delay. Each check loads enabled alerts,
 * reads the last two daily bars per code from IStockService, and looks for a threshold crossing. A
 * crossing writes the trigger time and price back to the row, updates the status text and raises
 * OnAlertTriggered. The add, delete, update and query paths each open their own connection and run
 * EnsureTableAsync first, and a one-slot semaphore keeps checks from overlapping.
 */
using System.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 股票价格预警服务实现
/// </summary>
public class StockPriceAlertService : IStockPriceAlertService, IDisposable
{
    private static readonly ILogger _logger = LogManager.CreateLogger("StockPriceAlertService");
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    private readonly IDbConnectionFactory _db;
    private readonly IStockService _stockService;
    /// <summary>
    /// A single slot taken with a zero timeout: a second concurrent check gives up instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    private Timer? _timer;
    private bool _isMonitoring;
    /// <summary>
    /// Status strings exposed through the properties; this initial text stays until the first check
    /// finishes.
    /// </summary>
    private string _lastCheckText = "未检查";
    private string _lastTriggerText = "";

    public StockPriceAlertService(IDbConnectionFactory db, IStockService stockService)
    {
        _db = db;
        _stockService = stockService;
    }

    public bool IsMonitoring => _isMonitoring;
    public string LastCheckText => _lastCheckText;
    public string LastTriggerText => _lastTriggerText;

    /// <summary>
    /// Raised synchronously inside the check loop after the database update; an exception thrown by
    /// a handler is caught and logged by that alert's catch.
    /// </summary>
    public event Action<StockPriceAlertTrigger>? OnAlertTriggered;

    public void StartMonitoring()
    {
        // A repeat call while monitoring is a no-op.
        if (_isMonitoring) return;
        _isMonitoring = true;
        // The async lambda is async void, so an exception escaping CheckAndTriggerAsync, such as a
        // database failure while loading alerts, is caught and logged here; the next tick retries.
        _timer = new Timer(async _ =>
        {
            try { await CheckAndTriggerAsync(); }
            catch (Exception ex) { _logger.LogWarning(ex, "检查预警失败: " + ex.Message); }
        }, null, TimeSpan.FromSeconds(5), CheckInterval);
        _logger.LogInformation("启动 — 每30秒监控价格预警");
    }

    public void StopMonitoring()
    {
        _isMonitoring = false;
        // Suspends the timer without disposing it; a check already running goes on to completion.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _logger.LogInformation("停止监控");
    }

    public async Task<List<StockPriceAlert>> GetAlertsAsync()
    {
        return await QueryAlertsAsync();
    }

    public async Task<List<StockPriceAlert>> GetAlertsAsync(string tsCode)
    {
        return await QueryAlertsAsync(tsCode);
    }

    /// <summary>
    /// Id and CreateTime are filled from the RETURNING row into the same object that is returned.
    /// Direction is stored as given; the check treats any value other than "above" as a downward
    /// alert.
    /// </summary>
    public async Task<StockPriceAlert> AddAlertAsync(StockPriceAlert alert)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        await using var cmd = new NpgsqlCommand(@"
            INSERT INTO stock_price_alerts (ts_code, name, direction, threshold_price, is_enabled, create_time)
            VALUES (@ts, @name, @dir, @th, @en, CURRENT_TIMESTAMP)
            RETURNING id, create_time", conn);

        cmd.Parameters.AddWithValue("@ts", alert.TsCode);
        // A null name is written as SQL NULL; QueryAlertsAsync reads it back as an empty string.
        cmd.Parameters.AddWithValue("@name", (object?)alert.Name ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dir", alert.Direction);
        cmd.Parameters.AddWithValue("@th", alert.ThresholdPrice);
        cmd.Parameters.AddWithValue("@en", alert.IsEnabled);

        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();
        alert.Id = reader.GetInt64(0);
        alert.CreateTime = reader.GetDateTime(1);
        await reader.CloseAsync();

        return alert;
    }

    /// <summary>
    /// An unknown id deletes zero rows without error.
    /// </summary>
    public async Task DeleteAlertAsync(long id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        await using var cmd = new NpgsqlCommand("DELETE FROM stock_price_alerts WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// An unknown id updates zero rows without error.
    /// </summary>
    public async Task SetEnabledAsync(long id, bool enabled)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        await using var cmd = new NpgsqlCommand(
            "UPDATE stock_price_alerts SET is_enabled = @en WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@en", enabled);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<StockPriceAlertTrigger>> CheckAndTriggerAsync()
    {
        var triggers = new List<StockPriceAlertTrigger>();

        // A call that arrives while another check holds the lock returns an empty list at once
        // instead of queueing.
        if (!await _checkLock.WaitAsync(0))
            return triggers;

        try
        {
            // Loads all alerts and filters the enabled ones in memory.
            var alerts = await GetAlertsAsync();
            var enabled = alerts.Where(a => a.IsEnabled).ToList();

            if (enabled.Count == 0)
            {
                _lastCheckText = $"{DateTime.Now:HH:mm:ss} 无启用预警";
                return triggers;
            }

            foreach (var alert in enabled)
            {
                try
                {
                    // Reads stored bars only; the Tushare fallback in StockMarketService is not
                    // used here. The last element is taken as the latest bar and the one before it
                    // as the previous bar.
                    var daily = await _stockService.GetStockDailyAsync(alert.TsCode, 2);
                    if (daily.Count == 0) continue;

                    var latest = daily[^1];
                    var currentPrice = latest.Close;
                    // A bar dated no later than the last trigger that closed at the recorded price
                    // is the bar that fired, so one crossing fires once and a later bar may fire again.
                    if (alert.LastTriggerTime.HasValue && alert.LastTriggerPrice == currentPrice &&
                        string.CompareOrdinal(latest.TradeDate, alert.LastTriggerTime.Value.ToString("yyyyMMdd")) <= 0) continue;

                    bool shouldTrigger = false;
                    if (alert.Direction == "above")
                    {
                        // Fires only on a crossing: the latest close at or above the threshold
                        // while the previous close was below it. With one day of data it fires
                        // whenever the latest close is at or above it.
                        var prevClose = daily.Count >= 2 ? daily[^2].Close : (decimal?)null;
                        // Example: threshold 10, previous close 9.8, latest 10.2 fires; previous
                        // 10.1, latest 10.2 does not, because the price was already above.
                        shouldTrigger = currentPrice >= alert.ThresholdPrice &&
                            (!prevClose.HasValue || prevClose.Value < alert.ThresholdPrice);
                    }
                    else
                    {
                        var prevClose = daily.Count >= 2 ? daily[^2].Close : (decimal?)null;
                        // Mirror of the upward rule, e.g. threshold 10, previous close 10.3,
                        // latest 9.9 fires.
                        shouldTrigger = currentPrice <= alert.ThresholdPrice &&
                            (!prevClose.HasValue || prevClose.Value > alert.ThresholdPrice);
                    }

                    if (!shouldTrigger) continue;

                    var trigger = new StockPriceAlertTrigger
                    {
                        AlertId = alert.Id,
                        TsCode = alert.TsCode,
                        Name = alert.Name,
                        Direction = alert.Direction,
                        ThresholdPrice = alert.ThresholdPrice,
                        CurrentPrice = currentPrice,
                        TriggerTime = DateTime.Now
                    };
                    triggers.Add(trigger);

                    // The trigger is already in the returned list and is saved before the event is
                    // raised, so a failing handler cannot undo the record that the skip guard
                    // relies on.
                    await using var conn = _db.CreateConnection();
                    await conn.OpenAsync();
                    await using var upd = new NpgsqlCommand(@"
                        UPDATE stock_price_alerts
                        SET last_trigger_time = @t, last_trigger_price = @p
                        WHERE id = @id", conn);
                    // Local time is stored; the skip guard formats it as yyyyMMdd to compare with
                    // the bar's trade date.
                    upd.Parameters.AddWithValue("@t", trigger.TriggerTime);
                    upd.Parameters.AddWithValue("@p", currentPrice);
                    upd.Parameters.AddWithValue("@id", alert.Id);
                    await upd.ExecuteNonQueryAsync();

                    // Holds only the most recent trigger.
                    _lastTriggerText = $"{trigger.TriggerTime:HH:mm:ss} {trigger.Message}";
                    _logger.LogInformation("🔔 " + trigger.Message);
                    OnAlertTriggered?.Invoke(trigger);
                }
                catch (Exception ex)
                {
                    // A failure for one alert is logged and the loop goes on with the rest.
                    _logger.LogWarning(ex, "检查 " + alert.TsCode + " 失败: " + ex.Message);
                }
            }

            // The count covers every enabled alert, including those skipped or failed.
            _lastCheckText = $"{DateTime.Now:HH:mm:ss} 检查 {enabled.Count} 条预警";
        }
        finally
        {
            // Released in finally so an exception while loading alerts does not leave future
            // checks permanently skipped. Dispose may have run while this check was awaiting.
            try { _checkLock.Release(); }
            catch (ObjectDisposedException) { }
        }

        return triggers;
    }

    /// <summary>
    /// Stops and disposes the timer, then the semaphore; a check still running copes with the
    /// disposed semaphore in its finally block.
    /// </summary>
    public void Dispose()
    {
        StopMonitoring();
        _timer?.Dispose();
        _checkLock.Dispose();
    }

    /// <summary>
    /// A null or empty code returns all alerts, newest first by creation time.
    /// </summary>
    private async Task<List<StockPriceAlert>> QueryAlertsAsync(string? tsCode = null)
    {
        var list = new List<StockPriceAlert>();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        var sql = string.IsNullOrEmpty(tsCode)
            ? "SELECT * FROM stock_price_alerts ORDER BY create_time DESC"
            : "SELECT * FROM stock_price_alerts WHERE ts_code = @ts ORDER BY create_time DESC";

        await using var cmd = new NpgsqlCommand(sql, conn);
        if (!string.IsNullOrEmpty(tsCode))
            cmd.Parameters.AddWithValue("@ts", tsCode);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new StockPriceAlert
            {
                Id = reader.GetInt64(reader.GetOrdinal("id")),
                TsCode = reader.GetString(reader.GetOrdinal("ts_code")),
                Name = reader.IsDBNull(reader.GetOrdinal("name")) ? "" : reader.GetString(reader.GetOrdinal("name")),
                Direction = reader.GetString(reader.GetOrdinal("direction")),
                ThresholdPrice = reader.GetDecimal(reader.GetOrdinal("threshold_price")),
                IsEnabled = reader.GetBoolean(reader.GetOrdinal("is_enabled")),
                CreateTime = reader.GetDateTime(reader.GetOrdinal("create_time")),
                LastTriggerTime = reader.IsDBNull(reader.GetOrdinal("last_trigger_time")) ? null :
                    reader.GetDateTime(reader.GetOrdinal("last_trigger_time")),
                LastTriggerPrice = reader.IsDBNull(reader.GetOrdinal("last_trigger_price")) ? null :
                    reader.GetDecimal(reader.GetOrdinal("last_trigger_price"))
            });
        }

        return list;
    }

    /// <summary>
    /// Runs on every call, but IF NOT EXISTS leaves an existing table unchanged, so edits to these
    /// columns do not reach a table that already exists. Prices are kept to four decimal places.
    /// </summary>
    private static async Task EnsureTableAsync(NpgsqlConnection conn)
    {
        await using var cmd = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS stock_price_alerts (
                id BIGSERIAL PRIMARY KEY,
                ts_code VARCHAR(20) NOT NULL,
                name VARCHAR(50),
                direction VARCHAR(10) DEFAULT 'above',
                threshold_price DECIMAL(20,4) NOT NULL,
                is_enabled BOOLEAN DEFAULT true,
                create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                last_trigger_time TIMESTAMP,
                last_trigger_price DECIMAL(20,4)
            )", conn);
        await cmd.ExecuteNonQueryAsync();
    }
}

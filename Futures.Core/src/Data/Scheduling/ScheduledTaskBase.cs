/*
 * Base for scheduled tasks. It holds the TaskName the scheduler matches against config Ids and an
 * optional stock service, and provides a logger that prefixes the name; subclasses implement
 * ExecuteAsync, returning the saved count and a null error on success.
 */
using Futures.Core.Data;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data.Scheduling;

/// <summary>
/// 定时任务基类
/// </summary>
public abstract class ScheduledTaskBase
{
    protected readonly IStockService? StockService;
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("Scheduler");
    public string TaskName { get; }

    protected ScheduledTaskBase(string taskName, IStockService? stockService)
    {
        TaskName = taskName;
        StockService = stockService;
    }

    protected void Log(string message)
    {
        _logger.LogInformation($"[{TaskName}] {message}");
    }

    public abstract Task<(int Saved, string? Error)> ExecuteAsync();
}

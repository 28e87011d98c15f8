/*
 * Declares price alerts with monitoring. Alerts are listed, added, enabled or deleted by id, and
 * checked to produce triggers, which also reach subscribers through an event.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// Extends IDisposable, so whoever owns an instance should dispose it once monitoring is no
    /// longer needed.
    /// </summary>
    public interface IStockPriceAlertService : IDisposable
    {
        Task<List<StockPriceAlert>> GetAlertsAsync();
        Task<List<StockPriceAlert>> GetAlertsAsync(string tsCode);
        Task<StockPriceAlert> AddAlertAsync(StockPriceAlert alert);
        Task DeleteAlertAsync(long id);
        Task SetEnabledAsync(long id, bool enabled);
        Task<List<StockPriceAlertTrigger>> CheckAndTriggerAsync();
        void StartMonitoring();
        void StopMonitoring();
        bool IsMonitoring { get; }
        string LastCheckText { get; }
        string LastTriggerText { get; }
        /// <summary>
        /// Each invocation carries one trigger, while CheckAndTriggerAsync returns all of them as a
        /// list.
        /// </summary>
        event Action<StockPriceAlertTrigger>? OnAlertTriggered;
    }
}

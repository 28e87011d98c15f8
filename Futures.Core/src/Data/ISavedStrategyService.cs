/*
 * Declares storage and lifecycle of saved strategies: summaries, full records with legs, status
 * updates, price refresh, placing with a held fund, and closing with or without a realized PnL.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 已保存策略服务接口
/// </summary>
public interface ISavedStrategyService
{
    Task<List<SavedStrategySummary>> GetAllSummariesAsync();
    /// <summary>
    /// The result is nullable, so a caller must check for null.
    /// </summary>
    Task<SavedStrategy?> GetByIdAsync(int id);
    Task<int> SaveAsync(SavedStrategy strategy);
    Task DeleteAsync(int id);
    Task UpdateStatusAsync(int id, string status);
    Task<List<SavedStrategy>> GetAllWithLegsAsync();
    Task<List<SavedStrategy>> GetOpenStrategiesAsync();
    /// <summary>
    /// The caller passes the strategies to refresh as a list and gets back an int.
    /// </summary>
    Task<int> RefreshPricesAsync(List<SavedStrategy> strategies);
    Task CloseStrategyAsync(int id, string reason);
    Task MarkPlacedAsync(int id, decimal heldFund);
    Task CloseWithRealizedAsync(int id, string reason, decimal realizedPnL);
    Task<List<SavedStrategy>> GetOpenPlacedStrategiesAsync();
    Task<decimal> GetClosedRealizedPnLAsync();
    Task<List<SavedStrategy>> GetClosedPlacedStrategiesAsync();
}

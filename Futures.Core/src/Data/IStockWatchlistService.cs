/*
 * Declares a stock watchlist keyed by ts code: list it, test membership, add with a name, remove.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
    public interface IStockWatchlistService
    {
        Task<List<StockWatchItem>> GetAllAsync();
        Task<bool> IsInWatchlistAsync(string tsCode);
        Task AddAsync(string tsCode, string name);
        Task RemoveAsync(string tsCode);
    }
}

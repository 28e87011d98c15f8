/*
 * Declares storage of macro event records: fetch all, by product, by date range or both, or one by
 * string id; save singly or in batches; delete. It also lists recent records with actual values
 * and pending forecasts over day windows.
 */
namespace Futures.Core.Data;

using Futures.Core.Models;

/// <summary>
/// 用户/内置宏观经济事件服务接口
/// </summary>
public interface IUserMacroEntryService
{
    Task<List<UserMacroEntryRecord>> GetAllAsync();
    Task<List<UserMacroEntryRecord>> GetByProductAsync(string productId);
    Task<List<UserMacroEntryRecord>> GetByDateRangeAsync(DateTime start, DateTime end);
    Task<List<UserMacroEntryRecord>> GetByProductAndDateAsync(string productId, DateTime start, DateTime end);
    Task<UserMacroEntryRecord?> GetByIdAsync(string id);
    Task SaveAsync(UserMacroEntryRecord record);
    Task SaveBatchAsync(IEnumerable<UserMacroEntryRecord> records);
    Task DeleteAsync(string id);
    Task<List<UserMacroEntryRecord>> GetRecentWithActualAsync(int daysBack = 7);
    Task<List<UserMacroEntryRecord>> GetPendingForecastAsync(int daysAhead = 7);
    /// <summary>
    /// Takes a single date and returns the records produced for it from the built-in entries.
    /// </summary>
    Task<List<UserMacroEntryRecord>> GeneratePendingFromBuiltInAsync(DateTime date);
}

/*
 * Declares saving a batch of mapping records and reading, per tsCode, the latest record (nullable)
 * or a history with optional date bounds.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 主力与次主力合约映射持久化服务
/// </summary>
public interface IFuturesMappingPersistenceService
{
    Task SaveEntriesAsync(List<FuturesMappingRecord> entries);
    Task<FuturesMappingRecord?> GetLatestMappingAsync(string tsCode);
    Task<List<FuturesMappingRecord>> GetHistoryAsync(string tsCode, DateTime? startDate = null, DateTime? endDate = null);
}

namespace Futures.Core.Data;

using Futures.Core.Models;

/// <summary>
/// 仓单持久化服务接口
/// </summary>
public interface IWarehouseReceiptPersistenceService
{
    /// <summary>
    /// 保存仓单条目到数据库（先删除同日数据再插入）。
    /// 只保存有有效数量的记录（WhId &gt; 0 且 (Receipt &gt; 0 或 Forecast &gt; 0)）。
    /// </summary>
    Task SaveEntriesAsync(List<WarehouseReceiptRecord> entries);

    /// <summary>
    /// 查询指定品种在日期范围内的所有仓单历史记录
    /// </summary>
    Task<List<WarehouseReceiptRecord>> GetHistoryAsync(string symbol, DateTime startDate, DateTime endDate);

    /// <summary>
    /// 查询指定品种、仓库、仓库编号、日期的单条记录
    /// </summary>
    Task<WarehouseReceiptRecord?> GetEntryAsync(string symbol, string warehouse, string whId, DateTime tradeDate);

    /// <summary>
    /// 返回指定品种有数据的日期列表（降序）
    /// </summary>
    Task<List<DateTime>> GetAvailableDatesAsync(string symbol);
}

using System.Data.Common;
using Futures.Core.Models;

namespace Futures.Core.Data
{
using System.Threading.Tasks;

/// <summary>
/// 期货持仓数据持久化服务 — 仅持久化与持仓直接相关的数据至 PostgreSQL
/// （多空持仓与龙虎榜排名）
    /// </summary>
    public interface IFutHoldingPersistenceService
    {
        /// <summary>
        /// 批量保存期货持仓记录（UPSERT）
        /// </summary>
        Task SaveAsync(IEnumerable<FutHoldingRecord> rows);

        /// <summary>
        /// 按日期范围查询已存储的持仓数据
        /// </summary>
        Task<List<FutHoldingRecord>> GetByDateRangeAsync(DateOnly startDate, DateOnly endDate, string? exchange = null);

        /// <summary>
        /// 早于指定日期、有持仓数据的最近交易日（无则 null）
        /// </summary>
        Task<DateOnly?> GetLatestTradeDateBeforeAsync(DateOnly date);
    }
}

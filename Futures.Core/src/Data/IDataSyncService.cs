
namespace Futures.Core.Data
{
/// <summary>
/// 本地 → Supabase 云端数据同步服务
/// 方案：会员点"导出"按钮 → 弹窗确认 → 后台批量 UPSERT 到 Supabase
/// 仅采集结果导出，不进 SSOT，不反向刷新 SSOT
        /// </summary>
        public interface IDataSyncService
    {
        /// <summary>会员号不为空才启用</summary>
        bool IsEnabled { get; }

        /// <summary>最近一次导出的摘要（UI 页脚展示）</summary>
        IReadOnlyList<DataSyncResult> LastResults { get; }

        /// <summary>导出成功事件（UI 提示）</summary>
        event Action<IReadOnlyList<DataSyncResult>>? SyncCompleted;

        /// <summary>全量同步 — 所有表一次性导出</summary>
        Task<List<DataSyncResult>> SyncAllAsync(int days = 7);

        /// <summary>同步期货持仓</summary>
        Task<DataSyncResult> SyncHoldingAsync(System.DateOnly startDate, System.DateOnly endDate);

        /// <summary>同步期货仓单</summary>
        Task<DataSyncResult> SyncWarehouseAsync(System.DateOnly startDate, System.DateOnly endDate);

        /// <summary>同步合约参数</summary>
        Task<DataSyncResult> SyncContractParamsAsync(System.DateOnly tradeDate);

        /// <summary>同步主力合约映射</summary>
        Task<DataSyncResult> SyncMappingsAsync(System.DateOnly tradeDate);

        /// <summary>同步期货行情</summary>
        Task<DataSyncResult> SyncFutDailyAsync(System.DateOnly startDate, System.DateOnly endDate);

        /// <summary>同步期权行情</summary>
        Task<DataSyncResult> SyncOptDailyAsync(System.DateOnly startDate, System.DateOnly endDate);
    }
}

using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 信号历史记录与统计服务
/// </summary>
public interface ISignalHistoryService
{
    /// <summary>记录一条新信号（同名别名）</summary>
    Task<SignalHistoryRecord> RecordAsync(SignalHistoryRecord record);
    /// <summary>UpsertOpenSignalAsync 语义唯一入口（兼容旧名）</summary>
    Task<SignalHistoryRecord> RecordSignalAsync(SignalHistoryRecord record);

    /// <summary>获取信号历史列表（可按品种、方向、来源过滤）</summary>
    Task<List<SignalHistoryRecord>> GetRecordsAsync(
        string? productId = null,
        string? direction = null,
        string? source = null,
        int limit = 500);

    /// <summary>计算统计指标（同步，从内存中记录计算）</summary>
    Task<SignalStats> GetStatsAsync(string? productId = null, string? direction = null, string? source = null);

    /// <summary>按信号来源分组的策略可靠性统计</summary>
    Task<List<StrategyReliability>> GetStrategyReliabilityAsync();

    /// <summary>策略闭环 SQL 聚合统计（总体/按来源/按品种）</summary>
    Task<ExecutionReconciliationStats> GetExecutionReconciliationAsync(
        string? productId = null, string? direction = null, string? source = null);

    /// <summary>计算统计指标（公开同步版：供报表模块复用 + 单元测试直接验证金额/PF 计算口径）</summary>
    SignalStats ComputeStats(List<SignalHistoryRecord> records);

    /// <summary>从给定记录集合计算闭环统计（公开同步版本；ReportModule 仅需"已被隔离的记录"部分）</summary>
    ExecutionReconciliationStats ComputeReconciliation(List<SignalHistoryRecord> records);

    /// <summary>
    /// 标记信号平仓（计算 PnL）
    /// </summary>
    /// <param name="id">信号记录 ID</param>
    /// <param name="closePrice">平仓价</param>
    /// <param name="exitReason">退出原因：main_contract_switch / manual / target_hit / stop_loss / 其他</param>
    Task<SignalHistoryRecord?> CloseSignalAsync(long id, decimal closePrice, string exitReason = "manual");

    /// <summary>删除一条记录</summary>
    Task DeleteAsync(long id);

    /// <summary>
    /// 按 productId + direction + date 查找未平仓的持仓信号记录 ID
    /// </summary>
    Task<long> FindSignalIdAsync(string productId, string direction, DateTime day, string source);

    /// <summary>将持仓记录与信号历史记录关联（设置持仓的 LinkedSignalId）</summary>
    Task<int> LinkPositionAsync(long signalId, int positionId);

    /// <summary>
    /// 将实际成交信息补录到信号记录的 ActualEntry* 字段。
    /// 注：record_id（唯一数字键）作为稳定关联，不依赖快照中继。
    /// </summary>
    Task<int> BackfillActualEntryAsync(long signalId, decimal price, DateTime? time, int volume);
}

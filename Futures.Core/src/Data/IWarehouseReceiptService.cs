namespace Futures.Core.Data;

using Futures.Core.Models;

/// <summary>
/// 仓单分析服务接口（共享契约，CLI + Desktop 共用）
/// </summary>
public interface IWarehouseReceiptService
{
    /// <summary>
    /// 获取指定品种的仓单持仓分析文本（带幂等优化）
    /// </summary>
    Task<string> GetAnalysisAsync(string productId);

    /// <summary>
    /// 获取结构化的仓单压力信号
    /// </summary>
    Task<WarehouseSignal> GetSignalAsync(string productId);

    /// <summary>
    /// 查询指定品种近 N 年内的仓单历史记录
    /// </summary>
    Task<List<WarehouseReceiptRecord>> GetHistoryAsync(string productId, int years = 5);
}

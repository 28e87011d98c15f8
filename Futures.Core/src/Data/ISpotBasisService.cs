using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 期现基差分析服务。
/// 用 CNOOC 动态均价化工品替代 SHFE 原油 Bloomberg 报价。
/// </summary>
public interface ISpotBasisService
{
    /// <summary>
    /// 获取品种的基差分析信号（含 EMA-N 历史计算）。
    /// 快照表为空时返回 null（首次部署需手工录入快照）。
    /// </summary>
    /// <param name="productId">品种代码</param>
    /// <param name="futuresPrice">期货最新价</param>
    Task<BasisSignal?> GetSignalAsync(string productId, decimal futuresPrice);

    /// <summary>构建 BASIS 口径分析文本，供行情总览面板直接展示。</summary>
    Task<string?> GetAnalysisNoteAsync(string productId, decimal futuresPrice);

    /// <summary>查询最近 N 天基差历史，返回每日历史点（按交易日期升序）</summary>
    Task<List<BasisHistoryPoint>> GetBasisHistoryAsync(string productId, int days);
}

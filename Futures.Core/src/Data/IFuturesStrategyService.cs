using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 期货策略匹配服务接口。
/// </summary>
public interface IFuturesStrategyService
{
    /// <summary>
    /// 根据综合研判结果匹配最优的期货策略方案。
    /// </summary>
    /// <param name="suggestion">综合研判结果</param>
    /// <param name="greekData">Greek 汇总数据（可为 null）</param>
    /// <param name="productId">品种代码</param>
    /// <param name="underlyingPrice">当前标的价格</param>
    /// <param name="maxResults">返回最大方案数</param>
    /// <param name="accountEquity">账户权益（默认 100 万）</param>
    /// <param name="positionRatio">可用仓位比例（默认 20%）</param>
    /// <returns>按评分降序排列的方案列表</returns>
    Task<List<ScoredFuturesStrategy>> MatchAsync(
        CombinedSuggestion suggestion,
        GreekExposureData? greekData,
        string productId,
        decimal underlyingPrice,
        int maxResults = 5,
        decimal accountEquity = 1_000_000m,
        decimal positionRatio = 0.20m,
        string? contractSymbol = null);
}

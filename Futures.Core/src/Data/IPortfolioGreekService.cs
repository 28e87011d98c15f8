using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 投资组合Greek风险暴露计算服务
/// </summary>
public interface IPortfolioGreekService
{
    /// <summary>获取当前投资组合的Greek汇总</summary>
    Task<PortfolioGreekSummary> GetPortfolioGreeksAsync();
}

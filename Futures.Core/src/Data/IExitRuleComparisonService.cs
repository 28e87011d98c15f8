using Futures.Core.Models;

namespace Futures.Core.Data
{
/// <summary>
/// 出场策略回测比较服务接口
/// 采用 Parrondo 交错演化框架: 买入比较相同情绪(期权)，卖出比较不同情绪(期权+期货)
    /// </summary>
    public interface IExitRuleComparisonService
    {
        /// <summary>
        /// 执行出场策略比较回测
        /// </summary>
        /// <param name="request">比较请求参数</param>
        /// <returns>比较结果，包含买入和卖出双轨统计</returns>
        Task<ExitComparisonResult> CompareAsync(ExitComparisonRequest request);
    }
}

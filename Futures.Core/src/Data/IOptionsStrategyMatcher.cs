using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IOptionsStrategyMatcher
{
    /// <summary>
    /// 根据市场研判结果匹配最优期权策略
    /// </summary>
    /// <param name="condition">市场研判结果</param>
    /// <param name="topN">返回前 N 个方案</param>
    /// <param name="multiLegOnly">仅返回多合约策略</param>
    /// <param name="allowNakedShort">是否允许返回裸卖策略（默认 false，即裸卖完全过滤）</param>
    List<ScoredStrategy> Match(MarketCondition condition, int topN = 5, bool multiLegOnly = false, bool allowNakedShort = false);
    
    /// <summary>
    /// 为选定策略计算具体执行细节（双腿价差、权利金、Greeks、逐仓/合约参数计算、具体合约匹配等）
    /// </summary>
    /// <param name="strategy">选定的策略</param>
    /// <param name="data">Greeks 汇总数据</param>
    /// <param name="condition">市场研判结果（可选，用于生成 PlanRationale）</param>
    /// <returns>带有完整可执行参数的策略方案</returns>
    StrategyExecutionPlan GenerateExecutionPlan(OptionsStrategy strategy, GreekExposureData data, MarketCondition? condition = null);
}

namespace Futures.Core.Models;

/// <summary>
/// 回测交易入场维度归因的键（BacktestTrade.DimensionScores，由 StrategyBacktestService 写入），
/// 顺序即归因图的柱序。
/// </summary>
public static class DimensionLabels
{
    public static string[] AllKeys { get; } =
        ["方向得分", "期限结构", "仓单变化", "持仓排名", "价差偏离", "席位趋势", "基差方向", "综合评分"];
}

namespace Futures.Core.Models;

/// <summary>
/// 自动执行日志的聚合结果：汇总统计 + 逐笔实盘交易（供回测 vs 实盘对账）
/// </summary>
public class AutoExecutionAnalysis
{
    public AutoExecutionStats Stats { get; set; } = new();
    public List<LiveTrade> LiveTrades { get; set; } = new();
}

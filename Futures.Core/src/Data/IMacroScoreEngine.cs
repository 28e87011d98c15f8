using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// Scores one product from past events and upcoming calendar entries.
/// </summary>
public interface IMacroScoreEngine
{
    /// <summary>
    /// 评估指定品种在指定日期的宏观信号分
    /// </summary>
    /// <param name="productId">品种 ID</param>
    /// <param name="lookbackDays">回溯天数（历史事件）</param>
    /// <param name="lookaheadDays">前瞻天数（未来日历）</param>
    Task<MacroScoreResult> EvaluateAsync(string productId, int lookbackDays = 7, int lookaheadDays = 7);

    /// <summary>
    /// 生成人可读的评分摘要
    /// </summary>
    Task<string> GetSummaryTextAsync(string productId, int lookbackDays = 7, int lookaheadDays = 7);

    /// <summary>
    /// 检查未命中事件中哪些数据源为 NULL（供提示展示）
    /// </summary>
    Task<List<string>> GetPendingDataSourceTipsAsync(string productId, int daysAhead = 7);
}

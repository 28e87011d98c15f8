/*
 * Per-product macro score: a weighted total, bullish, bearish and event counts, counts of upcoming
 * events, a summary and per-event detail items. Each detail item holds the previous, forecast and
 * actual values as text, a nullable surprise score, a direction of +1, -1 or 0, a weight and its
 * contribution to the total. No summing or weighting happens in these classes.
 */
namespace Futures.Core.Models;

/// <summary>
/// 宏观评分结果（品种维度）
/// </summary>
public class MacroScoreResult
{
    public string ProductId { get; set; } = "";
    /// <summary>加权总分，正 = 偏多，负 = 偏空</summary>
    public double TotalScore { get; set; }
    public int BullishCount { get; set; }
    public int BearishCount { get; set; }
    public int TotalEvents { get; set; }
    /// <summary>窗口内已填预测、待发布的事件数</summary>
    public int UpcomingForecastCount { get; set; }
    /// <summary>窗口内待发布的高影响事件数</summary>
    public int HighImpactUpcomingCount { get; set; }
    public string Summary { get; set; } = "";
    public List<MacroEventScoreItem> Items { get; set; } = new();
}

/// <summary>
/// 单个已发布宏观事件的评分明细
/// </summary>
public class MacroEventScoreItem
{
    public string Title { get; set; } = "";
    public DateTime EventTime { get; set; }
    public string? PreviousValue { get; set; }
    public string? ForecastValue { get; set; }
    public string? ActualValue { get; set; }
    public double? SurpriseScore { get; set; }
    /// <summary>+1 利多 / -1 利空 / 0 不确定</summary>
    public int Direction { get; set; }
    public double Weight { get; set; }
    public double ScoreContribution { get; set; }
    public string DataSource { get; set; } = "";
}

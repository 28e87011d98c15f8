/*
 * Holds the texts for one product's analysis plus a flag. Empty returns a new instance on every
 * call, with all texts blank and HasResult false.
 */
namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 品种综合分析结果（多头主力 / 空头主力 / 多空对比 / 分歧等级），由持仓龙虎榜计算。
/// </summary>
public class AnalysisResult
{
    /// <summary>无会员数据时的空结果（HasResult = false）。</summary>
    public static AnalysisResult Empty => new();

    public string LongText { get; set; } = "";

    public string ShortText { get; set; } = "";

    public string SummaryText { get; set; } = "";

    public string Disagreement { get; set; } = "";

    public bool HasResult { get; set; }
}

/*
 * Combines execution stats, per-strategy live-versus-backtest snapshots and improvement
 * suggestions into one report, with short display strings for its dates. The suggestion count text
 * counts Severity values "高" and "中" by exact string match, then gives the total.
 */
using System.Linq;

namespace Futures.Core.Models;

/// <summary>统一回顾报告（执行统计 + 绩效对比 + 改进建议）</summary>
public class TradeReviewReport
{
	/// <summary>DB 主键（未保存时为 0）</summary>
	public long Id { get; set; }
	/// <summary>
	/// Set to local DateTime.Now at construction unless assigned later.
	/// </summary>
	public DateTime GeneratedAt { get; set; } = DateTime.Now;
	public DateTime PeriodStart { get; set; }
	public DateTime PeriodEnd { get; set; }
	/// <summary>
	/// Shows month and day only, so a period crossing a year end prints as "12-28 ~ 01-03", with no
	/// year.
	/// </summary>
	public string PeriodText => $"{PeriodStart:MM-dd} ~ {PeriodEnd:MM-dd}";
	public string GeneratedText => GeneratedAt.ToString("MM-dd HH:mm");

	// 1. 自动执行统计
	public AutoExecutionStats AutoStats { get; set; } = new();

	// 2. 策略绩效对比（回测 vs 实盘）
	public List<StrategyPerformanceSnapshot> StrategySnapshots { get; set; } = [];

	// 3. 改进建议
	public List<ImprovementSuggestion> Suggestions { get; set; } = [];

	/// <summary>文本摘要</summary>
	public string SummaryText { get; set; } = "";

	/// <summary>完整报告文本</summary>
	public string ReportText { get; set; } = "";

	/// <summary>按优先级统计的建议数</summary>
	public string HighSuggestionCountText =>
		$"{Suggestions.Count(s => s.Severity == "高")} 高 / {Suggestions.Count(s => s.Severity == "中")} 中 / {Suggestions.Count} 条";
}

/*
 * Bundles one product's combined opportunity assessment: futures direction and signal counts,
 * volatility-cloud readings, the best options strategy, market regime, futures strategy and a
 * trading plan with entry zone, stop and take-profit. The caller sets every value; only
 * HasFuturesBacktest and HasIvPercentile are computed. Text defaults such as "观望", "★☆☆", "等",
 * "中性" and "Range" hold until a value is assigned.
 */
namespace Futures.Core.Models;

/// <summary>综合机会评分详情</summary>
public class TradingOpportunity
{
	public string ProductId { get; set; } = "";
	public string ProductName { get; set; } = "";
	public string ExchangeId { get; set; } = "";
	public decimal UnderlyingPrice { get; set; }

	// === 四因子评分 ===
	// 期货: 趋势方向 + 入场时机
	public string FuturesDirection { get; set; } = "观望";
	public string FuturesConfidence { get; set; } = "★☆☆";
	public string FuturesEntryTiming { get; set; } = "等";
	public int FuturesBullishSignals { get; set; }
	public int FuturesBearishSignals { get; set; }
	public bool IsChaseWarning { get; set; }

	// === 波动率云 ===
	public bool HasVolCloud { get; set; }
	/// <summary>
	/// Nullable, so a missing reading stays null instead of reading as 0; HasVolCloud is a separate
	/// flag and does not derive from these values.
	/// </summary>
	public decimal? VolCloudIv50 { get; set; }
	public string VolCloudIvTrend { get; set; } = "中性";
	public decimal? VolCloudSkew { get; set; }
	public int VolCloudSignal { get; set; }

	// 期权: 最优策略
	public int OptionsStrategyId { get; set; }
	public string OptionsStrategyName { get; set; } = "";
	public string OptionsStrategyLevel { get; set; } = "";
	public string OptionsStrategyDirection { get; set; } = "";
	public double OptionsStrategyScore { get; set; }
	public string OptionsStrategyNote { get; set; } = "";

	// 市场环境
	public string MarketRegime { get; set; } = "Range";
	public string MarketRegimeNote { get; set; } = "";

	/// <summary>可执行期权计划</summary>
	public ResolvedOptionsPlan? OptionsPlan { get; set; }

	/// <summary>宏观分数</summary>
	public MacroScoreResult? MacroScore { get; set; }

	// 期货策略
	public string FuturesStrategyName { get; set; } = "";
	public string FuturesStrategyLevel { get; set; } = "";
	public double FuturesStrategyScore { get; set; }
	public string FuturesStrategyNote { get; set; } = "";
	public string FuturesBacktestNote { get; set; } = "";
	/// <summary>
	/// True for any non-empty note, including one made only of spaces.
	/// </summary>
	public bool HasFuturesBacktest => !string.IsNullOrEmpty(FuturesBacktestNote);

	// === 交易计划 ===
	public double TotalScore { get; set; }
	public string Recommendation { get; set; } = "";
	public string Reasoning { get; set; } = "";
	public string PlainSummary { get; set; } = "";
	public string BriefLine { get; set; } = "";
	public int SuggestedVolume { get; set; }
	public decimal PlanEntryPrice { get; set; }
	/// <summary>
	/// StopLoss and TakeProfit are display text, while NumericStopLoss and NumericTakeProfit1 hold
	/// the numbers; nothing here keeps the two in step.
	/// </summary>
	public string StopLoss { get; set; } = "";
	public string TakeProfit { get; set; } = "";
	public decimal NumericStopLoss { get; set; }
	public decimal NumericTakeProfit1 { get; set; }
	public decimal EntryZoneLow { get; set; }
	public decimal EntryZoneHigh { get; set; }
	public string TakeProfitRule { get; set; } = "";
	public string StopLossRule { get; set; } = "";
	public string IvRegime { get; set; } = "";

	/// <summary>当前合约 IV 分位</summary>
	public decimal? IvPercentile { get; set; }
	/// <summary>
	/// True whenever IvPercentile has a value, including 0.
	/// </summary>
	public bool HasIvPercentile => IvPercentile.HasValue;

	/// <summary>中期方向信号（null 表示数据不足）</summary>
	public MidTermSignal? MidTermSignal { get; set; }
}

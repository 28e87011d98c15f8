/*
 * Row model for a strategy-level PnL table. The caller fills total PnL, per-Greek exposures,
 * per-refresh PnL, actual PnL and running cumulative PnL, and each value has a matching display
 * string and, for most, a color string. Money amounts use F0 with an explicit "+" on non-negative
 * values, and colors depend only on the sign. CumExplainedPnL and CumUnexplainedPnL are the only
 * computed figures. HasDetails depends on LegRows, not on Legs.
 */
namespace Futures.Core.Models;

/// <summary>策略级 PnL 行（期权环境表格）</summary>
public class StrategyPnLRow
{
	public int Id { get; set; }
	public string Name { get; set; } = "";
	public string ExchangeId { get; set; } = "";
	public string ProductId { get; set; } = "";
	public string ContractMonth { get; set; } = "";
	public List<SavedStrategyLeg> Legs { get; set; } = new();
	public double TotalPnL { get; set; }
	/// <summary>
	/// F0 rounds to whole units, so 12.4 shows "+12" and 0 shows "+0".
	/// </summary>
	public string TotalPnLDisplay => TotalPnL >= 0 ? $"+{TotalPnL:F0}" : $"{TotalPnL:F0}";
	/// <summary>
	/// Non-negative values map to "#F44336" and negative ones to "#4CAF50"; every color property
	/// below uses the same pair and the same test.
	/// </summary>
	public string TotalPnLColor => TotalPnL >= 0 ? "#F44336" : "#4CAF50";

	/// <summary>
	/// Exposure strings have no "+" prefix and no color; they show two decimals, except gamma.
	/// </summary>
	public double DeltaExposure { get; set; }
	public double DeltaPnL { get; set; }
	public string DeltaExposureDisplay => $"{DeltaExposure:F2}";
	public string DeltaPnLDisplay => DeltaPnL >= 0 ? $"+{DeltaPnL:F0}" : $"{DeltaPnL:F0}";
	public string DeltaPnLColor => DeltaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double GammaExposure { get; set; }
	public double GammaPnL { get; set; }
	/// <summary>
	/// Four decimals keep a gamma of 0.0012 visible, where F2 would show 0.00.
	/// </summary>
	public string GammaExposureDisplay => $"{GammaExposure:F4}";
	public string GammaPnLDisplay => GammaPnL >= 0 ? $"+{GammaPnL:F0}" : $"{GammaPnL:F0}";
	public string GammaPnLColor => GammaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double ThetaExposure { get; set; }
	public double ThetaPnL { get; set; }
	public string ThetaExposureDisplay => $"{ThetaExposure:F2}";
	public string ThetaPnLDisplay => ThetaPnL >= 0 ? $"+{ThetaPnL:F0}" : $"{ThetaPnL:F0}";
	public string ThetaPnLColor => ThetaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double VegaExposure { get; set; }
	public double VegaPnL { get; set; }
	public string VegaExposureDisplay => $"{VegaExposure:F2}";
	public string VegaPnLDisplay => VegaPnL >= 0 ? $"+{VegaPnL:F0}" : $"{VegaPnL:F0}";
	public string VegaPnLColor => VegaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double RhoExposure { get; set; }
	public double RhoPnL { get; set; }
	public string RhoExposureDisplay => $"{RhoExposure:F2}";
	public string RhoPnLDisplay => RhoPnL >= 0 ? $"+{RhoPnL:F0}" : $"{RhoPnL:F0}";
	public string RhoPnLColor => RhoPnL >= 0 ? "#F44336" : "#4CAF50";

	public double PnLChange { get; set; }
	public string PnLChangeDisplay =>
		PnLChange >= 0 ? $"+{PnLChange:F0}" : $"{PnLChange:F0}";
	public string PnLChangeColor => PnLChange >= 0 ? "#F44336" : "#4CAF50";

	// ── 真实预计 PnL（公式 × 实际变化量）─────────────────────
	public double ActualDeltaPnL { get; set; }
	/// <summary>
	/// Of the five Actual* amounts, only delta and gamma have a color property; theta, vega and rho
	/// get a display string only.
	/// </summary>
	public string ActualDeltaPnLDisplay => ActualDeltaPnL >= 0 ? $"+{ActualDeltaPnL:F0}" : $"{ActualDeltaPnL:F0}";
	public string ActualDeltaPnLColor => ActualDeltaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double ActualGammaPnL { get; set; }
	public string ActualGammaPnLDisplay => ActualGammaPnL >= 0 ? $"+{ActualGammaPnL:F0}" : $"{ActualGammaPnL:F0}";
	public string ActualGammaPnLColor => ActualGammaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double ActualThetaPnL { get; set; }
	public string ActualThetaPnLDisplay => ActualThetaPnL >= 0 ? $"+{ActualThetaPnL:F0}" : $"{ActualThetaPnL:F0}";

	public double ActualVegaPnL { get; set; }
	public string ActualVegaPnLDisplay => ActualVegaPnL >= 0 ? $"+{ActualVegaPnL:F0}" : $"{ActualVegaPnL:F0}";

	public double ActualRhoPnL { get; set; }
	public string ActualRhoPnLDisplay => ActualRhoPnL >= 0 ? $"+{ActualRhoPnL:F0}" : $"{ActualRhoPnL:F0}";

	// ── P&L 归因合计 ──────────────────────────────────────────
	public double ExplainedPnL { get; set; }
	/// <summary>
	/// ExplainedPnL and UnexplainedPnL are stored values set by the caller, unlike the cumulative
	/// pair below, which is computed on every read.
	/// </summary>
	public string ExplainedPnLDisplay => ExplainedPnL >= 0 ? $"+{ExplainedPnL:F0}" : $"{ExplainedPnL:F0}";
	public string ExplainedPnLColor => ExplainedPnL >= 0 ? "#F44336" : "#4CAF50";

	public double UnexplainedPnL { get; set; }
	public string UnexplainedPnLDisplay => UnexplainedPnL >= 0 ? $"+{UnexplainedPnL:F0}" : $"{UnexplainedPnL:F0}";
	public string UnexplainedPnLColor => UnexplainedPnL >= 0 ? "#F44336" : "#4CAF50";

	/// <summary>标的价格变化（相比上次刷新）</summary>
	public double UnderlyingChange { get; set; }
	public string UnderlyingChangeDisplay => $"{UnderlyingChange:F2}";

	/// <summary>距上次刷新的天数（0 表示首次）</summary>
	public double TimeElapsedDays { get; set; }
	/// <summary>
	/// Four decimals show intraday gaps: one hour is 1/24, about 0.0417 days, which F2 would round
	/// to 0.04.
	/// </summary>
	public string TimeElapsedDaysDisplay => $"{TimeElapsedDays:F4}";

	// 累计 PnL
	public double CumDeltaPnL { get; set; }
	public string CumDeltaPnLDisplay => CumDeltaPnL >= 0 ? $"+{CumDeltaPnL:F0}" : $"{CumDeltaPnL:F0}";
	public string CumDeltaPnLColor => CumDeltaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double CumGammaPnL { get; set; }
	public string CumGammaPnLDisplay => CumGammaPnL >= 0 ? $"+{CumGammaPnL:F0}" : $"{CumGammaPnL:F0}";
	public string CumGammaPnLColor => CumGammaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double CumThetaPnL { get; set; }
	public string CumThetaPnLDisplay => CumThetaPnL >= 0 ? $"+{CumThetaPnL:F0}" : $"{CumThetaPnL:F0}";
	public string CumThetaPnLColor => CumThetaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double CumVegaPnL { get; set; }
	public string CumVegaPnLDisplay => CumVegaPnL >= 0 ? $"+{CumVegaPnL:F0}" : $"{CumVegaPnL:F0}";
	public string CumVegaPnLColor => CumVegaPnL >= 0 ? "#F44336" : "#4CAF50";

	public double CumRhoPnL { get; set; }
	public string CumRhoPnLDisplay => CumRhoPnL >= 0 ? $"+{CumRhoPnL:F0}" : $"{CumRhoPnL:F0}";
	public string CumRhoPnLColor => CumRhoPnL >= 0 ? "#F44336" : "#4CAF50";

	/// <summary>
	/// Recomputed on each read from the five cumulative amounts: delta 300, gamma -50, theta -120,
	/// vega 40 and rho 0 sum to 170.
	/// </summary>
	public double CumExplainedPnL => CumDeltaPnL + CumGammaPnL + CumThetaPnL + CumVegaPnL + CumRhoPnL;
	public string CumExplainedPnLDisplay => CumExplainedPnL >= 0 ? $"+{CumExplainedPnL:F0}" : $"{CumExplainedPnL:F0}";
	public string CumExplainedPnLColor => CumExplainedPnL >= 0 ? "#F44336" : "#4CAF50";

	/// <summary>
	/// The part of TotalPnL the cumulative Greeks leave unaccounted: a TotalPnL of 200 with
	/// CumExplainedPnL of 170 gives 30; it follows any later change to TotalPnL or a cumulative
	/// amount.
	/// </summary>
	public double CumUnexplainedPnL => TotalPnL - CumExplainedPnL;
	public string CumUnexplainedPnLDisplay => CumUnexplainedPnL >= 0 ? $"+{CumUnexplainedPnL:F0}" : $"{CumUnexplainedPnL:F0}";
	public string CumUnexplainedPnLColor => CumUnexplainedPnL >= 0 ? "#F44336" : "#4CAF50";
	/// <summary>
	/// HasDetails tests this list, not Legs, so a row with legs but no leg rows shows no details
	/// button.
	/// </summary>
	public List<StrategyLegPnLRow> LegRows { get; set; } = new();

	/// <summary>是否显示明细按钮（至少有一个腿）</summary>
	public bool HasDetails => LegRows.Count > 0;
}

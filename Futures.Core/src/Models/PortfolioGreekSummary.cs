/*
 * Portfolio-wide Greek view built on three levels. PortfolioGreekSummary holds the totals, the
 * split of Delta between futures and options, and the explanatory notes, and it owns the
 * per-strategy, per-product and per-leg lists. Every number and note is a plain settable property
 * filled by the caller; these classes only format the values with signs, fixed decimals and colour
 * codes. Nothing here checks that the totals equal the sums over the lists.
 */
using System;
using System.Collections.Generic;

namespace Futures.Core.Models;

/// <summary>
/// 组合 Greek 总览（全部 Strategy 汇总）
/// </summary>
public class PortfolioGreekSummary
{
    // ── 组合总计 ──
    public decimal TotalDelta { get; set; }
    public decimal TotalGamma { get; set; }
    public decimal TotalTheta { get; set; }
    public decimal TotalVega { get; set; }
    public decimal TotalRho { get; set; }

    // ── 期货敞口 ──
    public decimal FuturesDelta { get; set; }

    // ── 期权敞口 ──
    public decimal OptionDelta { get; set; }

    // ── 方向判断 ──
    /// <summary>
    /// 组合 Delta 方向说明。
    /// 总Delta>0 → 净看多；总Delta<0 → 净看空；=0 → 方向中性。
    /// </summary>
    public string DirectionNote { get; set; } = "";

    // ── Gamma 风险说明 ──
    /// <summary>
    /// 组合 Gamma 风险说明。
    /// Gamma>0 → 价格突破方向的二阶收益（买方Gamma）；Gamma<0 → 双向突破损失（卖方Gamma）。
    /// </summary>
    public string GammaNote { get; set; } = "";

    // ── Theta 说明 ──
    /// <summary>
    /// 组合 Theta 收益/成本说明。
    /// Theta>0 → 收取时间收益（卖方）；Theta<0 → 支付时间成本（买方）。
    /// </summary>
    public string ThetaNote { get; set; } = "";

    // ── Vega 风险说明 ──
    /// <summary>
    /// 组合 Vega 波动率风险说明。
    /// Vega>0 → 波动率上升有利（买方）；Vega<0 → 波动率下降有利（卖方）。
    /// </summary>
    public string VegaNote { get; set; } = "";

    // ── 汇总文字 ──
    public string SummaryText { get; set; } = "";

    public int LegCount { get; set; }
    public int StrategyCount { get; set; }
    public int FuturesCount { get; set; }

    // ── 按策略组 ──
    public List<PortfolioGreekStrategy> Strategies { get; set; } = new();

    // ── 按品种汇总 ──
    public List<PortfolioGreekProduct> Products { get; set; } = new();

    // ── 每张腿 ──
    public List<PortfolioGreekLeg> Legs { get; set; } = new();

    /// <summary>
    /// The default records the local time at which the object is constructed, not the time of the
    /// Greek data, unless the caller overwrites it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>Delta 风险提示（给手机端的非术语说明）</summary>
    public List<string> RemedyNotes { get; set; } = new();

    // ── 显示辅助方法 ──
    public string DeltaText => TotalDelta >= 0 ? $"+{TotalDelta:N0}" : $"{TotalDelta:N0}";
    public string GammaText => TotalGamma >= 0 ? $"+{TotalGamma:N0}" : $"{TotalGamma:N0}";
    public string ThetaText => TotalTheta >= 0 ? $"+{TotalTheta:N0}" : $"{TotalTheta:N0}";
    public string VegaText => TotalVega >= 0 ? $"+{TotalVega:N0}" : $"{TotalVega:N0}";
    public string RhoText => TotalRho >= 0 ? $"+{TotalRho:N0}" : $"{TotalRho:N0}";

    /// <summary>
    /// The colour mapping differs by Greek. Positive Delta, Vega and Rho show red and negative
    /// values green, while Gamma and Theta are inverted so that positive shows green. Zero is grey
    /// for all five.
    /// </summary>
    public string DeltaColor => TotalDelta > 0 ? "#F44336" : TotalDelta < 0 ? "#4CAF50" : "#999";
    /// <summary>
    /// Green for positive Gamma matches the 正Gamma colour in PortfolioGreekProduct.GammaRiskColor.
    /// </summary>
    public string GammaColor => TotalGamma > 0 ? "#4CAF50" : TotalGamma < 0 ? "#F44336" : "#999";
    public string ThetaColor => TotalTheta > 0 ? "#4CAF50" : TotalTheta < 0 ? "#F44336" : "#999";
    public string VegaColor => TotalVega > 0 ? "#F44336" : TotalVega < 0 ? "#4CAF50" : "#999";
    public string RhoColor => TotalRho > 0 ? "#F44336" : TotalRho < 0 ? "#4CAF50" : "#999";

    /// <summary>
    /// The futures and option Delta parts use the same signed N0 format as the totals but have no
    /// colour property.
    /// </summary>
    public string FuturesDeltaText => FuturesDelta >= 0 ? $"+{FuturesDelta:N0}" : $"{FuturesDelta:N0}";
    public string OptionDeltaText => OptionDelta >= 0 ? $"+{OptionDelta:N0}" : $"{OptionDelta:N0}";
}

/// <summary>
/// 按品种分类的 Greek 汇总
/// </summary>
public class PortfolioGreekProduct
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Derived from ProductId on each read, the same way as PortfolioGreekStrategy.DisplayName.
    /// </summary>
    public string DisplayName => ProductChineseName.GetDisplayLabel(ProductId);
    public decimal Delta { get; set; }
    public decimal Gamma { get; set; }
    public decimal Theta { get; set; }
    public decimal Vega { get; set; }
    public decimal Rho { get; set; }
    /// <summary>
    /// StrategyCount and LegCount are supplied values; they are not counted from the summary's
    /// lists.
    /// </summary>
    public int StrategyCount { get; set; }
    public int LegCount { get; set; }

    /// <summary>方向隐含：此品种的 Delta 方向</summary>
    public string DirectionHint { get; set; } = "中性";

    /// <summary>Gamma 风险隐含：此品种的 Gamma 方向</summary>
    public string GammaRisk { get; set; } = "中性";

    public string DeltaText => Delta >= 0 ? $"+{Delta:N0}" : $"{Delta:N0}";
    public string GammaText => Gamma >= 0 ? $"+{Gamma:N0}" : $"{Gamma:N0}";
    public string ThetaText => Theta >= 0 ? $"+{Theta:N0}" : $"{Theta:N0}";
    public string VegaText => Vega >= 0 ? $"+{Vega:N0}" : $"{Vega:N0}";
    /// <summary>
    /// Matches exact strings only. The default 中性, and any label other than 偏多 or 偏空, falls through
    /// to grey.
    /// </summary>
    public string DirectionColor => DirectionHint switch
    {
        "偏多" => "#F44336",
        "偏空" => "#4CAF50",
        _ => "#999"
    };
    /// <summary>
    /// Only the exact labels 正Gamma and 负Gamma get a colour, so the default 中性 stays grey.
    /// </summary>
    public string GammaRiskColor => GammaRisk switch
    {
        "正Gamma" => "#4CAF50",   // 买方，突破有利
        "负Gamma" => "#F44336",   // 卖方，双向突破不利
        _ => "#999"
    };
}

/// <summary>
/// 单张期权腿的 Greek 信息（含实时主链数据和暴露量计算）
/// </summary>
public class PortfolioGreekLeg
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int StrategyId { get; set; }
    public string StrategyName { get; set; } = "";
    public string Symbol { get; set; } = "";
    /// <summary>
    /// TypeText treats only an uppercase 'C' as a call; any other char, lowercase 'c' included,
    /// displays as Put.
    /// </summary>
    public char OptionType { get; set; } = 'C';
    public decimal StrikePrice { get; set; }
    /// <summary>
    /// DirectionText shows 买入 only for the exact string "BUY". DirectionSign returns -1 only for
    /// "SELL" in any letter case and +1 for everything else, empty included.
    /// </summary>
    public string Direction { get; set; } = "BUY";
    /// <summary>
    /// 手数（持仓数量）。正数=买入方向，负数=卖出方向。
    /// 例如 quantity=2 代表买入2手，quantity=-3 代表卖出3手。
    /// </summary>
    public int Quantity { get; set; }
    /// <summary>合约乘数（如螺纹钢通常为 10 吨/手）</summary>
    public decimal Multiplier { get; set; } = 1;

    // ── 实时主链 Greek（头寸当前状态下的原始值）──
    public decimal? LiveDelta { get; set; }
    /// <summary>
    /// Null means no live value is available, and the matching Live*Text property then shows "--".
    /// </summary>
    public decimal? LiveGamma { get; set; }
    public decimal? LiveTheta { get; set; }
    public decimal? LiveVega { get; set; }
    public decimal? LiveRho { get; set; }

    // ── 计算的暴露量 ──
    public decimal DeltaExposure { get; set; }
    /// <summary>
    /// Exposures are stored values, not computed here from the Live* Greeks, Quantity or
    /// Multiplier, so they stay 0 until a caller sets them.
    /// </summary>
    public decimal GammaExposure { get; set; }
    public decimal ThetaExposure { get; set; }
    public decimal VegaExposure { get; set; }
    public decimal RhoExposure { get; set; }

    public string TypeText => OptionType == 'C' ? "Call" : "Put";
    public string DirectionText => Direction == "BUY" ? "买入" : "卖出";

    /// <summary>
    /// 行权方向符号：买方 = +1，卖方 = -1。
    /// 用于将 BS/Fair 模型（假设买方）的 Greek 值变换为实际方向的 Greek 值。
    /// 卖方 Delta = -买方 Delta，Gamma/Theta/Vega 同理。
    /// </summary>
    public int DirectionSign => string.Equals(Direction, "SELL", System.StringComparison.OrdinalIgnoreCase) ? -1 : 1;
    /// <summary>
    /// Raw Greeks keep four decimals (Gamma keeps six), so a LiveDelta of 0.52346 shows as 0.5235.
    /// </summary>
    public string LiveDeltaText => LiveDelta.HasValue ? $"{LiveDelta:F4}" : "--";
    public string LiveGammaText => LiveGamma.HasValue ? $"{LiveGamma:F6}" : "--";
    public string LiveThetaText => LiveTheta.HasValue ? $"{LiveTheta:F4}" : "--";
    public string LiveVegaText => LiveVega.HasValue ? $"{LiveVega:F4}" : "--";
    /// <summary>
    /// Exposures round to whole units with a sign, so -1234.4 shows as -1,234.
    /// </summary>
    public string DeltaExposureText => DeltaExposure >= 0 ? $"+{DeltaExposure:N0}" : $"{DeltaExposure:N0}";
    public string GammaExposureText => GammaExposure >= 0 ? $"+{GammaExposure:N0}" : $"{GammaExposure:N0}";
    public string ThetaExposureText => ThetaExposure >= 0 ? $"+{ThetaExposure:N0}" : $"{ThetaExposure:N0}";
    public string VegaExposureText => VegaExposure >= 0 ? $"+{VegaExposure:N0}" : $"{VegaExposure:N0}";
}

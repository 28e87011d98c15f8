/*
 * Models the journal of trading signals and the statistics built from it. Each SignalHistoryRecord
 * carries plan, entry and exit prices, and computed members turn them into display text and hex
 * colors. Its execution chip asks ExecutionClassifier to compare the effective entry price with
 * the AI plan price. The effective entry price is the real fill when one is bound, otherwise the
 * signal's entry price, and the classifier buckets the gap with a ±0.25% tolerance. SignalStats
 * and SignalGroupStats hold win rate, payoff and expectancy figures that are filled in by a caller
 * and only formatted here. ExecutionReconciliationStats summarises plan-versus-execution counts
 * and rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Futures.Core.Models;

/// <summary>
/// Computed members read the stored fields on every access and cache nothing, so ExecutionClass
/// reruns the classifier each time it is read.
/// </summary>
public class SignalHistoryRecord
{
    public long Id { get; set; }
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// The default "观望" matches no case in DirectionColor, so a fresh record is drawn gray.
    /// </summary>
    public string Direction { get; set; } = "观望";
    /// <summary>
    /// The default source likewise falls to the slate fallback color in SourceColor.
    /// </summary>
    public string Source { get; set; } = "手动记录";
    public string StrategyName { get; set; } = "";
    public string SignalDetail { get; set; } = "";
    public double TotalScore { get; set; }
    /// <summary>
    /// Classification falls back to this price when no real fill is bound, and EntryDeviationText
    /// also requires it to be positive.
    /// </summary>
    public decimal EntryPrice { get; set; }
    public decimal EntryZoneLow { get; set; }
    public decimal EntryZoneHigh { get; set; }
    /// <summary>AI 计划进场价（权威生命周期，不受 key_levels 的 SUP-1/RES-1 挤占）。</summary>
    public decimal PlanEntryPrice { get; set; }
    public decimal NumericStopLoss { get; set; }
    public decimal NumericTakeProfit1 { get; set; }
    /// <summary>
    /// Defaults to local wall-clock time at construction, the same clock HoldingDays uses for open
    /// records.
    /// </summary>
    public DateTime EntryTime { get; set; } = DateTime.Now;
    public string StopLossRule { get; set; } = "";
    public string TakeProfitRule { get; set; } = "";
    public string MidTermDirection { get; set; } = "";
    public string MidTermConfidence { get; set; } = "";
    public decimal MidTermScore { get; set; }

    /// <summary>中线方向芯片文本：方向 + 评分（评分=0 时仅显示方向）</summary>
    public string MidTermBadgeText => string.IsNullOrEmpty(MidTermDirection)
        ? "--"
        : (MidTermScore > 0 ? $"{MidTermDirection} {MidTermScore:F0}分" : MidTermDirection);

    /// <summary>中线方向芯片颜色（偏多红/偏空绿/中性灰）</summary>
    public string MidTermBadgeColor => MidTermDirection switch
    {
        "中线偏多" => "#E53935",
        "中线偏空" => "#43A047",
        "中线中性" => "#9E9E9E",
        _ => "#BDBDBD"
    };

    /// <summary>OPT-6 实际下单成交价（来自持仓；0 = 未绑定真实成交）</summary>
    public decimal ActualEntryPrice { get; set; }

    /// <summary>OPT-6 实际下单成交时间</summary>
    public DateTime? ActualEntryTime { get; set; }

    /// <summary>OPT-6 实际下单手数</summary>
    public int ActualVolume { get; set; }

    /// <summary>
    /// A zero or negative fill price means no fill is bound, and ExecutionClassifier then uses
    /// EntryPrice instead.
    /// </summary>
    public bool HasActualEntry => ActualEntryPrice > 0;

    /// <summary>OPT-6 实际入场展示文本：有持仓绑定显示真实成交价 × 手数，否则显示空</summary>
    public string ActualEntryText => !HasActualEntry ? "" :
        ActualVolume > 0 ? $"{ActualEntryPrice:N2} × {ActualVolume}手" : $"{ActualEntryPrice:N2}";

    /// <summary>期货净损益（OPT-13）：平仓 − 入场 − 手续费。
    /// 0 = 未平仓/无持仓/旧记录；WinRate/PnLPercent 等既有统计保留毛值不变。</summary>
    public decimal NetPnL { get; set; }

    /// <summary>
    /// Needs both a closed record and a nonzero NetPnL, so a closed trade that nets exactly 0 shows
    /// "--" like an open one.
    /// </summary>
    public bool HasNetPnL => IsClosed && NetPnL != 0;

    public bool IsClosed { get; set; }
    public decimal? ClosePrice { get; set; }
    public DateTime? CloseTime { get; set; }
    public decimal PnLPercent { get; set; }
    public decimal PnLAbsolute { get; set; }
    public bool IsWin { get; set; }
    public string ExitReason { get; set; } = "";

    /// <summary>安全网（P-23）：关联期货持仓 ID（0 = 未自动执行/未下单）。
    /// 非 0 时历史详情在该交易记录旁显示“已成交”徽章。</summary>
    public int PositionId { get; set; }

    /// <summary>是否已关联期货持仓（历史上曾触发过自动执行订单）。</summary>
    public bool HasPosition => PositionId > 0;

    /// <summary>已成交徽章文本："已成交" / "未自动执行"</summary>
    public string PositionBadgeText => PositionId > 0 ? "已成交" : "未自动执行";

    /// <summary>已成交徽章颜色（已成交绿 / 未成交灰）</summary>
    public string PositionBadgeColor => PositionId > 0 ? "#2E7D32" : "#9E9E9E";

    /// <summary>徽章提示（判据说明）</summary>
    public string PositionBadgeTip => PositionId <= 0
        ? "无自动执行成交记录 — 可能未下单/限价单未成交/非自动执行"
        : $"已关联期货持仓 #{PositionId}（自动执行成交），点击「持仓」跳转";

    /// <summary>
    /// A closed record at exactly zero prints "+0.00%" because the sign test uses &gt;=, while
    /// PnLColor paints zero gray.
    /// </summary>
    public string PnLText => IsClosed
        ? (PnLPercent >= 0 ? $"+{PnLPercent:F2}%" : $"{PnLPercent:F2}%")
        : "持仓中";

    public string PnLColor => IsClosed
        ? (PnLPercent > 0 ? "#F44336" : PnLPercent < 0 ? "#4CAF50" : "#999")
        : "#999";

    /// <summary>净损益展示文本（含手续费后）：+N元 / -N元（含费）/ --</summary>
    public string NetPnLText => !HasNetPnL ? "--" :
        (NetPnL >= 0 ? $"+{NetPnL:N0} 元" : $"{NetPnL:N0} 元");

    /// <summary>净损益颜色（红盈/绿亏，与行情色位一致）</summary>
    public string NetPnLColor => !HasNetPnL ? "#999" :
        (NetPnL > 0 ? "#F44336" : NetPnL < 0 ? "#4CAF50" : "#999");

    /// <summary>
    /// The win or loss label comes from the stored IsWin flag, independent of the sign of
    /// PnLPercent.
    /// </summary>
    public string StatusText => !IsClosed ? "⏳ 持仓中" : IsWin ? "✅ 盈利" : "❌ 亏损";

    public string StatusColor => !IsClosed ? "#FF9800" : IsWin ? "#4CAF50" : "#F44336";

    public string DirectionColor => Direction switch
    {
        "看多" => "#F44336",
        "看空" => "#4CAF50",
        "震荡" => "#FF9800",
        _ => "#9E9E9E"
    };

    public string SourceColor => Source switch
    {
        "交易机会" => "#6A1B9A",
        "期货研判" => "#E65100",
        "期权研判" => "#AB47BC",
        _ => "#455A64"
    };

    /// <summary>
    /// Unknown reason codes, including the empty default, pass through unchanged.
    /// </summary>
    public string ExitReasonText => ExitReason switch
    {
        "take_profit" => "止盈",
        "stop_loss" => "止损",
        "manual" => "手动",
        "timeout" => "超时",
        _ => ExitReason
    };

    /// <summary>
    /// Counts whole elapsed days and drops partial days; open records are measured up to now. For
    /// example, entry 2 days 20 hours ago gives 2. A span that comes out negative is clamped to 0.
    /// </summary>
    public int HoldingDays => Math.Max(0, ((CloseTime ?? DateTime.Now) - EntryTime).Days);

    /// <summary>是否有 AI 计划入场价（用于「按计划执行 offset 记账」）。</summary>
    public bool HasPlan => PlanEntryPrice > 0;

    /// <summary>入场归类（无 plan/无入场价 = NoPlan）。</summary>
    public ExecutionClassKind ExecutionClass => ExecutionClassifier.Classify(this);

    /// <summary>归类芯片文本：按计划 / 追价 / 更好价格 / （空=非执行关联）。</summary>
    public string ExecutionClassText => !HasPlan ? "" : (ExecutionClass switch
    {
        ExecutionClassKind.OnPlan => "按计划",
        ExecutionClassKind.Chased => "追价",
        ExecutionClassKind.BetterPrice => "更好价格",
        _ => ""
    });

    /// <summary>归类芯片颜色（按计划绿 / 追价红 / 更好价格蓝 / 无 plan 灰）。</summary>
    public string ExecutionClassColor => !HasPlan ? "#9E9E9E" : (ExecutionClass switch
    {
        ExecutionClassKind.OnPlan => "#4CAF50",
        ExecutionClassKind.Chased => "#F44336",
        ExecutionClassKind.BetterPrice => "#1565C0",
        _ => "#9E9E9E"
    });

    /// <summary>入场偏离 plan 的绝对百分比文本（无 plan 或无入场价时为空）。</summary>
    public string EntryDeviationText =>
        !HasPlan || EntryPrice <= 0 ? "" : $"{Math.Abs(ExecutionClassifier.DeviationPercent(this)):F2}% 偏离";
}

/// <summary>
/// Aggregate for one bucket of records, such as one execution class, with the counts and ratios set
/// by the caller; every text guards on ClosedCount and shows "--" when it is 0.
/// </summary>
public class SignalGroupStats
{
    public string Group { get; set; } = "";
    public int TotalCount { get; set; }
    public int ClosedCount { get; set; }
    public int WinCount { get; set; }

    /// <summary>
    /// The keys are the same strings SignalHistoryRecord.ExecutionClassText produces, and the
    /// colors match ExecutionClassColor, so record chips and group rows share one palette.
    /// </summary>
    public string ClassColor => Group switch
    {
        "按计划" => "#4CAF50",
        "追价" => "#F44336",
        "更好价格" => "#1565C0",
        _ => "#9E9E9E"
    };

    /// <summary>
    /// A percentage from 0 to 100. For example, 3 wins out of 4 closed gives 75.0. Records that are
    /// still open count in TotalCount but not here.
    /// </summary>
    public double WinRate => ClosedCount > 0 ? WinCount * 100.0 / ClosedCount : 0;
    public decimal AvgPnLPercent { get; set; }
    public decimal TotalPnLPercent { get; set; }
    public decimal AvgWinPnLPercent { get; set; }
    public decimal AvgLossPnLPercent { get; set; }
    public decimal ProfitFactor { get; set; }
    public decimal ExpectedValue { get; set; }
    /// <summary>
    /// HasEdge compares this with WinRate, so it must be on the same 0–100 scale.
    /// </summary>
    public double BreakevenWinRate { get; set; }

    /// <summary>是否有实际收益优势（胜率超过盈亏平衡胜率）</summary>
    public bool HasEdge => ClosedCount > 0 && WinRate > BreakevenWinRate;

    // ---- 格式化显示属性 ----

    /// <summary>胜率文本（样本为0时显示 --）</summary>
    public string WinRateText => ClosedCount > 0 ? $"{WinRate:F1}%" : "--";

    /// <summary>平均盈亏文本（样本为0时显示 --）</summary>
    public string AvgPnLText =>
        ClosedCount > 0
            ? (AvgPnLPercent >= 0 ? $"+{AvgPnLPercent:F2}%" : $"{AvgPnLPercent:F2}%")
            : "--";

    /// <summary>期望收益文本（样本为0时显示 --）</summary>
    public string ExpectedValueText =>
        ClosedCount > 0
            ? (ExpectedValue >= 0 ? $"+{ExpectedValue:F2}%" : $"{ExpectedValue:F2}%")
            : "--";

    /// <summary>盈亏平衡文本（样本为0时显示 --）</summary>
    public string BreakevenWinRateText =>
        ClosedCount > 0 ? $"{BreakevenWinRate:F1}%" : "--";

    /// <summary>盈亏比文本（样本为0时显示 --）</summary>
    public string ProfitFactorText =>
        ClosedCount > 0 ? $"{ProfitFactor:F2}" : "--";
}

/// <summary>
/// Overall summary. Unlike SignalGroupStats, its texts have no empty-sample guard, so with nothing
/// closed WinRateText reads "0.0%" rather than "--".
/// </summary>
public class SignalStats
{
    public int TotalCount { get; set; }
    public int OpenCount { get; set; }
    public int ClosedCount { get; set; }
    public int WinCount { get; set; }
    public int LossCount { get; set; }
    /// <summary>
    /// Same 0–100 ratio as the group version, and 0 when no record is closed.
    /// </summary>
    public double WinRate => ClosedCount > 0 ? WinCount * 100.0 / ClosedCount : 0;
    public decimal AvgPnLPercent { get; set; }
    public decimal TotalPnLPercent { get; set; }
    public decimal MaxWinPercent { get; set; }
    public decimal MaxLossPercent { get; set; }

    // 盈亏比分析
    public decimal AvgWinPnLPercent { get; set; }
    public decimal AvgLossPnLPercent { get; set; }
    public decimal ProfitFactor { get; set; }
    public decimal ExpectedValue { get; set; }
    public double BreakevenWinRate { get; set; }

    // ---- 格式化显示属性 ----

    /// <summary>胜率文本</summary>
    public string WinRateText => $"{WinRate:F1}%";

    /// <summary>平均盈亏文本</summary>
    public string AvgPnLText =>
        AvgPnLPercent >= 0 ? $"+{AvgPnLPercent:F2}%" : $"{AvgPnLPercent:F2}%";

    /// <summary>总盈亏文本</summary>
    public string TotalPnLText =>
        TotalPnLPercent >= 0 ? $"+{TotalPnLPercent:F2}%" : $"{TotalPnLPercent:F2}%";

    /// <summary>期望收益文本</summary>
    public string ExpectedValueText =>
        ExpectedValue >= 0 ? $"+{ExpectedValue:F2}%" : $"{ExpectedValue:F2}%";

    /// <summary>盈亏平衡文本</summary>
    public string BreakevenWinRateText => $"{BreakevenWinRate:F1}%";

    /// <summary>盈亏比文本</summary>
    public string ProfitFactorText => $"{ProfitFactor:F2}";

    /// <summary>
    /// Per-dimension breakdowns built from SignalGroupStats; each list starts empty rather than
    /// null.
    /// </summary>
    public List<SignalGroupStats> ByDirection { get; set; } = new();
    public List<SignalGroupStats> ByStrategy { get; set; } = new();
    public List<SignalGroupStats> BySource { get; set; } = new();
    public List<SignalGroupStats> ByStopLossRule { get; set; } = new();
    public List<SignalGroupStats> ByTakeProfitRule { get; set; } = new();
    public List<SignalGroupStats> ByMidTermDirection { get; set; } = new();
}

/// <summary>
/// Per-strategy reliability summary; ReliabilityFactor starts at a neutral 1.0 until a caller sets
/// it.
/// </summary>
public class StrategyReliability
{
    public string StrategyName { get; set; } = "";
    public int ClosedCount { get; set; }
    public double WinRate { get; set; }
    public decimal ExpectedValue { get; set; }
    public double BreakevenWinRate { get; set; }
    public double ReliabilityFactor { get; set; } = 1.0;
    public string ReliabilityNote { get; set; } = "";
    /// <summary>
    /// Five or more closed records count as enough, so 4 gives false.
    /// </summary>
    public bool HasEnoughSamples => ClosedCount >= 5;
}

/// <summary>
/// 「执行偏差记账」分类器 —— 纯函数，可单测。
/// </summary>
public static class ExecutionClassifier
{
    /// <summary>偏差容差（价差/天然波动，内置常数）。0.25% ≈ 价格 plan±0.25% 内算「按计划」。</summary>
    public const double TolerancePercent = 0.25;

    /// <summary>用于归类的有效入场价：优先实际成交价（<see cref="SignalHistoryRecord.ActualEntryPrice"/>），
    /// 未绑定真实成交则回退 AI 形状入场价 <see cref="SignalHistoryRecord.EntryPrice"/>（实盘反馈闭环）。</summary>
    public static decimal EffectiveEntryPrice(SignalHistoryRecord r)
        => r != null && r.ActualEntryPrice > 0 ? r.ActualEntryPrice : (r?.EntryPrice ?? 0);

    /// <summary>
    /// Returns NoPlan when the record is null or when the plan price or the effective entry is not
    /// positive. Otherwise a deviation whose absolute value is at most 0.25 is OnPlan. For 看多 with
    /// plan 100: a fill at 100.2 gives 0.2 (OnPlan), 101 gives 1.0 (Chased), and 99 gives -1.0
    /// (BetterPrice).
    /// </summary>
    public static ExecutionClassKind Classify(SignalHistoryRecord r)
    {
        // Safe to compute before the null check because EffectiveEntryPrice handles a null record
        // by returning 0.
        decimal effectiveEntry = EffectiveEntryPrice(r);
        if (r == null || r.PlanEntryPrice <= 0 || effectiveEntry <= 0)
            return ExecutionClassKind.NoPlan;

        double dev = DeviationPercent(r);
        if (Math.Abs(dev) <= TolerancePercent) return ExecutionClassKind.OnPlan;
        // 正偏差（不利方向追高）= 追价；负偏差（更有利入场）= 更好价格。
        return dev > 0 ? ExecutionClassKind.Chased : ExecutionClassKind.BetterPrice;
    }

    /// <summary>有利偏差 = (实际-plan)/plan×100；看空方向取反（实际更低=有利）。
    /// 实际入场价：有真实成交价优先（<see cref="EffectiveEntryPrice"/>）。</summary>
    public static double DeviationPercent(SignalHistoryRecord r)
    {
        decimal effectiveEntry = EffectiveEntryPrice(r);
        if (r == null || r.PlanEntryPrice <= 0 || effectiveEntry <= 0) return 0;
        // The arithmetic runs in double; the plan price was just checked to be positive, so the
        // division cannot be by zero.
        double raw = (double)(effectiveEntry - r.PlanEntryPrice) / (double)r.PlanEntryPrice * 100;
        // For 看空 the sign flips: plan 100 and fill 99 give raw -1.0, returned as +1.0, which
        // Classify treats as Chased. Any other direction string, such as 震荡 or 观望, keeps the raw
        // sign.
        return r.Direction == "看空" ? -raw : raw;
    }
}

/// <summary>聚合统计（只读投影）。</summary>
public class ExecutionReconciliationStats
{
    public int TotalPlanned { get; set; }                 // 有 plan 的已平仓总数
    public int PlannedClosed { get; set; }
    public int ChasedCount { get; set; }
    public int OnPlanCount { get; set; }
    public int BetterPriceCount { get; set; }
    public int EarlyStopOutCount { get; set; }            // 止损被扫出
    public decimal ChasedRate { get; set; }               // 追价笔数 / TotalPlanned × 100
    public double OnPlanWinRate { get; set; }
    public double ChasedWinRate { get; set; }
    public double BetterPriceWinRate { get; set; }
    public decimal AvgDeviationPercent { get; set; }      // 有利偏差平均（按 EffectiveEntryPrice）
    public decimal AvgChaseDeviationPercent { get; set; } // 仅追价单
    /// <summary>
    /// Divides by PlannedClosed, not TotalPlanned. For example, 3 stop-outs out of 12 planned
    /// closes give 25.0; with no planned closes the rate is 0.
    /// </summary>
    public decimal EarlyStopOutRate => PlannedClosed > 0
        ? (decimal)EarlyStopOutCount * 100 / PlannedClosed : 0;

    /// <summary>
    /// Each text shows "--" when the count it depends on is zero, so an empty sample never appears
    /// as 0.0%.
    /// </summary>
    public string ChasedRateText => TotalPlanned > 0 ? $"{ChasedRate:F1}%" : "--";
    public string OnPlanWinRateText => OnPlanCount > 0 ? $"{OnPlanWinRate:F1}%" : "--";
    public string ChasedWinRateText => ChasedCount > 0 ? $"{ChasedWinRate:F1}%" : "--";
    public string BetterPriceWinRateText => BetterPriceCount > 0 ? $"{BetterPriceWinRate:F1}%" : "--";
    public string AvgDeviationText => TotalPlanned > 0
        ? (AvgDeviationPercent >= 0 ? $"+{AvgDeviationPercent:F2}%" : $"{AvgDeviationPercent:F2}%") : "--";
    /// <summary>
    /// Printed without a forced plus sign, unlike AvgDeviationText.
    /// </summary>
    public string AvgChaseDeviationText => ChasedCount > 0 ? $"{AvgChaseDeviationPercent:F2}%" : "--";
    public string EarlyStopOutRateText => PlannedClosed > 0 ? $"{EarlyStopOutRate:F1}%" : "--";

    /// <summary>结论性文案。</summary>
    public string Conclusion { get; set; } = "";

    /// <summary>按入场归类分组（按计划/追价/更好价格）。</summary>
    public List<SignalGroupStats> ByExecutionClass { get; set; } = new();
}

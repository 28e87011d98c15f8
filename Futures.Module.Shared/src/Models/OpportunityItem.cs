/*
 * Row object for the cross-product opportunity list. From copies the displayed fields off a Core
 * TradingOpportunity, and the remaining members are read-only properties computed from those
 * fields for XAML bindings. The colour, icon and badge properties map string or numeric states to
 * hex colour strings and emoji, each ending in a catch-all arm for values not listed.
 * BriefCopyText turns the same data into a plain multi-line summary: a fixed header, then lines
 * only for fields that carry a value.
 */
using System;
using System.Text;
using Futures.Core.Models;

namespace Futures.Module.Shared.Models;

// 跨品种机会推荐表格行对象(OpportunityRowItemsControl 绑定用):从 Core TradingOpportunity 镜像主要字段
public class OpportunityItem
{
    /// <summary>
    /// Maps source properties onto same-named properties. The initializer defaults declared below
    /// only matter for items created with new() directly, because From assigns over the properties
    /// it sets.
    /// </summary>
    public static OpportunityItem From(TradingOpportunity r) => new()
    {
        ProductId = r.ProductId, ProductName = r.ProductName, UnderlyingPrice = r.UnderlyingPrice,
        TotalScore = r.TotalScore, Recommendation = r.Recommendation,
        FuturesDirection = r.FuturesDirection, FuturesConfidence = r.FuturesConfidence,
        FuturesBullishSignals = r.FuturesBullishSignals, FuturesBearishSignals = r.FuturesBearishSignals,
        Reasoning = r.Reasoning, PlainSummary = r.PlainSummary, BriefLine = r.BriefLine,
        HasVolCloud = r.HasVolCloud, VolCloudIv50 = r.VolCloudIv50, VolCloudSkew = r.VolCloudSkew,
        VolCloudIvTrend = r.VolCloudIvTrend, VolCloudSignal = r.VolCloudSignal,
        IvPercentile = r.IvPercentile, IvRegime = r.IvRegime,
        FuturesEntryTiming = r.FuturesEntryTiming, FuturesStrategyNote = r.FuturesStrategyNote, FuturesBacktestNote = r.FuturesBacktestNote,
        FuturesStrategyName = r.FuturesStrategyName, FuturesStrategyScore = r.FuturesStrategyScore, FuturesStrategyLevel = r.FuturesStrategyLevel,
        OptionsStrategyName = r.OptionsStrategyName, OptionsStrategyScore = r.OptionsStrategyScore, OptionsStrategyLevel = r.OptionsStrategyLevel, OptionsStrategyDirection = r.OptionsStrategyDirection, OptionsStrategyNote = r.OptionsStrategyNote,
        MarketRegime = r.MarketRegime, MarketRegimeNote = r.MarketRegimeNote, IsChaseWarning = r.IsChaseWarning,
        StopLossRule = r.StopLossRule, TakeProfitRule = r.TakeProfitRule,
        StopLoss = r.StopLoss, TakeProfit = r.TakeProfit,
        SuggestedVolume = r.SuggestedVolume,
        PlanEntryPrice = r.PlanEntryPrice,
        NumericStopLoss = r.NumericStopLoss,
        NumericTakeProfit1 = r.NumericTakeProfit1,
        EntryZoneLow = r.EntryZoneLow,
        EntryZoneHigh = r.EntryZoneHigh,
        MidTermSignal = r.MidTermSignal,
    };

    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal UnderlyingPrice { get; set; }        // 现货/主力合约现价(参考)
    public double TotalScore { get; set; }
    public string Recommendation { get; set; } = "";
    public string FuturesDirection { get; set; } = "观望"; // 期货方向:看多/看空/震荡/观望
    public string FuturesConfidence { get; set; } = "★☆☆";
    public int FuturesBullishSignals { get; set; }       // 期货方向看多信号数
    public int FuturesBearishSignals { get; set; }       // 期货方向看空信号数
    public string Reasoning { get; set; } = "";
    public string PlainSummary { get; set; } = "";
    public string BriefLine { get; set; } = "";         // 一行简报(复制用)

    public bool HasVolCloud { get; set; }               // 是否有波动率云判断
    public decimal? VolCloudIv50 { get; set; }          // IV50(波动率水平)
    public decimal? VolCloudSkew { get; set; }          // 偏斜(>0 下跌保护 Put 偏多)
    public string VolCloudIvTrend { get; set; } = "中性"; // 升波/降波
    public int VolCloudSignal { get; set; }             // 云方向信号: +1/0/-1
    public decimal? IvPercentile { get; set; }          // IV 年内分位数 (0-100)
    public string IvRegime { get; set; } = "";          // IV 区间: 历史极低/低/中性/高/历史极高

    // IV 分位 UI 点缀(XAML 绑定)
    public bool HasIvPercentile => IvPercentile.HasValue;
    /// <summary>
    /// F0 rounds to a whole number, so 72.6 gives "73%". A null percentile gives an empty string,
    /// which matches HasIvPercentile being false.
    /// </summary>
    public string IvPercentileText => IvPercentile.HasValue ? $"{IvPercentile.Value:F0}%" : "";
    /// <summary>
    /// Arms are checked top-down with strict &gt;, so exactly 80 lands in the orange band and
    /// exactly 20 in green. A null percentile also falls through to green.
    /// </summary>
    public string IvBarColor => IvPercentile switch
    {
        > 80 => "#F44336",    // 历史极高 - 红
        > 60 => "#FF9800",    // 高 - 橙
        > 40 => "#FFC107",    // 中性偏高 - 黄
        > 20 => "#8BC34A",    // 中性偏低 - 浅绿
        _ => "#4CAF50",       // 低/历史极低 - 绿
    };

    public string FuturesEntryTiming { get; set; } = "等";
    public bool HasFuturesBacktest => !string.IsNullOrEmpty(FuturesBacktestNote);
    public double FuturesStrategyScore { get; set; }      // 0-10 期货策略评分(与期货研判页一致)
    /// <summary>
    /// A zero or negative score shows nothing; 7.46 displays as "7.5/10".
    /// </summary>
    public string FuturesStrategyScoreText => FuturesStrategyScore > 0 ? $"{FuturesStrategyScore:F1}/10" : "";
    public string FuturesStrategyLevel { get; set; } = ""; // 建议执行 / 建议等待
    /// <summary>
    /// Only the two exact level strings get a colour; an empty level or any other text is grey.
    /// </summary>
    public string FuturesStrategyLevelColor => FuturesStrategyLevel switch
    {
        "建议执行" => "#4CAF50",
        "建议等待" => "#FF9800",
        _ => "#9E9E9E"
    };
    /// <summary>
    /// Shows both scores side by side, with "无" in place of an empty level. The strategy score is
    /// out of 10 and the total score out of 100.
    /// </summary>
    public string ScoreBadgeTooltip =>
        $"策略评分 {FuturesStrategyScore:F1}/10 — 与期货研判页一致 ({(string.IsNullOrEmpty(FuturesStrategyLevel) ? "无" : FuturesStrategyLevel)})；综合评分 {TotalScore:F0}/100 — 跨品种机会强度(排序用)";

    // 期货操作计划:手数/入场价/止损止盈/入场区间 + 中线信号
    public int SuggestedVolume { get; set; }                  // 建议手数
    public decimal PlanEntryPrice { get; set; }                // 建议入场价
    public decimal NumericStopLoss { get; set; }               // 数值止损价
    public decimal NumericTakeProfit1 { get; set; }            // 止盈价(T1)
    public decimal EntryZoneLow { get; set; }                  // 入场区间下沿
    public decimal EntryZoneHigh { get; set; }                 // 入场区间上沿

    // 中线研判
    public MidTermSignal? MidTermSignal { get; set; }
    /// <summary>
    /// Needs at least one active dimension. MidTermBadgeText checks only for null and the sign of
    /// Signal, so its text is filled even when no dimension is active.
    /// </summary>
    public bool HasMidTermSignal => MidTermSignal != null && MidTermSignal.ActiveDimensions > 0;
    /// <summary>
    /// The sign of Signal picks the wording and Horizon is appended. For example, Signal 2 gives
    /// "中线偏多 · " followed by the horizon, and zero gives the neutral wording.
    /// </summary>
    public string MidTermBadgeText => MidTermSignal switch
    {
        null => "",
        { Signal: > 0 } => "中线偏多 · " + MidTermSignal.Horizon,
        { Signal: < 0 } => "中线偏空 · " + MidTermSignal.Horizon,
        _ => "中线中性 · " + MidTermSignal.Horizon,
    };
    /// <summary>
    /// Positive is red and negative is green, the same mapping DirectionColor uses for 看多 and 看空;
    /// null falls to grey.
    /// </summary>
    public string MidTermBadgeColor => MidTermSignal?.Signal switch
    {
        > 0 => "#E53935",
        < 0 => "#43A047",
        _ => "#9E9E9E",
    };
    public string MidTermBadgeTooltip => MidTermSignal?.Note ?? "";

    // 方向
    public string DirectionColor => FuturesDirection switch
    {
        "看多" => "#F44336",
        "看空" => "#4CAF50",
        "震荡" => "#FF9800",
        _ => "#9E9E9E"
    };

    // 入场时机
    public string TimingColor => FuturesEntryTiming switch
    {
        "优" => "#4CAF50",
        "良" => "#4FC3F7",
        "慎" => "#FF9800",
        "等" => "#F44336",
        _ => "#9E9E9E"
    };
    /// <summary>
    /// Uses the same four timing grades as TimingColor. The default value 等 shows the red icon.
    /// </summary>
    public string TimingIcon => FuturesEntryTiming switch
    {
        "优" => "🟢",
        "良" => "🔵",
        "慎" => "🟡",
        "等" => "🔴",
        _ => "⚪"
    };

    // 避追高警告
    public bool IsChaseWarning { get; set; }

    // 复制为简报
    public string BriefCopyText
    {
        get
        {
            // The header, strategy-score and total-score lines come first in a fixed order, and
            // every later line is gated on its field being positive or non-blank.
            // FuturesEntryTiming defaults to 等, so the timing line appears unless that field was
            // set blank.
            var sb = new StringBuilder();
            sb.AppendLine($"[{ProductId}] {ProductName} — {FuturesDirection} {FuturesConfidence}");
            // With level 建议执行 and strategy name X this prints "(建议执行 | X)"; with an empty level it
            // prints only "(X)".
            if (FuturesStrategyScore > 0)
                sb.AppendLine($"期货策略评分: {FuturesStrategyScore:F1}/10 ({(string.IsNullOrEmpty(FuturesStrategyLevel) ? "" : FuturesStrategyLevel + " | ")}{FuturesStrategyName})");
            sb.AppendLine($"综合机会评分: {TotalScore:F0}/100 ({Recommendation})");
            if (UnderlyingPrice > 0)
                sb.AppendLine($"参考价: {UnderlyingPrice:N2}");
            // Printed if either count is above zero, so 3 bullish and 0 bearish still shows both
            // numbers.
            if (FuturesBullishSignals > 0 || FuturesBearishSignals > 0)
                sb.AppendLine($"方向信号: 看多{FuturesBullishSignals} / 看空{FuturesBearishSignals}");

            if (!string.IsNullOrWhiteSpace(MarketRegimeNote))
                sb.AppendLine($"市场状态: {MarketRegimeNote}");
            if (!string.IsNullOrWhiteSpace(PlainSummary))
                sb.AppendLine($"白话解读: {PlainSummary}");

            // 期货操作策略
            if (!string.IsNullOrWhiteSpace(FuturesStrategyName))
                sb.AppendLine($"期货策略: {FuturesStrategyName}{(string.IsNullOrWhiteSpace(FuturesStrategyNote) ? "" : " — " + FuturesStrategyNote)}");

            // 期权策略
            if (!string.IsNullOrWhiteSpace(OptionsStrategyName))
                sb.AppendLine($"期权策略: {OptionsStrategyName} ({OptionsStrategyLevel}{(string.IsNullOrWhiteSpace(OptionsStrategyNote) ? "" : " — " + OptionsStrategyNote)})");

            // 入场条件
            if (!string.IsNullOrWhiteSpace(FuturesEntryTiming))
                sb.AppendLine($"入场时机: {FuturesEntryTiming}");

            // 止损止盈
            if (!string.IsNullOrWhiteSpace(StopLoss))
                sb.AppendLine($"止损: {StopLoss}");
            if (!string.IsNullOrWhiteSpace(TakeProfit))
                sb.AppendLine($"止盈: {TakeProfit}");

            // 建议手数
            if (SuggestedVolume > 0)
                sb.AppendLine($"建议手数: {SuggestedVolume} 手");

            // TrimEnd drops the newline that AppendLine leaves after the last line, so the copied
            // text ends on content.
            return sb.ToString().TrimEnd();
        }
    }

    // 期货操作策略
    public string FuturesStrategyName { get; set; } = "";
    public string FuturesStrategyNote { get; set; } = "";
    public string FuturesBacktestNote { get; set; } = "";        // 回测备注
    public string StopLossRule { get; set; } = "";              // 止损规则(策略)
    public string TakeProfitRule { get; set; } = "";            // 止盈规则(策略)
    public string StopLoss { get; set; } = "";                  // 操作计划止损价
    public string TakeProfit { get; set; } = "";                // 操作计划止盈价

    // 市场状态
    public string MarketRegime { get; set; } = "Range";          // EventMode/StrongTrend/WeakTrend/Range
    public string MarketRegimeNote { get; set; } = "";

    // 期权策略判断
    public string OptionsStrategyName { get; set; } = "";        // 推荐期权策略名
    public string OptionsStrategyLevel { get; set; } = "";       // 建议执行/建议等待
    public string OptionsStrategyDirection { get; set; } = "";   // Bullish/Bearish/Neutral
    public double OptionsStrategyScore { get; set; }             // 统一 0-10 评分
    public string OptionsStrategyNote { get; set; } = "";
    /// <summary>
    /// As with FuturesStrategyScoreText, a score of zero or less gives an empty string.
    /// </summary>
    public string OptionsStrategyScoreText => OptionsStrategyScore > 0 ? $"{OptionsStrategyScore:F1}/10" : "";
    public string OptionsStrategyBadgeColor => OptionsStrategyLevel switch
    {
        "建议执行" => "#4CAF50",
        "建议等待" => "#FF9800",
        _ => "#9E9E9E"
    };

    // 市场状态徽章(列表内显示)
    public string RegimeBadgeColor => MarketRegime switch
    {
        "EventMode" => "#D32F2F",
        "StrongTrend" => "#FF6F00",
        "WeakTrend" => "#1565C0",
        _ => "#757575"
    };
    /// <summary>
    /// Any regime other than the three named ones, including the default Range, shows the 震荡 badge.
    /// RegimeBadgeColor above gives such values the same fallback, in grey.
    /// </summary>
    public string RegimeBadgeText => MarketRegime switch
    {
        "EventMode" => "📅 事件",
        "StrongTrend" => "📈 趋势",
        "WeakTrend" => "🌱 初现",
        _ => "📊 震荡"
    };

    // 波动率云(列表内显示)
    public string VolCloudSignalIcon => VolCloudSignal switch { > 0 => "🟣", < 0 => "🔴", _ => "⚪" };
    public string VolCloudTrendIcon => VolCloudIvTrend switch { "升波" => "⬆\uFE0F", "降波" => "⬇\uFE0F", _ => "➡\uFE0F" };

    // 期权操作判断（有数据时显示）
    public bool HasOptionsJudgment => HasVolCloud || !string.IsNullOrEmpty(OptionsStrategyName);

    // 追高警告可见性
    public string ChaseWarningVisibility => IsChaseWarning ? "Visible" : "Collapsed";
}

/*
 * Models for a saved multi-leg strategy, its legs and a lighter list summary. SavedStrategy holds
 * user-entered position data, price and PnL tracking fields, free-text and structured exit rules,
 * and trigger flags. Read-only properties turn these into display text and colors. EntryCost
 * passes the whole strategy to OptionMarginCalculator.StrategyFund. SavedStrategySummary carries a
 * LegCount instead of the Legs list.
 */
using Futures.Core.Helpers;

namespace Futures.Core.Models;

/// <summary>
/// 策略腿（数据库映射 saved_strategy_legs）
/// </summary>
public class SavedStrategyLeg
{
    public string Symbol { get; set; } = "";
    public string ExchangeId { get; set; } = "";
    public string UnderlyingSymbol { get; set; } = "";
    public string InstrumentName { get; set; } = "";
    /// <summary>
    /// Quantity defaults to 1 and Direction to "BUY". Direction is a plain string with no
    /// validation, so any other value is stored as given.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public string Direction { get; set; } = "BUY"; // BUY | SELL
    public char OptionType { get; set; } // 'C' or 'P', default '\0' (not option)
    public decimal StrikePrice { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// EntryPrice and Multiplier are double here, while SavedStrategy uses decimal for its own
    /// EntryPrice and Multiplier, so values moved between the two need a conversion.
    /// </summary>
    public double EntryPrice { get; set; } = 0;    // 入场价格
    public double Multiplier { get; set; } = 1;    // 合约乘数
}

/// <summary>
/// 保存的策略（数据库映射 saved_strategies）
/// </summary>
public class SavedStrategy
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string Name { get; set; } = "";
    public string ExchangeId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";

    /// <summary>
    /// 产品显示名：优先返回中文名（如 "AO-氧化铝"），无映射时返回原始 ProductId
    /// </summary>
    public string ProductDisplayName => ProductChineseName.GetDisplayLabel(ProductId);
    public string ContractMonth { get; set; } = "";
    public string Status { get; set; } = "ACTIVE"; // ACTIVE | CLOSED
    public List<SavedStrategyLeg> Legs { get; set; } = new();
    /// <summary>
    /// Direction holds the Chinese labels, while CapitalDirection below holds BUY/SELL. The two are
    /// independent properties and must be set separately.
    /// </summary>
    public string Direction { get; set; } = "看多"; // 看多 | 看空 | 中性
    public int Volume { get; set; } = 1;
    public decimal Multiplier { get; set; } = 1;

    // === 盈亏跟踪 ===
    public decimal EntryPrice { get; set; } = 0;
    /// <summary>
    /// CurrentPrice, PnLAbsolute and PnLPercent are plain settable values and are not recomputed
    /// from EntryPrice. PnLText and PnLColor read them as they are. For example, PnLPercent -3.456
    /// shows "-3.46%", and PnLAbsolute above 0 gives red "#F44336", below 0 green "#4CAF50", and
    /// exactly 0 grey "#999".
    /// </summary>
    public decimal CurrentPrice { get; set; } = 0;
    public decimal PnLAbsolute { get; set; } = 0;
    public decimal PnLPercent { get; set; } = 0;
    public decimal UnderlyingPrice { get; set; } = 0;     // 标的期货最新价（用于估算Delta）

    // === 本金与保证金方向（Margin Direction）===
    // Direction（看多/看空/中性）：行情方向偏好，AttachQuotes/量化分析用它判断行情盈亏
    // CapitalDirection（BUY/SELL）：本金计算方向，BUY 本金=成本(premium)，SELL 本金=保证金(Margin)
    public string CapitalDirection { get; set; } = "BUY";   // BUY | SELL
    /// <summary>
    /// This is a fraction, not a percent: 0.12m means 12%.
    /// </summary>
    public decimal MarginRate { get; set; } = 0.12m;        // 保证金率

    // === 手动基本面解读（组合形成的理由与退出信号）===
    public string EntryDescription { get; set; } = "";   // 开仓时用户输入的方向/理由/思路
    /// <summary>
    /// MonetizedGreek counts toward HasExitRules, together with TakeProfitRule, StopLossRule and
    /// ExitCondition; EntryDescription does not. The check uses IsNullOrEmpty, so a value of only
    /// spaces still counts as entered.
    /// </summary>
    public string MonetizedGreek { get; set; } = "";     // 货币化希腊值（Delta/Gamma/Vega/Theta）

    // === 退出条件 ===
    public string ExitCondition { get; set; } = "";      // 前瞻失效条件（过期日/反向事件）

    // === 止盈止损规则（用户在 FIND EXIT 时输入，纯文本保留兼容）===
    public string TakeProfitRule { get; set; } = "";     // 止盈规则文本
    public string StopLossRule { get; set; } = "";       // 止损规则文本
    /// <summary>
    /// When both trigger flags are true, AlertText reports only take-profit. AlertColor is green
    /// for take-profit and red otherwise, including when neither flag is set and AlertText is
    /// empty.
    /// </summary>
    public bool IsTakeProfitTriggered { get; set; } = false; // 止盈已触发
    public bool IsStopLossTriggered { get; set; } = false;   // 止损已触发
    public string StopTriggerReason { get; set; } = "";      // 止损触发原因（方向性破坏/单腿程度/PnL超限）
    public string CloseReason { get; set; } = "";        // 平仓原因备注

    // === 类型化止盈止损规则（引擎自动判定）===
    public TypedRuleSpec TakeProfitSpec { get; set; } = new();   // 结构化 TP 规则
    /// <summary>
    /// Both specs start as new instances, so HasTypedStopRule can read IsActive without a null
    /// check unless a caller assigns null.
    /// </summary>
    public TypedRuleSpec StopLossSpec { get; set; } = new();     // 结构化 SL 规则
    public decimal HeldFund { get; set; } = 0m;          // 保证金/本金
    public decimal RealizedPnL { get; set; } = 0m;       // 已实现盈亏（FIND EXIT 平仓预览时回填）
    public bool HasTypedStopRule => TakeProfitSpec.IsActive || StopLossSpec.IsActive;
    /// <summary>
    /// IsPlaced is separate from Status, so an ACTIVE strategy may or may not be marked as placed.
    /// </summary>
    public bool IsPlaced { get; set; } = false;          // 开仓标记

    /// <summary>
    /// EntryTime and UpdateTime default to local now at construction. CreatedAt and UpdatedAt have
    /// no initializer and stay DateTime.MinValue until set.
    /// </summary>
    public DateTime EntryTime { get; set; } = DateTime.Now;
    public DateTime UpdateTime { get; set; } = DateTime.Now;
    public DateTime? CloseTime { get; set; }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "closed" or any other status counts as not
    /// closed.
    /// </summary>
    public bool IsClosed => Status == "CLOSED";

    // === 计算属性 ===

    /// <summary>入场成本</summary>
    public decimal EntryCost => OptionMarginCalculator.StrategyFund(this);

    /// <summary>入场成本描述</summary>
    public string EntryCostText => $"入场占用: {EntryCost:N2}";

    /// <summary>盈亏文本（金额+百分比）</summary>
    public string PnLText => PnLPercent >= 0 ? $"+{PnLPercent:F2}%" : $"{PnLPercent:F2}%";

    /// <summary>绝对盈亏文本</summary>
    public string PnLAbsoluteText => PnLAbsolute >= 0 ? $"+{PnLAbsolute:N2}" : $"{PnLAbsolute:N2}";

    /// <summary>盈亏颜色</summary>
    public string PnLColor => PnLAbsolute > 0 ? "#F44336" : PnLAbsolute < 0 ? "#4CAF50" : "#999";

    /// <summary>退出规则是否已录入（任一非空即算）</summary>
    public bool HasExitRules => !string.IsNullOrEmpty(TakeProfitRule) || !string.IsNullOrEmpty(StopLossRule)
                                || !string.IsNullOrEmpty(ExitCondition) || !string.IsNullOrEmpty(MonetizedGreek);

    /// <summary>告警文本</summary>
    public string AlertText => IsTakeProfitTriggered ? "📈 止盈信号触发！"
                              : IsStopLossTriggered ? (!string.IsNullOrEmpty(StopTriggerReason) ? "📉 止损触发: " + StopTriggerReason : "📉 止损信号触发！")
                              : "";

    /// <summary>告警颜色</summary>
    public string AlertColor => IsTakeProfitTriggered ? "#4CAF50" : "#F44336";
}

/// <summary>
/// 保存的策略摘要（列表页展示用，不含详细 Legs）
/// </summary>
public class SavedStrategySummary
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string ExchangeId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ContractMonth { get; set; } = "";
    public string Status { get; set; } = "ACTIVE";
    public int LegCount { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsClosed => Status == "CLOSED";
}

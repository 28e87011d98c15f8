/*
 * One account's daily settlement snapshot: opening and closing equity, deposits and withdrawals,
 * realized and floating PnL, fees, margin, frozen funds and a status. Only Available is computed
 * here, as ClosingEquity − Margin − Frozen. TotalPnL, MarginRatio and RiskLevel are stored values
 * that must be filled to match their documented formulas. For example, ClosingEquity 100,000,
 * Margin 30,000 and Frozen 5,000 give Available 65,000, and RiskLevel should then be 30.
 * StatusIcon shows ⏳ for "pending" and for any unrecognized status.
 */
namespace Futures.Core.Models;

/// <summary>
/// 日结算记录
/// 每日结算时自动生成，记录账户盘中盈亏
/// </summary>
public class SettlementRecord
{
    public long Id { get; set; }
    /// <summary>
    /// SettlementDate has no initializer and stays DateTime.MinValue until set, while CreateTime
    /// defaults to local now.
    /// </summary>
    public DateTime SettlementDate { get; set; }
    public long AccountId { get; set; }
    public string AccountName { get; set; } = "";

    // === 资金 ===
    /// <summary>昨结余（上一日闭）</summary>
    public decimal OpeningEquity { get; set; }
    /// <summary>入金</summary>
    public decimal Deposit { get; set; }
    /// <summary>出金</summary>
    public decimal Withdraw { get; set; }
    /// <summary>平仓盈亏</summary>
    public decimal TradingPnL { get; set; }
    /// <summary>持仓浮盈亏</summary>
    public decimal PositionPnL { get; set; }
    /// <summary>合计盈亏 = TradingPnL + PositionPnL</summary>
    public decimal TotalPnL { get; set; }
    /// <summary>手续费</summary>
    public decimal Commission { get; set; }
    /// <summary>税费</summary>
    public decimal Tax { get; set; }
    /// <summary>保证金占用</summary>
    public decimal Margin { get; set; }
    /// <summary>冻结资金</summary>
    public decimal Frozen { get; set; }
    /// <summary>今结余（下一日初）</summary>
    public decimal ClosingEquity { get; set; }
    /// <summary>可用资金 = ClosingEquity - Margin - Frozen</summary>
    public decimal Available => ClosingEquity - Margin - Frozen;
    /// <summary>保证金充足率%</summary>
    public decimal MarginRatio { get; set; }

    // === 风险 ===
    /// <summary>风险度% = Margin / ClosingEquity × 100</summary>
    public decimal RiskLevel { get; set; }

    // === 状态 ===
    /// <summary>pending | settled | verified</summary>
    public string Status { get; set; } = "pending";
    /// <summary>结算生成时间</summary>
    public DateTime CreateTime { get; set; } = DateTime.Now;
    /// <summary>结算完成时间（人工确认）</summary>
    public DateTime? SettleTime { get; set; }

    // === 计算属性 ===

    /// <summary>结算日期文本</summary>
    public string SettlementDateText => SettlementDate.ToString("yyyy-MM-dd");

    /// <summary>结算状态图标</summary>
    public string StatusIcon => Status switch
    {
        "settled" => "✅",
        "verified" => "🟢",
        _ => "⏳"
    };
}

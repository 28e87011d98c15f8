namespace Futures.Core.Models;

/// <summary>
/// 仿真账户
/// </summary>
public class BrokerAccount
{
    public long Id { get; set; } = 1;

    /// <summary>账户ID，如 "SimNow-001"</summary>
    public string AccountId { get; set; } = "SimNow-001";

    /// <summary>账户显示名</summary>
    public string AccountName { get; set; } = "仿真账户";

    /// <summary>账户余额</summary>
    public decimal Balance { get; set; } = 1_000_000m;

    /// <summary>冻结资金</summary>
    public decimal Frozen { get; set; }

    /// <summary>保证金</summary>
    public decimal Margin { get; set; }

    /// <summary>可用资金 = 余额（冻结资金与保证金在占用时已从余额扣出）</summary>
    public decimal Available => Balance;

    /// <summary>累计平仓盈亏</summary>
    public decimal TotalPnL { get; set; }

    /// <summary>累计手续费</summary>
    public decimal TotalCommission { get; set; }

    /// <summary>连接状态</summary>
    public string Status { get; set; } = "connected";

    // ── 显示属性 ──────────────────────────────────────────────────

    public string BalanceText => $"余额 {Balance:N2}";

    /// <summary>
    /// Available is the balance itself, the free funds: the broker moves frozen funds and margin
    /// out of the balance when it takes them, so they are not subtracted again.
    /// </summary>
    public string AvailableText => $"可用 {Available:N2}";

    public string MarginText => $"保证金 {Margin:N2}";

    /// <summary>
    /// Negative values already carry their own minus sign from formatting, so only non-negative
    /// ones get a plus sign added. A value of exactly 0 shows as +0.00.
    /// </summary>
    public string PnLText => TotalPnL >= 0 ? $"+{TotalPnL:N2}" : $"{TotalPnL:N2}";

    /// <summary>
    /// Any status other than the two known strings, including a change in case, falls through to
    /// the neutral icon.
    /// </summary>
    public string StatusIcon => Status switch
    {
        "connected"    => "🟢",
        "disconnected" => "🔴",
        _              => "⚪",
    };
}

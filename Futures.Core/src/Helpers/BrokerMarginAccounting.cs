namespace Futures.Core.Helpers;

/// <summary>
/// 仿真账户资金口径（broker_account）：
///   balance = 可用现金，不含 margin 与 frozen —— 冻结/占用时从 balance 扣出，释放时回到 balance；
///   frozen  = 挂单冻结的预估保证金；margin = 持仓占用保证金；total_pnl = 累计已实现盈亏。
/// 所有方法只算金额（增量），由调用方在同一事务里写库。
/// </summary>
public static class BrokerMarginAccounting
{
    /// <summary>
    /// 撤单释放的冻结额：按未成交手数比例释放订单冻结的保证金，且不超过账户当前冻结余额。
    /// 例：订单冻结 1200、共 4 手、未成交 3 手、账户冻结 5000 → 释放 900。
    /// </summary>
    public static decimal ReleaseFrozenOnCancel(decimal currentFrozen, decimal orderFrozenMargin, int remainVolume, int orderVolume)
    {
        if (orderVolume <= 0 || remainVolume <= 0 || orderFrozenMargin <= 0 || currentFrozen <= 0)
            return 0m;
        var share = orderFrozenMargin * Math.Min(remainVolume, orderVolume) / orderVolume;
        return Math.Min(share, currentFrozen);
    }

    /// <summary>
    /// 平仓释放保证金：释放额不超过账户当前占用的保证金。
    /// 返回 (marginDelta, effectiveDeduct)：marginDelta 为写入 margin 的增量（= −effectiveDeduct），
    /// effectiveDeduct 为实际释放、回到 balance 的金额。
    /// 例：当前 margin 5000、应释放 6800 → (−5000, 5000)。
    /// </summary>
    public static (decimal marginDelta, decimal effectiveDeduct) ReleaseMargin(decimal currentMargin, decimal marginToRelease)
    {
        var effective = Math.Min(Math.Max(marginToRelease, 0m), Math.Max(currentMargin, 0m));
        return (-effective, effective);
    }

    /// <summary>
    /// 期货持仓平仓毛盈亏（不含手续费）：(平仓价 − 开仓价) × 乘数 × 手数，空头取反。
    /// 方向识别与 TradingPositionService 一致：看多 / BUY 为多头，其余为空头。
    /// 例：多头 2 手 3400 → 3499、乘数 10 → 1980。
    /// </summary>
    public static decimal PositionGrossPnl(decimal entryPrice, decimal closePrice, decimal multiplier, int volume, string direction)
    {
        var sign = direction is "看多" or "BUY" ? 1m : -1m;
        return (closePrice - entryPrice) * multiplier * volume * sign;
    }

    /// <summary>
    /// 对账调整：由旧/新累计盈亏与旧/新占用保证金算出三项增量。
    /// balance 随盈亏增加、随保证金占用增加而减少：balanceDelta = pnlDelta − marginDelta。
    /// </summary>
    public static (decimal pnlDelta, decimal marginDelta, decimal balanceDelta) ComputeAccountAdjustments(
        decimal oldTotalPnl, decimal oldMargin, decimal newTotalPnl, decimal newMargin)
    {
        var pnlDelta = newTotalPnl - oldTotalPnl;
        var marginDelta = newMargin - oldMargin;
        return (pnlDelta, marginDelta, pnlDelta - marginDelta);
    }

    /// <summary>
    /// 限价单成交：把该单冻结额从 frozen 精确释放回 balance（不超过账户当前冻结），
    /// 再按成交价占用保证金（从 balance 扣出，记入 margin）。
    /// 返回 (dFrozen, dMargin, dBalance)。例：冻结 1000、账户冻结 800、成交保证金 8400 → (−800, 8400, −7600)。
    /// </summary>
    public static (decimal dFrozen, decimal dMargin, decimal dBalance) MoveFrozenToMarginExact(
        decimal oldFrozen, decimal orderFrozen, decimal marginAtFill)
    {
        var release = Math.Min(Math.Max(orderFrozen, 0m), Math.Max(oldFrozen, 0m));
        return (-release, marginAtFill, release - marginAtFill);
    }
}

/*
 * Holds one simulated order: the requested volume and how much has filled, prices, status, costs,
 * and typed or text take-profit and stop-loss rules. Its computed members derive whether the order
 * can still be cancelled, display labels and the fill percentage from the stored fields, so they
 * change as soon as Status or FilledVolume are updated.
 */
namespace Futures.Core.Models;

/// <summary>
/// 仿真订单
/// </summary>
public class BrokerOrder
{
    public long Id { get; set; }

    /// <summary>合约代码，如 rb2512</summary>
    public string Symbol { get; set; } = "";

    /// <summary>品种代码，如 RB</summary>
    public string ProductId { get; set; } = "";

    /// <summary>方向: BUY / SELL</summary>
    public BrokerOrderSide Side { get; set; }

    /// <summary>类型: MARKET / LIMIT</summary>
    public BrokerOrderType Type { get; set; }

    /// <summary>下单手数</summary>
    public int Volume { get; set; }

    /// <summary>已成交手数</summary>
    public int FilledVolume { get; set; }

    /// <summary>下单价格</summary>
    public decimal? Price { get; set; }

    /// <summary>成交均价</summary>
    public decimal? FilledPrice { get; set; }

    /// <summary>滑点跳数</summary>
    public decimal? SlippageTicks { get; set; }

    /// <summary>订单状态</summary>
    public BrokerOrderStatus Status { get; set; }

    /// <summary>手续费</summary>
    public decimal Commission { get; set; }

    /// <summary>冻结保证金</summary>
    public decimal FrozenMargin { get; set; }

    /// <summary>订单占用的总资金</summary>
    public decimal FundRequired { get; set; }

    /// <summary>止盈/止损规则</summary>
    public TypedRuleSpec TakeProfitSpec { get; set; } = new();
    /// <summary>
    /// Both typed specs start as new instances rather than null, so HasTypedStopRule can read
    /// IsActive without a null check.
    /// </summary>
    public TypedRuleSpec StopLossSpec { get; set; } = new();

    /// <summary>止盈文本规则</summary>
    public string TakeProfitRule { get; set; } = "";

    /// <summary>止损文本规则</summary>
    public string StopLossRule { get; set; } = "";

    /// <summary>
    /// True when either typed spec is active; the text rules TakeProfitRule and StopLossRule are
    /// not considered here.
    /// </summary>
    public bool HasTypedStopRule => TakeProfitSpec.IsActive || StopLossSpec.IsActive;

    /// <summary>创建时间</summary>
    public DateTime CreateTime { get; set; } = DateTime.Now;

    /// <summary>成交时间</summary>
    public DateTime? FillTime { get; set; }

    /// <summary>拒绝原因</summary>
    public string RejectReason { get; set; } = "";

    /// <summary>策略备注</summary>
    public string StrategyName { get; set; } = "";

    /// <summary>是否活跃（可撤单）</summary>
    public bool IsActive => Status is BrokerOrderStatus.Pending or BrokerOrderStatus.PartiallyFilled;

    /// <summary>
    /// Maps each status to its display label; any value outside the five listed falls through to
    /// "未知".
    /// </summary>
    public string StatusText => Status switch
    {
        BrokerOrderStatus.Pending       => "待成交",
        BrokerOrderStatus.Filled        => "已成交",
        BrokerOrderStatus.PartiallyFilled => "部分成交",
        BrokerOrderStatus.Cancelled     => "已撤单",
        BrokerOrderStatus.Rejected      => "已拒绝",
        _ => "未知",
    };

    /// <summary>
    /// Any side other than BUY or SELL gives an empty label.
    /// </summary>
    public string SideText => Side switch
    {
        BrokerOrderSide.BUY  => "买入开仓",
        BrokerOrderSide.SELL => "卖出开仓",
        _ => "",
    };

    /// <summary>
    /// Percentage of the requested volume that has filled, e.g. 3 filled of 10 gives 30; a zero
    /// Volume returns 0 instead of dividing by zero.
    /// </summary>
    public double FillRate => Volume > 0 ? (double)FilledVolume / Volume * 100 : 0;

    /// <summary>
    /// 开仓方向
    /// </summary>
    public string Direction { get; set; } = "";

    /// <summary>开仓说明（随成交写入持仓）</summary>
    public string EntryDescription { get; set; } = "";
}

namespace Futures.Core.Models;

/// <summary>
/// 回测交易记录
/// </summary>
public class BacktestTrade
{
    /// <summary>
    /// 交易方向
    /// </summary>
    public string Direction { get; set; } = "";

    /// <summary>
    /// 开仓时间
    /// </summary>
    public DateTime EntryTime { get; set; }

    /// <summary>
    /// 平仓时间
    /// </summary>
    public DateTime? ExitTime { get; set; }

    /// <summary>
    /// 开仓价
    /// </summary>
    public decimal EntryPrice { get; set; }

    /// <summary>
    /// 平仓价
    /// </summary>
    public decimal ExitPrice { get; set; }

    /// <summary>
    /// 手数
    /// </summary>
    public int Volume { get; set; }

    /// <summary>
    /// 盈亏
    /// </summary>
    public decimal PnL { get; set; }

    /// <summary>
    /// 盈亏比例
    /// </summary>
    public decimal PnLPercent { get; set; }

    /// <summary>
    /// 所属策略名称
    /// </summary>
    public string StrategyName { get; set; } = "";

    /// <summary>
    /// 持仓天数
    /// </summary>
    public int HoldingDays => ExitTime.HasValue
        ? (int)(ExitTime.Value - EntryTime).TotalDays
        : 0;

    /// <summary>
    /// 入场各个维度值
    /// 键为参数名, 值为该维度单位值
    /// </summary>
    public Dictionary<string, double> DimensionScores { get; set; } = new();

    /// <summary>
    /// 交易原因/备注
    /// </summary>
    public string Note { get; set; } = "";

    /// <summary>
    /// 退出原因
    /// </summary>
    public string ExitReason { get; set; } = "";
}

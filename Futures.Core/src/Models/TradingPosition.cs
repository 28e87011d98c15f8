namespace Futures.Core.Models;

/// <summary>
/// 持仓记录（trading_positions）
/// </summary>
public class TradingPosition
{
    public int Id { get; set; }
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Symbol { get; set; } = "";
    public int StrategyId { get; set; }
    public string StrategyName { get; set; } = "";
    /// <summary>看多 / 看空（或 BUY / SELL）</summary>
    public string Direction { get; set; } = "";
    public decimal EntryPrice { get; set; }
    public decimal CurrentPrice { get; set; }
    public int Volume { get; set; } = 1;
    public string EntryDescription { get; set; } = "";

    public string StrikeLeg1 { get; set; } = "";
    public string StrikeLeg2 { get; set; } = "";
    public string StrikeLeg3 { get; set; } = "";
    public string StrikeLeg4 { get; set; } = "";
    public string Leg1Symbol { get; set; } = "";
    public string Leg2Symbol { get; set; } = "";
    public string Leg3Symbol { get; set; } = "";
    public string Leg4Symbol { get; set; } = "";

    public string MonetizedGreek { get; set; } = "";
    public string ExitCondition { get; set; } = "";
    public string TakeProfitRule { get; set; } = "";
    public string StopLossRule { get; set; } = "";
    public TypedRuleSpec TakeProfitSpec { get; set; } = new();
    public TypedRuleSpec StopLossSpec { get; set; } = new();

    /// <summary>open / closed</summary>
    public string Status { get; set; } = "open";
    public DateTime EntryTime { get; set; } = DateTime.Now;
    public DateTime UpdateTime { get; set; } = DateTime.Now;
    public DateTime? CloseTime { get; set; }
    public decimal? ClosePrice { get; set; }
    public string CloseReason { get; set; } = "";

    public decimal Multiplier { get; set; } = 1;
    /// <summary>BUY / SELL</summary>
    public string CapitalDirection { get; set; } = "BUY";
    public decimal UnderlyingPrice { get; set; }
    public decimal MarginRate { get; set; } = 0.12m;

    public decimal OpenFee { get; set; }
    public decimal CloseFee { get; set; }
    public decimal NetPnL { get; set; }

    // 实时计算（不入库）
    public decimal PnLAbsolute { get; set; }
    public decimal PnLPercent { get; set; }
    public bool IsTakeProfitTriggered { get; set; }
    public bool IsStopLossTriggered { get; set; }
    public string StopTriggerReason { get; set; } = "";
    public decimal? LiveDelta { get; set; }
    public decimal? LiveGamma { get; set; }
    public decimal? LiveTheta { get; set; }
    public decimal? LiveImpliedVolatility { get; set; }
    public string HoldingRecommendation { get; set; } = "";
    public string HoldingRecommendationNote { get; set; } = "";

    /// <summary>入场占用保证金 = 入场价 × 乘数 × 手数 × 保证金率</summary>
    public decimal EntryCost => EntryPrice * Multiplier * Volume * MarginRate;

    public string PnLText => PnLPercent >= 0 ? $"+{PnLPercent:F2}%" : $"{PnLPercent:F2}%";
    public string PnLAbsoluteText => PnLAbsolute >= 0 ? $"+{PnLAbsolute:N2}" : $"{PnLAbsolute:N2}";
}

namespace Futures.Core.Models;

/// <summary>
/// 信号自动平仓通知
/// </summary>
public class SignalAutoCloseInfo
{
    public long SignalId { get; set; }
    public string ProductId { get; set; } = "";
    public string Direction { get; set; } = "";
    /// <summary>take_profit / stop_loss</summary>
    public string Reason { get; set; } = "";
    public decimal TriggerPrice { get; set; }
    public decimal PnLPercent { get; set; }

    public string ReasonText => Reason switch
    {
        "take_profit" => "止盈",
        "stop_loss" => "止损",
        _ => Reason
    };
}

namespace Futures.Core.Models;

/// <summary>
/// 仓单变化信号（今日 - 昨日仓单 VOL 合计）。
/// 用于指示标的活跃度上升/萎缩。
/// </summary>
public class WarehouseSignal
{
    /// <summary>正=仓单增加（入库）; 负=仓单减少（出库）; 0=无变化或无数据</summary>
    public int Signal { get; set; }
    /// <summary>信号来源是否可用（交易所源: SHFE/CZCE; 天勤源日常不可用）</summary>
    public bool HasData { get; set; }

    /// <summary>仓单总量</summary>
    public decimal TotalVol { get; set; }
    /// <summary>仓单变化量合计</summary>
    public decimal TotalChange { get; set; }
    /// <summary>连续同向变化天数</summary>
    public int TrendDays { get; set; }

    /// <summary>原始信号量纲: "张" / "手"</summary>
    public string Unit { get; set; } = "张";
    /// <summary>合约变化摘要，如 "hc2508 643→1316(+673); ..."</summary>
    public string Note { get; set; } = "";
}

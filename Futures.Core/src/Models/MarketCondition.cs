namespace Futures.Core.Models;

/// <summary>
/// 期权策略匹配的市场环境输入（方向 + IV 位置 + Greek 敞口）
/// </summary>
public class MarketCondition
{
    /// <summary>看多 / 看空 / 震荡 / 观望</summary>
    public string Direction { get; set; } = "";
    /// <summary>置信度 1–3</summary>
    public int ConfidenceLevel { get; set; }
    /// <summary>IV 历史分位 0–100，无数据为 null</summary>
    public decimal? IvPercentile { get; set; }
    public string IvRegime { get; set; } = "";
    /// <summary>升波 / 降波 / 中性</summary>
    public string IvTrend { get; set; } = "";
    public decimal NetGEX { get; set; }
    public decimal NetDEX { get; set; }
    public decimal NetTEX { get; set; }
    public decimal NetVEX { get; set; }

    public bool IsBullish => Direction == "看多";
    public bool IsBearish => Direction == "看空";
    public bool IsNeutral => Direction == "震荡" || Direction == "中性";

    /// <summary>IV 高位区（分位 ≥ 65，与匹配器的波动率评分分界一致）</summary>
    public bool IsIvRich => IvPercentile >= 65;
    /// <summary>IV 低位区（分位 ≤ 35）</summary>
    public bool IsIvCheap => IvPercentile <= 35;

    public bool GammaPositive => NetGEX > 0;
    public bool GammaNegative => NetGEX < 0;
}

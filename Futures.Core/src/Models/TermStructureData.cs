namespace Futures.Core.Models;

/// <summary>
/// 期限结构分析结果（主力 vs 次主力）
/// </summary>
public class TermStructureData
{
    public string MainContract { get; set; } = "";
    public decimal MainPrice { get; set; }
    public string SubContract { get; set; } = "";
    public decimal SubPrice { get; set; }
    /// <summary>价差 % = (主力 − 次主力) / 主力 × 100，正 = 近月升水</summary>
    public decimal SpreadPercent { get; set; }
    /// <summary>Backwardation (贴水) / Contango (升水) / 平坦 / 数据不足</summary>
    public string Regime { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>价差 90 日历史分位（0–100），样本不足为 null</summary>
    public decimal? SpreadPctPercentile { get; set; }
    public decimal SpreadMean90d { get; set; }
    public int HistoryCount { get; set; }

    /// <summary>近月高于次主力（两者均有价格）</summary>
    public bool IsBackwardation => MainPrice > 0 && SubPrice > 0 && SpreadPercent > 0;
    /// <summary>近月低于次主力（两者均有价格）</summary>
    public bool IsContango => MainPrice > 0 && SubPrice > 0 && SpreadPercent < 0;
}

/*
 * Results of backtesting mid-term signals for one product. Each sampled day holds its signal,
 * score, confidence, active dimension count and nullable 5, 10 and 20-day returns. Groups
 * aggregate the samples by signal direction and holding days and carry ready-made text forms of
 * win rate and average return.
 */
namespace Futures.Core.Models;

/// <summary>
/// 中线信号历史回测结果（品种维度）
/// </summary>
public class MidTermBacktestResult
{
    public string ProductId { get; set; } = "";
    public bool HasData { get; set; }
    public int SampleCount { get; set; }
    /// <summary>采样区间说明</summary>
    public string WindowText { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<MidTermBacktestSample> Samples { get; set; } = new();
    public List<MidTermBacktestGroup> Groups { get; set; } = new();
}

/// <summary>
/// 一个采样日的中线信号及其后 5/10/20 日收益（%）
/// </summary>
public class MidTermBacktestSample
{
    public DateTime Date { get; set; }
    /// <summary>1 = 偏多, -1 = 偏空, 0 = 中性</summary>
    public int Signal { get; set; }
    public decimal Score { get; set; }
    public string Confidence { get; set; } = "";
    public int ActiveDimensions { get; set; }
    /// <summary>
    /// Returns are nullable, so a missing return stays distinct from 0.
    /// </summary>
    public decimal? Ret5 { get; set; }
    public decimal? Ret10 { get; set; }
    public decimal? Ret20 { get; set; }
}

/// <summary>
/// 按信号方向 × 持有天数聚合的回测统计
/// </summary>
public class MidTermBacktestGroup
{
    /// <summary>中线偏多 / 中线偏空 / 中线中性</summary>
    public string Group { get; set; } = "";
    public int HoldingDays { get; set; }
    public int SampleCount { get; set; }
    public int WinCount { get; set; }
    /// <summary>胜率（0–100）</summary>
    public double WinRate { get; set; }
    /// <summary>平均收益（%）</summary>
    public decimal AvgReturn { get; set; }

    /// <summary>
    /// WinRate 62.345 formats as 62.3%. AvgReturn 1.5 formats as +1.50%, 0 as +0.00% and -0.256 as
    /// -0.26%, because only non-negative values get an explicit plus sign.
    /// </summary>
    public string WinRateText => $"{WinRate:F1}%";
    public string AvgReturnText => AvgReturn >= 0 ? $"+{AvgReturn:F2}%" : $"{AvgReturn:F2}%";
}

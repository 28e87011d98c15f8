namespace Futures.Core.Models;

/// <summary>
/// 滚动前进分析结果
/// </summary>
public class WalkForwardResult
{
    /// <summary>
    /// IS 窗口大小 (交易日数)
    /// </summary>
    public int WindowSize { get; set; }

    /// <summary>
    /// OOS 测试窗口大小 (交易日数)
    /// </summary>
    public int TestSize { get; set; }

    /// <summary>
    /// 滚动窗口数
    /// </summary>
    public int TotalWindows => Windows.Count;

    /// <summary>
    /// OOS 平均夏普比率
    /// </summary>
    public double AvgOosSharpe => Windows.Count > 0 ? Windows.Average(w => w.OosSharpe) : 0;

    /// <summary>
    /// IS 平均夏普比率
    /// </summary>
    public double AvgIsSharpe => Windows.Count > 0 ? Windows.Average(w => w.IsSharpe) : 0;

    /// <summary>
    /// 稳定性比率 = OOS夏普 / IS夏普
    /// </summary>
    public double StabilityRatio => AvgIsSharpe == 0 ? 0 : AvgOosSharpe / AvgIsSharpe;

    /// <summary>
    /// OOS 平均最大回撤
    /// </summary>
    public double AvgOosMaxDd => Windows.Count > 0 ? Windows.Average(w => (double)w.OosMaxDrawdown) : 0;

    /// <summary>
    /// OOS 总交易数
    /// </summary>
    public int TotalOosTrades => Windows.Sum(w => w.OosTrades);

    /// <summary>
    /// OOS 加权平均胜率
    /// </summary>
    public double WeightedOosWinRate
    {
        // The win rate is weighted by each window's trade count, so a window with 2 trades counts
        // less than one with 50. For example, 60% over 10 trades and 40% over 30 trades gives (6 +
        // 12) / 40 = 45%, while the plain average would be 50%.
        get
        {
            // With no out-of-sample trades this returns 0 and does not divide by zero. It follows
            // the same convention as the averages above when Windows is empty.
            if (TotalOosTrades == 0) return 0;
            var wins = 0.0;
            foreach (var w in Windows)
            {
                // OosWinRate times OosTrades gives a win count only if both use the same scale. A
                // percentage rate gives a percentage result, and a fraction gives a fraction.
                wins += w.OosWinRate * w.OosTrades;
            }
            // TotalOosTrades is evaluated again here, so Windows is walked once more after the
            // loop.
            return wins / TotalOosTrades;
        }
    }

    /// <summary>
    /// 品种 ID
    /// </summary>
    public string ProductId { get; set; } = "";

    /// <summary>
    /// 策略名称
    /// </summary>
    public string StrategyName { get; set; } = "";

    /// <summary>
    /// 所有窗口结果
    /// </summary>
    public List<WalkForwardWindow> Windows { get; set; } = [];

    /// <summary>
    /// 运行时间
    /// </summary>
    public DateTime RunTime { get; set; } = DateTime.Now;
}

/// <summary>
/// 单个滚动窗口结果
/// </summary>
public class WalkForwardWindow
{
    /// <summary>
    /// 窗口序号
    /// </summary>
    public int WindowIndex { get; set; }

    /// <summary>
    /// IS 数据起始日期
    /// </summary>
    public DateTime IsStart { get; set; }

    /// <summary>
    /// IS 数据结束日期
    /// </summary>
    public DateTime IsEnd { get; set; }

    /// <summary>
    /// OOS 数据起始日期
    /// </summary>
    public DateTime OosStart { get; set; }

    /// <summary>
    /// OOS 数据结束日期
    /// </summary>
    public DateTime OosEnd { get; set; }

    // ── IS 性能 ─────────────────────────────────────────────

    /// <summary>
    /// IS 交易次数
    /// </summary>
    public int IsTrades { get; set; }

    /// <summary>
    /// IS 胜率
    /// </summary>
    public double IsWinRate { get; set; }

    /// <summary>
    /// IS 夏普比率
    /// </summary>
    public double IsSharpe { get; set; }

    /// <summary>
    /// IS 最大回撤
    /// </summary>
    public decimal IsMaxDrawdown { get; set; }

    /// <summary>
    /// IS 总盈亏
    /// </summary>
    public decimal IsTotalPnL { get; set; }

    // ── OOS 性能 ────────────────────────────────────────────

    /// <summary>
    /// OOS 交易次数
    /// </summary>
    public int OosTrades { get; set; }

    /// <summary>
    /// OOS 胜率
    /// </summary>
    public double OosWinRate { get; set; }

    /// <summary>
    /// OOS 夏普比率
    /// </summary>
    public double OosSharpe { get; set; }

    /// <summary>
    /// OOS 最大回撤
    /// </summary>
    public decimal OosMaxDrawdown { get; set; }

    /// <summary>
    /// OOS 总盈亏
    /// </summary>
    public decimal OosTotalPnL { get; set; }

    /// <summary>
    /// 稳定性比率 = OOS夏普 / IS夏普
    /// </summary>
    public double WindowStability => IsSharpe == 0 ? 0 : OosSharpe / IsSharpe;

    /// <summary>
    /// 该窗口的最优参数
    /// </summary>
    public Dictionary<string, double> OptimalParams { get; set; } = new();
}

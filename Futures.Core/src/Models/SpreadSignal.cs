namespace Futures.Core.Models;

/// <summary>
/// 跨品种价差信号（近 30 日价差 Z 分）
/// </summary>
public class SpreadSignal
{
    /// <summary>1 = 做多 A/做空 B，-1 = 做空 A/做多 B，0 = 无信号</summary>
    public int Signal { get; set; }
    public bool HasData { get; set; }
    public string ProductA { get; set; } = "";
    public string ProductB { get; set; } = "";
    public int AlignedDays { get; set; }
    /// <summary>当前价差 = A − B</summary>
    public decimal Spread { get; set; }
    /// <summary>价差占 B 价格的百分比</summary>
    public decimal SpreadPct { get; set; }
    public decimal Mean { get; set; }
    public double StdDev { get; set; }
    public double ZScore { get; set; }
    public string Note { get; set; } = "";
}

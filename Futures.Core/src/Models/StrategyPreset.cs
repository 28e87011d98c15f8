namespace Futures.Core.Models;

/// <summary>
/// 内置期权策略预设（腿按行权价档位偏移描述）
/// </summary>
public class StrategyPreset
{
    public string Name { get; set; } = "";
    public string ChineseName { get; set; } = "";
    /// <summary>看涨 / 看跌 / 趋势 / 震荡 …</summary>
    public string Category { get; set; } = "";
    public string Outlook { get; set; } = "";
    public string Description { get; set; } = "";
    public List<PresetLeg> Legs { get; set; } = new();
}

/*
 * Plain data holder for one backtest template, used for both futures signal templates and option
 * combination templates. It holds descriptive text, a loosely typed parameter bag and
 * per-market-condition weights; nothing here reads or validates these fields.
 */
namespace Futures.Core.Models;

/// <summary>
/// 回测策略模板（期货信号模板 / 期权组合策略模板）
/// </summary>
public class BacktestStrategyTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string SignalType { get; set; } = "";
    public string Category { get; set; } = "";
    public string Direction { get; set; } = "";

    /// <summary>模板参数，如 fast/slow、category/direction/strategyId（值为 int、double 或 string）</summary>
    public Dictionary<string, object> Parameters { get; set; } = new();

    // 期权策略说明
    public string Construction { get; set; } = "";
    public string Scenario { get; set; } = "";
    public string RiskDescription { get; set; } = "";
    public string MaxProfit { get; set; } = "";
    public string MaxLoss { get; set; } = "";
    public string BreakEven { get; set; } = "";
    /// <summary>
    /// Complexity and MinConfidence default to 0, and no range is enforced here.
    /// </summary>
    public int Complexity { get; set; }
    public int MinConfidence { get; set; }
    public string Suitability { get; set; } = "";

    // 权重
    public double BullishWeight { get; set; }
    /// <summary>
    /// Every weight defaults to 0.0, and nothing here constrains its range or what the weights add
    /// up to.
    /// </summary>
    public double BearishWeight { get; set; }
    public double NeutralWeight { get; set; }
    public double VolUpWeight { get; set; }
    public double VolDownWeight { get; set; }
    public double ThetaPosWeight { get; set; }
    public double ThetaNegWeight { get; set; }
    public double GammaPosWeight { get; set; }
    public double GammaNegWeight { get; set; }
}

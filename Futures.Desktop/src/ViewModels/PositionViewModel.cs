/*
 * Defines the bindable rows for a position view: one row per underlying with optional per-contract
 * legs, and one exposure item per product with a risk band. Callers fill the plain properties, and
 * the computed properties turn them into text and hex colours for display, with red for gains and
 * green for losses.
 */
using Futures.Core.Data;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 持仓明细行 - 对应一个交易标的的聚合持仓
/// 例如: a2401.DCE 混合持仓 100手 (5000P + 5000C)
/// </summary>
public class PositionDetailRow
{
    public string Name { get; set; } = "";          // 标的名称（如 "a2401.DCE"）
    public string ProductDisplayName { get; set; } = ""; // 品种中文名（如 "豆一2401"）
    public AssetType AssetType { get; set; }
    /// <summary>
    /// Any AssetType other than Option or Stock shows as futures, including the default value.
    /// </summary>
    public string AssetTypeText => AssetType switch
    {
        AssetType.Option => "期权",
        AssetType.Stock => "股票",
        _ => "期货"
    };
    public string Direction { get; set; } = "";       // 合约方向汇总（如 "混合持仓"）
    public int Volume { get; set; }                    // 总手数（绝对值）
    public decimal EntryPrice { get; set; }             // 平均开仓价
    public decimal CurrentPrice { get; set; }           // 当前标的价格
    public decimal PnL { get; set; }                    // 总浮盈
    /// <summary>
    /// Zero also gets a "+", and negatives take their sign from N2. For example, 1234.5 becomes
    /// "+1,234.50" when the culture uses comma separators.
    /// </summary>
    public string PnLText => PnL >= 0 ? $"+{PnL:N2}" : $"{PnL:N2}";
    /// <summary>
    /// Zero shows grey even though its text reads "+0.00".
    /// </summary>
    public string PnLColor => PnL > 0 ? "#F44336" : PnL < 0 ? "#4CAF50" : "#999";

    /// <summary>细分腿 - 多空合约各占一行</summary>
    public List<PositionLegDetail> Legs { get; set; } = new();
    /// <summary>
    /// True only after at least one leg has been added to Legs.
    /// </summary>
    public bool HasLegs => Legs.Count > 0;
}

/// <summary>
/// 腿级别细项 - 单个多头或空头合约的持仓详情
/// </summary>
public class PositionLegDetail
{
    public string Symbol { get; set; } = "";             // 合约代码（如 "a2401-C-4100"）
    /// <summary>行权价（卖权模式使用），期货为 0</summary>
    public decimal StrikePrice { get; set; }
    public string TypeText { get; set; } = "";            // 合约类型（看涨/看跌/多头持仓/空头持仓）
    public string DirectionText { get; set; } = "";        // 多头/空头
    public int Quantity { get; set; }                      // 绝对值手数
    /// <summary>
    /// Defaults to 1. Leg amounts are double, while the parent row uses decimal.
    /// </summary>
    public double Multiplier { get; set; } = 1;
    public double EntryPrice { get; set; }                 // 平均开仓价
    public double CurrentPrice { get; set; }               // 当前市价
    public double PnL { get; set; }                        // 浮盈/浮亏
    /// <summary>
    /// F0 rounds to whole units with no group separator, so -12.6 shows as "-13".
    /// </summary>
    public string PnLText => PnL >= 0 ? $"+{PnL:F0}" : $"{PnL:F0}";
    public string PnLColor => PnL > 0 ? "#F44336" : PnL < 0 ? "#4CAF50" : "#999";
}

/// <summary>
/// 品种敞口数据项 - 将所有持仓按品种/标的聚合
/// </summary>
public class ProductExposureItem
{
    public string ProductId { get; set; } = "";              // 品种代码（合约月份前的部分，如 a2401）
    public string ProductName { get; set; } = "";            // 品种名称
    public AssetType AssetType { get; set; }
    public string AssetTypeText => AssetType switch
    {
        AssetType.Option => "期权",
        AssetType.Stock => "股票",
        _ => "期货"
    };
    public int TotalVolume { get; set; }                     // 该品种总手数（绝对值）
    public decimal TotalEntryCost { get; set; }              // 总开仓成本
    public decimal CurrentValue { get; set; }                // 当前市值
    public decimal PnL { get; set; }                         // 总浮盈
    public decimal ExposurePercent { get; set; }             // 敞口占比（%）
    /// <summary>
    /// Shows one decimal place, so 12.34 becomes "12.3%".
    /// </summary>
    public string ExposurePercentText => $"{ExposurePercent:F1}%";
    /// <summary>
    /// 30 or more is high, 15 up to just under 30 is medium, and anything lower is low. For
    /// example, 15.0 is medium and 14.99 is low.
    /// </summary>
    public string RiskLevel => ExposurePercent switch
    {
        >= 30 => "⚠ 高",
        >= 15 => "⚡ 中",
        _ => "✓ 低"
    };
    /// <summary>
    /// Uses the same thresholds as RiskLevel, so the colour always matches the band.
    /// </summary>
    public string RiskColor => ExposurePercent switch
    {
        >= 30 => "#F44336",
        >= 15 => "#FF9800",
        _ => "#4CAF50"
    };
}

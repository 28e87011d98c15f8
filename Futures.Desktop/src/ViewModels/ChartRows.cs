/*
 * Plain data rows for charts: a seasonal point pairing an index with a value, and a P&L heat row
 * that formats its own labels, where ChangeLabel adds a plus sign for zero or positive changes, so
 * 2 gives "+2.0%".
 */
using System.Collections.Generic;

namespace Futures.Desktop.ViewModels;

/// <summary>季节图数据点</summary>
public class SeasonalSeriesPoint
{
    /// <summary>
    /// Set by the caller with no range enforced here.
    /// </summary>
    public int Index { get; set; }
    public double Value { get; set; }
}

/// <summary>Greeks 热力图行（标的价格维度）</summary>
public class PnLHeatRow
{
    /// <summary>模拟标的价格</summary>
    public double UnderlyingPrice { get; set; }
    /// <summary>相对当前价格的涨跌幅 %</summary>
    public double ChangePercent { get; set; }
    /// <summary>各可用合约月的 P&L</summary>
    public List<double> PnLs { get; } = new();
    /// <summary>各可用合约月的颜色标识</summary>
    public List<string> PnLColors { get; } = new();
    /// <summary>价格标签</summary>
    public string PriceLabel => $"{UnderlyingPrice:N0}";
    /// <summary>涨跌幅标签</summary>
    public string ChangeLabel => ChangePercent >= 0 ? $"+{ChangePercent:F1}%" : $"{ChangePercent:F1}%";
}

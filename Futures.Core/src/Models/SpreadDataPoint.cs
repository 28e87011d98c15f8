namespace Futures.Core.Models;

/// <summary>
/// 跨品种价差序列中的一个交易日（A、B 两品种收盘价对齐）
/// </summary>
public class SpreadDataPoint
{
    public DateTime TradeDate { get; set; }
    public decimal PriceA { get; set; }
    public decimal PriceB { get; set; }
    /// <summary>价差 = A − B</summary>
    public decimal Spread => PriceA - PriceB;
}

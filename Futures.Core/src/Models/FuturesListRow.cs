/*
 * One contract row for the term structure card, combining the contract's identity with its latest
 * quote and its time to expiry.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期货合约列表行（期限结构卡片：合约 + 最新行情）
/// </summary>
public class FuturesListRow
{
    public string Symbol { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal? LastPrice { get; set; }
    /// <summary>涨跌幅（小数，0.0123 = 1.23%）</summary>
    public decimal? ChangePercent { get; set; }
    public decimal? PreSettlement { get; set; }
    public long OpenInterest { get; set; }
    /// <summary>
    /// Like OpenInterest, this is a non-nullable long that defaults to 0.
    /// </summary>
    public long PreOpenInterest { get; set; }
    /// <summary>距到期天数</summary>
    public double DaysToExpiry { get; set; }
}

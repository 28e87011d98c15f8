/*
 * Holds call and put turnover and derives the net flow and its label on each read.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期权资金流向（看涨/看跌期权成交额）
/// </summary>
public class CapitalFlowData
{
    public decimal CallAmount { get; set; }
    public decimal PutAmount { get; set; }

    /// <summary>净流向 = 看涨资金 − 看跌资金，正值表示资金偏向看涨</summary>
    public decimal NetFlow => CallAmount - PutAmount;

    /// <summary>
    /// Calls 800 and puts 500 give NetFlow 300 and 看涨, while equal amounts give 中性.
    /// </summary>
    public string Direction => NetFlow > 0 ? "看涨" : NetFlow < 0 ? "看跌" : "中性";
}

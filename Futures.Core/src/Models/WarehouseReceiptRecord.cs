/*
 * Holds one row of an exchange's daily warehouse receipt report, a receipt count for one symbol
 * and warehouse on one trade date, plus the goods' descriptive fields. It is a plain data holder
 * with no logic, and its strings default to empty rather than null.
 */
namespace Futures.Core.Models;

/// <summary>
/// 交易所仓单日报（fut_wsr）
/// </summary>
public class WarehouseReceiptRecord
{
    public long Id { get; set; }
    public DateTime TradeDate { get; set; }
    public string Symbol { get; set; } = "";
    public string FutName { get; set; } = "";
    public string Warehouse { get; set; } = "";
    public string WhId { get; set; } = "";
    /// <summary>昨日仓单量</summary>
    public long PreVol { get; set; }
    /// <summary>今日仓单量</summary>
    public long Vol { get; set; }
    /// <summary>
    /// Stored as supplied; nothing here derives it from Vol and PreVol.
    /// </summary>
    public long VolChg { get; set; }
    public string Area { get; set; } = "";
    public string Year { get; set; } = "";
    public string Grade { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Place { get; set; } = "";
    public decimal Pd { get; set; }
    public string IsCt { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Exchange { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

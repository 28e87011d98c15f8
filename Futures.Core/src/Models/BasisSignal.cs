/*
 * Basis check result that uses the near-month contract as a spot proxy; Basis and BasisPct are
 * stored as given and not computed in this class.
 */
namespace Futures.Core.Models;

/// <summary>
/// 现货基差信号（近月合约作现货代理）：Signal 1=偏多，-1=偏空，0=无方向
/// </summary>
public class BasisSignal
{
    public int Signal { get; set; }
    public bool HasData { get; set; }
    public decimal SpotPrice { get; set; }
    public decimal FuturesPrice { get; set; }
    public decimal Basis { get; set; }
    public decimal BasisPct { get; set; }
    public string Note { get; set; } = "";
}

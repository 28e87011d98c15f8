namespace Futures.Core.Models;

/// <summary>
/// 期权 Put/Call Ratio（成交量与持仓量）
/// </summary>
public class PcrData
{
    public long CallVolume { get; set; }
    public long PutVolume { get; set; }
    public long CallOI { get; set; }
    public long PutOI { get; set; }

    /// <summary>成交量 PCR = Put 成交量 / Call 成交量；Call 为 0 时为 0</summary>
    public decimal PcrVolume => CallVolume > 0 ? (decimal)PutVolume / CallVolume : 0;
    /// <summary>持仓 PCR = Put 持仓 / Call 持仓；Call 为 0 时为 0</summary>
    public decimal PcrOI => CallOI > 0 ? (decimal)PutOI / CallOI : 0;
}

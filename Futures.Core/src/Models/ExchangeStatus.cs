/*
 * For one exchange, describes whether ranking data is reachable, which collection method applies,
 * a status text and the asset type.
 */
using Futures.Core.Data;

namespace Futures.Core.Models;

/// <summary>
/// 交易所排名数据的可用状态与采集方式
/// </summary>
public class ExchangeStatus
{
    public string ExchangeId { get; set; } = "";
    public string ChineseName { get; set; } = "";
    public string ShortName { get; set; } = "";
    public bool IsAccessible { get; set; }
    public CollectMethod Method { get; set; }
    public string Status { get; set; } = "";
    public AssetType AssetType { get; set; }
}

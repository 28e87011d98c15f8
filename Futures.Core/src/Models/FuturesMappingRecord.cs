/*
 * Records, for one trade date, which real contract a continuous code maps to.
 */
namespace Futures.Core.Models;

/// <summary>
/// 主力合约映射记录（fut_mappings：某交易日主连代码对应的真实合约）
/// </summary>
public class FuturesMappingRecord
{
    /// <summary>主连代码，如 "SHFE.au"</summary>
    public string TsCode { get; set; } = "";
    public DateTime TradeDate { get; set; }
    /// <summary>当日主力真实合约代码</summary>
    public string MappingTsCode { get; set; } = "";
}

using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// Greek and option-flow views per product; most methods fall back to the main contract month when
/// contractMonth is null.
/// </summary>
public interface IGreekExposureService
{
    /// <summary>获取所有品种列表</summary>
    Task<List<string>> GetProductIdsAsync();

    /// <summary>获取有期权的品种列表（ProductId, ProductName），仅含实时或日线有期权数据的品种</summary>
    Task<List<(string ProductId, string Exchange)>> GetOptionProductsAsync();

    /// <summary>获取指定品种的合约月份列表（带分离合并标记）</summary>
    Task<List<ContractMonthItem>> GetContractMonthsAsync(string productId);

    /// <summary>获取品种的 Greek 汇总数据，contractMonth 为 null 则使用主力合约月份</summary>
    Task<GreekExposureData?> GetGreekExposureAsync(string productId, string? contractMonth = null);

    /// <summary>获取指定行权价下的所有期权合约代码</summary>
    Task<List<string>> GetOptionSymbolsForStrikeAsync(string productId, decimal strikePrice, char optionType);

    /// <summary>获取品种对应的交易所代码</summary>
    Task<string?> GetExchangeForProductAsync(string productId);

    /// <summary>获取指定品种的持仓量PCR数据，contractMonth 为 null 则使用主力合约月份</summary>
    Task<PcrData?> GetPcrAsync(string productId, string? contractMonth = null);

    /// <summary>获取波动率状态数据（当日vs近5日均值），contractMonth 为 null 则使用主力合约月份</summary>
    Task<VolRegimeData?> GetVolRegimeAsync(string productId, string? contractMonth = null);

    /// <summary>获取资金流向数据，contractMonth 为 null 则使用主力合约月份</summary>
    Task<CapitalFlowData?> GetCapitalFlowAsync(string productId, string? contractMonth = null);

    /// <summary>获取期货对冲建议（基于净Delta敞口），contractMonth 为 null 则使用主力合约月份</summary>
    Task<string?> GetFuturesHedgingNoteAsync(string productId, string? contractMonth = null);

    /// <summary>获取持仓量变动信号（基于近5日OI趋势），contractMonth 为 null 则使用主力合约月份</summary>
    Task<string?> GetOiChangeSignalsAsync(string productId, string? contractMonth = null);
}

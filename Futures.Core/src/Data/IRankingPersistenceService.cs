using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 期货交易所持买/持卖/成交量前20排名持久化服务
/// </summary>
public interface IRankingPersistenceService
{
    /// <summary>
    /// 批量保存排名条目（文件导入单日批量导入）
    /// </summary>
    Task SaveEntriesAsync(List<CffexRankingEntry> entries);

    /// <summary>
    /// 按交易所+日期+品种查询排名数据
    /// </summary>
    /// <param name="exchangeId">交易所代码</param>
    /// <param name="date">交易日期</param>
    /// <param name="productId">品种代码（可选）</param>
    /// <param name="isFutures">是否期货（可选，true=期货, false=期权, null=全部）</param>
    Task<List<CffexRankingEntry>> GetRankingsAsync(
        string exchangeId,
        DateOnly date,
        string? productId = null,
        bool? isFutures = null);

    /// <summary>
    /// 获取指定交易所+日期下的所有品种列表（去重）
    /// </summary>
    Task<List<string>> GetProductsAsync(
        string exchangeId,
        DateOnly date,
        bool? isFutures = null);

    /// <summary>
    /// 获取指定交易所+日期+品种下的所有合约列表（去重）
    /// </summary>
    Task<List<string>> GetInstrumentsAsync(
        string exchangeId,
        DateOnly date,
        string productId,
        bool? isFutures = null);
}

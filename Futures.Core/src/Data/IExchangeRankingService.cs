using Futures.Core.Models;
namespace Futures.Core.Data
{
using System.Threading.Tasks;

/// <summary>
/// 交易所持仓排名服务接口
/// 支持期货和期权交易所，提供持仓/成交/多空持仓排名
    /// </summary>
    public interface IExchangeRankingService
    {
        /// <summary>
        /// 获取交易所列表
        /// </summary>
        Task<List<ExchangeStatus>> GetExchangesAsync();

        /// <summary>
        /// 按资产类型获取交易所列表
        /// </summary>
        Task<List<ExchangeStatus>> GetExchangesByAssetAsync(AssetType assetType);

        /// <summary>
        /// 获取排名数据
        /// </summary>
        /// <param name="exchangeId">交易所标识</param>
        /// <param name="date">交易日期</param>
        /// <param name="productId">可选：按品种过滤</param>
        /// <param name="isFutures">可选：true=仅期货 / false=仅期权</param>
        Task<List<CffexRankingEntry>> GetRankingsAsync(string exchangeId, DateOnly date, string? productId = null, bool? isFutures = null);

        /// <summary>
        /// 获取品种列表
        /// </summary>
        Task<List<string>> GetProductsAsync(string exchangeId, DateOnly date, bool? isFutures = null);

        /// <summary>
        /// 获取合约列表
        /// </summary>
        Task<List<string>> GetInstrumentsAsync(string exchangeId, DateOnly date, string productId, bool? isFutures = null);
    }
}

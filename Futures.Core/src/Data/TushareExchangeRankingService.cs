/*
 * Serves a fixed list of six futures exchanges from a static in-memory list and passes every
 * ranking, product and instrument query unchanged to the injected persistence service. The
 * exchange methods finish synchronously through Task.FromResult, so no outside data source is
 * contacted for them. The ranking queries return the persistence layer's own tasks, including any
 * failures those tasks carry.
 */
using Futures.Core.Models;
using Futures.Core.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 交易所排名服务实现：交易所列表为静态配置，排名数据由持久化服务提供
/// </summary>
public class TushareExchangeRankingService : IExchangeRankingService
{
    /// <summary>
    /// The injected store answers all ranking-data queries, and this class adds no caching,
    /// validation or retry around it.
    /// </summary>
    private readonly IRankingPersistenceService _persistence;

    /// <summary>
    /// 交易所静态数据（无需 Tushare 权限）
    /// </summary>
    private static readonly List<ExchangeStatus> AllExchanges = new()
    {
        new ExchangeStatus { ExchangeId = "DCE", ChineseName = "大连商品交易所", ShortName = "DCE", IsAccessible = true, Method = CollectMethod.HttpDirect, Status = "available", AssetType = AssetType.Futures },
        new ExchangeStatus { ExchangeId = "CZCE", ChineseName = "郑州商品交易所", ShortName = "CZCE", IsAccessible = true, Method = CollectMethod.HttpDirect, Status = "available", AssetType = AssetType.Futures },
        new ExchangeStatus { ExchangeId = "SHFE", ChineseName = "上海期货交易所", ShortName = "SHFE", IsAccessible = true, Method = CollectMethod.HttpDirect, Status = "available", AssetType = AssetType.Futures },
        new ExchangeStatus { ExchangeId = "CFFEX", ChineseName = "中国金融期货交易所", ShortName = "CFFEX", IsAccessible = true, Method = CollectMethod.HttpDirect, Status = "available", AssetType = AssetType.Futures },
        new ExchangeStatus { ExchangeId = "GFEX", ChineseName = "广州期货交易所", ShortName = "GFEX", IsAccessible = true, Method = CollectMethod.HttpDirect, Status = "available", AssetType = AssetType.Futures },
        new ExchangeStatus { ExchangeId = "INE", ChineseName = "上海国际能源交易中心", ShortName = "INE", IsAccessible = true, Method = CollectMethod.HttpDirect, Status = "available", AssetType = AssetType.Futures }
    };

    public TushareExchangeRankingService(IRankingPersistenceService persistence)
    {
        _persistence = persistence;
    }

    /// <summary>
    /// 获取交易所列表（静态配置，不依赖 Tushare）
    /// </summary>
    public Task<List<ExchangeStatus>> GetExchangesAsync()
    {
        // ToList returns a fresh list on each call, so a caller that adds or removes entries
        // cannot change what later calls see.
        return Task.FromResult(AllExchanges.ToList());
    }

    /// <summary>
    /// 获取指定品种类型的交易所列表
    /// </summary>
    public Task<List<ExchangeStatus>> GetExchangesByAssetAsync(AssetType assetType)
    {
        // Every static entry is tagged AssetType.Futures, so any other asset type gives an empty
        // list rather than an error.
        return Task.FromResult(AllExchanges.Where(e => e.AssetType == assetType).ToList());
    }

    // --- 持久化数据查询 ---

    public Task<List<CffexRankingEntry>> GetRankingsAsync(string exchangeId, DateOnly date, string? productId = null, bool? isFutures = null)
    {
        // A null productId or isFutures is passed through as it is, and the persistence service
        // decides how a null widens the query.
        return _persistence.GetRankingsAsync(exchangeId, date, productId, isFutures);
    }

    public Task<List<string>> GetProductsAsync(string exchangeId, DateOnly date, bool? isFutures = null)
    {
        // Same delegation rule: the date and the optional futures flag go to the store untouched.
        return _persistence.GetProductsAsync(exchangeId, date, isFutures);
    }

    public Task<List<string>> GetInstrumentsAsync(string exchangeId, DateOnly date, string productId, bool? isFutures = null)
    {
        // Here productId is required, since instruments are listed within one product.
        return _persistence.GetInstrumentsAsync(exchangeId, date, productId, isFutures);
    }
}

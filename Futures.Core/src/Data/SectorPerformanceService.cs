/*
 * Builds per-sector price-change statistics for one asset type over a window of trading rows. Each
 * configured sector is flattened into (sector, product) pairs, and every product's daily series is
 * loaded and scored concurrently. The results are then regrouped by sector into averages, medians,
 * counts, extremes and leader/laggard picks. Futures resolve a product through the static map and
 * then the latest contract mapping, while options use the most liquid option symbol. A product
 * that fails or lacks prices is kept with HasData false rather than dropped.
 */
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 板块绩效统计服务。
/// </summary>
public class SectorPerformanceService : ISectorPerformanceService
{
    /// <summary>
    /// One static logger is shared by every instance; per-product failures go to Information and
    /// whole-run failures to Warning.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("SectorPerformance");

    private readonly ISectorService _sectorService;
    private readonly IFuturesDataService _dataService;
    private readonly IFuturesMappingPersistenceService _mappingService;

    /// <summary>品种ID → 主力合约 futures_mapping / futures_data 的 ts_code</summary>
    private static readonly Dictionary<string, string> MainContractMap = new(StringComparer.OrdinalIgnoreCase)
    {
        // 上期所
        ["au"] = "SHFE.au", ["ag"] = "SHFE.ag", ["cu"] = "SHFE.cu", ["al"] = "SHFE.al",
        ["zn"] = "SHFE.zn", ["pb"] = "SHFE.pb", ["ni"] = "SHFE.ni", ["sn"] = "SHFE.sn",
        ["rb"] = "SHFE.rb", ["hc"] = "SHFE.hc", ["ss"] = "SHFE.ss", ["ru"] = "SHFE.ru",
        ["bu"] = "SHFE.bu", ["fu"] = "SHFE.fu", ["sp"] = "SHFE.sp", ["ao"] = "SHFE.ao",
        ["br"] = "SHFE.br",
        // 能源中心
        ["sc"] = "INE.sc", ["lu"] = "INE.lu", ["nr"] = "INE.nr", ["bc"] = "INE.bc", ["ec"] = "INE.ec",
        // 大商所
        ["a"] = "DCE.a", ["b"] = "DCE.b", ["m"] = "DCE.m", ["y"] = "DCE.y", ["p"] = "DCE.p",
        ["c"] = "DCE.c", ["cs"] = "DCE.cs", ["jd"] = "DCE.jd", ["lh"] = "DCE.lh",
        ["i"] = "DCE.i", ["j"] = "DCE.j", ["jm"] = "DCE.jm", ["l"] = "DCE.l", ["pp"] = "DCE.pp",
        ["v"] = "DCE.v", ["eg"] = "DCE.eg", ["eb"] = "DCE.eb", ["pg"] = "DCE.pg", ["rr"] = "DCE.rr",
        ["fb"] = "DCE.fb", ["bb"] = "DCE.bb",
        // 郑商所
        ["sr"] = "CZCE.SR", ["cf"] = "CZCE.CF", ["cy"] = "CZCE.CY", ["ta"] = "CZCE.TA",
        ["ma"] = "CZCE.MA", ["fg"] = "CZCE.FG", ["sa"] = "CZCE.SA", ["rm"] = "CZCE.RM",
        ["oi"] = "CZCE.OI", ["rs"] = "CZCE.RS", ["wh"] = "CZCE.WH", ["pm"] = "CZCE.PM",
        ["jr"] = "CZCE.JR", ["lr"] = "CZCE.LR", ["ri"] = "CZCE.RI", ["sf"] = "CZCE.SF",
        ["sm"] = "CZCE.SM", ["zc"] = "CZCE.ZC", ["ur"] = "CZCE.UR", ["ap"] = "CZCE.AP",
        ["cj"] = "CZCE.CJ", ["pf"] = "CZCE.PF", ["pk"] = "CZCE.PK", ["px"] = "CZCE.PX", ["sh"] = "CZCE.SH",
        // 广期所
        ["si"] = "GFEX.si", ["lc"] = "GFEX.lc", ["gf"] = "GFEX.gf",
        // 中金所
        ["if"] = "CFFEX.IF", ["ih"] = "CFFEX.IH", ["ic"] = "CFFEX.IC", ["im"] = "CFFEX.IM",
        ["t"] = "CFFEX.T", ["tf"] = "CFFEX.TF", ["ts"] = "CFFEX.TS", ["tl"] = "CFFEX.TL",
    };

    public SectorPerformanceService(
        ISectorService sectorService,
        IFuturesDataService dataService,
        IFuturesMappingPersistenceService mappingService)
    {
        _sectorService = sectorService;
        _dataService = dataService;
        _mappingService = mappingService;
    }

    /// <summary>获取各板块绩效统计（并发拉取各品种序列）</summary>
    public async Task<SectorPerformanceResult> GetPerformanceAsync(int windowDays, string assetType = "Futures")
    {
        // The result is created before the try block so that an early return or an exception still
        // reports AssetType and WindowDays.
        var result = new SectorPerformanceResult
        {
            AssetType = assetType,
            WindowDays = windowDays
        };

        try
        {
            // 板块及其产品均按 asset_type 过滤
            var sectors = await _sectorService.GetSectorsByAssetTypeAsync(assetType);
            result.ConfiguredSectorCount = sectors.Count;
            // With no sectors the result has an empty Sectors list and AsOfDate left at its
            // default.
            if (sectors.Count == 0)
            {
                return result;
            }

            // 收集所有需要计算的 (板块, 品种)
            var workItems = new List<(CustomSector Sector, SectorProductMapping Prod)>();
            // A product listed in two sectors becomes two work items and is therefore fetched
            // twice.
            foreach (var sector in sectors)
            {
                foreach (var prod in sector.Products)
                {
                    workItems.Add((sector, prod));
                }
            }

            // 并发计算所有品种的窗口涨跌幅
            var computed = await Task.WhenAll(workItems.Select(w => ComputeProductAsync(w.Prod, windowDays, assetType)));

            // 按 (板块ID, 品种ID) 回填
            var itemMap = new Dictionary<(int SectorId, string ProductId), ProductPerformanceItem>();
            // Task.WhenAll returns results in input order, so computed[i] belongs to workItems[i];
            // a duplicated (sector, product) pair simply overwrites an equal entry.
            for (int i = 0; i < workItems.Count; i++)
            {
                itemMap[(workItems[i].Sector.Id, workItems[i].Prod.ProductId)] = computed[i];
            }

            // 全局截至日：全部有数据品种中最晚的 LastTradeDate，供前端提示
            var loadedContracts = computed.Where(x => x.HasData).ToList();
            // AsOfDate is the latest LastTradeDate among products with data, so other products may
            // end on an earlier day.
            result.AsOfDate = loadedContracts.Count > 0
                ? loadedContracts.Max(x => x.LastTradeDate)
                : default;

            foreach (var sector in sectors)
            {
                // Products keep the sector's own order, and items without data are still listed.
                var productItems = sector.Products
                    .Select(p => itemMap.TryGetValue((sector.Id, p.ProductId), out var it) ? it : null)
                    .Where(x => x != null)
                    .Cast<ProductPerformanceItem>()
                    .ToList();

                // ProductCount counts only products that produced a change, not every configured
                // product.
                var validProducts = productItems.Where(p => p.HasData).ToList();

                var item = new SectorPerformanceItem
                {
                    SectorId = sector.Id,
                    SectorName = sector.Name,
                    Description = sector.Description,
                    ProductCount = validProducts.Count,
                    Products = productItems
                };

                // Example: changes [2, -1, 0, 5] give average 1.5, median (0+2)/2 = 1, and up 2,
                // down 1, flat 1, max 5, min -1.
                if (validProducts.Count > 0)
                {
                    // The null-forgiving access holds because ComputeProductAsync sets HasData
                    // only after ChangePct.
                    var changes = validProducts.Select(p => p.ChangePct!.Value).ToList();
                    item.AvgChangePct = changes.Average();
                    item.MedianChangePct = Median(changes);
                    item.UpCount = changes.Count(c => c > 0);
                    item.DownCount = changes.Count(c => c < 0);
                    item.FlatCount = changes.Count(c => c == 0);
                    item.MaxChangePct = changes.Max();
                    item.MinChangePct = changes.Min();
                    // LINQ ordering is stable, so on a tie the earliest product in sector order
                    // becomes leader or laggard.
                    item.Leader = validProducts.OrderByDescending(p => p.ChangePct).First();
                    item.Laggard = validProducts.OrderBy(p => p.ChangePct).First();
                }

                result.Sectors.Add(item);
            }

            // Sectors without any data have a null average and are mapped to decimal.MinValue,
            // which sorts them last.
            result.Sectors = result.Sectors
                .OrderByDescending(x => x.AvgChangePct ?? decimal.MinValue)
                .ToList();
        }
        catch (Exception ex)
        {
            // On failure the partly filled result is still returned, so Sectors may hold only the
            // sectors built so far.
            _logger.LogWarning(ex, "统计失败: " + ex.Message);
        }

        return result;
    }

    /// <summary>计算单个品种在 windowDays 窗口的截面涨跌幅</summary>
    private async Task<ProductPerformanceItem> ComputeProductAsync(SectorProductMapping p, int windowDays, string assetType)
    {
        // The display name falls back to a label derived from ProductId when the mapping has no
        // name.
        var item = new ProductPerformanceItem
        {
            ProductId = p.ProductId,
            DisplayName = !string.IsNullOrEmpty(p.ProductName)
                ? p.ProductName
                : ProductChineseName.GetDisplayLabel(p.ProductId)
        };

        try
        {
            // 日期窗口放宽一些，截面涨跌幅只需首尾有效价
            var end = DateTime.Today;
            // The calendar range is roughly twice the window plus ten days so that weekends and
            // holidays still leave enough trading rows; windowDays 20 reaches back 50 days.
            var start = end.AddDays(-(windowDays * 2 + 10));

            // 截面序列：期货取主力合约日线，期权取最活跃合约日线
            List<FuturesDailyQuote>? series;
            // Only the exact string "Options" takes the option path; any other asset type is
            // treated as futures.
            if (assetType == "Options")
            {
                series = await LoadOptionSeriesAsync(p.ProductId, start, end);
            }
            else
            {
                // 期货板块的 ProductId 即 varietyCode（au/rb/IF...），查其主力合约
                if (!MainContractMap.TryGetValue(p.ProductId, out var contract))
                {
                    // A product code not in MainContractMap returns with HasData false.
                    return item; // 无主力合约映射
                }

                // The map yields a continuous-contract key, and the latest mapping supplies the
                // concrete ts_code whose daily quotes are read.
                var latest = await _mappingService.GetLatestMappingAsync(contract);
                var ts = latest?.MappingTsCode;
                if (string.IsNullOrEmpty(ts))
                {
                    return item;
                }

                series = (await _dataService.GetDailyQuotesAsync(ts, start, end))
                    .OrderBy(q => q.TradeDate)
                    .ToList();
            }
            // At least two rows are needed to form a start and an end price.
            if (series == null || series.Count < 2)
            {
                return item;
            }

            // 取倒数第 windowDays+1 个点作为前值（无则取最早）
            var prev = series[Math.Max(0, series.Count - 1 - windowDays)];
            var endQ = series[^1];

            // 优先结算价，退化到收盘价
            var endPx = Price(endQ);
            var prevPx = Price(prev);
            // Price already rejects non-positive values; the extra check keeps the division below
            // from dividing by zero.
            if (prevPx == null || endPx == null || prevPx <= 0)
            {
                return item;
            }

            item.PrevPrice = prevPx;
            item.LastPrice = endPx;
            item.LastTradeDate = endQ.TradeDate;
            // Example: prev 500, last 520 gives (520 - 500) / 500 * 100 = 4.
            item.ChangePct = (endPx.Value - prevPx.Value) / prevPx.Value * 100m;
            item.HasData = true;
        }
        catch (Exception ex)
        {
            // The exception is logged and the item is returned without data, so one bad product
            // does not fail the sector.
            _logger.LogInformation(ex, p.ProductId + ": " + ex.Message);
        }

        return item;
    }

    /// <summary>
    /// 期权板块成分截面：取该品种在窗口内最活跃合约的日线，
    /// 收盘价（缺失时用结算价）统一进 Close 字段。返回 null 表示窗口内无数据。
    /// </summary>
    private async Task<List<FuturesDailyQuote>?> LoadOptionSeriesAsync(string productId, DateTime start, DateTime end)
    {
        // An empty symbol returns null, which the caller treats as no data.
        var symbol = await _dataService.GetMostLiquidOptionSymbolAsync(productId, start, end);
        if (string.IsNullOrEmpty(symbol))
        {
            return null;
        }

        var optionQuotes = await _dataService.GetOptionDailyQuotesAsync(symbol, start, end);
        // Settlement fills a missing close; rows still lacking a positive close are dropped and
        // the rest are sorted by date.
        return optionQuotes
            .Select(q => new FuturesDailyQuote
            {
                Symbol = q.Symbol,
                TradeDate = q.TradeDate,
                Close = q.Close ?? q.Settlement,
                OpenInterest = q.OpenInterest
            })
            .Where(q => q.Close.HasValue && q.Close.Value > 0)
            .OrderBy(q => q.TradeDate)
            .ToList();
    }

    /// <summary>
    /// Prefers a positive settlement, then a positive close, and otherwise returns null, which
    /// makes the product count as having no data.
    /// </summary>
    private static decimal? Price(FuturesDailyQuote? q)
    {
        if (q == null)
        {
            return null;
        }

        if (q.Settlement.HasValue && q.Settlement.Value > 0)
        {
            return q.Settlement.Value;
        }

        return q.Close.HasValue && q.Close.Value > 0 ? q.Close.Value : null;
    }

    /// <summary>
    /// The caller passes only non-empty lists; for example, [3, 1, 2] gives 2, and [4, 1, 3, 2]
    /// gives (2 + 3) / 2 = 2.5.
    /// </summary>
    private static decimal Median(List<decimal> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        int n = sorted.Count;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2m;
    }

}

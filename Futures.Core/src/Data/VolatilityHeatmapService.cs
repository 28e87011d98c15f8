/*
 * Builds the volatility heatmap list. It first loads the product-to-sector map. It then queries
 * each futures contract on six exchanges for its newest positive realtime price from the last 7
 * days and a reference settlement from its latest daily row within 45 days. Each row becomes one
 * HeatmapItem with a change rate, colour strength and tooltip, and its sector is looked up by
 * product code.
 */
using Dapper;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 波动率热力图服务实现
/// </summary>
public class VolatilityHeatmapService : IVolatilityHeatmapService
{
    private readonly ISectorService _sectorService;
    private readonly IDbConnectionFactory _db;

    public VolatilityHeatmapService(ISectorService sectorService, IDbConnectionFactory db)
    {
        _sectorService = sectorService;
        _db = db;
    }

    public async Task<List<HeatmapItem>> GetHeatmapDataAsync()
    {
        var items = new List<HeatmapItem>();

        // 获取板块映射
        var productSectorMap = await _sectorService.GetAllProductSectorMappingAsync();

        // 直接从 futures 表获取合约列表，用 LATERAL 子查询取最新价格
        // 基准结算价与期货列表同一规则：实时报价晚于最新日线时用该日线的结算价，否则用其昨结
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var sqlQuery = @"
            SELECT
                f.symbol,
                f.exchange_id,
                f.product_id,
                lq.last_price,
                CASE WHEN lq.datetime >= ld.trade_date + @cutoff THEN ld.settlement ELSE ld.pre_settlement END AS pre_settlement
            FROM futures f
            LEFT JOIN LATERAL (
                SELECT datetime, last_price FROM quotes_realtime
                WHERE symbol = f.symbol AND last_price IS NOT NULL
                  AND datetime >= NOW() - INTERVAL '7 days'
                ORDER BY datetime DESC
                LIMIT 1
            ) lq ON TRUE
            LEFT JOIN LATERAL (
                SELECT trade_date, settlement, pre_settlement FROM quotes_daily
                WHERE symbol = f.symbol
                  AND trade_date >= CURRENT_DATE - INTERVAL '45 days'
                ORDER BY trade_date DESC
                LIMIT 1
            ) ld ON TRUE
            WHERE f.exchange_id IN ('CFFEX','SHFE','DCE','CZCE','INE','GFEX')
              AND lq.last_price IS NOT NULL
              AND lq.last_price > 0
            ORDER BY f.symbol";

        // The query returns only contracts with a positive realtime price from the last 7 days;
        // pre_settlement may be null when the latest daily row in the last 45 days lacks the one
        // the rule picks.
        var results = await conn.QueryAsync(sqlQuery, new { cutoff = FuturesDataService.DailyCloseCutoff }, commandTimeout: 60);

        foreach (var row in results)
        {
            string code = row.symbol;
            string exchange = row.exchange_id;
            string productIdFromDb = row.product_id;
            decimal lastPrice = row.last_price;
            // A null column, or a value not boxed as decimal, becomes null here instead of
            // throwing, which leaves the change rate at 0 and the tooltip showing N/A.
            decimal? prevClose = row.pre_settlement as decimal?;

            // 计算涨跌幅
            double changeRate = 0;
            // Requiring a positive reference settlement avoids dividing by zero. For example, a
            // last price of 105 against 100 gives 5.0, while a missing or zero settlement keeps 0.
            if (prevClose.HasValue && prevClose.Value > 0)
            {
                changeRate = (double)((lastPrice - prevClose.Value) / prevClose.Value * 100);
            }

            // 提取品种代码（优先使用数据库中的 product_id）
            var productId = ExtractProductCode(code, productIdFromDb);

            // 获取板块
            var sector = productSectorMap.GetValueOrDefault(productId.ToUpper(), "其他");

            // ColorStrength uses the unrounded percent times 10, capped at 100, so a -3% move
            // gives 30 and any move of 10% or more saturates. ContractCount is fixed at 1 because
            // each row is a single contract.
            var item = new HeatmapItem
            {
                Id = code,
                ExchangeId = exchange,
                Sector = sector,
                ProductId = productId,
                Symbol = code,
                LastPrice = lastPrice,
                PreSettlement = prevClose,
                ChangeRate = Math.Round(changeRate, 2),
                ColorStrength = Math.Min(Math.Abs(changeRate) * 10, 100),
                Tooltip = $"{code}\n最新: {lastPrice:F2}\n前结算: {prevClose?.ToString("F2") ?? "N/A"}\n涨跌幅: {changeRate:F2}%",
                ContractCount = 1
            };

            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// 从合约代码提取品种代码
    /// </summary>
    private static string ExtractProductCode(string symbol, string productIdFromDb)
    {
        // 优先使用数据库中的 product_id
        if (!string.IsNullOrEmpty(productIdFromDb) && productIdFromDb != "-")
            return productIdFromDb;

        // 格式: CS.ag2606 -> AG
        var parts = symbol.Split('.');
        // Only a symbol with exactly one dot is parsed. For example, "CS.ag2606" gives "ag" and
        // then "AG". No dot or several dots yield UNKNOWN.
        if (parts.Length == 2)
        {
            // TakeWhile stops at the first non-letter, so the month digits are dropped. A suffix
            // starting with a digit gives an empty code.
            var code = new string(parts[1].TakeWhile(char.IsLetter).ToArray());
            return code.ToUpper();
        }
        // The caller upper-cases this and looks it up in the sector map, so it lands in "其他"
        // unless the map holds that key.
        return "UNKNOWN";
    }
}

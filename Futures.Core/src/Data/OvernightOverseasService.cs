/*
 * Maps a domestic futures product id to a linked overseas contract and reads that contract's
 * latest realtime price and a reference close from the database. A static, case-insensitive
 * dictionary supplies the exchange, contract code and display name. The data method builds a
 * symbol from that entry and runs two queries on one connection. It returns a list holding at most
 * one item, which is empty when the id is missing, unmapped, or a query throws.
 */
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 境外关联隔夜行情服务。从 quotes_realtime 取最新价，
/// 从 quotes_daily 取今天之前最近一个交易日的 close 作参考。
/// </summary>
public class OvernightOverseasService : IOvernightOverseasService
{
    /// <summary>
    /// Static, so every instance logs under the same category.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("OvernightOverseas");

    private readonly IDbConnectionFactory _connectionFactory;

    public OvernightOverseasService(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public bool HasOverseasLinks(string productId)
    {
        // The lookup ignores case, so "AU" and "au" both return true.
        return !string.IsNullOrEmpty(productId) && Mapping.ContainsKey(productId);
    }

    public async Task<List<OvernightOverseasItem>> GetOvernightForProductAsync(string productId)
    {
        var items = new List<OvernightOverseasItem>();
        // An unknown or empty id gives an empty list, never null.
        if (string.IsNullOrEmpty(productId) || !Mapping.TryGetValue(productId, out var link))
            return items;

        try
        {
            var symbol = $"KQD.m@{link.ExchangeId}.{link.ProductCode}";
            // This is the UTC calendar date at midnight, so a daily row dated today is excluded
            // and yesterday's or earlier close is used.
            var todayUtc = DateTime.UtcNow.Date;
            // The connection is disposed when the try block exits, including on exception.
            await using var conn = _connectionFactory.CreateConnection();

            // 最新价：取最后一笔记录的价格和采集时间
            var quote = await conn.QueryFirstOrDefaultAsync(
                @"SELECT last_price, datetime
                  FROM quotes_realtime
                  WHERE symbol = @symbol
                  ORDER BY datetime DESC LIMIT 1",
                new { symbol });

            // 前一日收盘价（今天 00:00 之前最近一个交易日）
            var prevClose = await conn.QueryFirstOrDefaultAsync<decimal?>(
                @"SELECT close FROM quotes_daily
                  WHERE symbol = @symbol AND trade_date < @todayUtc
                  ORDER BY trade_date DESC LIMIT 1",
                new { symbol, todayUtc });

            // The item is added even when neither query found a row; LastPrice, QuoteTime or
            // PrevClose are then null.
            items.Add(new OvernightOverseasItem
            {
                ProductId = productId,
                OverseasSymbol = symbol,
                ExchangeId = link.ExchangeId,
                DisplayName = link.DisplayName,
                LastPrice = quote != null ? (decimal?)quote.last_price : null,
                PrevClose = prevClose,
                QuoteTime = quote != null ? (DateTime?)quote.datetime : null,
            });
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the caller gets an empty list.
            _logger.LogError(ex, "Error: {Message}", ex.Message);
        }

        return items;
    }

    /// <summary>
    /// Several products share one link in the map below: "sc" and "lu" both use NYMEX CL, and "if",
    /// "ic", "ih" and "im" all use SGX CN.
    /// </summary>
    sealed record OverseasLink(string ExchangeId, string ProductCode, string DisplayName);

    /// <summary>
    /// 境内期货品种代码 → 境外关联代码映射。
    /// </summary>
    private static readonly Dictionary<string, OverseasLink> Mapping = new(StringComparer.OrdinalIgnoreCase)
    {
        ["au"] = new OverseasLink("COMEX", "GC", "COMEX 黄金 GC"),
        ["ag"] = new OverseasLink("COMEX", "SI", "COMEX 白银 SI"),
        ["cu"] = new OverseasLink("COMEX", "HG", "COMEX 铜 HG"),
        ["sc"] = new OverseasLink("NYMEX", "CL", "NYMEX 原油 CL"),
        ["fu"] = new OverseasLink("NYMEX", "HO", "NYMEX 取暖油 HO"),
        ["lu"] = new OverseasLink("NYMEX", "CL", "NYMEX 原油 CL"),
        ["m"] = new OverseasLink("CBOT", "ZM", "CBOT 豆粕 ZM"),
        ["y"] = new OverseasLink("CBOT", "ZL", "CBOT 豆油 ZL"),
        ["a"] = new OverseasLink("CBOT", "ZS", "CBOT 大豆 ZS"),
        ["c"] = new OverseasLink("CBOT", "ZC", "CBOT 玉米 ZC"),
        ["cf"] = new OverseasLink("NYBOT", "CT", "NYBOT 棉花 CT"),
        ["if"] = new OverseasLink("SGX", "CN", "SGX 富时A50 CN"),
        ["ic"] = new OverseasLink("SGX", "CN", "SGX 富时A50 CN"),
        ["ih"] = new OverseasLink("SGX", "CN", "SGX 富时A50 CN"),
        ["im"] = new OverseasLink("SGX", "CN", "SGX 富时A50 CN"),
        ["pd"] = new OverseasLink("NYMEX", "PA", "NYMEX 钯金 PA"),
        ["pt"] = new OverseasLink("NYMEX", "PL", "NYMEX 铂金 PL"),
    };
}

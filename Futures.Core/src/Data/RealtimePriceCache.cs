/*
 * Serves the latest positive price per symbol from an in-memory map for five seconds, then from
 * the database. A miss goes through a per-symbol semaphore and a second cache check, so concurrent
 * callers for one symbol share one query. The query tries quotes_option_realtime rows from the
 * last five minutes, then falls back to the newest quotes_realtime row of any age.
 * GetLastPricesAsync fans out over distinct symbols and reuses the same path.
 */
using System.Collections.Concurrent;
using Dapper;

namespace Futures.Core.Data;

/// <summary>
/// 全局实时价格缓存：内存 5 秒 → quotes_option_realtime（最近 5 分钟）→ quotes_realtime（最近一笔）。
/// 同一 symbol 的并发请求由各自的 SemaphoreSlim 合并为一次查库。
/// </summary>
public class RealtimePriceCache : IRealtimePriceCache
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OptionQuoteWindow = TimeSpan.FromMinutes(5);

    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Keys compare case-insensitively. A null price is cached too, so a symbol with no quote is
    /// queried at most once per five seconds.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, decimal? Price)> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

    public RealtimePriceCache(IDbConnectionFactory db)
    {
        _db = db;
    }

    public async Task<decimal?> GetLastPriceAsync(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return null;
        if (TryGetCached(symbol, out var cached)) return cached;

        // There is one gate per symbol, so different symbols query in parallel while callers for
        // the same symbol wait in turn.
        var gate = _locks.GetOrAdd(symbol, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            // 等锁期间可能已由首个请求写入缓存
            if (TryGetCached(symbol, out cached)) return cached;
            var price = await QueryPriceAsync(symbol);
            // The timestamp is UTC because TryGetCached measures age against DateTime.UtcNow.
            _cache[symbol] = (DateTime.UtcNow, price);
            return price;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<Dictionary<string, decimal?>> GetLastPricesAsync(IEnumerable<string> symbols)
    {
        // For ["rb2501", "RB2501", ""], the blank entry is dropped and only one lookup runs, keyed
        // by the first spelling; the case-insensitive result still answers either spelling.
        var distinct = symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var prices = await Task.WhenAll(distinct.Select(GetLastPriceAsync));
        var result = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < distinct.Count; i++) result[distinct[i]] = prices[i];
        return result;
    }

    private bool TryGetCached(string symbol, out decimal? price)
    {
        // The comparison is strict, so an entry exactly five seconds old counts as stale.
        if (_cache.TryGetValue(symbol, out var entry) && DateTime.UtcNow - entry.At < CacheTtl)
        {
            price = entry.Price;
            return true;
        }
        price = null;
        return false;
    }

    private async Task<decimal?> QueryPriceAsync(string symbol)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Both queries skip rows whose last_price is zero or negative, so a symbol with no
        // positive price in either table yields null.
        var optionPrice = await conn.ExecuteScalarAsync<decimal?>(@"
            SELECT last_price FROM quotes_option_realtime
            WHERE symbol = @symbol AND datetime >= @since AND last_price > 0
            ORDER BY datetime DESC LIMIT 1",
            new { symbol, since = DateTime.Now - OptionQuoteWindow });
        if (optionPrice.HasValue) return optionPrice;

        return await conn.ExecuteScalarAsync<decimal?>(
            "SELECT last_price FROM quotes_realtime WHERE symbol = @symbol AND last_price > 0 ORDER BY datetime DESC LIMIT 1",
            new { symbol });
    }
}

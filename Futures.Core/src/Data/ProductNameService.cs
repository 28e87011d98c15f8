/*
 * Keeps product display names and short names in the product_chinese_names table in step with the
 * in-memory overrides held by ProductChineseName. Every public method first awaits
 * EnsureTablesAsync, which creates the table once per instance. GetAllProductsAsync merges
 * built-in product ids with distinct ids found in the futures and options tables. SaveAsync and
 * DeleteAsync write to the table and then apply or remove the matching override.
 * LoadOverridesAsync clears all overrides and rebuilds them from the table. Each method creates
 * its own connection and disposes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 品种中文名称数据库操作服务
/// </summary>
public class ProductNameService : IProductNameService
{
    /// <summary>
    /// Connection factory; no connection is held between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Set only after CREATE TABLE succeeds, so a failed attempt is retried on the next call.
    /// </summary>
    private bool _tablesEnsured;
    /// <summary>
    /// Single-permit semaphore so concurrent first calls run table creation one at a time.
    /// </summary>
    private readonly SemaphoreSlim _tableLockAsync = new(1, 1);

    public ProductNameService(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// 获取所有品种（内置 + 数据库中扫描到的），按品种代码排序
    /// </summary>
    public async Task<List<ProductNameRecord>> GetAllProductsAsync()
    {
        await EnsureTablesAsync();

        // Case-insensitive keys let a database id such as "cu" match a built-in "CU" instead of
        // adding a second record; the first casing seen stays as ProductId.
        var records = new Dictionary<string, ProductNameRecord>(StringComparer.OrdinalIgnoreCase);

        // 添加内置品种
        foreach (var productId in ProductChineseName.GetAllProductIds())
        {
            // A missing exchange code becomes "", which lets a database row fill it in later.
            var exchangeId = ProductChineseName.GetExchangeCode(productId) ?? "";
            records[productId] = new ProductNameRecord
            {
                ProductId = productId,
                ExchangeId = exchangeId,
                DisplayName = ProductChineseName.GetChineseName(productId) ?? "",
                ShortName = GetEffectiveShortName(productId),
                IsOverridden = ProductChineseName.HasOverride(productId)
            };
        }

        // 从 futures 和 options 表获取数据库中实际存在的品种
        var conn = _db.CreateConnection();
        try
        {
            // UNION drops duplicate (product, exchange) pairs across both tables. A product listed
            // under two exchanges still yields two rows, and only the first one seen can fill an
            // empty exchange.
            var sql = @"SELECT DISTINCT product_id, exchange_id FROM futures
              WHERE product_id IS NOT NULL AND product_id != ''
              UNION
              SELECT DISTINCT product_id, exchange_id FROM options
              WHERE product_id IS NOT NULL AND product_id != ''";
            var rows = await conn.QueryAsync<dynamic>(sql);
            foreach (var row in rows)
            {
                // Trimmed before lookup so padded ids match; the WHERE clause excludes NULL, so
                // the cast does not see null here.
                string productId = ((string)row.product_id).Trim();
                if (string.IsNullOrEmpty(productId)) continue;
                string exchangeId = row.exchange_id as string ?? "";

                // An entry already present, whether built-in or from an earlier row, is kept; only
                // its empty exchange code can be filled.
                if (records.TryGetValue(productId, out var existing))
                {
                    // 数据库有交易所代码而内置为空时，用数据库的
                    if (string.IsNullOrEmpty(existing.ExchangeId) && !string.IsNullOrEmpty(exchangeId))
                        existing.ExchangeId = exchangeId;
                    continue;
                }

                // 数据库中存在但内置没有的新品种
                records[productId] = new ProductNameRecord
                {
                    ProductId = productId,
                    ExchangeId = exchangeId,
                    DisplayName = ProductChineseName.GetChineseName(productId) ?? "",
                    ShortName = GetEffectiveShortName(productId),
                    IsOverridden = ProductChineseName.HasOverride(productId)
                };
            }

            return records.Values.OrderBy(x => x.ProductId).ToList();
        }
        finally
        {
            if (conn != null)
                await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// 保存变更的品种名称（UPSERT）
    /// </summary>
    public async Task SaveAsync(IReadOnlyList<ProductNameRecord> changedItems)
    {
        // Returns before the table check, so no connection is created.
        if (changedItems == null || changedItems.Count == 0)
            return;

        await EnsureTablesAsync();
        var conn = _db.CreateConnection();
        try
        {
            foreach (var item in changedItems)
            {
                // Items without an id are skipped without error.
                if (string.IsNullOrWhiteSpace(item.ProductId))
                    continue;
                var dn = item.DisplayName?.Trim() ?? "";
                var sn = item.ShortName?.Trim() ?? "";
                // For example, a DisplayName of "  " and a ShortName of null both trim to "", so
                // the row is deleted rather than saved empty.
                if (string.IsNullOrEmpty(dn) && string.IsNullOrEmpty(sn))
                {
                    // 两者都为空时删除记录，回退到代码内置值
                    await conn.ExecuteAsync(
                        "DELETE FROM product_chinese_names WHERE product_id = @pid",
                        new { pid = item.ProductId });
                    // The override is removed only after the DELETE has completed.
                    ProductChineseName.RemoveOverride(item.ProductId);
                }
                else
                {
                    // Upsert keyed on product_id stores the trimmed names; the id itself is stored
                    // as passed, without trimming.
                    await conn.ExecuteAsync(
                        @"INSERT INTO product_chinese_names (product_id, display_name, short_name, updated_at)
                                   VALUES (@pid, @dn, @sn, NOW())
                                   ON CONFLICT (product_id) DO UPDATE SET
                                       display_name = EXCLUDED.display_name,
                                       short_name = EXCLUDED.short_name,
                                       updated_at = NOW()",
                        new { pid = item.ProductId, dn, sn });
                    // Memory is updated only after the statement succeeds, so a thrown database
                    // error leaves this item's override unchanged.
                    ProductChineseName.ApplyOverride(item.ProductId, dn, sn);
                }
            }
        }
        finally
        {
            if (conn != null)
                await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// 删除指定品种（大小写不敏感），恢复为代码内置的值
    /// </summary>
    public async Task DeleteAsync(string productId)
    {
        if (string.IsNullOrWhiteSpace(productId)) return;
        await EnsureTablesAsync();
        var conn = _db.CreateConnection();
        try
        {
            // LOWER on both sides lets "cu" delete a row stored as "CU".
            var pid = productId.Trim();
            await conn.ExecuteAsync(
                "DELETE FROM product_chinese_names WHERE LOWER(product_id) = LOWER(@pid)",
                new { pid });
            ProductChineseName.RemoveOverride(productId);
        }
        finally
        {
            if (conn != null)
                await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// 从数据库加载所有覆盖值并应用到 ProductChineseName
    /// </summary>
    public async Task LoadOverridesAsync()
    {
        await EnsureTablesAsync();
        // Clearing first means overrides whose rows were removed from the table do not survive a
        // reload.
        ProductChineseName.ClearOverrides();
        var conn = _db.CreateConnection();
        try
        {
            var rows = await conn.QueryAsync<dynamic>(
                "SELECT product_id, display_name, short_name FROM product_chinese_names");
            foreach (var row in rows)
            {
                // Name columns may be NULL; "as string" passes null through to ApplyOverride.
                ProductChineseName.ApplyOverride(
                    (string)row.product_id,
                    row.display_name as string,
                    row.short_name as string);
            }
        }
        finally
        {
            if (conn != null)
                await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// 获取品种的有效简称（数据库覆盖 > 内置）
    /// </summary>
    private static string GetEffectiveShortName(string productId)
    {
        // Item2 of the override is the short name; a blank override falls back to the built-in
        // value, then to "".
        var ov = ProductChineseName.GetOverride(productId);
        if (ov != null && !string.IsNullOrWhiteSpace(ov.Value.Item2))
            return ov.Value.Item2;
        return ProductChineseName.GetBuiltInShortName(productId) ?? "";
    }

    private async Task EnsureTablesAsync()
    {
        // Fast path that skips the lock once creation has succeeded.
        if (_tablesEnsured)
            return;

        await _tableLockAsync.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have finished creation while
            // this one waited.
            if (_tablesEnsured)
                return;

            var conn = _db.CreateConnection();
            try
            {
                await conn.OpenAsync();

                await conn.ExecuteAsync(@"CREATE TABLE IF NOT EXISTS product_chinese_names (
                product_id VARCHAR(50) PRIMARY KEY,
                display_name VARCHAR(100) DEFAULT '',
                short_name VARCHAR(100) DEFAULT '',
                updated_at TIMESTAMP DEFAULT NOW()
            )");

                _tablesEnsured = true;
            }
            finally
            {
                if (conn != null)
                    await conn.DisposeAsync();
            }
        }
        finally
        {
            // Released in finally so a failed creation does not block later callers.
            _tableLockAsync.Release();
        }
    }
}

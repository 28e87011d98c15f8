/*
 * Stores per-contract trading parameters in the PostgreSQL table contract_params through Dapper,
 * and works out the effective multiplier, margin rate and fee settings by falling back from the
 * contract row to product-level values and then to built-in defaults. Each CRUD method that
 * reaches the database opens its own connection and first calls EnsureTableAsync, which creates
 * and migrates the table once per connection string. A static semaphore and dictionary guard that
 * setup and are shared by all instances. The lookup methods go through ResolveAsync, which derives
 * the product id from the contract id and loads the contract row. ReadRow maps each dynamic row to
 * a ContractParam.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 合约级别参数管理服务（CRUD + 多层级查询）
/// 层级：合约级 → 品种级 → 硬编码回退
/// </summary>
public class ContractParamService : IContractParamService
{
    /// <summary>
    /// Static, so every instance writes to the same "ContractParam" logger.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("ContractParam");
    /// <summary>
    /// Count of one, so only one table setup runs at a time across all instances, whatever the
    /// database.
    /// </summary>
    private static readonly SemaphoreSlim _initSemaphore = new(1, 1);
    /// <summary>
    /// The databases (by connection string) whose table is set up; the settings can switch the
    /// database while the program runs.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _initializedDatabases = new();
    private readonly IDbConnectionFactory _db;
    private readonly IProductParamService _productParamService;

    public ContractParamService(IDbConnectionFactory db, IProductParamService productParamService)
    {
        _db = db;
        _productParamService = productParamService;
    }

    /// <summary>The table's DDL, also run by the core schema; later columns are added below.</summary>
    internal const string TableDdl = @"
                CREATE TABLE IF NOT EXISTS contract_params (
                    contract_id    VARCHAR(30) PRIMARY KEY,
                    product_id     VARCHAR(20) NOT NULL,
                    contract_name  VARCHAR(50) NOT NULL DEFAULT '',
                    multiplier     INT,
                    margin_rate    DECIMAL(5,4),
                    fee_type       VARCHAR(10),
                    fee_rate       DECIMAL(10,6),
                    fee_fixed      DECIMAL(10,2),
                    fee_min        DECIMAL(10,2),
                    effective_from DATE,
                    effective_to   DATE,
                    source         VARCHAR(20) NOT NULL DEFAULT 'manual',
                    update_time    TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                )";

    /// <summary>
    /// Needs an already opened connection, because it runs statements on it. The ALTER statements
    /// bring a table created with fewer columns up to the current set, and IF NOT EXISTS makes them
    /// do nothing on a table that already has them.
    /// </summary>
    private async Task EnsureTableAsync(NpgsqlConnection conn)
    {
        // Lock-free fast path once this exact connection string has been recorded. Strings with
        // different text count as different databases.
        if (_initializedDatabases.ContainsKey(conn.ConnectionString)) return;
        await _initSemaphore.WaitAsync();
        try
        {
            // Second check inside the lock, so concurrent first callers run the CREATE and ALTER
            // statements only once per database.
            if (_initializedDatabases.ContainsKey(conn.ConnectionString)) return;
            // CREATE runs first so that the ALTER statements always have a table to act on.
            await conn.ExecuteAsync(TableDdl);
            await conn.ExecuteAsync(@"
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS contract_name  VARCHAR(50) NOT NULL DEFAULT '';
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS multiplier     INT;
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS margin_rate    DECIMAL(5,4);
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS fee_type       VARCHAR(10);
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS fee_rate       DECIMAL(10,6);
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS fee_fixed      DECIMAL(10,2);
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS fee_min        DECIMAL(10,2);
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS effective_from DATE;
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS effective_to   DATE;
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS source         VARCHAR(20) NOT NULL DEFAULT 'manual';
                ALTER TABLE contract_params ADD COLUMN IF NOT EXISTS update_time    TIMESTAMP DEFAULT CURRENT_TIMESTAMP;
            ");
            // Set only after both statements succeed; if either throws, the database is not
            // recorded and the next call retries the whole setup.
            _initializedDatabases[conn.ConnectionString] = true;
        }
        finally { _initSemaphore.Release(); }
    }

    /// <summary>
    /// Rows come back ordered by product and then contract, so one product's contracts sit
    /// together.
    /// </summary>
    public async Task<List<ContractParam>> GetAllAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        var rows = await conn.QueryAsync(
            "SELECT * FROM contract_params ORDER BY product_id, contract_id");
        return rows.Select(ReadRow).ToList();
    }

    public async Task<ContractParam?> GetByContractIdAsync(string contractId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        // contract_id is the primary key, so at most one row matches, and a missing row yields
        // null.
        var row = await conn.QueryFirstOrDefaultAsync(
            "SELECT * FROM contract_params WHERE contract_id = @cid", new { cid = contractId });
        return row != null ? ReadRow(row) : null;
    }

    /// <summary>
    /// Upserts on contract_id, and the update branch overwrites every column with the given values.
    /// A null field such as Multiplier therefore clears a value stored earlier instead of keeping
    /// it. update_time is set from the database clock on both the insert and the update path.
    /// </summary>
    public async Task SaveAsync(ContractParam param)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        const string sql = @"
            INSERT INTO contract_params
                (contract_id, product_id, contract_name, multiplier, margin_rate,
                 fee_type, fee_rate, fee_fixed, fee_min,
                 effective_from, effective_to, source, update_time)
            VALUES
                (@cid, @pid, @cname, @mult, @mr,
                 @ft, @fr, @ff, @fm,
                 @ef, @et, @src, CURRENT_TIMESTAMP)
            ON CONFLICT (contract_id)
            DO UPDATE SET product_id = @pid, contract_name = @cname,
                          multiplier = @mult, margin_rate = @mr,
                          fee_type = @ft, fee_rate = @fr, fee_fixed = @ff, fee_min = @fm,
                          effective_from = @ef, effective_to = @et, source = @src,
                          update_time = CURRENT_TIMESTAMP";
        // Null optional fields are sent as DBNull.Value so the column gets SQL NULL. Both cast
        // forms box the value or give DBNull.
        await conn.ExecuteAsync(sql, new
        {
            cid = param.ContractId,
            pid = param.ProductId,
            cname = param.ContractName,
            mult = (object?)param.Multiplier ?? DBNull.Value,
            mr = (object?)param.MarginRate ?? DBNull.Value,
            ft = (object?)param.FeeType ?? DBNull.Value,
            fr = param.FeeRate ?? (object)DBNull.Value,
            ff = param.FeeFixed ?? (object)DBNull.Value,
            fm = param.FeeMin ?? (object)DBNull.Value,
            ef = param.EffectiveFrom ?? (object)DBNull.Value,
            et = param.EffectiveTo ?? (object)DBNull.Value,
            src = param.Source
        });
        _logger.LogInformation($"Saved: {param.ContractId}");
    }

    /// <summary>
    /// Runs the same upsert as SaveAsync once per item, all inside one transaction. If any row
    /// fails, every row written in this call is rolled back and the exception is rethrown.
    /// </summary>
    public async Task SaveBatchAsync(IEnumerable<ContractParam> items)
    {
        // A null sequence is treated like an empty one, and both return before any connection is
        // opened.
        var list = items?.ToList() ?? new List<ContractParam>();
        if (list.Count == 0) return;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        // The transaction starts after EnsureTableAsync, so the table setup is not undone by a
        // rollback.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            const string sql = @"
                INSERT INTO contract_params
                    (contract_id, product_id, contract_name, multiplier, margin_rate,
                     fee_type, fee_rate, fee_fixed, fee_min,
                     effective_from, effective_to, source, update_time)
                VALUES
                    (@cid, @pid, @cname, @mult, @mr,
                     @ft, @fr, @ff, @fm,
                     @ef, @et, @src, CURRENT_TIMESTAMP)
                ON CONFLICT (contract_id)
                DO UPDATE SET product_id = @pid, contract_name = @cname,
                              multiplier = @mult, margin_rate = @mr,
                              fee_type = @ft, fee_rate = @fr, fee_fixed = @ff, fee_min = @fm,
                              effective_from = @ef, effective_to = @et, source = @src,
                              update_time = CURRENT_TIMESTAMP";
            foreach (var p in list)
            {
                // Passing tx keeps each upsert inside the batch transaction.
                await conn.ExecuteAsync(sql, new
                {
                    cid = p.ContractId,
                    pid = p.ProductId,
                    cname = p.ContractName,
                    mult = (object?)p.Multiplier ?? DBNull.Value,
                    mr = (object?)p.MarginRate ?? DBNull.Value,
                    ft = (object?)p.FeeType ?? DBNull.Value,
                    fr = p.FeeRate ?? (object)DBNull.Value,
                    ff = p.FeeFixed ?? (object)DBNull.Value,
                    fm = p.FeeMin ?? (object)DBNull.Value,
                    ef = p.EffectiveFrom ?? (object)DBNull.Value,
                    et = p.EffectiveTo ?? (object)DBNull.Value,
                    src = p.Source
                }, transaction: tx);
            }
            // Commits only after every item has been written, so the log count below matches the
            // rows saved.
            await tx.CommitAsync();
            _logger.LogInformation($"Batch saved: {list.Count}");
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Deleting an id that has no row affects nothing, but the delete is still logged.
    /// </summary>
    public async Task DeleteAsync(string contractId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        await conn.ExecuteAsync(
            "DELETE FROM contract_params WHERE contract_id = @cid", new { cid = contractId });
        _logger.LogInformation($"Deleted: {contractId}");
    }

    // ==================== 多层级查询 ====================

    /// <summary>
    /// 获取合约乘数：合约级 → 品种级 → 硬编码回退
    /// </summary>
    public async Task<int> GetMultiplierAsync(string contractId)
    {
        // Read errors are already swallowed in ResolveAsync, so a failed contract read leads to
        // product-level lookup.
        var (productId, contract) = await ResolveAsync(contractId);

        // 1. 合约级
        if (contract?.Multiplier is > 0) return contract.Multiplier.Value;

        // 2. 品种级
        try
        {
            // Zero or negative values count as unset at both levels. For example, a contract
            // multiplier of 0 with a product multiplier of 10 returns 10. A product lookup that
            // throws is logged and the hardcoded table decides.
            var pm = await _productParamService.GetMultiplierAsync(productId);
            if (pm is > 0) return pm.Value;
        }
        catch (Exception ex) { _logger.LogWarning(ex, $"读取 {productId} 合约乘数失败: {ex.Message}"); }

        // 3. 硬编码
        return FuturesStrategyService.GetContractMultiplier(productId);
    }

    /// <summary>
    /// 获取保证金比例：合约级 → 品种级 → 硬编码回退
    /// </summary>
    public async Task<decimal> GetMarginRateAsync(string contractId)
    {
        var (productId, contract) = await ResolveAsync(contractId);

        // A null or 0 rate on the contract row falls through to the product level.
        if (contract?.MarginRate is > 0m) return contract.MarginRate.Value;

        try
        {
            var pm = await _productParamService.GetMarginRateAsync(productId);
            if (pm is > 0m) return pm.Value;
        }
        catch (Exception ex) { _logger.LogWarning(ex, $"读取 {productId} 保证金比例失败: {ex.Message}"); }

        // Used when neither level gives a positive rate, including when the product lookup threw.
        return 0.12m; // 保守默认 12%
    }

    /// <summary>
    /// 获取手续费配置合并（合约级覆盖品种级）
    /// </summary>
    public async Task<FeeConfig> GetFeeAsync(string contractId)
    {
        // The product fee is read even when the contract overrides it, because each missing
        // contract fee field is filled from the product separately.
        var (productId, contract) = await ResolveAsync(contractId);

        // 品种级兜底
        FeeConfig? productFee = null;
        try
        {
            productFee = await _productParamService.GetFeeAsync(productId);
        }
        catch (Exception ex) { _logger.LogWarning(ex, $"读取 {productId} 手续费失败: {ex.Message}"); }

        // Only a non-empty contract FeeType selects the contract branch, and an empty string
        // counts as no override. Example: a contract with a type and FeeFixed 3, against a product
        // with FeeRate 0.0001 and FeeMin 5, gives the contract's type, FeeRate 0.0001, FeeFixed 3
        // and FeeMin 5. A field missing at both levels becomes 0.
        if (contract?.FeeType != null && !string.IsNullOrEmpty(contract.FeeType))
        {
            return new FeeConfig
            {
                FeeType = contract.FeeType,
                FeeRate = contract.FeeRate ?? productFee?.FeeRate ?? 0,
                FeeFixed = contract.FeeFixed ?? productFee?.FeeFixed ?? 0,
                FeeMin = contract.FeeMin ?? productFee?.FeeMin ?? 0
            };
        }

        // Without a contract fee type, the product config is returned. If the product read failed
        // or returned null, a default FeeConfig is returned instead.
        return productFee ?? new FeeConfig();
    }

    /// <summary>
    /// Tries ExtractTqProduct first and uses ExtractProductCode only when that gives an empty
    /// result. The result is lowercased so it matches product ids case-insensitively. Blank input
    /// returns "".
    /// </summary>
    public static string ExtractProductId(string contractId)
    {
        if (string.IsNullOrWhiteSpace(contractId)) return "";
        var pid = ContractMonthHelper.ExtractTqProduct(contractId);
        if (string.IsNullOrEmpty(pid))
            pid = ContractMonthHelper.ExtractProductCode(contractId);
        return pid.ToLowerInvariant();
    }

    // ==================== 私有辅助 ====================

    /// <summary>
    /// 从 contractId 解析 productId + 合约级参数
    /// </summary>
    private async Task<(string productId, ContractParam? contract)> ResolveAsync(string contractId)
    {
        var productId = ExtractProductId(contractId);
        // When no product code can be extracted, the whole lowercased contract id serves as the
        // product id.
        if (string.IsNullOrEmpty(productId)) productId = contractId.ToLowerInvariant();

        ContractParam? contract = null;
        try
        {
            // A read error is logged and leaves contract null, so callers move on to the product
            // level.
            contract = await GetByContractIdAsync(contractId);
        }
        catch (Exception ex) { _logger.LogWarning(ex, $"读取合约 {contractId} 失败: {ex.Message}"); }

        return (productId, contract);
    }

    /// <summary>
    /// Reads columns by their snake_case names from SELECT *. The "as" casts turn null or
    /// mismatched values into null. A missing contract_name becomes "" and a missing source becomes
    /// "manual", matching the column defaults.
    /// </summary>
    private static ContractParam ReadRow(dynamic r)
    {
        return new ContractParam
        {
            ContractId = (string)r.contract_id,
            ProductId = (string)r.product_id,
            ContractName = r.contract_name ?? "",
            Multiplier = r.multiplier as int?,
            MarginRate = ToDecimalOrNull(r.margin_rate),
            FeeType = r.fee_type as string,
            FeeRate = ToDecimalOrNull(r.fee_rate),
            FeeFixed = ToDecimalOrNull(r.fee_fixed),
            FeeMin = ToDecimalOrNull(r.fee_min),
            EffectiveFrom = r.effective_from as System.DateTime?,
            EffectiveTo = r.effective_to as System.DateTime?,
            Source = r.source ?? "manual"
        };
    }

    /// <summary>
    /// Treats both null and DBNull as null. Any other value is unboxed as decimal, so a value of
    /// another numeric type would throw InvalidCastException.
    /// </summary>
    private static decimal? ToDecimalOrNull(object? value)
    {
        if (value == null || value is DBNull) return null;
        return (decimal)value;
    }
}

/*
 * Stores futures contract parameters per product (multiplier, tick size, margin rate and fee
 * settings) in a PostgreSQL table and reads them back for calculations. Each public method opens
 * its own connection from the injected factory and calls EnsureTableAsync, which creates or
 * upgrades the table and seeds it the first time each database is used. It then issues one Dapper
 * query or command. The record of which databases are set up is static, so every instance in the
 * process shares it, and one semaphore guards it. Seed rows come from GetDefaultProductParams,
 * which builds the built-in list and then fills in fee settings through ApplyDefaultFees.
 */
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// Besides the connection factory, instances hold no state of their own. All table-setup
/// bookkeeping lives in the static fields, so creating several instances does not repeat setup.
/// </summary>
public class ProductParamService : IProductParamService
{
    /// <summary>
    /// Static, so all instances log under one category; used for the seed, save and delete
    /// messages.
    /// </summary>
    static readonly ILogger _logger = LogManager.CreateLogger("ProductParam");
    /// <summary>
    /// A single permit covers all databases, so setting up one database blocks setup of any other
    /// until it finishes. Callers whose database is already recorded never reach it.
    /// </summary>
    static readonly SemaphoreSlim _initSemaphore = new(1, 1);
    /// <summary>
    /// The databases (by connection string) whose table is set up; the settings can switch the
    /// database while the program runs.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _initializedDatabases = new();

    /// <summary>
    /// Source of unopened connections. Each method creates, opens and disposes its own, so no
    /// connection is shared between calls.
    /// </summary>
    readonly IDbConnectionFactory _db;

    public ProductParamService(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// Creates and upgrades the table and seeds defaults once per database, using the caller's
    /// connection, which must already be open. Every public data method opens its own connection
    /// and calls this before touching the table.
    /// </summary>
    private async Task EnsureTableAsync(Npgsql.NpgsqlConnection conn)
    {
        // Unlocked fast path. After the first run for this database, calls skip the semaphore. The
        // set is static, so every instance in the process shares one initialization per database.
        if (_initializedDatabases.ContainsKey(conn.ConnectionString)) return;

        await _initSemaphore.WaitAsync();
        try
        {
            // Second check after taking the permit: a caller that waited while another finished
            // the same database returns here instead of repeating the DDL and the count.
            if (_initializedDatabases.ContainsKey(conn.ConnectionString)) return;

            // product_id is the primary key, which both ON CONFLICT clauses in this class depend
            // on. Column sizes limit inputs: PostgreSQL rejects a ProductId longer than 20
            // characters, or a margin rate of 10 or more, since DECIMAL(5,4) tops out at 9.9999.
            const string sql = @"
                CREATE TABLE IF NOT EXISTS product_params (
                    product_id   VARCHAR(20) PRIMARY KEY,
                    product_name VARCHAR(100) NOT NULL,
                    exchange     VARCHAR(20) NOT NULL DEFAULT '',
                    multiplier   INT NOT NULL DEFAULT 1,
                    tick_size    DECIMAL(10,4) NOT NULL DEFAULT 1,
                    margin_rate  DECIMAL(5,4) NOT NULL DEFAULT 0.12,
                    fee_type     VARCHAR(10) NOT NULL DEFAULT 'rate',
                    fee_rate     DECIMAL(10,6) NOT NULL DEFAULT 0,
                    fee_fixed    DECIMAL(10,2) NOT NULL DEFAULT 0,
                    fee_min      DECIMAL(10,2) NOT NULL DEFAULT 0
                )";
            await conn.ExecuteAsync(sql);

            // Adds the fee columns to tables created without them; on a table just created above
            // these are no-ops. This has to run before the count and the seed, because the seed
            // INSERT names the fee columns. Existing rows get fee_type 'rate' and zero amounts
            // from the column defaults.
            await conn.ExecuteAsync(@"
                ALTER TABLE product_params ADD COLUMN IF NOT EXISTS fee_type  VARCHAR(10) NOT NULL DEFAULT 'rate';
                ALTER TABLE product_params ADD COLUMN IF NOT EXISTS fee_rate  DECIMAL(10,6) NOT NULL DEFAULT 0;
                ALTER TABLE product_params ADD COLUMN IF NOT EXISTS fee_fixed DECIMAL(10,2) NOT NULL DEFAULT 0;
                ALTER TABLE product_params ADD COLUMN IF NOT EXISTS fee_min   DECIMAL(10,2) NOT NULL DEFAULT 0;
            ");

            // 仅在空表时预置默认品种数据
            var count = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM product_params");
            // Only an empty table is seeded. Once any row exists, defaults that were deleted or
            // edited are never restored; a table holding a single row gets no defaults at all.
            if (count == 0)
            {
                await SeedDefaultDataAsync(conn);
            }

            // Set only after every step has succeeded. If any statement throws, the database is
            // not recorded and the next call retries the whole sequence.
            _initializedDatabases[conn.ConnectionString] = true;
        }
        finally
        {
            // Released in finally so that a failed statement doesn't leave the permit held and
            // block every later first-time caller.
            _initSemaphore.Release();
        }
    }

    /// <summary>预置行业主流品种数据（仅空表时执行）</summary>
    private async Task SeedDefaultDataAsync(Npgsql.NpgsqlConnection conn)
    {
        // The fee fields are already filled, because GetDefaultProductParams runs ApplyDefaultFees
        // before returning.
        var defaults = GetDefaultProductParams();
        // DO NOTHING skips rows another process inserted between the count and this insert; the
        // semaphore only orders callers inside this process.
        const string sql = @"
            INSERT INTO product_params (product_id, product_name, exchange, multiplier, tick_size, margin_rate, fee_type, fee_rate, fee_fixed, fee_min)
            VALUES (@pid, @pname, @ex, @mult, @tick, @mr, @ft, @fr, @ff, @fm)
            ON CONFLICT (product_id) DO NOTHING";
        // Given a sequence, Dapper runs the INSERT once per element on this connection. No
        // transaction wraps the loop, so a failure partway keeps the rows already inserted; the
        // table is then non-empty and a retry skips seeding.
        await conn.ExecuteAsync(sql, defaults.Select(p => new
        {
            pid = p.ProductId,
            pname = p.ProductName,
            ex = p.Exchange,
            mult = p.Multiplier,
            tick = p.TickSize,
            mr = p.MarginRate,
            ft = p.FeeType,
            fr = p.FeeRate,
            ff = p.FeeFixed,
            fm = p.FeeMin,
        }));
        _logger.LogInformation($"已预置 {defaults.Count} 条品种参数");
    }

    // ── 查询 ──

    public async Task<List<ProductParam>> GetAllAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        // Sorted by exchange, then product_id. The entries grouped at the end of the default list
        // still come back among the rows of their own exchange. Within one exchange, for example,
        // "ic" sorts before "if", and "t" before "tf" and "ts".
        const string sql = "SELECT product_id, product_name, exchange, " +
                          "multiplier, tick_size, margin_rate, " +
                          "fee_type, fee_rate, fee_fixed, fee_min " +
                          "FROM product_params ORDER BY exchange, product_id";
        // Untyped query: each row is dynamic, so the casts below must match the column types, INT
        // to int and DECIMAL to decimal. Changing a column's type in the DDL makes these casts
        // throw at runtime rather than at compile time.
        var rows = await conn.QueryAsync(sql);
        // Only Exchange has a fallback to an empty string; the other columns are NOT NULL in the
        // DDL, so their casts assume a value is present.
        return rows.Select(r => new ProductParam
        {
            ProductId = (string)r.product_id,
            ProductName = (string)r.product_name,
            Exchange = (string)(r.exchange ?? ""),
            Multiplier = (int)r.multiplier,
            TickSize = (decimal)r.tick_size,
            MarginRate = (decimal)r.margin_rate,
            FeeType = (string)r.fee_type,
            FeeRate = (decimal)r.fee_rate,
            FeeFixed = (decimal)r.fee_fixed,
            FeeMin = (decimal)r.fee_min,
        }).ToList();
    }

    public async Task<ProductParam?> GetByProductIdAsync(string productId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        const string sql = "SELECT product_id, product_name, exchange, " +
                          "multiplier, tick_size, margin_rate, " +
                          "fee_type, fee_rate, fee_fixed, fee_min " +
                          "FROM product_params WHERE product_id = @pid";
        // A missing product gives a null row, which becomes a null result instead of an exception.
        var row = await conn.QueryFirstOrDefaultAsync(sql, new { pid = productId });
        if (row is null) return null;
        // Same column-to-property mapping as GetAllAsync, so a change to how one column is read
        // has to be made in both.
        return new ProductParam
        {
            ProductId = (string)row.product_id,
            ProductName = (string)row.product_name,
            Exchange = (string)(row.exchange ?? ""),
            Multiplier = (int)row.multiplier,
            TickSize = (decimal)row.tick_size,
            MarginRate = (decimal)row.margin_rate,
            FeeType = (string)row.fee_type,
            FeeRate = (decimal)row.fee_rate,
            FeeFixed = (decimal)row.fee_fixed,
            FeeMin = (decimal)row.fee_min,
        };
    }

    /// <summary>仅取合约乘数（用于计算）</summary>
    public async Task<int?> GetMultiplierAsync(string productId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        const string sql = "SELECT multiplier FROM product_params WHERE product_id = @pid";
        // With no matching row Dapper yields the default of int?, so an unknown product returns
        // null, not zero; callers must handle null before multiplying.
        return await conn.ExecuteScalarAsync<int?>(sql, new { pid = productId });
    }

    /// <summary>获取手续费配置</summary>
    public async Task<FeeConfig?> GetFeeAsync(string productId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        const string sql = "SELECT fee_type, fee_rate, fee_fixed, fee_min FROM product_params WHERE product_id = @pid";
        var row = await conn.QueryFirstOrDefaultAsync(sql, new { pid = productId });
        if (row is null) return null;
        // Seeded rows hold 'fixed', 'rate' or 'none' in FeeType, but SaveAsync stores whatever
        // string the caller passes, so other values can come back here.
        return new FeeConfig
        {
            FeeType = (string)row.fee_type,
            FeeRate = (decimal)row.fee_rate,
            FeeFixed = (decimal)row.fee_fixed,
            FeeMin = (decimal)row.fee_min,
        };
    }

    /// <summary>仅取保证金率（用于计算）</summary>
    public async Task<decimal?> GetMarginRateAsync(string productId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        const string sql = "SELECT margin_rate FROM product_params WHERE product_id = @pid";
        // As with the multiplier, an unknown product yields null, not a zero rate.
        return await conn.ExecuteScalarAsync<decimal?>(sql, new { pid = productId });
    }

    // ── 保存 ──

    public async Task SaveAsync(ProductParam param)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        // Upsert keyed on product_id: a new id inserts, and an existing id has every other column
        // overwritten. Saving an object whose fee fields are left at their defaults therefore
        // replaces that product's stored fees with those defaults.
        const string sql = @"
            INSERT INTO product_params (product_id, product_name, exchange, multiplier, tick_size, margin_rate, fee_type, fee_rate, fee_fixed, fee_min)
            VALUES (@pid, @pname, @ex, @mult, @tick, @mr, @ft, @fr, @ff, @fm)
            ON CONFLICT (product_id)
            DO UPDATE SET product_name = @pname, exchange = @ex,
                          multiplier = @mult, tick_size = @tick, margin_rate = @mr,
                          fee_type = @ft, fee_rate = @fr, fee_fixed = @ff, fee_min = @fm";
        await conn.ExecuteAsync(sql, new
        {
            pid = param.ProductId,
            pname = param.ProductName,
            ex = param.Exchange,
            mult = param.Multiplier,
            tick = param.TickSize,
            mr = param.MarginRate,
            ft = param.FeeType,
            fr = param.FeeRate,
            ff = param.FeeFixed,
            fm = param.FeeMin,
        });
        // Logged only after the statement succeeds; a failure throws before this line.
        _logger.LogInformation($"Saved: {param.ProductId} ({param.ProductName}), multiplier={param.Multiplier}");
    }

    public async Task SaveBatchAsync(List<ProductParam> paramsList)
    {
        // Each item runs through SaveAsync with its own connection and no shared transaction. If
        // item 3 of 5 throws, items 1 and 2 stay saved and items 4 and 5 are never attempted.
        foreach (var p in paramsList)
            await SaveAsync(p);
    }

    public async Task DeleteAsync(string productId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        // An unknown id affects no rows and does not throw, and the log line below is written
        // either way.
        await conn.ExecuteAsync("DELETE FROM product_params WHERE product_id = @pid", new { pid = productId });
        _logger.LogInformation("Deleted: " + productId);
    }

    // ── 默认品种参数数据（行业主流）──

    public static List<ProductParam> GetDefaultProductParams()
    {
        // A new list is built on every call, so callers can change the returned objects without
        // affecting later calls or the seed. Only identity, exchange, multiplier, tick size and
        // margin rate are set here; the fee fields are filled afterwards.
        var list = new List<ProductParam>
        {
            // ── 上期所 SHFE ──
            new() { ProductId = "ag", ProductName = "白银", Exchange = "SHFE", Multiplier = 15, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "au", ProductName = "黄金", Exchange = "SHFE", Multiplier = 1000, TickSize = 0.02m, MarginRate = 0.10m },
            new() { ProductId = "cu", ProductName = "铜", Exchange = "SHFE", Multiplier = 5, TickSize = 10m, MarginRate = 0.10m },
            new() { ProductId = "al", ProductName = "铝", Exchange = "SHFE", Multiplier = 5, TickSize = 5m, MarginRate = 0.10m },
            new() { ProductId = "zn", ProductName = "锌", Exchange = "SHFE", Multiplier = 5, TickSize = 5m, MarginRate = 0.10m },
            new() { ProductId = "pb", ProductName = "铅", Exchange = "SHFE", Multiplier = 5, TickSize = 5m, MarginRate = 0.10m },
            new() { ProductId = "ni", ProductName = "镍", Exchange = "SHFE", Multiplier = 1, TickSize = 10m, MarginRate = 0.12m },
            new() { ProductId = "sn", ProductName = "锡", Exchange = "SHFE", Multiplier = 1, TickSize = 10m, MarginRate = 0.12m },
            new() { ProductId = "rb", ProductName = "螺纹钢", Exchange = "SHFE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "hc", ProductName = "热轧卷板", Exchange = "SHFE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "ss", ProductName = "不锈钢", Exchange = "SHFE", Multiplier = 5, TickSize = 5m, MarginRate = 0.12m },
            new() { ProductId = "ru", ProductName = "天然橡胶", Exchange = "SHFE", Multiplier = 10, TickSize = 5m, MarginRate = 0.10m },
            new() { ProductId = "bu", ProductName = "石油沥青", Exchange = "SHFE", Multiplier = 10, TickSize = 2m, MarginRate = 0.12m },
            new() { ProductId = "fu", ProductName = "燃料油", Exchange = "SHFE", Multiplier = 10, TickSize = 1m, MarginRate = 0.15m },
            new() { ProductId = "sp", ProductName = "纸浆", Exchange = "SHFE", Multiplier = 10, TickSize = 2m, MarginRate = 0.10m },
            // ── 大商所 DCE ──
            new() { ProductId = "m", ProductName = "豆粕", Exchange = "DCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "y", ProductName = "豆油", Exchange = "DCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "p", ProductName = "棕榈油", Exchange = "DCE", Multiplier = 10, TickSize = 2m, MarginRate = 0.10m },
            new() { ProductId = "a", ProductName = "豆一", Exchange = "DCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "b", ProductName = "豆二", Exchange = "DCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "c", ProductName = "玉米", Exchange = "DCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "cs", ProductName = "玉米淀粉", Exchange = "DCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "jd", ProductName = "鸡蛋", Exchange = "DCE", Multiplier = 5, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "l", ProductName = "聚乙烯", Exchange = "DCE", Multiplier = 5, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "pp", ProductName = "聚丙烯", Exchange = "DCE", Multiplier = 5, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "v", ProductName = "聚氯乙烯", Exchange = "DCE", Multiplier = 5, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "eg", ProductName = "乙二醇", Exchange = "DCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "eb", ProductName = "苯乙烯", Exchange = "DCE", Multiplier = 5, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "pg", ProductName = "液化石油气", Exchange = "DCE", Multiplier = 20, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "i", ProductName = "铁矿石", Exchange = "DCE", Multiplier = 100, TickSize = 0.5m, MarginRate = 0.13m },
            new() { ProductId = "j", ProductName = "焦炭", Exchange = "DCE", Multiplier = 100, TickSize = 0.5m, MarginRate = 0.20m },
            new() { ProductId = "jm", ProductName = "焦煤", Exchange = "DCE", Multiplier = 60, TickSize = 0.5m, MarginRate = 0.20m },
            new() { ProductId = "lh", ProductName = "生猪", Exchange = "DCE", Multiplier = 16, TickSize = 1m, MarginRate = 0.12m },
            // ── 郑商所 CZCE ──
            new() { ProductId = "cf", ProductName = "棉花", Exchange = "CZCE", Multiplier = 5, TickSize = 5m, MarginRate = 0.10m },
            new() { ProductId = "sr", ProductName = "白糖", Exchange = "CZCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "ta", ProductName = "PTA", Exchange = "CZCE", Multiplier = 5, TickSize = 2m, MarginRate = 0.10m },
            new() { ProductId = "oi", ProductName = "菜籽油", Exchange = "CZCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "rm", ProductName = "菜籽粕", Exchange = "CZCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "zc", ProductName = "动力煤", Exchange = "CZCE", Multiplier = 100, TickSize = 0.2m, MarginRate = 0.20m },
            new() { ProductId = "ma", ProductName = "甲醇", Exchange = "CZCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "fg", ProductName = "玻璃", Exchange = "CZCE", Multiplier = 20, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "sa", ProductName = "纯碱", Exchange = "CZCE", Multiplier = 20, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "ur", ProductName = "尿素", Exchange = "CZCE", Multiplier = 20, TickSize = 1m, MarginRate = 0.10m },
            new() { ProductId = "pf", ProductName = "短纤", Exchange = "CZCE", Multiplier = 5, TickSize = 2m, MarginRate = 0.10m },
            new() { ProductId = "pk", ProductName = "花生", Exchange = "CZCE", Multiplier = 5, TickSize = 2m, MarginRate = 0.10m },
            new() { ProductId = "ap", ProductName = "苹果", Exchange = "CZCE", Multiplier = 10, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "cj", ProductName = "红枣", Exchange = "CZCE", Multiplier = 5, TickSize = 5m, MarginRate = 0.12m },
            // ── 中金所 CFFEX ──
            new() { ProductId = "if", ProductName = "沪深300股指", Exchange = "CFFEX", Multiplier = 300, TickSize = 0.2m, MarginRate = 0.12m },
            new() { ProductId = "ic", ProductName = "中证500股指", Exchange = "CFFEX", Multiplier = 200, TickSize = 0.2m, MarginRate = 0.12m },
            new() { ProductId = "ih", ProductName = "上证50股指", Exchange = "CFFEX", Multiplier = 300, TickSize = 0.2m, MarginRate = 0.12m },
            new() { ProductId = "im", ProductName = "中证1000股指", Exchange = "CFFEX", Multiplier = 200, TickSize = 0.2m, MarginRate = 0.12m },
            new() { ProductId = "t", ProductName = "10年期国债", Exchange = "CFFEX", Multiplier = 10000, TickSize = 0.005m, MarginRate = 0.02m },
            new() { ProductId = "tf", ProductName = "5年期国债", Exchange = "CFFEX", Multiplier = 10000, TickSize = 0.005m, MarginRate = 0.012m },
            new() { ProductId = "ts", ProductName = "2年期国债", Exchange = "CFFEX", Multiplier = 10000, TickSize = 0.005m, MarginRate = 0.01m },
            // ── 能源中心 INE ──
            new() { ProductId = "sc", ProductName = "原油", Exchange = "INE", Multiplier = 1000, TickSize = 0.1m, MarginRate = 0.15m },
            new() { ProductId = "nr", ProductName = "20号胶", Exchange = "INE", Multiplier = 10, TickSize = 5m, MarginRate = 0.10m },
            new() { ProductId = "lu", ProductName = "低硫燃料油", Exchange = "INE", Multiplier = 10, TickSize = 1m, MarginRate = 0.15m },
            new() { ProductId = "bc", ProductName = "国际铜", Exchange = "INE", Multiplier = 5, TickSize = 10m, MarginRate = 0.10m },
            // ── 其他品种 ──
            new() { ProductId = "ao", ProductName = "氧化铝", Exchange = "SHFE", Multiplier = 20, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "br", ProductName = "丁二烯橡胶", Exchange = "SHFE", Multiplier = 5, TickSize = 5m, MarginRate = 0.12m },
            new() { ProductId = "sf", ProductName = "硅铁", Exchange = "CZCE", Multiplier = 5, TickSize = 2m, MarginRate = 0.12m },
            new() { ProductId = "sm", ProductName = "锰硅", Exchange = "CZCE", Multiplier = 5, TickSize = 2m, MarginRate = 0.12m },
            new() { ProductId = "sh", ProductName = "烧碱", Exchange = "CZCE", Multiplier = 30, TickSize = 1m, MarginRate = 0.12m },
            new() { ProductId = "px", ProductName = "对二甲苯", Exchange = "CZCE", Multiplier = 5, TickSize = 2m, MarginRate = 0.12m },
            new() { ProductId = "lc", ProductName = "碳酸锂", Exchange = "GFEX", Multiplier = 1, TickSize = 50m, MarginRate = 0.12m },
            new() { ProductId = "si", ProductName = "工业硅", Exchange = "GFEX", Multiplier = 5, TickSize = 5m, MarginRate = 0.12m },
        };
        // Has to run before the return, because SeedDefaultDataAsync reads the fee fields from
        // these objects.
        ApplyDefaultFees(list);
        return list;
    }

    /// <summary>
    /// Sets FeeType and the matching amount on each product by looking up its id. The dictionaries
    /// use the default case-sensitive comparer, so an id in a different case than the keys falls
    /// through to 'none'.
    /// </summary>
    private static void ApplyDefaultFees(List<ProductParam> list)
    {
        // ── 固定手续费（元/手）──
        var fixedFees = new Dictionary<string, decimal>
        {
            // 贵金属
            ["ag"] = 0.5m, ["au"] = 10m,
            // 工业金属
            ["rb"] = 1m, ["hc"] = 1m, ["ss"] = 2m,
            ["fu"] = 0.5m, ["sp"] = 0.5m, ["bu"] = 1m,
            ["eg"] = 3m, ["eb"] = 3m, ["pg"] = 6m,
            ["m"] = 1.5m, ["y"] = 2.5m, ["p"] = 2.5m,
            ["a"] = 2m, ["b"] = 2m, ["c"] = 1.2m,
            ["cs"] = 1.5m, ["jd"] = 1.5m,
            ["l"] = 1m, ["pp"] = 1m, ["v"] = 1m,
            ["i"] = 1m, ["j"] = 1m, ["jm"] = 1m,
            ["lh"] = 2m, ["lc"] = 0.8m, ["si"] = 1m,
            ["cf"] = 4.3m,
            // 郑商所
            ["sr"] = 3m, ["ta"] = 3m, ["oi"] = 2m,
            ["rm"] = 1.5m, ["ma"] = 2m, ["fg"] = 3m,
            ["sa"] = 3m, ["ur"] = 5m, ["pf"] = 3m,
            ["pk"] = 4m, ["ap"] = 5m, ["cj"] = 3m,
            ["sf"] = 3m, ["sm"] = 3m, ["sh"] = 0.5m, ["px"] = 1m,
            // 原油
            ["sc"] = 20m,
            // 中金所股指
            ["if"] = 23m, ["ic"] = 23m, ["ih"] = 23m, ["im"] = 23m,
            // 国债
            ["t"] = 3m, ["tf"] = 3m, ["ts"] = 3m,
            // 动力煤
            ["zc"] = 150m,
        };

        // ── 比例手续费（ bps，运行时 /10000）──
        var rateFees = new Dictionary<string, decimal>
        {
            // 有色金属
            ["cu"] = 0.5m, ["al"] = 1m, ["zn"] = 1m,
            ["pb"] = 0.4m, ["ni"] = 1m, ["sn"] = 1m,
            // 能化
            ["ru"] = 0.45m, ["ao"] = 1m, ["br"] = 0.2m,
            ["nr"] = 0.2m, ["lu"] = 0.1m,
            ["bc"] = 0.1m,
        };

        // Fixed fees are checked first, so an id present in both maps would get the fixed fee.
        // With the current maps, every id in the default list matches exactly one of them.
        foreach (var p in list)
        {
            if (fixedFees.TryGetValue(p.ProductId, out var fixedVal))
            {
                p.FeeType = "fixed";
                // Only FeeType and FeeFixed are assigned; FeeRate and FeeMin keep whatever values
                // the ProductParam already holds.
                p.FeeFixed = fixedVal;
            }
            else if (rateFees.TryGetValue(p.ProductId, out var rateBps))
            {
                p.FeeType = "rate";
                // For example, cu is 0.5 bps, so FeeRate = 0.5 / 10000 = 0.00005, stored in
                // DECIMAL(10,6) as 0.000050; lu at 0.1 bps gives 0.00001.
                p.FeeRate = rateBps / 10000m;
                // The 0.1 minimum is set only for rate-based products; fixed-fee products get no
                // minimum from this method.
                p.FeeMin = 0.1m;
            }
            else
            {
                // Reached by any id found in neither map, such as a product added to the default
                // list without a matching fee entry.
                p.FeeType = "none";
            }
        }
    }
}

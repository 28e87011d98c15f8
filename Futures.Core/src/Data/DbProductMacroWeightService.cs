/*
 * Reads and writes product-to-macro-event weight rows in the PostgreSQL table
 * macro_product_weights through Dapper. Each method opens its own connection from the injected
 * factory and disposes it when done. Reads return only rows whose is_active is TRUE, and every
 * result row passes through MapToWeight. Deleting only clears is_active, so a deleted row stays in
 * the table, and a later SaveAsync with the same id updates it and can reactivate it. The
 * _isInitialized flag is shared by the read, write and initialization paths.
 */
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Core.Services;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 资产品种宏观权重 PostgreSQL 数据服务
/// </summary>
public class DbProductMacroWeightService : IProductMacroWeightService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("DbProductMacroWeight");

    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Used only by InitializeDefaultsAsync; every query in this class goes through
    /// _connectionFactory instead.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Set true by any save or by initialization. GetAllAsync also sets it, to true or false
    /// depending on whether active rows exist.
    /// </summary>
    private bool _isInitialized;

    public bool IsInitialized => _isInitialized;

    public DbProductMacroWeightService(IDbConnectionFactory connectionFactory, IConfigService configService)
    {
        _connectionFactory = connectionFactory;
        // The configuration is loaded once, here, so later changes to the PostgreSQL connection
        // string are not picked up by this instance.
        _connectionString = configService.Load().GetPgConnectionString();
    }

    public async Task<List<ProductMacroWeight>> GetAllAsync()
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // created_at is selected but MapToWeight does not copy it.
        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, event_title, product_id, direction, weight, note, is_active, created_at " +
            "FROM macro_product_weights WHERE is_active = TRUE");

        var list = rows.Select(MapToWeight).ToList();
        // If no active rows exist, the flag is reset to false, even after an earlier save or
        // initialization.
        _isInitialized = list.Count > 0;
        return list;
    }

    public async Task<List<ProductMacroWeight>> GetByProductAsync(string productId)
    {
        // Product ids match without regard to case because both the column and the argument are
        // lowercased; for example, "CU" becomes "cu" and matches a stored "Cu". Event titles, by
        // contrast, must match exactly.
        var productLower = productId.ToLowerInvariant();
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, event_title, product_id, direction, weight, note, is_active, created_at " +
            "FROM macro_product_weights WHERE is_active = TRUE AND LOWER(product_id) = @ProductId",
            new { ProductId = productLower });

        return rows.Select(MapToWeight).ToList();
    }

    public async Task<List<ProductMacroWeight>> GetByEventAsync(string eventTitle)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<dynamic>(
            "SELECT id, event_title, product_id, direction, weight, note, is_active, created_at " +
            "FROM macro_product_weights WHERE is_active = TRUE AND event_title = @EventTitle",
            new { EventTitle = eventTitle });

        return rows.Select(MapToWeight).ToList();
    }

    public async Task<ProductMacroWeight?> GetWeightAsync(string productId, string eventTitle)
    {
        var productLower = productId.ToLowerInvariant();
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT id, event_title, product_id, direction, weight, note, is_active, created_at " +
            "FROM macro_product_weights WHERE is_active = TRUE AND LOWER(product_id) = @ProductId AND event_title = @EventTitle",
            new { ProductId = productLower, EventTitle = eventTitle });

        // With no ORDER BY, several matching active rows yield whichever one the database returns
        // first. No match yields null.
        return row != null ? MapToWeight(row) : null;
    }

    public async Task SaveAsync(ProductMacroWeight weight)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // The lookup ignores is_active, so an inactive row with this id is updated rather than
        // inserted again.
        var existing = await conn.QueryFirstOrDefaultAsync<int?>("SELECT 1 FROM macro_product_weights WHERE id = @Id", new { weight.Id });

        if (existing.HasValue)
        {
            await conn.ExecuteAsync(@"
UPDATE macro_product_weights SET
    event_title = @EventTitle, product_id = @ProductId, direction = @Direction,
    weight = @Weight, note = @Note, is_active = @IsActive
WHERE id = @Id",
                new { weight.Id, weight.EventTitle, weight.ProductId, weight.Direction, weight.Weight, weight.Note, weight.IsActive });
        }
        else
        {
            await conn.ExecuteAsync(@"
INSERT INTO macro_product_weights (id, event_title, product_id, direction, weight, note, is_active)
VALUES (@Id, @EventTitle, @ProductId, @Direction, @Weight, @Note, @IsActive)",
                new { weight.Id, weight.EventTitle, weight.ProductId, weight.Direction, weight.Weight, weight.Note, weight.IsActive });
        }

        _isInitialized = true;
    }

    public async Task SaveBatchAsync(IEnumerable<ProductMacroWeight> weights)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();
        // All upserts share this transaction, so the batch is applied entirely or not at all.
        var tx = await conn.BeginTransactionAsync();
        try
        {
            foreach (var weight in weights)
            {
                // The transaction must be passed to every command on this connection, or Npgsql
                // rejects the command.
                var existing = await conn.QueryFirstOrDefaultAsync<int?>("SELECT 1 FROM macro_product_weights WHERE id = @Id", new { weight.Id }, tx);
                if (existing.HasValue)
                {
                    await conn.ExecuteAsync(@"
UPDATE macro_product_weights SET
    event_title = @EventTitle, product_id = @ProductId, direction = @Direction,
    weight = @Weight, note = @Note, is_active = @IsActive
WHERE id = @Id",
                        new { weight.Id, weight.EventTitle, weight.ProductId, weight.Direction, weight.Weight, weight.Note, weight.IsActive }, tx);
                }
                else
                {
                    await conn.ExecuteAsync(@"
INSERT INTO macro_product_weights (id, event_title, product_id, direction, weight, note, is_active)
VALUES (@Id, @EventTitle, @ProductId, @Direction, @Weight, @Note, @IsActive)",
                        new { weight.Id, weight.EventTitle, weight.ProductId, weight.Direction, weight.Weight, weight.Note, weight.IsActive }, tx);
                }
            }
            // An exception before this point skips the commit. Disposing the uncommitted
            // transaction in the finally block then rolls back every row written so far.
            await tx.CommitAsync();
            _isInitialized = true;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    public async Task DeleteAsync(string id)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();
        // This is a soft delete. An unknown id changes nothing and raises no error.
        await conn.ExecuteAsync("UPDATE macro_product_weights SET is_active = FALSE WHERE id = @Id", new { Id = id });
    }

    public async Task InitializeDefaultsAsync()
    {
        // This uses the raw connection string, not the factory, so it depends on the configuration
        // loaded in the constructor.
        var initializer = new MacroDbInitializer(_connectionString);
        await initializer.InitializeAsync();
        _isInitialized = true;
        _logger.LogInformation("已调用 MacroDbInitializer 增量初始化权重");
    }

    private static ProductMacroWeight MapToWeight(dynamic row)
    {
        // Null text columns become empty strings, while direction, weight and is_active are
        // assigned from the dynamic row as-is.
        return new ProductMacroWeight
        {
            Id = row.id,
            EventTitle = row.event_title ?? "",
            ProductId = row.product_id ?? "",
            Direction = row.direction,
            Weight = row.weight,
            Note = row.note ?? "",
            IsActive = row.is_active
        };
    }
}

/*
 * Reads and writes macro event rules in the PostgreSQL macro_event_rules table through Dapper,
 * opening a new connection from the factory on each call and disposing it when the call ends. The
 * three read methods select the same columns and turn each dynamic row into an entity through
 * MapToEntity, which fills defaults for null columns. Create and update store a blank product list
 * as "[]", and every write logs one line once its statement has run.
 */
namespace Futures.Core.Data;

using Dapper;
using Futures.Core.Models;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

/// <summary>
/// 宏观事件规则库服务 — DB 版
/// 规则持久化在 PostgreSQL macro_event_rules 表中
/// </summary>
public class DbMacroEventRuleService : IMacroEventRuleService
{
    /// <summary>
    /// Only connections are taken from here, so the service holds no open connection between calls.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    private static readonly ILogger _logger = LogManager.CreateLogger("MacroEventRule");

    public DbMacroEventRuleService(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<List<MacroEventRuleEntity>> GetAllAsync()
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // Active rules come first, then importance in descending database order, with id breaking
        // ties so the order is stable.
        var rows = await conn.QueryAsync<dynamic>(
            @"SELECT id, title, day_rule, description, importance, impact_hint,
                       data_source, relevant_products_json, is_active, created_at
              FROM macro_event_rules
              ORDER BY is_active DESC, importance DESC, id");

        return rows.Select(MapToEntity).ToList();
    }

    public async Task<List<MacroEventRuleEntity>> GetActiveAsync()
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // Same ordering as GetAllAsync minus the active key, since every row returned here is
        // active.
        var rows = await conn.QueryAsync<dynamic>(
            @"SELECT id, title, day_rule, description, importance, impact_hint,
                       data_source, relevant_products_json, is_active, created_at
              FROM macro_event_rules
              WHERE is_active = TRUE
              ORDER BY importance DESC, id");

        return rows.Select(MapToEntity).ToList();
    }

    public async Task<MacroEventRuleEntity?> GetByIdAsync(long id)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
            @"SELECT id, title, day_rule, description, importance, impact_hint,
                       data_source, relevant_products_json, is_active, created_at
              FROM macro_event_rules
              WHERE id = @Id",
            new { Id = id });

        // A missing id gives null rather than throwing.
        return row != null ? MapToEntity(row) : null;
    }

    public async Task<long> CreateAsync(MacroEventRuleEntity rule)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // RETURNING id hands back the generated key in the same round trip; is_active and
        // created_at are not written, so their values come from the table. A RelevantProductsJson
        // of null, "" or "   " is stored as "[]".
        var newId = await conn.QuerySingleAsync<long>(
            @"
INSERT INTO macro_event_rules (title, day_rule, description, importance, impact_hint, data_source, relevant_products_json)
VALUES (@Title, @DayRule, @Description, @Importance, @ImpactHint, @DataSource, @ProductsJson)
RETURNING id",
            new
            {
                rule.Title, rule.DayRule, rule.Description,
                rule.Importance, rule.ImpactHint, rule.DataSource,
                ProductsJson = string.IsNullOrWhiteSpace(rule.RelevantProductsJson) ? "[]" : rule.RelevantProductsJson
            });

        _logger.LogInformation("已创建规则: {Title} (id={Id})", rule.Title, newId);
        return newId;
    }

    public async Task UpdateAsync(MacroEventRuleEntity rule)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // is_active and created_at are left untouched, so editing never re-enables a rule. An id
        // with no row updates nothing, raises no error and is still logged.
        await conn.ExecuteAsync(
            @"
UPDATE macro_event_rules SET
    title = @Title,
    day_rule = @DayRule,
    description = @Description,
    importance = @Importance,
    impact_hint = @ImpactHint,
    data_source = @DataSource,
    relevant_products_json = @ProductsJson
WHERE id = @Id",
            new
            {
                rule.Id, rule.Title, rule.DayRule, rule.Description,
                rule.Importance, rule.ImpactHint, rule.DataSource,
                ProductsJson = string.IsNullOrWhiteSpace(rule.RelevantProductsJson) ? "[]" : rule.RelevantProductsJson
            });

        _logger.LogInformation("已更新规则: {Title} (id={Id})", rule.Title, rule.Id);
    }

    public async Task ToggleActiveAsync(long id)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // Negating in SQL needs no prior read, and calling this twice restores the original state.
        await conn.ExecuteAsync(
            "UPDATE macro_event_rules SET is_active = NOT is_active WHERE id = @Id",
            new { Id = id });

        _logger.LogInformation("已切换规则状态: id={Id}", id);
    }

    public async Task DeleteAsync(long id)
    {
        await using var conn = _connectionFactory.CreateConnection();
        await conn.OpenAsync();

        // Deleting an absent id is silent and still logged.
        await conn.ExecuteAsync(
            "DELETE FROM macro_event_rules WHERE id = @Id",
            new { Id = id });

        _logger.LogInformation("已删除规则: id={Id}", id);
    }

    /// <summary>
    /// Null columns get defaults: importance "中", products "[]", active true, and created_at the
    /// current UTC time, which differs on each read of the same null row.
    /// </summary>
    private static MacroEventRuleEntity MapToEntity(dynamic row)
    {
        return new MacroEventRuleEntity
        {
            Id = (long)row.id,
            Title = row.title ?? "",
            DayRule = row.day_rule ?? "",
            Description = row.description ?? "",
            Importance = row.importance ?? "中",
            ImpactHint = row.impact_hint ?? "",
            DataSource = row.data_source ?? "",
            RelevantProductsJson = row.relevant_products_json ?? "[]",
            IsActive = row.is_active ?? true,
            CreatedAt = row.created_at ?? DateTime.UtcNow
        };
    }
}

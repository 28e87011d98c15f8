/*
 * Static helpers behind the simulated broker keep order and account state in PostgreSQL. They
 * price fees, move balance into margin and frozen amounts, charge commission, insert and reject
 * order rows, and read orders back. Each helper runs its commands on a connection the caller opens
 * and passes in, except the instance GetMarketPriceAsync overload, which opens its own through
 * _db. Account updates are guarded in SQL by balance checks, so a short balance leaves the row
 * untouched instead of letting it go negative. Order rows become BrokerOrder objects in two
 * places: at insert, from the RETURNING id and create_time, and at read, through ReadOrder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Npgsql;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 模拟经纪服务实现。
///
/// 特点:
/// - 所有操作基于 PostgreSQL broker_account / broker_orders 表
/// </summary>
public partial class SimulatedBrokerService : IBrokerService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SimulatedBroker");
    private static readonly object _initLock = new object();

    /// <summary>
    /// 品种代码 → 最小变动价位（tick）。
    /// </summary>
    private static readonly Dictionary<string, decimal> TickSizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["m"]  = 1, ["y"]  = 1, ["p"] = 2, ["a"] = 1, ["b"] = 1, ["c"] = 1,
        ["cs"] = 1, ["jd"] = 1, ["l"] = 1, ["pp"] = 1, ["v"] = 1,
        ["eg"] = 1, ["eb"] = 1, ["pg"] = 1,
        ["i"]  = 0.5m, ["j"] = 0.5m, ["jm"] = 0.5m,
        ["lh"] = 1, ["rb"] = 1, ["hc"] = 1,

        ["ss"] = 5,    ["cu"] = 10,   ["al"] = 5,  ["zn"] = 5, ["pb"] = 5, ["ni"] = 10, ["sn"] = 10,
        ["au"] = 0.02m, ["ag"] = 1,
        ["ru"] = 5,    ["bu"] = 2,    ["fu"] = 1,  ["sp"] = 2, ["cf"] = 5, ["sr"] = 1,
        ["ta"] = 2,    ["oi"] = 1,    ["rm"] = 1,  ["zc"] = 0.2m, ["ma"] = 1, ["fg"] = 1,
        ["sa"] = 1,    ["ur"] = 1,    ["pf"] = 2,  ["pk"] = 2, ["ap"] = 1, ["cj"] = 5,
        ["if"] = 0.2m, ["ic"] = 0.2m, ["ih"] = 0.2m, ["im"] = 0.2m,
        ["t"]  = 0.005m, ["tf"] = 0.005m, ["ts"] = 0.005m,
        ["sc"] = 0.1m, ["nr"] = 5, ["lu"] = 1, ["bc"] = 10,
    };

    // ================================================================
    // 静态辅助方法
    // ================================================================

    /// <summary>根据配置计算手续费。</summary>
    private static async Task<decimal> ComputeFeeAsync(
        FeeConfig feeConfig, decimal price, int multiplier, int volume)
    {
        // A missing or none-type config, or a zero or negative volume, costs nothing. Otherwise
        // the fee is worked out per lot from the contract value and then scaled by volume.
        if (feeConfig == null || feeConfig.IsNone || volume <= 0)
            return 0;
        // 开仓价格 × 合约乘数 = 合约名义价值
        // FeeConfig.CalculateFeePerLot 接受的是合约价值（price × multiplier）
        var contractValue = price * multiplier;
        // Example: price 3500 with multiplier 10 gives a contract value of 35000, which the config
        // turns into a per-lot fee; three lots then cost three times that fee.
        var feePerLot = feeConfig.CalculateFeePerLot(contractValue);
        return feePerLot * volume;
    }

    /// <summary>从账户余额中扣除手续费。</summary>
    private static async Task DeductCommissionAsync(
        NpgsqlConnection conn, long accountId, decimal amount, NpgsqlTransaction? tx = null)
    {
        // Zero or negative amounts are skipped, so the account row and its update_time stay
        // unchanged.
        if (amount <= 0) return;
        // The balance guard in the WHERE clause means a balance below the amount matches no row.
        // Nothing is deducted, total_commission does not grow, and the affected row count is not
        // returned to the caller. COALESCE lets a NULL total_commission start from zero.
        var sql = @"
            UPDATE broker_account
            SET balance = balance - @amt,
                total_commission = COALESCE(total_commission, 0) + @amt,
                update_time = CURRENT_TIMESTAMP
            WHERE id = @aid AND balance >= @amt";
        // Passing tx lets the deduction join a transaction the caller already holds; with null the
        // command runs on its own.
        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@amt", amount);
        cmd.Parameters.AddWithValue("@aid", accountId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// 确保 broker_orders 表存在（表初始化由 DatabaseInitializer 统一管理）。
    /// 保留空方法以避免调用方报错。
    /// </summary>
    private static Task EnsureTablesAsync(NpgsqlConnection conn)
    {
        // Does no work and completes at once, so awaiting it costs nothing.
        return Task.CompletedTask;
    }

    /// <summary>
    /// 插入一条委托记录并返回完整的 BrokerOrder 对象
    /// </summary>
    private static async Task<BrokerOrder> InsertOrderAsync(
        NpgsqlConnection conn,
        string symbol, string productId,
        BrokerOrderSide side, BrokerOrderType type,
        int volume, int filledVolume, decimal? price,
        decimal slippageTicks, string direction,
        string strategyName, BrokerOrderStatus status,
        string takeProfitRule = "", string stopLossRule = "", decimal commission = 0, decimal frozenMargin = 0, decimal fundRequired = 0)
    {
        // RETURNING hands back the generated id and the database create_time, so the returned
        // object matches the stored row without a second query. The CASE stamps fill_time only
        // when the status text equals Filled, compared against the same enum name bound to
        // @status.
        var sql = @"
            INSERT INTO broker_orders
                (symbol, product_id, side, type, volume, filled_volume, price, filled_price,
                 slippage_ticks, commission, direction, strategy_name, status, take_profit_rule, stop_loss_rule, frozen_margin, fund_required, create_time, update_time, fill_time)
            VALUES
                (@sym, @pid, @side, @type, @vol, @fvol, @price, @fprice,
                 @slip, @comm, @dir, @sname, @status, @tpr, @slr, @fm, @fund, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP,
                 CASE WHEN @status = 'Filled' THEN CURRENT_TIMESTAMP END)
            RETURNING id, create_time";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@sym", symbol);
        cmd.Parameters.AddWithValue("@pid", productId);
        // Side, type and status are stored as enum names and ReadOrder parses them back
        // case-insensitively, so renaming an enum member would stop existing rows from being read.
        cmd.Parameters.AddWithValue("@side", side.ToString());
        cmd.Parameters.AddWithValue("@type", type.ToString());
        cmd.Parameters.AddWithValue("@vol", volume);
        cmd.Parameters.AddWithValue("@fvol", filledVolume);
        // A null price is stored as SQL NULL.
        cmd.Parameters.AddWithValue("@price", (object?)price ?? DBNull.Value);
        // filled_price is written only for orders inserted as Filled; every other status stores
        // NULL here.
        cmd.Parameters.AddWithValue("@fprice", status == BrokerOrderStatus.Filled ? (object?)price ?? DBNull.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@slip", slippageTicks);
        cmd.Parameters.AddWithValue("@comm", commission);
        cmd.Parameters.AddWithValue("@dir", direction);
        cmd.Parameters.AddWithValue("@sname", strategyName);
        cmd.Parameters.AddWithValue("@status", status.ToString());
        // SubmitOrderAsync passes its rules through, null when not given; they are stored empty.
        cmd.Parameters.AddWithValue("@tpr", takeProfitRule ?? "");
        cmd.Parameters.AddWithValue("@slr", stopLossRule ?? "");
        cmd.Parameters.AddWithValue("@fm", frozenMargin);
        cmd.Parameters.AddWithValue("@fund", fundRequired);

        // The INSERT yields exactly one row, read for id and create_time. The reader is closed
        // before returning so the connection can run another command, since Npgsql allows only one
        // open reader per connection.
        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();
        var id = reader.GetInt64("id");
        var createTime = reader.GetDateTime("create_time");
        await reader.CloseAsync();

        // For an order inserted as Filled, the fill time is the database create_time (stored in
        // fill_time too), and FilledPrice mirrors the order price.
        return new BrokerOrder
        {
            Id = id,
            Symbol = symbol,
            ProductId = productId,
            Side = side,
            Type = type,
            Volume = volume,
            FilledVolume = filledVolume,
            Price = price,
            FilledPrice = status == BrokerOrderStatus.Filled ? price : null,
            SlippageTicks = slippageTicks,
            Direction = direction,
            StrategyName = strategyName,
            Status = status,
            TakeProfitRule = takeProfitRule,
            StopLossRule = stopLossRule,
            Commission = commission,
            FrozenMargin = frozenMargin,
            FundRequired = fundRequired,
            CreateTime = createTime,
            FillTime = status == BrokerOrderStatus.Filled ? createTime : null,
        };
    }

    /// <summary>Marks a stored order rejected with the reason, in its row and on the order itself.</summary>
    private static async Task RejectOrderAsync(NpgsqlConnection conn, BrokerOrder order, string reason)
    {
        // Only the order row and the in-memory object change here; balance, margin and frozen
        // amounts on the account are left as they are.
        await using var rejectCmd = new NpgsqlCommand(@"
            UPDATE broker_orders SET status = @status, reject_reason = @reason, update_time = CURRENT_TIMESTAMP
            WHERE id = @id", conn);
        rejectCmd.Parameters.AddWithValue("@status", BrokerOrderStatus.Rejected.ToString());
        rejectCmd.Parameters.AddWithValue("@reason", reason);
        rejectCmd.Parameters.AddWithValue("@id", order.Id);
        await rejectCmd.ExecuteNonQueryAsync();
        // The object is updated only after the row, so if the UPDATE throws, the caller's order
        // still shows its earlier status.
        order.Status = BrokerOrderStatus.Rejected;
        order.RejectReason = reason;
    }

    /// <summary>
    /// 更新账户保证金占用与可用余额；资金不足时返回 false
    /// </summary>
    private static async Task<bool> UpdateAccountMarginAsync(
        NpgsqlConnection conn, long accountId,
        decimal marginAdd, decimal frozenAdd)
    {
        // Both the margin and the frozen amount are taken out of the balance, and the whole row
        // update is conditional on balance >= @margin + @frozen. If funds are short, neither margin
        // nor frozen moves, and false is returned.
        var sql = @"
            UPDATE broker_account
            SET balance = balance - @margin - @frozen,
                margin = margin + @margin,
                frozen = frozen + @frozen,
                update_time = CURRENT_TIMESTAMP
            WHERE id = @aid AND balance >= @margin + @frozen";

        // Example: with balance 10000, marginAdd 3000 and frozenAdd 500, the row ends with balance
        // 6500, margin up 3000 and frozen up 500. With balance 3400 the guard fails, no row
        // changes and the method returns false.
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@margin", marginAdd);
        cmd.Parameters.AddWithValue("@frozen", frozenAdd);
        cmd.Parameters.AddWithValue("@aid", accountId);
        // True only when the account row matched; an unknown accountId also yields false, the same
        // result as short funds.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// 获取指定品种的最新价格
    /// </summary>
    private static async Task<decimal?> GetMarketPriceAsync(
        NpgsqlConnection conn, string symbol)
    {
        // The newest tick by recv_time wins. Any decimal is accepted here, including zero, whereas
        // the realtime-quote lookups below accept only positive prices.
        var sql = "SELECT price FROM market_data WHERE symbol = @sym ORDER BY recv_time DESC LIMIT 1";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@sym", symbol);
        // A missing row or a NULL price is not a decimal, so the pattern fails and the next source
        // is tried.
        if (await cmd.ExecuteScalarAsync() is decimal price)
            return price;

        // fallback: latest_market_data table
        var sql2 = "SELECT price FROM latest_market_data WHERE symbol = @sym";
        await using var cmd2 = new NpgsqlCommand(sql2, conn);
        cmd2.Parameters.AddWithValue("@sym", symbol);
        if (await cmd2.ExecuteScalarAsync() is decimal latest)
            return latest;

        // Neither table has a row: the realtime quotes, matched as the positions' price refresh
        // (TradingPositionService.RefreshPricesAsync) matches a symbol: quotes_realtime by suffix,
        // by the exchange variants and by the code before the last dot, then quotes_option_realtime
        // by the symbol itself. This returns null when none has a positive price, so callers must
        // handle a missing price.
        int dotIdx = symbol.LastIndexOf('.');
        // Lookups are tried in list order and the first positive last_price wins, so the suffix
        // match on the full symbol takes precedence over the generated variants.
        var lookups = new List<(string Table, string Op, string Value)> { ("quotes_realtime", "LIKE", "%" + symbol) };
        foreach (var candidate in TradingPositionService.GenerateCandidateSymbols(symbol))
            lookups.Add(("quotes_realtime", "=", candidate));
        // Example: for m2409.D the dot is at index 5, which adds a suffix match on m2409; a symbol
        // with no dot, or with a dot only at index 0, adds nothing.
        if (dotIdx > 0)
            lookups.Add(("quotes_realtime", "LIKE", "%" + symbol.Substring(0, dotIdx)));
        lookups.Add(("quotes_option_realtime", "=", symbol));
        foreach (var (table, op, value) in lookups)
        {
            // The table name and operator come only from the fixed list above and are
            // interpolated; the symbol value is always bound as a parameter.
            var sql3 = $"SELECT last_price FROM {table} WHERE symbol {op} @sym ORDER BY datetime DESC LIMIT 1";
            await using var cmd3 = new NpgsqlCommand(sql3, conn);
            cmd3.Parameters.AddWithValue("@sym", value);
            if (await cmd3.ExecuteScalarAsync() is decimal quote && quote > 0)
                return quote;
        }
        return null;
    }

    /// <summary>
    /// 获取市场价格（使用自己的连接）
    /// </summary>
    private async Task<decimal?> GetMarketPriceAsync(string symbol)
    {
        // Opens and disposes a fresh connection for a single lookup, for callers that hold no
        // connection; the query sequence is the static overload's.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await GetMarketPriceAsync(conn, symbol);
    }

    /// <summary>
    /// 根据 ID 读取单条委托
    /// </summary>
    private static async Task<BrokerOrder?> GetOrderByIdAsync(
        NpgsqlConnection conn, long orderId)
    {
        var sql = "SELECT * FROM broker_orders WHERE id = @id";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", orderId);
        await using var reader = await cmd.ExecuteReaderAsync();
        // An unknown id gives null rather than throwing.
        if (!await reader.ReadAsync()) return null;
        return ReadOrder(reader);
    }

    /// <summary>
    /// 获取所有未完成的委托单
    /// </summary>
    private static async Task<List<BrokerOrder>> GetPendingOrdersAsync(
        NpgsqlConnection conn)
    {
        // Only Pending and PartiallyFilled rows are returned, oldest create_time first, so a
        // caller walking the list handles orders in submission order.
        var sql = @"SELECT * FROM broker_orders
                    WHERE status IN ('Pending', 'PartiallyFilled')
                    ORDER BY create_time ASC";
        await using var cmd = new NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<BrokerOrder>();
        // All rows are materialized before the reader is disposed, so callers may reuse the
        // connection while iterating the list.
        while (await reader.ReadAsync())
            list.Add(ReadOrder(reader));
        return list;
    }

    /// <summary>
    /// NpgsqlDataReader → BrokerOrder 映射
    /// </summary>
    private static BrokerOrder ReadOrder(NpgsqlDataReader reader)
    {
        // id, symbol, product_id, side, type, volume, status and create_time are read without null
        // checks, so they must be non-null. side, type and status must also hold enum names, or
        // parsing throws. Nullable columns fall back to 0, null or an empty string.
        var statusStr = reader.GetString(reader.GetOrdinal("status"));
        var order = new BrokerOrder
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            Symbol = reader.GetString(reader.GetOrdinal("symbol")),
            ProductId = reader.GetString(reader.GetOrdinal("product_id")),
            Side = Enum.Parse<BrokerOrderSide>(reader.GetString(reader.GetOrdinal("side")), true),
            Type = Enum.Parse<BrokerOrderType>(reader.GetString(reader.GetOrdinal("type")), true),
            Volume = reader.GetInt32(reader.GetOrdinal("volume")),
            FilledVolume = reader.IsDBNull(reader.GetOrdinal("filled_volume"))
                ? 0
                : reader.GetInt32(reader.GetOrdinal("filled_volume")),
            Price = reader.IsDBNull(reader.GetOrdinal("price"))
                ? null
                : reader.GetDecimal(reader.GetOrdinal("price")),
            FilledPrice = reader.IsDBNull(reader.GetOrdinal("filled_price"))
                ? null
                : reader.GetDecimal(reader.GetOrdinal("filled_price")),
            Direction = reader.IsDBNull(reader.GetOrdinal("direction"))
                ? ""
                : reader.GetString(reader.GetOrdinal("direction")),
            StrategyName = reader.IsDBNull(reader.GetOrdinal("strategy_name"))
                ? ""
                : reader.GetString(reader.GetOrdinal("strategy_name")),
            Status = Enum.Parse<BrokerOrderStatus>(statusStr, true),
            RejectReason = reader.IsDBNull(reader.GetOrdinal("reject_reason"))
                ? ""
                : reader.GetString(reader.GetOrdinal("reject_reason")),
            CreateTime = reader.GetDateTime(reader.GetOrdinal("create_time")),
            FillTime = reader.IsDBNull(reader.GetOrdinal("fill_time"))
                ? null
                : reader.GetDateTime(reader.GetOrdinal("fill_time")),
        };

        // 可选字段 — 表可能不包含这些列
        try { var ord = reader.GetOrdinal("slippage_ticks"); if (!reader.IsDBNull(ord)) order.SlippageTicks = reader.GetDecimal(ord); } catch { }
        // In each of these optional reads, GetOrdinal throws when the column is absent and the
        // empty catch keeps the property's default. Any other read error in these lines is
        // swallowed the same way.
        try { var ord = reader.GetOrdinal("take_profit_rule"); if (!reader.IsDBNull(ord)) order.TakeProfitRule = reader.GetString(ord); } catch { }
        try { var ord = reader.GetOrdinal("stop_loss_rule"); if (!reader.IsDBNull(ord)) order.StopLossRule = reader.GetString(ord); } catch { }
        try { var ord = reader.GetOrdinal("commission"); if (!reader.IsDBNull(ord)) order.Commission = reader.GetDecimal(ord); } catch { }
        try { var ord = reader.GetOrdinal("frozen_margin"); if (!reader.IsDBNull(ord)) order.FrozenMargin = reader.GetDecimal(ord); } catch { }
        try { var ord = reader.GetOrdinal("fund_required"); if (!reader.IsDBNull(ord)) order.FundRequired = reader.GetDecimal(ord); } catch { }

        return order;
    }
}

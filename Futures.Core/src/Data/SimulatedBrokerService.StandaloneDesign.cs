/*
 * Simulates a futures broker whose account, order, trade and position state all live in PostgreSQL
 * tables, so nothing is kept in memory between calls. Every public call opens its own connection,
 * and most first run the one-time table setup. SubmitOrderAsync checks available funds, inserts a
 * Pending order and freezes its estimated funds. The bar-driven loop then calls
 * TryFillOrdersAsync, which passes each matching order to ExecuteOrder; that method charges
 * commission, releases the frozen funds, records a trade and nets the product's position.
 * CancelOrderAsync releases the stored fund_required of an order that is still Pending.
 */
using Npgsql;
using Dapper;
using System.Text.Json;

namespace Futures.Core.Data;

/// <summary>
/// Simulated CTP broker service with in-memory + PostgreSQL persistence.
/// 
/// Features:
/// - Account management (balance, margin, PnL)
/// - Order lifecycle (submit → fill → cancel)
/// - Simulated fill engine with configurable latency & slippage
/// - Position tracking synced with account
/// - All state persisted to PostgreSQL for restart resilience
/// </summary>
public class SimulatedBrokerService : IBrokerService
{
    /// <summary>
    /// Shared by all instances, so the schema setup below runs at most once per process, no matter
    /// how many service objects exist.
    /// </summary>
    private static readonly SemaphoreSlim _initLock = new(1, 1);
    private static bool _tablesInitialized;

    // ============================================================
    // Table initialization (idempotent — called on first use)
    // ============================================================
    private static async Task InitTables(NpgsqlConnection conn)
    {
        // Fast path with no lock once setup has finished; the second check inside the lock stops a
        // caller that waited on the semaphore from repeating the DDL.
        if (_tablesInitialized) return;
        await _initLock.WaitAsync();
        try
        {
            if (_tablesInitialized) return;

            await using var cmd = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS broker_account (
                id BIGSERIAL PRIMARY KEY,
                account_id VARCHAR(50) NOT NULL,
                account_name VARCHAR(100),
                balance DECIMAL(20,2) DEFAULT 1000000,
                frozen DECIMAL(20,2) DEFAULT 0,
                margin DECIMAL(20,2) DEFAULT 0,
                total_pnl DECIMAL(20,2) DEFAULT 0,
                total_commission DECIMAL(20,2) DEFAULT 0,
                status VARCHAR(20) DEFAULT 'connected',
                update_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )", conn);
            await cmd.ExecuteNonQueryAsync();

            // Add total_commission column if it doesn't exist (migration)
            await using var alterCmd = new NpgsqlCommand(
                "ALTER TABLE broker_account ADD COLUMN IF NOT EXISTS total_commission DECIMAL(20,2) DEFAULT 0", conn);
            // ALTER ... ADD COLUMN IF NOT EXISTS brings a table created by an older schema up to
            // date, and does nothing on a fresh one. The CREATE above must run first, because
            // ALTER fails if the table is missing.
            await alterCmd.ExecuteNonQueryAsync();

            await using var cmd2 = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS broker_orders (
                id BIGSERIAL PRIMARY KEY,
                symbol VARCHAR(50) NOT NULL,
                product_id VARCHAR(20) NOT NULL,
                side VARCHAR(10) NOT NULL,
                type VARCHAR(10) NOT NULL,
                volume INT NOT NULL,
                filled_volume INT DEFAULT 0,
                price DECIMAL(20,4),
                filled_price DECIMAL(20,4),
                slippage_ticks DECIMAL(10,2) DEFAULT 0,
                commission DECIMAL(20,2) DEFAULT 0,
                direction VARCHAR(10),
                strategy_name VARCHAR(100),
                status VARCHAR(20) DEFAULT 'Pending',
                reject_reason TEXT,
                create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                fill_time TIMESTAMP,
                update_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )", conn);
            await cmd2.ExecuteNonQueryAsync();

            // Add missing columns if they don't exist (migration)
            await using var alterCmd2 = new NpgsqlCommand(
                "ALTER TABLE broker_orders ADD COLUMN IF NOT EXISTS take_profit_rule TEXT DEFAULT ''", conn);
            await alterCmd2.ExecuteNonQueryAsync();

            await using var alterCmd3 = new NpgsqlCommand(
                "ALTER TABLE broker_orders ADD COLUMN IF NOT EXISTS stop_loss_rule TEXT DEFAULT ''", conn);
            await alterCmd3.ExecuteNonQueryAsync();

            await using var alterCmd4 = new NpgsqlCommand(
                "ALTER TABLE broker_orders ADD COLUMN IF NOT EXISTS commission DECIMAL(20,2) DEFAULT 0", conn);
            await alterCmd4.ExecuteNonQueryAsync();

            await using var alterCmd5 = new NpgsqlCommand(
                "ALTER TABLE broker_orders ADD COLUMN IF NOT EXISTS frozen_margin DECIMAL(20,2) DEFAULT 0", conn);
            await alterCmd5.ExecuteNonQueryAsync();

            await using var alterCmd6 = new NpgsqlCommand(
                "ALTER TABLE broker_orders ADD COLUMN IF NOT EXISTS fund_required DECIMAL(20,2) DEFAULT 0", conn);
            await alterCmd6.ExecuteNonQueryAsync();

            // Set only after every statement has succeeded. If one throws, the finally still
            // releases the lock and the next caller retries the whole setup.
            _tablesInitialized = true;
        }
        finally { _initLock.Release(); }
    }

    /// <summary>
    /// Only ensures the tables exist; no broker_account row is inserted, so an empty table leaves
    /// GetAccountInfoAsync returning "not_connected" with all amounts at zero.
    /// </summary>
    private static async Task InitAccount(NpgsqlConnection conn)
    {
        await InitTables(conn);
    }

    // ============================================================
    // Account operations
    // ============================================================
    public async Task<AccountInfo> GetAccountInfoAsync()
    {
        await using var conn = await ConsolidatedDataService.GetOpenConnection();
        await InitAccount(conn);

        // The row with the highest id is treated as the current account; FreezeFunds,
        // UnfreezeFunds and ExecuteOrder target the same row through the same ORDER BY id DESC
        // LIMIT 1 subquery.
        await using var cmd2 = new NpgsqlCommand(
            "SELECT * FROM broker_account ORDER BY id DESC LIMIT 1", conn);
        await using var reader = await cmd2.ExecuteReaderAsync();

        if (!await reader.ReadAsync())
            return new AccountInfo { Status = "not_connected" };

        // NULL columns read as zero so the arithmetic below never throws on DBNull.
        var balance = reader["balance"] != DBNull.Value ? Convert.ToDecimal(reader["balance"]) : 0m;
        var frozen = reader["frozen"] != DBNull.Value ? Convert.ToDecimal(reader["frozen"]) : 0m;
        var margin = reader["margin"] != DBNull.Value ? Convert.ToDecimal(reader["margin"]) : 0m;
        var totalPnl = reader["total_pnl"] != DBNull.Value ? Convert.ToDecimal(reader["total_pnl"]) : 0m;
        var totalCommission = reader["total_commission"] != DBNull.Value ? Convert.ToDecimal(reader["total_commission"]) : 0m;

        // Available is derived rather than stored: balance 1,000,000 with 250,000 frozen gives
        // 750,000. Margin does not reduce it.
        return new AccountInfo
        {
            AccountId = reader["account_id"]?.ToString() ?? "",
            Balance = balance,
            Frozen = frozen,
            Margin = margin,
            Available = balance - frozen,
            TotalPnL = totalPnl,
            TotalCommission = totalCommission,
            Status = reader["status"]?.ToString() ?? "connected"
        };
    }

    // ============================================================
    // Submit order (with simulated fill)
    // ============================================================
    public async Task<OrderResult> SubmitOrderAsync(OrderInfo order)
    {
        await using var conn = await ConsolidatedDataService.GetOpenConnection();
        await InitTables(conn);

        // Ensure enough funds
        var account = await GetAccountInfoAsync();
        // 冻结资金计算 = 成交价 × 手数（费率形式）
        var estPrice = order.Price > 0 ? order.Price : 4000m;
        // Funds to freeze are price × volume, using 4000 when the order has no positive price. A
        // limit at 3500 for 2 lots needs 7000; a market order for 2 lots needs 8000.
        var requiredFunds = estPrice * order.Volume;

        // Rejects before anything is written, so a refused order leaves no row and freezes
        // nothing.
        if (account.Available < requiredFunds)
            return OrderResult.Fail($"可用资金不足: 需要 {requiredFunds:F2}, 可用 {account.Available:F2}");

        // Insert pending order
        const string cmtSql = "INSERT INTO broker_orders (symbol, product_id, side, type, volume, price, direction, strategy_name, status, fund_required, frozen_margin) VALUES (@Symbol,@ProductId,@Side,@Type,@Volume,@Price,@Direction,@StrategyName,'Pending',@FundReq,@FrozenMargin) RETURNING id";
        await using var cmd = new NpgsqlCommand(cmtSql, conn);
        cmd.Parameters.AddWithValue("@Symbol", order.Symbol);
        cmd.Parameters.AddWithValue("@ProductId", order.ProductId);
        cmd.Parameters.AddWithValue("@Side", order.Side == OrderSide.Buy ? "Buy" : "Sell");
        cmd.Parameters.AddWithValue("@Type", order.Type == OrderType.Limit ? "Limit" : "Market");
        cmd.Parameters.AddWithValue("@Volume", order.Volume);
        // A non-positive price is stored as NULL. MapOrderFromReader reads it back as 0, and the
        // fill loop treats 0 as "no limit".
        cmd.Parameters.AddWithValue("@Price", order.Price > 0 ? order.Price : DBNull.Value);
        cmd.Parameters.AddWithValue("@Direction", order.Direction ?? "");
        cmd.Parameters.AddWithValue("@StrategyName", order.StrategyName);
        cmd.Parameters.AddWithValue("@FundReq", requiredFunds);
        cmd.Parameters.AddWithValue("@FrozenMargin", 0m);

        // RETURNING id yields the new BIGSERIAL key in a single round trip. The funds are frozen
        // only after the insert succeeds, so a failed insert freezes nothing.
        var idObj = await cmd.ExecuteScalarAsync();
        var id = Convert.ToInt32(idObj);

        // Order accepted — will fill on next tick or via step loop
        await FreezeFunds(conn, requiredFunds);

        return new OrderResult { Success = true, OrderId = id, Status = "Pending" };
    }

    // ============================================================
    // Engine-driven fill logic (called by the main loop when bars arrive)
    // ============================================================

    /// <summary>
    /// Try to fill pending orders based on current market bar.
    /// Returns list of fills: (orderId, filledPrice, filledVolume).
    /// Filling engine: bar-triggered, with configurable latency & slippage.
    /// </summary>
    public async Task<List<OrderUpdateDto>> TryFillOrdersAsync(BarDataDto bar, FuturesConfig? config)
    {
        await using var conn = await ConsolidatedDataService.GetOpenConnection();
        await InitTables(conn);

        // Get pending orders for this bar's symbol
        await using var cmdz = new NpgsqlCommand(
            "SELECT * FROM broker_orders WHERE symbol = @Symbol AND status = 'Pending' ORDER BY id ASC",
            conn);
        // Only Pending orders for this bar's symbol are loaded, oldest id first, so earlier orders
        // are filled first on the same bar.
        cmdz.Parameters.AddWithValue("@Symbol", bar.Symbol);
        await using var reader = await cmdz.ExecuteReaderAsync();

        var pendingOrders = new List<OrderInfo>();
        while (await reader.ReadAsync())
        {
            pendingOrders.Add(MapOrderFromReader(reader));
        }
        // The reader must be closed before ExecuteOrder issues more commands on this connection,
        // because Npgsql allows only one open reader per connection.
        await reader.CloseAsync();

        if (pendingOrders.Count == 0)
            return new List<OrderUpdateDto>();

        // Simulated execution metrics — 滑点以"跳数"为单位
        int filledMs = config?.SimLatencyMs ?? 750;
        // When config is null the defaults are 750 ms latency and 1.0 tick of slippage.
        decimal slippageTicks = config?.SimSlippageTicks ?? 1.0m;

        // Fill at close (with configured latency & slippage)
        var updates = new List<OrderUpdateDto>();
        // For each order that passes the limit check, the fill price is the bar close adjusted by
        // slippage, then clamped into [Low, High]. With close 3500, a computed price of 3502 and
        // high 3501, the order fills at 3501. Each order's statements run one after another on
        // this connection, outside a transaction.
        foreach (var order in pendingOrders)
        {
            // Price check for limit orders
            if (order.Price > 0)
            {
                // A buy limit at 3500 is skipped when the bar's low is 3510, and a sell limit is
                // skipped when the high never reaches its price. Skipped orders stay Pending for
                // later bars.
                if (order.Side == OrderSide.Buy && bar.Low > order.Price)
                    continue; // buy limit: bar low must be <= order price
                if (order.Side == OrderSide.Sell && bar.High < order.Price)
                    continue; // sell limit: bar high must be >= order price
            }

            // Simulate fill at close price with slippage — 按跳计算
            var filledPrice = SimulatedBroker.ComputeFillPrice(
                bar.Close, order.Side, slippageTicks, order.ProductId);

            // Clamp to bar range
            filledPrice = Math.Max(bar.Low, Math.Min(bar.High, filledPrice));

            // Execute!
            var update = await ExecuteOrder(order, filledPrice, filledMs, conn);
            updates.Add(update);
        }

        return updates;
    }

    // ============================================================
    // Fill a single order + update account
    // ============================================================
    private async Task<OrderUpdateDto> ExecuteOrder(
        OrderInfo order, decimal filledPrice, int filledMs, NpgsqlConnection conn)
    {
        // The seed for commission comes from the product id, so the same product always gives the
        // same seed.
        var seed = Hash(order.ProductId);
        var commission = SimulatedBroker.ComputeCommission(filledPrice, order.Volume, seed);

        // Update order in DB
        await using var cmdz2 = new NpgsqlCommand(@"
            UPDATE broker_orders SET
                filled_volume = @FilledVol,
                filled_price = @FilledPrice,
                commission = @Commission,
                status = 'Filled',
                fill_time = @FillTime
            WHERE id = @Id", conn);
        // The order is marked fully filled at its entire volume; partial fills are not modelled.
        cmdz2.Parameters.AddWithValue("@FilledVol", order.Volume);
        cmdz2.Parameters.AddWithValue("@FilledPrice", filledPrice);
        cmdz2.Parameters.AddWithValue("@Commission", commission);
        cmdz2.Parameters.AddWithValue("@FillTime", DateTime.UtcNow);
        cmdz2.Parameters.AddWithValue("@Id", order.Id);
        await cmdz2.ExecuteNonQueryAsync();

        // Update account
        var account = await GetAccountInfoAsync();
        // The current balance is read through a separate connection in GetAccountInfoAsync and
        // written back minus commission. total_pnl and total_commission are adjusted in SQL by the
        // same commission.
        var newBalance = account.Balance - commission;

        const string acctSql = @"UPDATE broker_account SET
                balance = @Balance,
                total_pnl = total_pnl - @Commission,
                total_commission = total_commission + @Commission,
                update_time = @UpdateTime
            WHERE account_id = (SELECT account_id FROM broker_account ORDER BY id DESC LIMIT 1)";
        var cmd2 = new NpgsqlCommand(acctSql, conn);
        cmd2.Parameters.AddWithValue("@Balance", newBalance);
        cmd2.Parameters.AddWithValue("@Commission", commission);
        cmd2.Parameters.AddWithValue("@UpdateTime", DateTime.UtcNow);
        // After this write, UnfreezeFunds releases volume × (price, or 4000 when there is none),
        // the same formula SubmitOrderAsync used to freeze the funds.
        await cmd2.ExecuteNonQueryAsync();

        // Unfreeze funds
        await UnfreezeFunds(conn, order.Volume * (order.Price > 0 ? order.Price : 4000m));

        // 确定开平方向：使用已有持仓判断，如果order.Direction为空则买入默认为开仓、卖出默认为平仓
        var tradeDir = string.IsNullOrEmpty(order.Direction) && order.Side == OrderSide.Sell
            ? "shouling"
            : order.Direction ?? "shouling";

        // Insert into trades
        await using var cmd3 = new NpgsqlCommand(@"INSERT INTO trades (external_trade_id, order_id, symbol, product_id,
                side, trade_time, price, quantity, commission, pnl, slippage,
                position_side, strategy_name, trade_type, status) VALUES (@ExtId,@OrderId,@Symbol,@ProductId,
                @Side,@TradeTime,@Price,@Qty,@Comm,0,@Slip,@PosSide,@Strategy,@TradeType,'Confirmed')", conn);
        // tradeDir comes from order.Direction. An empty Direction on a Sell becomes "shouling"; an
        // empty Direction on a Buy stays "", which UpdatePositionAfterTrade treats as opening
        // long. The external id is "SIM-", the product id, and the first 8 hex characters of a
        // hyphen-free GUID.
        cmd3.Parameters.AddWithValue("@ExtId", $"SIM-{order.ProductId}-{Guid.NewGuid().ToString("N")[..8]}");
        cmd3.Parameters.AddWithValue("@OrderId", order.Id);
        cmd3.Parameters.AddWithValue("@Symbol", order.Symbol);
        cmd3.Parameters.AddWithValue("@ProductId", order.ProductId);
        cmd3.Parameters.AddWithValue("@Side", order.Side == OrderSide.Buy ? "Buy" : "Sell");
        cmd3.Parameters.AddWithValue("@TradeTime", DateTime.UtcNow);
        cmd3.Parameters.AddWithValue("@Price", filledPrice);
        cmd3.Parameters.AddWithValue("@Qty", order.Volume);
        cmd3.Parameters.AddWithValue("@Comm", commission);
        // Slippage is recorded as the absolute gap between the fill and limit prices: a limit of
        // 3500 filled at 3501 records 1. Market orders record 0.
        cmd3.Parameters.AddWithValue("@Slip", order.Price > 0 ? Math.Abs(filledPrice - order.Price) : 0);
        cmd3.Parameters.AddWithValue("@PosSide", tradeDir);
        // A null strategy name is stored with a fixed fallback label.
        cmd3.Parameters.AddWithValue("@Strategy", order.StrategyName ?? "手动");
        cmd3.Parameters.AddWithValue("@TradeType", tradeDir);
        await cmd3.ExecuteNonQueryAsync();

        // Update position based on trade direction
        await UpdatePositionAfterTrade(order.ProductId, tradeDir, order.Volume, filledPrice, seed, conn);

        // Get current position for rules from DB
        var (posDir, posQty, posPrice) = await GetCurrentPositionAsync(conn, order.ProductId);

        // Direction reports the product's position after netting, read back from the positions
        // table, not the side of this order.
        return new OrderUpdateDto
        {
            OrderId = order.Id,
            Symbol = order.Symbol,
            ProductId = order.ProductId,
            Direction = posDir,
            Side = order.Side == OrderSide.Buy ? "Buy" : "Sell",
            Quantity = order.Volume,
            Price = filledPrice,
            Commission = commission,
            Status = "Filled",
            OccurredAt = DateTime.UtcNow,
            IsFilled = true
        };
    }

    // ============================================================
    // Helper: get current position from DB
    // ============================================================
    private static async Task<(string direction, int quantity, decimal price)> GetCurrentPositionAsync(
        NpgsqlConnection conn, string productId)
    {
        // Reads only the first row for the product and returns ("无", 0, 0) when none exists. The
        // code relies on there being one position row per product.
        await using var cmdz3 = new NpgsqlCommand(@"
            SELECT direction, quantity, price FROM positions 
            WHERE product_id = @ProductId", conn);
        cmdz3.Parameters.AddWithValue("@ProductId", productId);
        await using var reader = await cmdz3.ExecuteReaderAsync();

        if (await reader.ReadAsync())
        {
            var dir = reader["direction"]?.ToString() ?? "";
            var qty = reader["quantity"] != DBNull.Value ? Convert.ToInt32(reader["quantity"]) : 0;
            var posPrice = reader["price"] != DBNull.Value ? Convert.ToDecimal(reader["price"]) : 0m;
            return (dir, qty, posPrice);
        }

        return ("无", 0, 0m);
    }

    // ============================================================
    // Trade 执行 — 同品种多空轧差逻辑
    // 规则：
    //   开多 + 已持多 = 加仓（均价更新）
    //   开多 + 已持空 = 轧差：数量较大的一方剩余部分作为新持仓
    //   平多 + 已持多 = 减仓/清仓：释放资金/保证金
    //   平多 + 已持空 = 轧差：数量较大的一方剩余部分作为新持仓
    // ============================================================

    private static async Task UpdatePositionAfterTrade(
        string productId, string tradeDirection, int tradeVol, decimal price, int seed, NpgsqlConnection conn)
    {
        // 获取现有持仓
        await using var selCmd = new NpgsqlCommand(@"
            SELECT id, direction, quantity, price FROM positions 
            WHERE product_id = @ProductId", conn);
        // Loads the product's single position row, derives a new direction, quantity and average
        // price from the trade, then deletes, updates or inserts that row. "多", "空" and "无" are
        // the direction values stored in positions.
        selCmd.Parameters.AddWithValue("@ProductId", productId);
        await using var reader = await selCmd.ExecuteReaderAsync();

        string existingDir;
        int existingQty;
        decimal existingPrice;
        int posId = 0;

        if (await reader.ReadAsync())
        {
            posId = Convert.ToInt32(reader["id"]);
            existingDir = reader["direction"]?.ToString() ?? "无";
            existingQty = Convert.ToInt32(reader["quantity"]);
            existingPrice = Convert.ToDecimal(reader["price"]);
        }
        else
        {
            existingDir = "无";
            existingQty = 0;
            existingPrice = 0;
        }
        // Closed before the DELETE, UPDATE or INSERT below, which need the connection free of an
        // open reader.
        await reader.CloseAsync();

        int newQty;
        decimal newPrice;
        string newDir;

        // 开合方向映射：买=开仓(Buy)，卖=平仓(Sell)
        bool isOpenLong = tradeDirection == "chengjiao" || string.IsNullOrEmpty(tradeDirection);  // 开多/买入
        bool isCloseLong = tradeDirection == "shouling";     // 平多/卖出

        if (isOpenLong)
        {
            // With no holding, existingQty is 0 and this branch simply opens the trade quantity at
            // the trade price.
            if (existingDir == "多" || existingQty == 0)
            {
                // 开多 + 已持多 或 无单 → 加仓
                newQty = existingQty + tradeVol;
                // Weighted average cost: 2 lots at 3000 plus 3 at 3100 gives (6000 + 9300) / 5 =
                // 3060. When existingQty is 0 the trade price is used directly, which avoids the
                // weighted formula.
                newPrice = existingQty == 0 ? price : (existingPrice * existingQty + price * tradeVol) / newQty;
                newDir = "多";
            }
            else
            {
                // 开多 + 已持空 → 反向轧差
                int netQty = existingQty - tradeVol;
                // Netting against a short: 5 short minus 3 bought leaves 2 short at the old price.
                // 2 short minus 5 bought leaves 3 long at the trade price. Equal sizes close the
                // position.
                if (netQty > 0)
                {
                    // 还持有空头部分
                    newQty = netQty;
                    newPrice = existingPrice;  // 保持旧均价
                    newDir = "空";
                }
                else if (netQty < 0)
                {
                    // 变为多头
                    newQty = -netQty;
                    newPrice = price;
                    newDir = "多";
                }
                else
                {
                    // 完全平仓
                    newQty = 0;
                    newPrice = 0;
                    newDir = "无";
                }
            }
        }
        else if (isCloseLong)
        {
            if (existingDir == "多")
            {
                // 平多 + 已持多 → 减仓
                newQty = Math.Max(0, existingQty - tradeVol);
                // Reducing a long keeps its average cost, and the quantity is floored at 0 so
                // selling more than is held just closes it. An oversell never flips it short here.
                newPrice = newQty > 0 ? existingPrice : 0;
                newDir = newQty > 0 ? "多" : "无";
            }
            else
            {
                // 平多 + 已持空 → 反向轧差
                int netQty = existingQty - tradeVol;
                // This branch runs for any holding that is not "多", including no holding. With
                // existingQty 0, netQty is -tradeVol, giving a "多" position of tradeVol at the
                // trade price.
                if (netQty > 0)
                {
                    newQty = netQty;
                    newPrice = existingPrice;
                    newDir = "空";
                }
                else if (netQty < 0)
                {
                    newQty = -netQty;
                    newPrice = price;
                    newDir = "多";
                }
                else
                {
                    newQty = 0;
                    newPrice = 0;
                    newDir = "无";
                }
            }
        }
        else
        {
            // 开空/卖出（反向成交）
            if (existingDir == "空" || existingQty == 0)
            {
                // 开空 + 已持空 或 无单 → 加仓
                newQty = existingQty + tradeVol;
                // Mirrors the long case for shorts: adds to an existing short or opens one with a
                // weighted average price.
                newPrice = existingQty == 0 ? price : (existingPrice * existingQty + price * tradeVol) / newQty;
                newDir = "空";
            }
            else
            {
                // 开空 + 已持多 → 反向轧差
                int netQty = existingQty - tradeVol;
                // Netting against a long: the larger side's remainder becomes the position,
                // keeping the old price if the long survives and taking the trade price if it
                // flips short.
                if (netQty > 0)
                {
                    newQty = netQty;
                    newPrice = existingPrice;
                    newDir = "多";
                }
                else if (netQty < 0)
                {
                    newQty = -netQty;
                    newPrice = price;
                    newDir = "空";
                }
                else
                {
                    newQty = 0;
                    newPrice = 0;
                    newDir = "无";
                }
            }
        }

        // usage_power stays 0 when the position is flat. In that case the row is deleted or never
        // inserted, so the value is not stored.
        decimal usagePower = 0m;
        if (newQty > 0)
        {
            const decimal contractMultiplier = 15000m;
            // The margin ratio is chosen from this trade's price, not the new average: 0.0080 at
            // 20 or below, otherwise 0.0090.
            decimal marginRatio = (price <= 20 ? 0.0080m : 0.0090m);
            const decimal commissionRate = 0.00005m;
            // Example with newPrice 3000 and newQty 2: notional 3000 × 2 × 15000 = 90,000,000.
            // Margin is 810,000 and estimated commission is 4,500, so usage_power is 814,500.
            decimal estimatedCommission = commissionRate * newPrice * newQty * contractMultiplier;
            decimal margin = newPrice * newQty * contractMultiplier * marginRatio;
            usagePower = margin + estimatedCommission;
        }

        // An existing row is deleted when netting reaches zero and updated otherwise. Without an
        // existing row, an insert happens only for a non-zero result.
        if (posId > 0)
        {
            if (newQty == 0)
            {
                await using var cmdz4 = new NpgsqlCommand("DELETE FROM positions WHERE id = @Id", conn);
                cmdz4.Parameters.AddWithValue("@Id", posId);
                await cmdz4.ExecuteNonQueryAsync();
            }
            else
            {
                await using var cmdz5 = new NpgsqlCommand(@"UPDATE positions SET
                    direction = @Dir,
                    quantity = @Qty,
                    price = @Price,
                    usage_power = @UP
                    WHERE id = @Id", conn);
                cmdz5.Parameters.AddWithValue("@Dir", newDir);
                cmdz5.Parameters.AddWithValue("@Qty", newQty);
                cmdz5.Parameters.AddWithValue("@Price", newPrice);
                cmdz5.Parameters.AddWithValue("@UP", usagePower);
                cmdz5.Parameters.AddWithValue("@Id", posId);
                await cmdz5.ExecuteNonQueryAsync();
            }
        }
        else if (newQty > 0)
        {
            await using var cmdz6 = new NpgsqlCommand(@"INSERT INTO positions (product_id, direction, quantity, price, usage_power)
                VALUES (@ProductId,@Dir,@Qty,@Price,@UP)", conn);
            cmdz6.Parameters.AddWithValue("@ProductId", productId);
            cmdz6.Parameters.AddWithValue("@Dir", newDir);
            cmdz6.Parameters.AddWithValue("@Qty", newQty);
            cmdz6.Parameters.AddWithValue("@Price", newPrice);
            cmdz6.Parameters.AddWithValue("@UP", usagePower);
            await cmdz6.ExecuteNonQueryAsync();
        }
    }

    // ============================================================
    // Cancel order
    // ============================================================
    public async Task<OrderResult> CancelOrderAsync(int orderId)
    {
        await using var conn = await ConsolidatedDataService.GetOpenConnection();
        await InitTables(conn);

        // Unfreeze funds using the order's actual required amount
        const string cmt = @"UPDATE broker_orders SET status = 'Cancelled' WHERE id = @Id AND status = 'Pending' RETURNING commission, volume, price, fund_required";
        // The status guard makes the cancel conditional. A Filled, already Cancelled or unknown id
        // matches no row, so nothing is released, yet the method still reports Success.
        await using var cmd = new NpgsqlCommand(cmt, conn);
        cmd.Parameters.AddWithValue("@Id", orderId);
        await using var reader = await cmd.ExecuteReaderAsync();

        if (await reader.ReadAsync())
        {
            var unfreezeAmount = reader["fund_required"] != DBNull.Value ?
                Convert.ToDecimal(reader["fund_required"]) : 0m;
            // The reader is closed before UnfreezeFunds runs its UPDATE on this connection. The
            // amount released is the fund_required stored at submission.
            await reader.CloseAsync();
            await UnfreezeFunds(conn, unfreezeAmount);
        }

        return new OrderResult { Success = true, OrderId = orderId, Status = "Cancelled" };
    }

    // ============================================================
    // Query operations
    // ============================================================
    public async Task<List<OrderInfo>> GetPendingOrdersAsync()
    {
        // Unlike the write paths, the read queries here skip InitTables and assume the tables
        // already exist.
        const string cmt = "SELECT * FROM broker_orders WHERE status = 'Pending' ORDER BY create_time DESC";
        await using var conn = await ConsolidatedDataService.GetOpenConnection();
        await using var cmd = new NpgsqlCommand(cmt, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<OrderInfo>();
        while (await reader.ReadAsync())
            list.Add(MapOrderFromReader(reader));
        return list;
    }

    public async Task<List<OrderInfo>> GetOrdersAsync()
    {
        // Returns only the 100 most recent orders by create_time.
        const string cmt = "SELECT * FROM broker_orders ORDER BY create_time DESC LIMIT 100";
        await using var conn = await ConsolidatedDataService.GetOpenConnection();
        await using var cmd = new NpgsqlCommand(cmt, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<OrderInfo>();
        while (await reader.ReadAsync())
            list.Add(MapOrderFromReader(reader));
        return list;
    }

    public async Task<List<PositionDisplayDto>> GetPositionsAsync()
    {
        // The positions table is read without InitTables, since this class never creates it.
        const string cmt = "SELECT * FROM positions ORDER BY id DESC";
        await using var conn = await ConsolidatedDataService.GetOpenConnection();
        await using var cmd = new NpgsqlCommand(cmt, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<PositionDisplayDto>();
        while (await reader.ReadAsync())
        {
            list.Add(new PositionDisplayDto
            {
                ProductId = reader["product_id"]?.ToString() ?? "",
                Direction = reader["direction"] != DBNull.Value ? reader["direction"].ToString()! : null,
                Quantity = reader["quantity"] != DBNull.Value ? Convert.ToInt32(reader["quantity"]) : 0,
                CostPrice = reader["price"] != DBNull.Value ? Convert.ToDecimal(reader["price"]) : 0,
                UpdateTime = reader["usage_power"] != DBNull.Value ? (DateTime?)null : DateTime.UtcNow
            });
        }
        return list;
    }

    // ============================================================
    // Helpers
    // ============================================================
    private static OrderInfo MapOrderFromReader(NpgsqlDataReader reader)
    {
        // Shared by the fill loop and the query methods, and expects every broker_orders column
        // referenced here to be present in the row. Side maps to Buy only for the exact text "Buy"
        // and Type to Limit only for "Limit"; any other value becomes Sell and Market.
        return new OrderInfo
        {
            Id = Convert.ToInt32(reader["id"]),
            Symbol = reader["symbol"]?.ToString() ?? "",
            ProductId = reader["product_id"]?.ToString() ?? "",
            Side = reader["side"]?.ToString() == "Buy" ? OrderSide.Buy : OrderSide.Sell,
            Type = reader["type"]?.ToString() == "Limit" ? OrderType.Limit : OrderType.Market,
            Volume = Convert.ToInt32(reader["volume"]),
            Price = reader["price"] != DBNull.Value ? Convert.ToDecimal(reader["price"]) : 0,
            Status = reader["status"]?.ToString() ?? "Pending",
            FilledVolume = reader["filled_volume"] != DBNull.Value ? Convert.ToInt32(reader["filled_volume"]) : 0,
            FilledPrice = reader["filled_price"] != DBNull.Value ? Convert.ToDecimal(reader["filled_price"]) : 0,
            SlippageTicks = reader["slippage_ticks"] != DBNull.Value ? Convert.ToDecimal(reader["slippage_ticks"]) : 0,
            Commission = reader["commission"] != DBNull.Value ? Convert.ToDecimal(reader["commission"]) : 0,
            Direction = reader["direction"]?.ToString() ?? "",
            StrategyName = reader["strategy_name"]?.ToString() ?? ""
        };
    }

    private static async Task FreezeFunds(NpgsqlConnection conn, decimal amount)
    {
        // frozen grows by the amount on the newest account row. No upper bound is applied, since
        // SubmitOrderAsync checks Available beforehand.
        const string acctSql = "UPDATE broker_account SET frozen = frozen + @Amount, update_time = @Now WHERE account_id = (SELECT account_id FROM broker_account ORDER BY id DESC LIMIT 1)";
        await using var cmd = new NpgsqlCommand(acctSql, conn);
        cmd.Parameters.AddWithValue("@Amount", amount);
        cmd.Parameters.AddWithValue("@Now", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task UnfreezeFunds(NpgsqlConnection conn, decimal amount)
    {
        // GREATEST keeps frozen from going negative: releasing 8000 from 5000 leaves 0, not -3000.
        const string acctSql = "UPDATE broker_account SET frozen = GREATEST(frozen - @Amount, 0), update_time = @Now WHERE account_id = (SELECT account_id FROM broker_account ORDER BY id DESC LIMIT 1)";
        await using var cmd = new NpgsqlCommand(acctSql, conn);
        cmd.Parameters.AddWithValue("@Amount", amount);
        cmd.Parameters.AddWithValue("@Now", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A deterministic string hash: h = h × 31 + character code with wrapping arithmetic. "ab"
    /// gives 97, then 97 × 31 + 98 = 3105.
    /// </summary>
    private static int Hash(string seed)
    {
        unchecked
        {
            int h = 0;
            foreach (var c in seed)
                h = h * 31 + c;
            return Math.Abs(h);
        }
    }
}

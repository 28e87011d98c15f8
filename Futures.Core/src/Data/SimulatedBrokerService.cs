/*
 * Simulates a futures and options broker on PostgreSQL. It keeps one account row, records orders
 * in broker_orders, and moves money between balance, frozen and margin as orders are placed,
 * filled and closed. PlaceOrderAsync checks funds and risk, freezes an estimate for limit orders,
 * and passes market orders straight to SimulateFillAsync. RefreshAsync later matches pending limit
 * orders against market prices inside a transaction and opens a position for each fill.
 * PlaceStrategyOrdersAsync and SettleStrategyCloseAsync handle multi-leg option strategies as a
 * whole: they price every leg first, then write the orders or the settlement. Multiplier, margin
 * rate and fees come from a contract → product → default lookup chain, and most public methods
 * open their own connection and call EnsureTablesAsync before touching tables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Futures.Core.Helpers;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// SimNow 仿真经纪服务
/// 模拟下单、撮合、账户管理
/// 使用 PostgreSQL，支持持久化模拟账户/下单记录/持仓
/// </summary>
public partial class SimulatedBrokerService : IBrokerService
{
    /// <summary>
    /// Creates a new connection on each call; every method disposes the one it opened, so no
    /// connection is held between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Used only by RefreshAsync, to open a position after a limit fill has committed.
    /// </summary>
    private readonly ITradingPositionService _positionService;
    /// <summary>
    /// Supplies the CheckOrder gate in PlaceOrderAsync; strategy orders never pass through it.
    /// </summary>
    private readonly IRiskControlService _riskControlService;
    /// <summary>
    /// Product-level source of multiplier, margin rate and fee, second in each lookup chain.
    /// </summary>
    private readonly IProductParamService _productParamService;
    /// <summary>
    /// Contract-level source, tried first in each chain; it is the only dependency tested for null
    /// before use.
    /// </summary>
    private readonly IContractParamService _contractParamService;
    /// <summary>
    /// Per-product session check used by RefreshAsync, applied after the global trading-time check.
    /// </summary>
    private readonly IProductSessionService _sessionService;
    /// <summary>
    /// Loads strategies for settlement and records their placed and closed state and held fund.
    /// </summary>
    private readonly ISavedStrategyService _savedStrategyService;
    /// <summary>
    /// Static, so a single value is shared by every instance in the process.
    /// </summary>
    private static bool _tablesInitialized;

    // 期权策略自动化去重: productId → 上次执行的状态
    public ConcurrentDictionary<string, AutoExecutionState> AutoExecutionGuard { get; } = new();

    /// <summary>
    /// No argument is null-checked here; only the contract service is tested for null later, inside
    /// the contract-level lookups.
    /// </summary>
    public SimulatedBrokerService(
        ITradingPositionService positionService,
        IRiskControlService riskControlService,
        IDbConnectionFactory db,
        IProductParamService productParamService,
        IContractParamService contractParamService,
        IProductSessionService sessionService,
        ISavedStrategyService savedStrategyService
    )
    {
        _positionService = positionService;
        _riskControlService = riskControlService;
        _db = db;
        _productParamService = productParamService;
        _contractParamService = contractParamService;
        _sessionService = sessionService;
        _savedStrategyService = savedStrategyService;
    }

    // ==================== 账户 ====================

    public async Task<BrokerAccount> GetAccountAsync()
    {
        // Each call opens a fresh connection, so callers that already hold one
        // (PlaceStrategyOrdersAsync, RefreshAsync) briefly use two.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // Only the first row returned is used; the service works with a single account.
        const string sql = @"SELECT id, account_id, account_name, balance, frozen, margin, total_pnl, total_commission, status FROM broker_account LIMIT 1";

        await using var cmd = new NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            // total_commission is the only column read with a NULL check; a NULL becomes 0.
            return new BrokerAccount
            {
                Id = reader.GetInt64(0),
                AccountId = reader.GetString(1),
                AccountName = reader.GetString(2),
                Balance = reader.GetDecimal(3),
                Frozen = reader.GetDecimal(4),
                Margin = reader.GetDecimal(5),
                TotalPnL = reader.GetDecimal(6),
                TotalCommission = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7),
                Status = reader.GetString(8)
            };
        }

        // 尚未初始化时自动创建默认仿真账户（SimNow: 500 万 CNY）
        await reader.CloseAsync();
        // Seeds the account the first time the table is empty: balance 5,000,000, nothing frozen
        // or in margin. total_commission is left out of both the insert and the returned object.
        const string insertSql = @"
            INSERT INTO broker_account (account_id, account_name, balance, frozen, margin, total_pnl, status)
            VALUES ('SimNow-001', '仿真账户', 5000000, 0, 0, 0, 'connected')
            RETURNING id";
        await using var insertCmd = new NpgsqlCommand(insertSql, conn);
        // RETURNING id makes ExecuteScalarAsync yield the new key, which the returned object
        // reuses.
        var newId = (long)(await insertCmd.ExecuteScalarAsync())!;
        return new BrokerAccount { Id = newId, AccountId = "SimNow-001", AccountName = "仿真账户", Balance = 5_000_000m, Frozen = 0m, Margin = 0m, TotalPnL = 0m, Status = "connected" };
    }

    // ==================== 下单 ====================

    public async Task<BrokerOrder> PlaceOrderAsync(
        string symbol,
        string productId,
        BrokerOrderSide side,
        BrokerOrderType type,
        int volume,
        decimal? price,
        string direction,
        string strategyName,
        string entryDescription = "",
        decimal? slippageTicks = null,
        string takeProfitRule = "",
        string stopLossRule = "")
    {
        // The account is read before any write, so the funds check and the risk check below use
        // the same snapshot.
        var account = await GetAccountAsync();
        // A null price counts as 0. A market order sent without a price therefore estimates zero
        // margin and passes the funds check; its funding happens at fill time.
        var orderValue = (price ?? 0) * volume * await GetMultiplierAsync(symbol, productId);

        // 按合约级保证金比例（缺省回退品种级→硬编码12%）
        var marginRate = await GetMarginRateAsync(symbol, productId);
        // The rate comes from the contract chain, so a contract-level rate overrides the product
        // rate.
        var estimatedMargin = orderValue * marginRate;
        // For example, price 3500 × multiplier 10 × 2 lots × 0.12 = 8400 required against Available.
        if (account.Available < estimatedMargin)
        {
            // Both rejections throw before a connection is opened, so nothing is frozen or
            // inserted for a refused order.
            throw new InvalidOperationException($"可用资金不足: 需保证金 {estimatedMargin:N2}, 可用 {account.Available:N2}");
        }

        // Basic risk check
        var riskResult = _riskControlService.CheckOrder(symbol, volume, account.Available);
        if (!riskResult.Passed)
        {
            throw new InvalidOperationException($"风控审批未通过: {riskResult.BlockReason}");
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // A limit order freezes its estimate at once (out of the balance); its cancel or fill
        // releases what the row records. Market orders are funded by SimulateFillAsync.
        var frozenMargin = type == BrokerOrderType.Market ? 0m : estimatedMargin;
        // The freeze is applied with a zero margin delta, and it runs before the order row that
        // records it is inserted.
        if (frozenMargin > 0)
            await UpdateAccountMarginAsync(conn, account.Id, 0m, frozenMargin);

        // The order starts Pending with filled_volume and filled_price at 0. frozen_margin stores
        // the amount frozen above, so a later fill releases exactly that share.
        const string sql = @"
            INSERT INTO broker_orders (symbol, product_id, side, type, volume, filled_volume, price, filled_price, status, direction, strategy_name, commission, frozen_margin, entry_description, slippage_ticks, take_profit_rule, stop_loss_rule)
            VALUES (@sym, @pid, @side, @type, @vol, 0, @price, 0, @status, @dir, @sname, 0, @fm, @edesc, @slip, @tprule, @slrule)
            RETURNING id";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@sym", symbol);
        cmd.Parameters.AddWithValue("@pid", productId);
        cmd.Parameters.AddWithValue("@side", side.ToString());
        cmd.Parameters.AddWithValue("@type", type.ToString());
        cmd.Parameters.AddWithValue("@vol", volume);
        // A missing price or slippage is stored as SQL NULL, not as 0.
        cmd.Parameters.AddWithValue("@price", (object?)price ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status", BrokerOrderStatus.Pending.ToString());
        cmd.Parameters.AddWithValue("@dir", direction);
        cmd.Parameters.AddWithValue("@sname", strategyName);
        cmd.Parameters.AddWithValue("@edesc", entryDescription);
        cmd.Parameters.AddWithValue("@slip", (object?)slippageTicks ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tprule", takeProfitRule);
        cmd.Parameters.AddWithValue("@slrule", stopLossRule);
        cmd.Parameters.AddWithValue("@fm", frozenMargin);

        // The key returned here identifies the in-memory order handed to SimulateFillAsync.
        var id = (long)(await cmd.ExecuteScalarAsync())!;

        // CreateTime is set locally in UTC rather than read back from the row.
        var order = new BrokerOrder
        {
            Id = id,
            Symbol = symbol,
            ProductId = productId,
            Side = side,
            Type = type,
            Volume = volume,
            FilledVolume = 0,
            Price = price,
            FilledPrice = 0,
            Status = BrokerOrderStatus.Pending,
            Direction = direction,
            StrategyName = strategyName,
            CreateTime = DateTime.UtcNow,
            FrozenMargin = frozenMargin,
            EntryDescription = entryDescription,
            SlippageTicks = slippageTicks,
            TakeProfitRule = takeProfitRule,
            StopLossRule = stopLossRule,
        };

        // Immediately simulate fill for market orders
        if (type == BrokerOrderType.Market)
        {
            // The fill is given the account snapshot read at the start of this method.
            await SimulateFillAsync(order, account);
        }

        return order;
    }

    /// <summary>
    /// 一键化：将策略全部腿同时下单（每腿 Symbol 为完整合约，按 Buy/Sell 方向以当前行情价成交）。
    /// 先行预估全部腿所需资金，一次性检查账户可用额，全部通过后才逐腿下单并占用资金。
    /// 成功后自动将 SavedStrategy 标记为已下单，实现与 UI 状态同步。
    /// </summary>
    public async Task<StrategyOrderResult> PlaceStrategyOrdersAsync(SavedStrategy strategy)
    {
        // Rejections here are returned in the result rather than thrown, unlike PlaceOrderAsync.
        var result = new StrategyOrderResult { StrategyId = strategy.Id };

        if (strategy.Legs.Count == 0)
        {
            result.Success   = false;
            result.RejectReason = "策略无腿，无法下单";
            return result;
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // ── 预估: 逐腿获取行情，累加总资金 ──
        var account      = await GetAccountAsync();
        // Index options use a fixed 12% rate below, which replaces whatever the contract chain
        // returned.
        var isIndex      = OptionMarginCalculator.IsIndexOption(strategy.ProductId);
        // When positive, the underlying price is the long-fund base for every leg; otherwise each
        // leg uses its own price.
        var underlying   = strategy.UnderlyingPrice;
        // 预估阶段计算的资金计划（leg, price, plannedMargin），下单时直接复用
        var legPlans     = new List<(SavedStrategyLeg leg, decimal price, decimal plannedMargin)>();
        decimal totalMargin = 0m;

        foreach (var leg in strategy.Legs)
        {
            // A leg with no symbol, or with neither a positive market price nor a positive entry
            // price, is dropped from the plan and never ordered.
            if (string.IsNullOrEmpty(leg.Symbol)) continue;

            var mktPrice = await GetMarketPriceAsync(conn, leg.Symbol);
            // A positive market price wins, otherwise the saved entry price is used. Example:
            // market null and EntryPrice 12.5 gives 12.5; if both are zero the leg is skipped.
            var price = mktPrice is > 0 ? (decimal)mktPrice : (decimal)leg.EntryPrice;
            if (price <= 0) continue;

            // 读取合约乘数（优先用腿上保存的乘数）
            decimal mul = leg.Multiplier > 1
                ? (decimal)leg.Multiplier
                : await GetMultiplierAsync(leg.Symbol, strategy.ProductId);

            // 走合约级优先链保证金比例（缺省回退品种级 → 12%）
            decimal marginRate = await GetMarginRateAsync(leg.Symbol, strategy.ProductId);
            // The index override applies after the lookup, so the looked-up rate is discarded for
            // index products.
            if (isIndex)
            {
                marginRate = 0.12m;
            }

            var longFund = underlying > 0 ? underlying : price;
            // The per-unit fund depends on direction, option type, price, long-fund base, strike,
            // multiplier and rate, then scales by quantity. Example: 1,200 per unit with Quantity
            // 3 plans 3,600 for this leg.
            var legMargin = OptionMarginCalculator.LegFundPerUnit(
                leg.Direction, leg.OptionType, price, longFund, leg.StrikePrice, mul, marginRate, isIndex)
                * leg.Quantity;
            totalMargin += legMargin;

            legPlans.Add((leg, price, legMargin));
        }

        // If no leg is usable or the total is zero, the whole strategy is rejected before any
        // order is written.
        if (legPlans.Count == 0 || totalMargin <= 0)
        {
            result.Success   = false;
            result.RejectReason = "所有腿均无有效行情/资金，无法下单";
            return result;
        }

        // The check is made on the summed margin, so a shortfall on the total rejects every leg,
        // not just the later ones.
        if (account.Available < totalMargin)
        {
            result.Success   = false;
            result.RejectReason = $"可用资金不足: 需占用 {totalMargin:N2}, 可用 {account.Available:N2}";
            return result;
        }

        // ── 全腿预配资成功 → 逐腿下单 ──
        foreach (var (leg, price, plannedMargin) in legPlans)
        {
            // Each leg is written directly as Filled at full quantity and at the leg price, with the
            // margin planned above, without going through PlaceOrderAsync or its risk check.
            await InsertOrderAsync(conn,
                symbol:        leg.Symbol!,
                productId:     strategy.ProductId,
                side:          leg.Direction == "SELL" ? BrokerOrderSide.SELL : BrokerOrderSide.BUY,
                type:          BrokerOrderType.Market,
                volume:        leg.Quantity,
                filledVolume:  leg.Quantity,
                price:         (decimal?)price,
                direction:     leg.Direction == "SELL" ? "看空" : "看多",
                strategyName:  strategy.Name,
                status:        BrokerOrderStatus.Filled,
                slippageTicks: 0m,
                fundRequired:  plannedMargin      // 用预估阶段算的资金，不二次算 intrinsic
            );
        }

        // ── 账户占用总资金 ──
        await UpdateAccountMarginAsync(conn, account.Id, totalMargin, 0m);

        // 标记策略为已下单，锁住 HeldFund 防漂移
        if (strategy.Id > 0)
        {
            // Only a strategy with a positive Id is marked placed. An unsaved strategy still gets
            // its orders and account margin, but no held fund is recorded for it.
            await _savedStrategyService.MarkPlacedAsync(strategy.Id, totalMargin);
        }

        // TotalFundRequired is set only on the success path.
        result.TotalFundRequired = totalMargin;
        result.Success              = true;
        return result;
    }

    /// <summary>
    /// 平仓结算：逐腿按最坏可成交对手价计算已实现盈亏，并释放冻结资金。
    /// 多头(BUY) 卖出价 = price − tickSize；空头(SELL) 买入价 = price + tickSize。
    /// 释放额 = strategy.HeldFund（首次下单时已冻结）；若按当前行情重算的资金更高，则按重算值释放。
    /// 浮亏再大余额最多归零，不会被扣成负数。
    /// </summary>
    public async Task<StrategyCloseResult> SettleStrategyCloseAsync(int strategyId, string reason)
    {
        // A null reason is recorded as "manual", both in the result and in the close calls below.
        var result = new StrategyCloseResult { StrategyId = strategyId, Reason = reason ?? "manual" };
        var strategy = await _savedStrategyService.GetByIdAsync(strategyId);
        // A missing strategy returns with this reason and changes nothing else.
        if (strategy == null)
        {
            result.Reason = "策略不存在";
            return result;
        }
        result.StrategyName = strategy.Name;

        // 未实际下单的策略无资金可结算，仅更新状态
        if (!strategy.IsPlaced || strategy.Legs.Count == 0)
        {
            // A strategy that was never placed, or has no legs, is closed without touching the
            // account; RealizedPnL keeps its default.
            await _savedStrategyService.CloseStrategyAsync(strategyId, reason ?? "manual");
            return result;
        }

        // The account is read before this method opens its own connection, through
        // GetAccountAsync's separate one.
        var account = await GetAccountAsync();
        var accountId = account.Id;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // ── 1. 逐腿算已实现盈亏（多头/空头对手价滑点） ──
        decimal realized = 0m;
        foreach (var leg in strategy.Legs)
        {
            // Unlike placement, there is no fallback to EntryPrice: a leg without a positive
            // market price adds nothing to realized PnL.
            if (string.IsNullOrEmpty(leg.Symbol)) continue;
            var mkt = await GetMarketPriceAsync(conn, leg.Symbol);
            decimal price = 0m;
            if (mkt is > 0) price = (decimal)mkt;
            if (price <= 0) continue;

            decimal mul = leg.Multiplier > 1 ? (decimal)leg.Multiplier
                : await GetMultiplierAsync(leg.Symbol, strategy.ProductId);
            // Tick size is looked up by product in TickSizes and defaults to 1.
            var tickSize = TickSizes.GetValueOrDefault(strategy.ProductId, 1m);
            // Closing a long sells one tick below market; closing a short buys one tick above. If
            // that price is 0 or below, the raw market price is used instead.
            var closePrice = leg.Direction == "BUY" ? price - tickSize : price + tickSize;
            if (closePrice <= 0) closePrice = price;
            // Example with multiplier 10 and quantity 2. A BUY leg with entry 100 and market 110
            // closes at 109: (109 − 100) × 10 × 2 = 180. A SELL leg with entry 50 and market 40
            // closes at 41: (41 − 50) × 10 × 2 × −1 = 180.
            realized += (closePrice - (decimal)leg.EntryPrice) * mul * leg.Quantity
                * (leg.Direction == "SELL" ? -1m : 1m);
        }
        result.RealizedPnL = realized;

        // ── 1b. 校准 HeldFund：若按当前行情重算资金 > HeldFund（行情漂移致冻结不足），
        //       按重算值足额释放。
        decimal releasedFund = strategy.HeldFund;
        // The recomputation reuses the placement formula at current prices. Any exception leaves
        // HeldFund as the amount released.
        try
        {
            var isIndexI = OptionMarginCalculator.IsIndexOption(strategy.ProductId);
            decimal recomputed = 0m;
            foreach (var leg in strategy.Legs)
            {
                if (string.IsNullOrEmpty(leg.Symbol)) continue;
                var mkt = await GetMarketPriceAsync(conn, leg.Symbol);
                // A leg without a positive market price contributes nothing to the recomputed
                // total.
                if (mkt is not > 0) continue;
                decimal mul = leg.Multiplier > 1 ? (decimal)leg.Multiplier
                    : await GetMultiplierAsync(leg.Symbol, strategy.ProductId);
                decimal mr = await GetMarginRateAsync(leg.Symbol, strategy.ProductId);
                // Same fixed 12% index override as at placement.
                if (isIndexI) mr = 0.12m;
                var perUnit = OptionMarginCalculator.LegFundPerUnit(
                    leg.Direction, leg.OptionType, mkt.Value,
                    strategy.UnderlyingPrice > 0 ? strategy.UnderlyingPrice : mkt.Value,
                    leg.StrikePrice, mul, mr, isIndexI);
                recomputed += perUnit * leg.Quantity;
            }
            // The release can only go up. A recomputed total below HeldFund is ignored, and
            // result.ReleasedFund is set only in this branch. Example: HeldFund 10,000 and
            // recomputed 11,500 release 11,500, a difference of 1,500.
            if (recomputed > releasedFund)
            {
                var diff = recomputed - releasedFund;
                releasedFund = recomputed;
                result.ReleasedFund = releasedFund;
                _logger.LogInformation("期权策略#{id} HeldFund 校准: 原 {old:N2} → {new:N2}（补释放 {d:N2}）",
                    strategyId, strategy.HeldFund, recomputed, diff);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "期权策略#{id} HeldFund 重算失败，按原冻结额释放", strategyId);
        }

        // ── 2. 账户结算：balance = balance + released + realized; margin = margin − released ──
        const string accountSql = @"
            UPDATE broker_account SET
                balance = GREATEST(balance + @released + @realized, 0),
                margin = GREATEST(margin - @released, 0),
                total_pnl = total_pnl + @realized,
                update_time = CURRENT_TIMESTAMP
            WHERE id = @aid";
        // Released fund and realized PnL both go back into balance in one statement. GREATEST
        // keeps balance and margin at zero or above, while total_pnl takes the full realized
        // amount. Example: balance 20,000, released 5,000, realized −30,000 leaves balance at 0.
        await using var marginCmd = new NpgsqlCommand(accountSql, conn);
        marginCmd.Parameters.AddWithValue("@released", releasedFund);
        marginCmd.Parameters.AddWithValue("@realized", realized);
        marginCmd.Parameters.AddWithValue("@aid", accountId);
        await marginCmd.ExecuteNonQueryAsync();

        // ── 3. 标记平仓并记录已实现盈亏 ──
        await _savedStrategyService.CloseWithRealizedAsync(strategyId, reason ?? "manual", realized);

        // The account update and the strategy close are separate calls, not one transaction.
        return result;
    }

    /// <summary>
    /// Rows come back newest first by create_time, capped at limit; a null status returns orders of
    /// every status.
    /// </summary>
    public async Task<List<BrokerOrder>> GetOrdersAsync(BrokerOrderStatus? status = null, int limit = 100)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        var sql = status.HasValue
            ? "SELECT * FROM broker_orders WHERE status = @s ORDER BY create_time DESC LIMIT @lim"
            : "SELECT * FROM broker_orders ORDER BY create_time DESC LIMIT @lim";

        await using var cmd = new NpgsqlCommand(sql, conn);
        // Status is compared as the enum name, matching how PlaceOrderAsync stores it.
        if (status.HasValue) cmd.Parameters.AddWithValue("@s", status.Value.ToString());
        cmd.Parameters.AddWithValue("@lim", limit);

        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<BrokerOrder>();
        while (await reader.ReadAsync())
        {
            list.Add(ReadOrder(reader));
        }
        return list;
    }

    public async Task<List<BrokerOrder>> GetActiveOrdersAsync()
    {
        // Active means Pending only.
        return await GetOrdersAsync(BrokerOrderStatus.Pending);
    }

    /// <summary>刷新未完成订单：用最新行情检查限价单是否可撮合成交</summary>
    public async Task<int> RefreshAsync()
    {
        // 非交易时段静默跳过成交撮合
        if (!TradingTimeHelper.IsTradingTime(DateTime.Now))
            return 0;

        // Counts committed fills only; an order skipped for any reason is not counted.
        int matched = 0;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // This snapshot supplies only the account id for each fill; the frozen amount itself is
        // re-read under lock for every order.
        var account = await GetAccountAsync();
        var orders = await GetPendingOrdersAsync(conn);

        foreach (var order in orders)
        {
            // ── AUTO 自动化挂单 ──
            // 信号时机为 等/慎，或订单方向≠信号方向时跳过撮合
            AutoExecutionState? guard = null;
            // An order counts as automated only if its name contains "·AUTO" and the guard has an
            // entry for its product. A "·AUTO" order with no entry is matched like any other
            // order.
            var isAutoOrder = order.StrategyName.Contains("·AUTO")
                && AutoExecutionGuard.TryGetValue(order.ProductId, out guard);
            if (isAutoOrder)
            {
                var dirOk = guard!.Direction == order.Direction;
                // Timing "等" or "慎", or a direction differing from the guard's, leaves the order
                // pending.
                var notSkipped = guard.Timing is not ("等" or "慎");
                if (!(dirOk && notSkipped))
                    continue;
            }

            // 该品种非交易时段跳过
            if (!await _sessionService.IsTradingTimeAsync(DateTime.Now, order.ProductId))
                continue;

            var currentPrice = await GetMarketPriceAsync(conn, order.Symbol);
            // With no market price, the order stays pending until a later refresh.
            if (currentPrice == null) continue;

            // ── 限价单可撮合成交 ──
            // 买单：最新价 ≤ 限价；卖单：最新价 ≥ 限价 即成交
            if (order.Price is { } limitPrice)
            {
                // Orders without a limit price never match here. Example: a BUY limit at 3,500
                // with the market at 3,490 crosses and fills at 3,490; with the market at 3,510 it
                // keeps waiting.
                var crossing = false;
                if (order.Side == BrokerOrderSide.BUY && currentPrice <= limitPrice) crossing = true;
                if (order.Side == BrokerOrderSide.SELL && currentPrice >= limitPrice) crossing = true;

                if (crossing)
                {
                    // 成交价：买单取较低价、卖单取较高价
                    var fillPrice = order.Side == BrokerOrderSide.BUY
                        ? Math.Min(order.Price!.Value, currentPrice.Value)
                        : Math.Max(order.Price!.Value, currentPrice.Value);
                    // These are the remaining lots. The UPDATE below marks the order fully filled
                    // either way.
                    var unfilled = order.Volume - order.FilledVolume;

                    // The order fill, the account move, the commission deduction and the
                    // commission record share one transaction; the position is opened only after
                    // commit.
                    await using var tx = await conn.BeginTransactionAsync();
                    try
                    {
                        const string fillUpdate = @"
                        UPDATE broker_orders
                        SET status = 'Filled', filled_volume = volume,
                            filled_price = @fp, fill_time = CURRENT_TIMESTAMP,
                            update_time = CURRENT_TIMESTAMP
                        WHERE id = @id";

                        await using var fillCmd = new NpgsqlCommand(fillUpdate, conn, tx);
                        fillCmd.Parameters.AddWithValue("@fp", fillPrice);
                        fillCmd.Parameters.AddWithValue("@id", order.Id);
                        await fillCmd.ExecuteNonQueryAsync();

                        // 释放冻结保证金 → 记入占用保证金
                        var multiplier = await GetMultiplierAsync(order.Symbol, order.ProductId);
                        var marginRate = await GetMarginRateAsync(order.Symbol, order.ProductId);
                        // 成交价兜底：优先 fillPrice；fillPrice 不为正时退化到挂单价 order.Price，
                        // 挂单价缺失时取 1000。
                        var marginPrice = fillPrice > 0 ? fillPrice : (order.Price ?? 1000m);
                        // Margin is charged at the fill price for the remaining lots, e.g. 3,490 ×
                        // 10 × 0.12 × 2 = 8,376.
                        var marginAtFill = marginPrice * multiplier * marginRate * unfilled;

                        // 按开仓费率计算手续费
                        var feeConfig = await GetFeeConfigAsync(order.Symbol, order.ProductId);
                        // The fee uses fillPrice itself, not the fallback marginPrice.
                        var openFee = await ComputeFeeAsync(feeConfig, fillPrice, multiplier, unfilled);

                        // 按比例算出本笔订单应释放的冻结保证金
                        var orderFrozen = order.Volume > 0
                            ? order.FrozenMargin * unfilled / order.Volume
                            : 0m;
                        // The frozen share is prorated over the remaining lots: FrozenMargin
                        // 8,400, Volume 2, FilledVolume 0 releases 8,400, and a zero-volume order
                        // releases nothing. FOR UPDATE locks the account row until commit, so the
                        // read and the update below see the same frozen value.
                        const string frozenSql = "SELECT frozen FROM broker_account WHERE id = @aid FOR UPDATE";
                        await using var frozenCmd = new NpgsqlCommand(frozenSql, conn, tx);
                        frozenCmd.Parameters.AddWithValue("@aid", account.Id);
                        var oldFrozen = await frozenCmd.ExecuteScalarAsync() is decimal fz ? fz : 0m;
                        // The three deltas come from the old frozen total, this order's frozen
                        // share and the margin at fill. The SQL applies them with a floor of zero
                        // on frozen and balance, but no floor on margin.
                        var (dFrozen, dMargin, dBalance) = BrokerMarginAccounting
                            .MoveFrozenToMarginExact(oldFrozen, orderFrozen, marginAtFill);

                        const string marginSql = @"
                        UPDATE broker_account
                        SET frozen = GREATEST(frozen + @fd, 0),
                            margin = margin + @md,
                            balance = GREATEST(balance + @bd, 0),
                            update_time = CURRENT_TIMESTAMP
                        WHERE id = @aid";

                        await using var marginCmd = new NpgsqlCommand(marginSql, conn, tx);
                        marginCmd.Parameters.AddWithValue("@fd", dFrozen);
                        marginCmd.Parameters.AddWithValue("@md", dMargin);
                        marginCmd.Parameters.AddWithValue("@bd", dBalance);
                        marginCmd.Parameters.AddWithValue("@aid", account.Id);
                        await marginCmd.ExecuteNonQueryAsync();

                        // 扣除手续费，并记入订单流水
                        if (openFee > 0)
                            await DeductCommissionAsync(conn, account.Id, openFee, tx);

                        // Commission is written to the order even when it is zero, replacing the 0
                        // set at insert.
                        const string commUpdate = @"
                        UPDATE broker_orders SET commission = @comm, update_time = CURRENT_TIMESTAMP
                        WHERE id = @id";
                        await using var commCmd = new NpgsqlCommand(commUpdate, conn, tx);
                        commCmd.Parameters.AddWithValue("@comm", openFee);
                        commCmd.Parameters.AddWithValue("@id", order.Id);
                        await commCmd.ExecuteNonQueryAsync();

                        await tx.CommitAsync();

                        // 限价单成交后创建持仓
                        try
                        {
                            // Position creation runs outside the transaction. If it throws, the
                            // fill and the account changes stay committed, and the error only goes
                            // to Trace.
                            var openPlan = new StrategyExecutionPlan
                            {
                                EntryDescription = "",
                                StopLossRule = order.StopLossRule,
                                TakeProfitRule = order.TakeProfitRule
                            };
                            await _positionService.OpenPositionAsync(
                                order.ProductId, order.ProductId, order.Symbol,
                                order.Direction, fillPrice, unfilled,
                                order.StrategyName, 0, "",
                                openPlan,
                                "BUY", 0m,
                                multiplier,
                                marginRate,
                                openFee);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"[SimulatedBroker] Position creation on limit fill failed: {ex.Message}");
                        }

                        // Counted even when position creation failed.
                        matched++;
                    }
                    catch
                    {
                        // Any failure inside the transaction undoes this order's writes and
                        // rethrows, which ends the refresh for the remaining orders.
                        await tx.RollbackAsync();
                        throw;
                    }
                }
            }
        }

        return matched;
    }

    public async Task<BrokerOrder> ClosePositionAsync(TradingPosition position)
    {
        // 平仓走仿真平仓：平掉该持仓、释放保证金并结算盈亏与手续费（见 SimulateCloseAsync）
        return await SimulateCloseAsync(position);
    }

    // ==================== 内部方法 ====================

    // 品种级合约乘数：优先读品种参数；缺省回退 FuturesStrategyService.GetContractMultiplier。
    private async Task<int> GetMultiplierAsync(string productId)
    {
        // A null, zero or negative product value, or an exception, falls through to the static
        // multiplier from FuturesStrategyService.
        try
        {
            var m = await _productParamService.GetMultiplierAsync(productId);
            if (m.HasValue && m.Value > 0) return m.Value;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取 {product} 合约乘数失败: {msg}", productId, ex.Message);
        }

        return FuturesStrategyService.GetContractMultiplier(productId);
    }

    private async Task<decimal> GetMarginRateAsync(string productId)
    {
        // 优先读品种参数；缺省按 12% 保证金算。
        try
        {
            // A product rate of 0 or less counts as missing, the same as no product row.
            var p = await _productParamService.GetByProductIdAsync(productId);
            if (p != null && p.MarginRate > 0) return p.MarginRate;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取 {product} 保证金比例失败: {msg}", productId, ex.Message);
        }

        return 0.12m;
    }

    // ==================== 合约级优先链取值（contract → product → default） ====================
    // 合约级读取失败则回退品种级；品种级亦缺才退硬编码默认值。
    private async Task<int> GetMultiplierAsync(string symbol, string productId)
    {
        // Whatever the contract service returns is used as is; only an exception moves the lookup
        // down to product level.
        if (_contractParamService != null)
        {
            try { return await _contractParamService.GetMultiplierAsync(symbol); }
            catch (Exception ex) { _logger.LogWarning(ex, "合约级乘数读取失败 {s}: {m}", symbol, ex.Message); }
        }

        return await GetMultiplierAsync(productId);
    }

    private async Task<decimal> GetMarginRateAsync(string symbol, string productId)
    {
        // As with the multiplier, a returned contract rate is not range-checked here.
        if (_contractParamService != null)
        {
            try { return await _contractParamService.GetMarginRateAsync(symbol); }
            catch (Exception ex) { _logger.LogWarning(ex, "合约级保证金读取失败 {s}: {m}", symbol, ex.Message); }
        }

        return await GetMarginRateAsync(productId);
    }

    // 手续费配置：合约级 → 品种级 → 默认配置。
    private async Task<FeeConfig> GetFeeConfigAsync(string symbol, string productId)
    {
        if (_contractParamService != null)
        {
            try { return await _contractParamService.GetFeeAsync(symbol); }
            catch (Exception ex) { _logger.LogWarning(ex, "合约级手续费读取失败 {s}: {m}", symbol, ex.Message); }
        }

        // A null product fee config also falls through to a default FeeConfig.
        try
        {
            var fee = await _productParamService.GetFeeAsync(productId);
            if (fee != null) return fee;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取 {product} 手续费失败: {msg}", productId, ex.Message);
        }

        return new FeeConfig();
    }
}

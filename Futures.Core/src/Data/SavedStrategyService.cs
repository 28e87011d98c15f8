/*
 * Stores saved option strategies and their ordered legs in PostgreSQL through Dapper, mapping flat
 * rows to SavedStrategy models whose take-profit and stop-loss specs are rebuilt from tp_/sl_
 * columns. Most reads go through QueryStrategiesAsync, which loads the matching strategies and
 * then fetches all their legs in one second query grouped by strategy id. SaveAsync updates or
 * inserts the header and rewrites the legs inside one transaction. RefreshPricesAsync takes leg
 * and underlying prices from the realtime cache, recomputes PnL, evaluates the structured rules on
 * a snapshot and writes the figures back. Each public method opens and disposes its own
 * connection.
 */
using Dapper;
using Futures.Core.Helpers;
using Futures.Core.Models;
using Futures.Core.Services;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 已保存期权策略（saved_strategies + saved_strategy_legs）：保存/读取、状态流转、开仓标记、
/// 平仓结算记录，以及按最新行情刷新盈亏与结构化止盈止损触发。
/// </summary>
public class SavedStrategyService : ISavedStrategyService
{
    private readonly IDbConnectionFactory _db;
    private readonly IRealtimePriceCache _priceCache;

    public SavedStrategyService(IDbConnectionFactory db, IRealtimePriceCache priceCache)
    {
        _db = db;
        _priceCache = priceCache;
    }

    /// <summary>
    /// Every strategy read shares this column list. The aliases match StrategyRow property names so
    /// Dapper maps by name, and updated_at is selected twice to fill both UpdateTime and UpdatedAt.
    /// </summary>
    private const string StrategyColumns = @"
        id, name, exchange_id AS ExchangeId, product_id AS ProductId, product_name AS ProductName,
        contract_month AS ContractMonth, status, direction, volume, multiplier, entry_price AS EntryPrice,
        current_price AS CurrentPrice, pnl_absolute AS PnLAbsolute, pnl_percent AS PnLPercent,
        underlying_price AS UnderlyingPrice, capital_direction AS CapitalDirection, margin_rate AS MarginRate,
        entry_description AS EntryDescription, monetized_greek AS MonetizedGreek, exit_condition AS ExitCondition,
        take_profit_rule AS TakeProfitRule, stop_loss_rule AS StopLossRule,
        is_take_profit_triggered AS IsTakeProfitTriggered, is_stop_loss_triggered AS IsStopLossTriggered,
        stop_trigger_reason AS StopTriggerReason, close_reason AS CloseReason,
        tp_condition AS TpCondition, tp_operator AS TpOperator, tp_threshold AS TpThreshold,
        tp_trailing_activation AS TpTrailingActivation, tp_trailing_distance AS TpTrailingDistance,
        sl_condition AS SlCondition, sl_operator AS SlOperator, sl_threshold AS SlThreshold,
        sl_trailing_activation AS SlTrailingActivation, sl_trailing_distance AS SlTrailingDistance,
        held_fund AS HeldFund, realized_pnl AS RealizedPnL, is_placed AS IsPlaced,
        entry_time AS EntryTime, updated_at AS UpdateTime, close_time AS CloseTime,
        created_at AS CreatedAt, updated_at AS UpdatedAt";

    /// <summary>saved_strategies 行（结构化规则拆成 tp_/sl_ 平铺列）</summary>
    private sealed class StrategyRow
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? ExchangeId { get; set; }
        public string? ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? ContractMonth { get; set; }
        public string? Status { get; set; }
        public string? Direction { get; set; }
        public int Volume { get; set; }
        public decimal Multiplier { get; set; }
        public decimal EntryPrice { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal PnLAbsolute { get; set; }
        public decimal PnLPercent { get; set; }
        public decimal UnderlyingPrice { get; set; }
        public string? CapitalDirection { get; set; }
        public decimal MarginRate { get; set; }
        public string? EntryDescription { get; set; }
        public string? MonetizedGreek { get; set; }
        public string? ExitCondition { get; set; }
        public string? TakeProfitRule { get; set; }
        public string? StopLossRule { get; set; }
        public bool IsTakeProfitTriggered { get; set; }
        public bool IsStopLossTriggered { get; set; }
        public string? StopTriggerReason { get; set; }
        public string? CloseReason { get; set; }
        public string? TpCondition { get; set; }
        public string? TpOperator { get; set; }
        /// <summary>
        /// The rule numbers are nullable because a rule can leave its threshold or trailing columns
        /// unset, and the nulls pass into TypedRuleSpec unchanged.
        /// </summary>
        public decimal? TpThreshold { get; set; }
        public decimal? TpTrailingActivation { get; set; }
        public decimal? TpTrailingDistance { get; set; }
        public string? SlCondition { get; set; }
        public string? SlOperator { get; set; }
        public decimal? SlThreshold { get; set; }
        public decimal? SlTrailingActivation { get; set; }
        public decimal? SlTrailingDistance { get; set; }
        public decimal HeldFund { get; set; }
        public decimal RealizedPnL { get; set; }
        public bool IsPlaced { get; set; }
        public DateTime EntryTime { get; set; }
        public DateTime UpdateTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Null text columns become empty strings, except that Status falls back to "ACTIVE" and
        /// CapitalDirection to "BUY". Both rule specs are always created, even from all-null
        /// columns, so callers can read IsActive without a null check.
        /// </summary>
        public SavedStrategy ToModel() => new()
        {
            Id = Id, Name = Name ?? "", ExchangeId = ExchangeId ?? "", ProductId = ProductId ?? "",
            ProductName = ProductName ?? "", ContractMonth = ContractMonth ?? "", Status = Status ?? "ACTIVE",
            Direction = Direction ?? "", Volume = Volume, Multiplier = Multiplier, EntryPrice = EntryPrice,
            CurrentPrice = CurrentPrice, PnLAbsolute = PnLAbsolute, PnLPercent = PnLPercent,
            UnderlyingPrice = UnderlyingPrice, CapitalDirection = CapitalDirection ?? "BUY", MarginRate = MarginRate,
            EntryDescription = EntryDescription ?? "", MonetizedGreek = MonetizedGreek ?? "",
            ExitCondition = ExitCondition ?? "", TakeProfitRule = TakeProfitRule ?? "", StopLossRule = StopLossRule ?? "",
            IsTakeProfitTriggered = IsTakeProfitTriggered, IsStopLossTriggered = IsStopLossTriggered,
            StopTriggerReason = StopTriggerReason ?? "", CloseReason = CloseReason ?? "",
            TakeProfitSpec = new TypedRuleSpec
            {
                Condition = TpCondition, Operator = TpOperator, Threshold = TpThreshold,
                TrailingActivation = TpTrailingActivation, TrailingDistance = TpTrailingDistance,
            },
            StopLossSpec = new TypedRuleSpec
            {
                Condition = SlCondition, Operator = SlOperator, Threshold = SlThreshold,
                TrailingActivation = SlTrailingActivation, TrailingDistance = SlTrailingDistance,
            },
            HeldFund = HeldFund, RealizedPnL = RealizedPnL, IsPlaced = IsPlaced,
            EntryTime = EntryTime, UpdateTime = UpdateTime, CloseTime = CloseTime,
            CreatedAt = CreatedAt, UpdatedAt = UpdatedAt,
        };
    }

    /// <summary>saved_strategy_legs 行（带所属策略 Id）</summary>
    private sealed class LegRow : SavedStrategyLeg
    {
        /// <summary>
        /// This is filled only by the leg query, so QueryStrategiesAsync can group legs by owning
        /// strategy before handing them on as plain SavedStrategyLeg objects.
        /// </summary>
        public int StrategyId { get; set; }
        /// <summary>option_type is NULL for a futures leg, which a char cannot take.</summary>
        public string? OptionTypeCode
        {
            // '\0' marks a leg without an option type and reads back as null.
            get => OptionType == '\0' ? null : OptionType.ToString();
            // Only the first character is kept, so "C" becomes 'C'; null or empty becomes '\0'.
            set => OptionType = string.IsNullOrEmpty(value) ? '\0' : value[0];
        }
    }

    // ==================== 查询 ====================

    public async Task<List<SavedStrategySummary>> GetAllSummariesAsync()
    {
        await using var conn = await OpenAsync();
        // A correlated subquery counts each strategy's legs, so a strategy with no legs shows
        // zero. Rows sort newest-updated first, with the higher id winning ties.
        var rows = await conn.QueryAsync<SavedStrategySummary>(@"
            SELECT s.id, s.name, s.exchange_id AS ExchangeId, s.product_id AS ProductId,
                   s.contract_month AS ContractMonth, s.status, s.updated_at AS UpdatedAt,
                   (SELECT COUNT(*)::int FROM saved_strategy_legs l WHERE l.strategy_id = s.id) AS LegCount
            FROM saved_strategies s ORDER BY s.updated_at DESC, s.id DESC");
        return rows.AsList();
    }

    public async Task<SavedStrategy?> GetByIdAsync(int id)
    {
        var list = await QueryStrategiesAsync("WHERE id = @id", new { id });
        // Returns null when no row has this id.
        return list.FirstOrDefault();
    }

    public Task<List<SavedStrategy>> GetAllWithLegsAsync() =>
        QueryStrategiesAsync("", null);

    /// <summary>
    /// SQL compares NULL &lt;&gt; 'CLOSED' as unknown, so a row with a null status appears in
    /// neither the open nor the closed lists.
    /// </summary>
    public Task<List<SavedStrategy>> GetOpenStrategiesAsync() =>
        QueryStrategiesAsync("WHERE status <> 'CLOSED'", null);

    public Task<List<SavedStrategy>> GetOpenPlacedStrategiesAsync() =>
        QueryStrategiesAsync("WHERE status <> 'CLOSED' AND is_placed", null);

    public Task<List<SavedStrategy>> GetClosedPlacedStrategiesAsync() =>
        QueryStrategiesAsync("WHERE status = 'CLOSED' AND is_placed", null, "close_time DESC NULLS LAST, id DESC");

    public async Task<decimal> GetClosedRealizedPnLAsync()
    {
        await using var conn = await OpenAsync();
        // COALESCE turns "no closed placed rows" into 0 rather than a null sum.
        return await conn.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(realized_pnl), 0) FROM saved_strategies WHERE status = 'CLOSED' AND is_placed");
    }

    /// <summary>
    /// The where and orderBy fragments are spliced into the SQL text, and callers here pass only
    /// fixed fragments. Values bind through args.
    /// </summary>
    private async Task<List<SavedStrategy>> QueryStrategiesAsync(string where, object? args, string orderBy = "updated_at DESC, id DESC")
    {
        await using var conn = await OpenAsync();
        var strategies = (await conn.QueryAsync<StrategyRow>(
            $"SELECT {StrategyColumns} FROM saved_strategies {where} ORDER BY {orderBy}", args))
            .Select(r => r.ToModel()).ToList();
        // The early return avoids a leg query with an empty id array.
        if (strategies.Count == 0) return strategies;

        // One round trip fetches the legs of every loaded strategy through ANY over an int array.
        // Ordering by leg_index keeps each strategy's legs in the order SaveAsync wrote them.
        var legs = await conn.QueryAsync<LegRow>(@"
            SELECT strategy_id AS StrategyId, symbol, exchange_id AS ExchangeId, underlying_symbol AS UnderlyingSymbol,
                   instrument_name AS InstrumentName, quantity, direction, option_type AS OptionTypeCode,
                   strike_price AS StrikePrice, expiry_date AS ExpiryDate, entry_price AS EntryPrice, multiplier
            FROM saved_strategy_legs WHERE strategy_id = ANY(@ids) ORDER BY strategy_id, leg_index",
            new { ids = strategies.Select(s => s.Id).ToArray() });
        // A lookup yields an empty sequence for a missing key, so a strategy without legs gets an
        // empty list rather than null.
        var byStrategy = legs.ToLookup(l => l.StrategyId, l => (SavedStrategyLeg)l);
        foreach (var s in strategies) s.Legs = byStrategy[s.Id].ToList();
        return strategies;
    }

    // ==================== 保存 / 删除 / 状态 ====================

    /// <summary>Id 为 0 或库中不存在时新建，否则覆盖主记录并整体替换策略腿；返回策略 Id</summary>
    public async Task<int> SaveAsync(SavedStrategy strategy)
    {
        await using var conn = await OpenAsync();
        // The header write, leg delete and leg insert share this transaction; if any step throws
        // before CommitAsync, disposing the uncommitted transaction rolls all of them back.
        await using var tx = await conn.BeginTransactionAsync();
        // A null TakeProfitSpec or StopLossSpec is stored as condition "none" with operator "gte"
        // and null numbers.
        var args = new
        {
            strategy.Id, strategy.Name, strategy.ExchangeId, strategy.ProductId, strategy.ProductName,
            strategy.ContractMonth, strategy.Status, strategy.Direction, strategy.Volume, strategy.Multiplier,
            strategy.EntryPrice, strategy.CurrentPrice, strategy.PnLAbsolute, strategy.PnLPercent,
            strategy.UnderlyingPrice, strategy.CapitalDirection, strategy.MarginRate, strategy.EntryDescription,
            strategy.MonetizedGreek, strategy.ExitCondition, strategy.TakeProfitRule, strategy.StopLossRule,
            strategy.IsTakeProfitTriggered, strategy.IsStopLossTriggered, strategy.StopTriggerReason, strategy.CloseReason,
            TpCondition = strategy.TakeProfitSpec?.Condition ?? "none", TpOperator = strategy.TakeProfitSpec?.Operator ?? "gte",
            TpThreshold = strategy.TakeProfitSpec?.Threshold, TpTrailingActivation = strategy.TakeProfitSpec?.TrailingActivation,
            TpTrailingDistance = strategy.TakeProfitSpec?.TrailingDistance,
            SlCondition = strategy.StopLossSpec?.Condition ?? "none", SlOperator = strategy.StopLossSpec?.Operator ?? "gte",
            SlThreshold = strategy.StopLossSpec?.Threshold, SlTrailingActivation = strategy.StopLossSpec?.TrailingActivation,
            SlTrailingDistance = strategy.StopLossSpec?.TrailingDistance,
            strategy.HeldFund, strategy.RealizedPnL, strategy.IsPlaced, strategy.EntryTime, strategy.CloseTime,
        };

        // The UPDATE runs only for a positive Id. RETURNING yields null when no row matched, for
        // example Id 42 deleted elsewhere, and the insert below then creates a fresh row under a
        // new id.
        int? id = strategy.Id > 0
            ? await conn.ExecuteScalarAsync<int?>(@"
                UPDATE saved_strategies SET
                    name = @Name, exchange_id = @ExchangeId, product_id = @ProductId, product_name = @ProductName,
                    contract_month = @ContractMonth, status = @Status, direction = @Direction, volume = @Volume,
                    multiplier = @Multiplier, entry_price = @EntryPrice, current_price = @CurrentPrice,
                    pnl_absolute = @PnLAbsolute, pnl_percent = @PnLPercent, underlying_price = @UnderlyingPrice,
                    capital_direction = @CapitalDirection, margin_rate = @MarginRate, entry_description = @EntryDescription,
                    monetized_greek = @MonetizedGreek, exit_condition = @ExitCondition, take_profit_rule = @TakeProfitRule,
                    stop_loss_rule = @StopLossRule, is_take_profit_triggered = @IsTakeProfitTriggered,
                    is_stop_loss_triggered = @IsStopLossTriggered, stop_trigger_reason = @StopTriggerReason,
                    close_reason = @CloseReason, tp_condition = @TpCondition, tp_operator = @TpOperator,
                    tp_threshold = @TpThreshold, tp_trailing_activation = @TpTrailingActivation,
                    tp_trailing_distance = @TpTrailingDistance, sl_condition = @SlCondition, sl_operator = @SlOperator,
                    sl_threshold = @SlThreshold, sl_trailing_activation = @SlTrailingActivation,
                    sl_trailing_distance = @SlTrailingDistance, held_fund = @HeldFund, realized_pnl = @RealizedPnL,
                    is_placed = @IsPlaced, entry_time = @EntryTime, close_time = @CloseTime,
                    updated_at = CURRENT_TIMESTAMP
                WHERE id = @Id RETURNING id", args, tx)
            : null;

        // The insert runs only when no row was updated; the database assigns the id, and the Id in
        // args is ignored here.
        id ??= await conn.ExecuteScalarAsync<int>(@"
            INSERT INTO saved_strategies (name, exchange_id, product_id, product_name, contract_month, status, direction,
                volume, multiplier, entry_price, current_price, pnl_absolute, pnl_percent, underlying_price,
                capital_direction, margin_rate, entry_description, monetized_greek, exit_condition, take_profit_rule,
                stop_loss_rule, is_take_profit_triggered, is_stop_loss_triggered, stop_trigger_reason, close_reason,
                tp_condition, tp_operator, tp_threshold, tp_trailing_activation, tp_trailing_distance,
                sl_condition, sl_operator, sl_threshold, sl_trailing_activation, sl_trailing_distance,
                held_fund, realized_pnl, is_placed, entry_time, close_time)
            VALUES (@Name, @ExchangeId, @ProductId, @ProductName, @ContractMonth, @Status, @Direction,
                @Volume, @Multiplier, @EntryPrice, @CurrentPrice, @PnLAbsolute, @PnLPercent, @UnderlyingPrice,
                @CapitalDirection, @MarginRate, @EntryDescription, @MonetizedGreek, @ExitCondition, @TakeProfitRule,
                @StopLossRule, @IsTakeProfitTriggered, @IsStopLossTriggered, @StopTriggerReason, @CloseReason,
                @TpCondition, @TpOperator, @TpThreshold, @TpTrailingActivation, @TpTrailingDistance,
                @SlCondition, @SlOperator, @SlThreshold, @SlTrailingActivation, @SlTrailingDistance,
                @HeldFund, @RealizedPnL, @IsPlaced, @EntryTime, @CloseTime)
            RETURNING id", args, tx);

        // The legs are replaced wholesale, not merged, so removed legs disappear and leg_index
        // follows the current list order.
        await conn.ExecuteAsync("DELETE FROM saved_strategy_legs WHERE strategy_id = @id", new { id }, tx);
        // Dapper runs the insert once per element of the projected sequence. An empty Legs list
        // inserts nothing and leaves the strategy with no legs.
        await conn.ExecuteAsync(@"
            INSERT INTO saved_strategy_legs (strategy_id, leg_index, symbol, exchange_id, underlying_symbol, instrument_name,
                quantity, direction, option_type, strike_price, expiry_date, entry_price, multiplier)
            VALUES (@StrategyId, @LegIndex, @Symbol, @ExchangeId, @UnderlyingSymbol, @InstrumentName,
                @Quantity, @Direction, @OptionType, @StrikePrice, @ExpiryDate, @EntryPrice, @Multiplier)",
            strategy.Legs.Select((l, i) => new
            {
                StrategyId = id, LegIndex = i, l.Symbol, l.ExchangeId, l.UnderlyingSymbol, l.InstrumentName,
                l.Quantity, l.Direction, OptionType = l.OptionType == '\0' ? null : l.OptionType.ToString(),
                l.StrikePrice, l.ExpiryDate, l.EntryPrice, l.Multiplier,
            }), tx);
        await tx.CommitAsync();

        // The id is copied back onto the passed model, so after an insert the caller's object
        // carries the database id.
        strategy.Id = id.Value;
        return id.Value;
    }

    public async Task DeleteAsync(int id)
    {
        await using var conn = await OpenAsync();
        // An unknown id deletes nothing and raises no error, since the affected-row count is not
        // checked.
        await conn.ExecuteAsync("DELETE FROM saved_strategies WHERE id = @id", new { id });
    }

    public async Task UpdateStatusAsync(int id, string status)
    {
        await using var conn = await OpenAsync();
        // The status text is stored as given; the open and closed queries treat only the exact
        // value 'CLOSED' as closed.
        await conn.ExecuteAsync(
            "UPDATE saved_strategies SET status = @status, updated_at = CURRENT_TIMESTAMP WHERE id = @id", new { id, status });
    }

    /// <summary>平仓：已实现盈亏取最近一次刷新的浮动盈亏</summary>
    public async Task CloseStrategyAsync(int id, string reason)
    {
        await using var conn = await OpenAsync();
        // realized_pnl copies pnl_absolute as last written by RefreshPricesAsync, so it is only as
        // current as the latest refresh. The status is not checked first, so closing a closed
        // strategy again overwrites its reason, close time and realized figure.
        await conn.ExecuteAsync(@"
            UPDATE saved_strategies SET status = 'CLOSED', close_reason = @reason, close_time = CURRENT_TIMESTAMP,
                realized_pnl = pnl_absolute, updated_at = CURRENT_TIMESTAMP
            WHERE id = @id", new { id, reason });
    }

    public async Task CloseWithRealizedAsync(int id, string reason, decimal realizedPnL)
    {
        await using var conn = await OpenAsync();
        // This variant stores the caller's realized figure instead of the last floating PnL.
        await conn.ExecuteAsync(@"
            UPDATE saved_strategies SET status = 'CLOSED', close_reason = @reason, close_time = CURRENT_TIMESTAMP,
                realized_pnl = @realizedPnL, updated_at = CURRENT_TIMESTAMP
            WHERE id = @id", new { id, reason, realizedPnL });
    }

    public async Task MarkPlacedAsync(int id, decimal heldFund)
    {
        await using var conn = await OpenAsync();
        // Marking a strategy placed resets entry_time to now on every call. The is_placed flag set
        // here decides membership in the open-placed and closed-placed queries and the realized
        // PnL total.
        await conn.ExecuteAsync(@"
            UPDATE saved_strategies SET is_placed = TRUE, held_fund = @heldFund, entry_time = CURRENT_TIMESTAMP,
                updated_at = CURRENT_TIMESTAMP
            WHERE id = @id", new { id, heldFund });
    }

    // ==================== 行情刷新 ====================

    /// <summary>
    /// 按各腿最新价重算浮动盈亏（(现价 − 入场价) × 数量 × 乘数，卖方取反），盈亏比例以入场占用资金为分母；
    /// 再评估结构化止盈/止损规则并写回。返回拿到行情而更新的策略数。
    /// </summary>
    public async Task<int> RefreshPricesAsync(List<SavedStrategy> strategies)
    {
        // An empty list returns before any price lookup or connection is opened.
        if (strategies.Count == 0) return 0;
        // Both leg symbols and underlying candidates go into one batch. Distinct here is
        // case-sensitive, but the cache merges case variants itself.
        var symbols = strategies.SelectMany(s => s.Legs.Select(l => l.Symbol))
            .Concat(strategies.SelectMany(s => s.Legs.SelectMany(UnderlyingCandidates)))
            .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        var prices = await _priceCache.GetLastPricesAsync(symbols);

        await using var conn = await OpenAsync();
        int updated = 0;
        foreach (var s in strategies)
        {
            decimal pnl = 0, net = 0;
            bool any = false;
            foreach (var leg in s.Legs)
            {
                // A leg with no price, a null price or a non-positive price is skipped, so a
                // strategy with some priced legs is still recomputed from those legs alone.
                if (!prices.TryGetValue(leg.Symbol, out var p) || p is not > 0) continue;
                any = true;
                // Any direction other than exactly "SELL" counts as long.
                decimal sign = leg.Direction == "SELL" ? -1m : 1m;
                // For example, entry 10, price 12, quantity 2 and multiplier 10 give (12 − 10) × 2
                // × 10 = 40; the same leg sold gives −40.
                pnl += (p.Value - (decimal)leg.EntryPrice) * leg.Quantity * (decimal)leg.Multiplier * sign;
                // The net value leaves out the multiplier: the example leg adds 12 × 2 = 24, or
                // −24 when sold, and the sum becomes CurrentPrice.
                net += p.Value * leg.Quantity * sign;
            }
            // A strategy with no priced leg keeps its stored figures, is not written and is not
            // counted.
            if (!any) continue;

            // The first positive candidate across the legs wins, with the exchange-prefixed form
            // tried before the bare symbol. If none is found, UnderlyingPrice keeps its previous
            // value.
            var underlying = s.Legs.SelectMany(UnderlyingCandidates)
                .Select(c => prices.GetValueOrDefault(c)).FirstOrDefault(p => p is > 0);
            if (underlying.HasValue) s.UnderlyingPrice = underlying.Value;
            s.CurrentPrice = net;
            s.PnLAbsolute = Math.Round(pnl, 4);
            var fund = OptionMarginCalculator.StrategyFund(s);
            // For example, PnL 40 over a fund of 800 gives 5 percent; a zero or negative fund
            // gives 0 instead of dividing.
            s.PnLPercent = fund > 0 ? Math.Round(pnl / fund * 100m, 4) : 0;
            // Triggers are evaluated before the write so the flags and the reason land in the same
            // UPDATE as the prices.
            EvaluateTriggers(s);

            // Only the price, PnL and trigger columns are written; status, legs and rule settings
            // stay as stored.
            await conn.ExecuteAsync(@"
                UPDATE saved_strategies SET current_price = @CurrentPrice, pnl_absolute = @PnLAbsolute,
                    pnl_percent = @PnLPercent, underlying_price = @UnderlyingPrice,
                    is_take_profit_triggered = @IsTakeProfitTriggered, is_stop_loss_triggered = @IsStopLossTriggered,
                    stop_trigger_reason = @StopTriggerReason, updated_at = CURRENT_TIMESTAMP
                WHERE id = @Id",
                new { s.Id, s.CurrentPrice, s.PnLAbsolute, s.PnLPercent, s.UnderlyingPrice,
                      s.IsTakeProfitTriggered, s.IsStopLossTriggered, s.StopTriggerReason });
            updated++;
        }
        return updated;
    }

    /// <summary>腿的标的代码，未带交易所前缀时同时尝试 "交易所.标的"</summary>
    private static IEnumerable<string> UnderlyingCandidates(SavedStrategyLeg leg)
    {
        // For leg underlying "rb2501" on exchange "SHFE", the candidates are "SHFE.rb2501" and
        // then "rb2501". A symbol that already contains a dot yields only itself, and an empty one
        // yields nothing.
        if (string.IsNullOrEmpty(leg.UnderlyingSymbol)) yield break;
        if (!leg.UnderlyingSymbol.Contains('.') && !string.IsNullOrEmpty(leg.ExchangeId))
            yield return $"{leg.ExchangeId}.{leg.UnderlyingSymbol}";
        yield return leg.UnderlyingSymbol;
    }

    /// <summary>
    /// 以策略快照（盈亏%、盈亏额、标的价）评估结构化规则；触发标记只置位不清除。
    /// 快照 Id 取负值，避免与期货持仓共用追踪缓存。
    /// </summary>
    private static void EvaluateTriggers(SavedStrategy s)
    {
        var snapshot = new TradingPosition
        {
            Id = -s.Id,
            Direction = s.Direction,
            EntryPrice = s.EntryPrice,
            CurrentPrice = s.UnderlyingPrice > 0 ? s.UnderlyingPrice : s.CurrentPrice,
            PnLAbsolute = s.PnLAbsolute,
            PnLPercent = s.PnLPercent,
        };
        // Take-profit is checked only when its spec is active; the rule is built from the spec
        // plus the free-text rule, and a hit sets only the flag without storing a reason.
        if (s.TakeProfitSpec.IsActive
            && StopRuleEvaluator.Evaluate(StopRuleEvaluator.BuildTypedRule(s.TakeProfitSpec, "take_profit", s.TakeProfitRule), snapshot).IsTriggered)
            s.IsTakeProfitTriggered = true;
        if (s.StopLossSpec.IsActive)
        {
            // A stop-loss hit sets its flag and overwrites StopTriggerReason with the evaluator's
            // reason; a miss leaves any earlier reason in place.
            var sl = StopRuleEvaluator.Evaluate(StopRuleEvaluator.BuildTypedRule(s.StopLossSpec, "stop_loss", s.StopLossRule), snapshot);
            if (sl.IsTriggered)
            {
                s.IsStopLossTriggered = true;
                s.StopTriggerReason = sl.Reason;
            }
        }
    }

    /// <summary>
    /// The connection comes back already open, and each caller disposes it with await using.
    /// </summary>
    private async Task<NpgsqlConnection> OpenAsync()
    {
        var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return conn;
    }
}

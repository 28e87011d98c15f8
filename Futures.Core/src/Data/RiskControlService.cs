/*
 * Checks stored risk rules against a broker account snapshot and the portfolio's positions. Each
 * breach is recorded as an alert in PostgreSQL, an event is raised for new breaches, and positions
 * may be closed automatically. Rules and alerts live in the risk_rules and risk_alerts tables,
 * which every database entry point creates on demand, while equity history is read from
 * settlement_history. CheckRulesAsync loads the rules and passes them, with the account and
 * positions, to CheckRulesCoreAsync, which dispatches each enabled rule by type, upserts any
 * alert, notifies once per breach episode and runs the rule's action. CheckOrder is a separate
 * synchronous gate that combines unresolved reject_order alerts with MaxPosition limits before an
 * order is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Core.Services;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>风控Service — 持仓风控规则检查、告警管理、自动减仓。</summary>
public class RiskControlService : IRiskControlService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("RiskControl");

    private readonly IDbConnectionFactory _db;
    private readonly IPortfolioService _portfolioService;
    private readonly ISavedStrategyService _savedStrategyService;
    /// <summary>
    /// Invoked on each use rather than once, so both the account lookup and automatic closes reach
    /// whatever broker instance the factory currently returns.
    /// </summary>
    private readonly Func<IBrokerService> _brokerServiceFactory;
    private readonly IAutoStopService _autoStopService;

    /// <summary>告警触发事件。</summary>
    public event Action<RiskAlert>? OnAlertTriggered;

    /// <summary>风控检查去重锁（防止并发重复触发告警）。</summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);

    /// <summary>已通知过的告警规则ID集合（防止每次 Tick 重复触发 OnAlertTriggered）。</summary>
    private readonly HashSet<int> _notifiedRuleIds = new();

    public RiskControlService(
        IPortfolioService portfolioService,
        ISavedStrategyService savedStrategyService,
        Func<IBrokerService> brokerServiceFactory,
        IAutoStopService autoStopService,
        IDbConnectionFactory db)
    {
        _portfolioService = portfolioService;
        _savedStrategyService = savedStrategyService;
        _brokerServiceFactory = brokerServiceFactory;
        _autoStopService = autoStopService;
        _db = db;
    }

    /// <summary>获取所有风控规则。</summary>
    public async Task<List<RiskRule>> GetRulesAsync()
    {
        // Each public database method opens its own connection and runs EnsureTablesAsync first,
        // so the tables exist whichever method is called first.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        const string sql = "SELECT * FROM risk_rules ORDER BY rule_type, rule_name";
        await using var cmd = new NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();

        var rules = new List<RiskRule>();
        while (await reader.ReadAsync())
        {
            rules.Add(ReadRule(reader));
        }
        // The reader must be closed before the seeding inserts below run on this connection.
        await reader.CloseAsync();

        // 如果没有规则，初始化默认规则
        if (rules.Count == 0)
        {
            // Defaults go through SaveRuleInternalAsync on the same connection; a default with a
            // non-positive Id is inserted, while a positive Id would take the UPDATE path instead.
            foreach (var defaultRule in RiskRule.GetDefaultRules())
            {
                await SaveRuleInternalAsync(conn, defaultRule);
            }
            // Reloading through the database gives the seeded rules their generated ids and the
            // same rule_type, rule_name ordering as a normal read.
            return await GetRulesAsync(); // 重新加载
        }

        return rules;
    }

    /// <summary>保存（新增或更新）风控规则。</summary>
    public async Task SaveRuleAsync(RiskRule rule)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);
        // The rule's Id decides between INSERT and UPDATE; see SaveRuleInternalAsync.
        await SaveRuleInternalAsync(conn, rule);
    }

    /// <summary>删除风控规则。</summary>
    public async Task DeleteRuleAsync(int ruleId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // Alerts of the deleted rule stay in risk_alerts; ShouldRejectOrderAsync joins them to
        // risk_rules, so such alerts stop blocking orders, yet GetActiveAlertsAsync still returns
        // them.
        const string sql = "DELETE FROM risk_rules WHERE id = @id";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", ruleId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>获取资金账户快照并执行风控检查。</summary>
    public async Task<List<RiskAlert>> CheckRulesAsync(long accountId)
    {
        // Rules are loaded before CheckRulesCoreAsync tries its lock, so even a check that is then
        // skipped costs a rules query and may seed the defaults.
        var rules = await GetRulesAsync();
        // ★ 通过工厂获取当前 broker 实例，避免 DI 持有旧实例
        var broker = _brokerServiceFactory();
        var account = await broker.GetAccountAsync();
        var positions = await _portfolioService.GetAllPositionsAsync();
        return await CheckRulesCoreAsync(accountId, account, positions, rules);
    }

    /// <summary>传入最后一个 tick 的内存快照，其他过程与上一重载等价。</summary>
    public async Task<List<RiskAlert>> CheckRulesAsync(long accountId, BrokerAccount account, List<PortfolioPosition> positions)
    {
        // The caller's account and positions are used exactly as given; nothing is fetched from
        // the broker or the portfolio service here.
        var rules = await GetRulesAsync();
        return await CheckRulesCoreAsync(accountId, account, positions, rules);
    }

    /// <summary>
    /// Runs every enabled rule in list order under _checkLock. A breached rule is saved, reported,
    /// notified and acted on in that order, and a passing rule clears its notification mark so a
    /// later breach notifies again.
    /// </summary>
    private async Task<List<RiskAlert>> CheckRulesCoreAsync(
        long accountId, BrokerAccount account, List<PortfolioPosition> positions, List<RiskRule> rules)
    {
        // 去重：同一时刻只会执行一次检查
        if (!await _checkLock.WaitAsync(0))
        {
            // WaitAsync(0) does not wait: when another check holds the lock, this call returns an
            // empty list, which a caller cannot tell apart from a check that found no breach.
            return new List<RiskAlert>();
        }

        var alerts = new List<RiskAlert>();
        try
        {
            // Disabled rules are skipped entirely, so their ids are neither added to nor removed
            // from _notifiedRuleIds.
            foreach (var rule in rules.Where(r => r.IsEnabled))
            {
                var alert = await CheckRuleAsync(rule, account, positions);
                if (alert != null)
                {
                    // The alert is persisted before the event and the action, so a handler reading
                    // active alerts or ShouldRejectOrderAsync already sees it.
                    await SaveAlertAsync(alert);
                    alerts.Add(alert);

                    // 只通知一次：避免每次 Tick 重复触发 OnAlertTriggered 导致弹窗循环
                    if (_notifiedRuleIds.Add(rule.Id))
                    {
                        OnAlertTriggered?.Invoke(alert);
                    }

                    // 执行持仓级动作
                    await ExecuteAlertActionAsync(rule, alert, positions);
                }
                else
                {
                    // 告警消除（回撤恢复到阈值以下），清除通知记录，允许下次触发时重新通知
                    _notifiedRuleIds.Remove(rule.Id);
                }
            }
        }
        finally
        {
            // Released in finally, so an exception from a database call or an event handler cannot
            // leave every later check skipped.
            _checkLock.Release();
        }

        return alerts;
    }

    /// <summary>获取未确认的告警。</summary>
    public async Task<List<RiskAlert>> GetActiveAlertsAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // Only unresolved alerts, newest first by their first creation time, because
        // SaveAlertAsync updates an open alert without touching create_time.
        const string sql = "SELECT * FROM risk_alerts WHERE NOT is_resolved ORDER BY create_time DESC";
        await using var cmd = new NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();

        var alerts = new List<RiskAlert>();
        while (await reader.ReadAsync()) alerts.Add(ReadAlert(reader));
        return alerts;
    }

    /// <summary>获取最近告警记录（未确认+已确认）。</summary>
    public async Task<List<RiskAlert>> GetRecentAlertsAsync(int limit = 50)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // Resolved and unresolved alerts alike; limit caps the row count.
        const string sql = "SELECT * FROM risk_alerts ORDER BY create_time DESC LIMIT @lim";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@lim", limit);
        await using var reader = await cmd.ExecuteReaderAsync();

        var alerts = new List<RiskAlert>();
        while (await reader.ReadAsync()) alerts.Add(ReadAlert(reader));
        return alerts;
    }

    /// <summary>确认（标记已处理）一条告警。</summary>
    public async Task ResolveAlertAsync(long alertId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // Only the flag and time change. The rule id stays in _notifiedRuleIds, so if the rule is
        // still breached the next check inserts a fresh alert row but raises no event until the
        // rule has passed one check.
        const string sql = "UPDATE risk_alerts SET is_resolved = true, resolve_time = CURRENT_TIMESTAMP WHERE id = @id";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", alertId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>检查是否有激活的风控规则应拒绝新开仓。</summary>
    public async Task<bool> ShouldRejectOrderAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // One unresolved alert of an enabled reject_order rule is enough to block; disabling the
        // rule or resolving the alert lifts the block until a check records a new alert.
        const string sql = @"
            SELECT COUNT(1) FROM risk_alerts a
            JOIN risk_rules r ON a.rule_id = r.id
            WHERE a.is_resolved = false
              AND r.action = 'reject_order'
              AND r.is_enabled = true";
        await using var cmd = new NpgsqlCommand(sql, conn);
        // COUNT yields a PostgreSQL bigint, read as long; the 0L fallback keeps the unboxing valid
        // if no scalar comes back.
        var count = (long)(await cmd.ExecuteScalarAsync() ?? 0L);
        return count > 0;
    }

    /// <summary>报单前风控审批：手数与可用资金须为正、无拒单告警、加上本单后不超 MaxPosition 限额。</summary>
    public OrderRiskCheckResult CheckOrder(string symbol, int volume, decimal available)
    {
        // Argument checks run first and need no database access; zero or negative volume or funds
        // fail at once.
        if (volume <= 0)
            return new OrderRiskCheckResult { Passed = false, BlockReason = $"报单手数无效: {volume}" };
        if (available <= 0)
            return new OrderRiskCheckResult { Passed = false, BlockReason = $"可用资金不足: {available:N2}" };

        // The lookups run on the thread pool, so a caller on a UI thread cannot deadlock on them.
        return Task.Run(async () =>
        {
            // An open reject_order alert outranks position limits and is reported before any rule
            // is loaded.
            if (await ShouldRejectOrderAsync())
                return new OrderRiskCheckResult { Passed = false, BlockReason = "存在未解除的拒单风控告警，系统已禁止报单" };

            // Only enabled MaxPosition rules are applied to the order; loss, drawdown, margin and
            // concentration rules affect orders only through reject_order alerts.
            var rules = (await GetRulesAsync()).Where(r => r.IsEnabled && r.RuleType == "MaxPosition").ToList();
            if (rules.Count == 0) return new OrderRiskCheckResult();

            // The order is checked as one more position on top of the held ones; its product is
            // taken from a held position of the same symbol, else from the symbol's letters.
            var positions = await _portfolioService.GetAllPositionsAsync();
            // Example: for symbol "rb2410" with no held position of that symbol, TakeWhile keeps
            // the leading letters, giving product "rb"; a held position's ProductId wins when one
            // matches the symbol ignoring case.
            var productId = positions.FirstOrDefault(p => p.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))?.ProductId
                ?? new string(symbol.TakeWhile(char.IsLetter).ToArray());
            // The order is appended as an extra position, so a product rule with threshold 10 and
            // 8 lots held blocks an order for 3, since 11 > 10, while an order for 2 passes at
            // exactly 10.
            var withOrder = positions.Append(new PortfolioPosition { Symbol = symbol, ProductId = productId, Volume = volume }).ToList();
            // The first breaching rule's message becomes the block reason and the remaining rules
            // are not checked.
            foreach (var rule in rules)
            {
                var alert = CheckMaxPosition(rule, withOrder);
                if (alert != null)
                    return new OrderRiskCheckResult { Passed = false, BlockReason = alert.Message };
            }
            return new OrderRiskCheckResult();
        }).GetAwaiter().GetResult();
    }

    // ==================== 规则检查逻辑 ====================

    private async Task<RiskAlert?> CheckRuleAsync(RiskRule rule, BrokerAccount account, List<PortfolioPosition> positions)
    {
        // An unknown rule type yields null, which CheckRulesCoreAsync treats the same as a passing
        // rule.
        return rule.RuleType switch
        {
            "MaxLoss" => CheckMaxLoss(rule, positions),
            "MaxDrawdown" => await CheckMaxDrawdownAsync(rule, account, positions),
            "MinMarginRatio" => CheckMinMarginRatio(rule, account, positions),
            "MaxLossPerDay" => await CheckMaxLossPerDayAsync(rule, account, positions),
            "MaxPosition" => CheckMaxPosition(rule, positions),
            "MaxConcentration" => CheckMaxConcentration(rule, account, positions),
            _ => null
        };
    }

    /// <summary>当前权益 = 余额 + 保证金 + 冻结 + 浮动盈亏合计</summary>
    private static decimal GetCurrentEquity(BrokerAccount account, List<PortfolioPosition> positions)
    {
        // Floating PnL is summed over every position, options and futures alike, on top of the
        // account's balance, margin and frozen amounts.
        decimal floatPnl = positions.Sum(p => p.PnLAbsolute);
        return account.Balance + account.Margin + account.Frozen + floatPnl;
    }

    /// <summary>持仓总亏损检查 — 汇总所有持仓 PnL 加总的负值，与本金比对。</summary>
    private static RiskAlert? CheckMaxLoss(RiskRule rule, List<PortfolioPosition> positions)
    {
        // Example: entry costs of 60,000 and 40,000 with PnL of -8,000 and +2,000 give a loss of
        // 6,000 on 100,000, which is 6.0%, so a 5% threshold fires.
        decimal totalCost = 0m;
        decimal totalLoss = 0m;
        foreach (var pos in positions)
        {
            totalCost += pos.EntryCost;
            totalLoss += pos.PnLAbsolute; // 亏损时为负
        }

        // With no positions, or only zero or negative cost, no percentage can be formed and the
        // rule passes; net profit also passes.
        if (totalCost <= 0) return null;
        if (totalLoss >= 0) return null;

        decimal lossPct = Math.Abs(totalLoss) / totalCost * 100;
        if (lossPct >= rule.Threshold)
        {
            return new RiskAlert
            {
                RuleId = rule.Id,
                RuleName = rule.RuleName,
                RuleType = rule.RuleType,
                AlertLevel = "critical",
                Message = $"当前持仓总亏损 {totalLoss:N2} ({lossPct:F1}%) 超过阈值 {rule.Threshold}%",
                CurrentValue = lossPct,
                Threshold = rule.Threshold,
            };
        }
        return null;
    }

    /// <summary>最大回撤检查 — 取 settlement_history 历史峰值权益与当前权益比较回撤比例。</summary>
    private async Task<RiskAlert?> CheckMaxDrawdownAsync(RiskRule rule, BrokerAccount account, List<PortfolioPosition> positions)
    {
        // Only the 30 newest settlement rows count, so the peak is a rolling high over them rather
        // than an all-time high.
        var settlements = await GetRecentSettlementsAsync(account.Id, 30);
        // With fewer than two settlements recorded for the account, this rule never fires.
        if (settlements.Count < 2) return null;

        decimal peakEquity = settlements.Max(s => s.ClosingEquity);
        if (peakEquity <= 0) return null;

        decimal currentEquity = GetCurrentEquity(account, positions);
        // Example: a peak of 120,000 and current equity of 102,000 give (120,000 - 102,000) /
        // 120,000 = 15.0%; equity above the peak gives a negative value that never fires.
        decimal ddPct = (peakEquity - currentEquity) / peakEquity * 100;

        if (ddPct >= rule.Threshold)
        {
            return new RiskAlert
            {
                RuleId = rule.Id,
                RuleName = rule.RuleName,
                RuleType = rule.RuleType,
                AlertLevel = "critical",
                Message = $"最大回撤 {ddPct:F1}% 超过阈值 {rule.Threshold}%（峰值 {peakEquity:N2} → 当前 {currentEquity:N2}）",
                CurrentValue = ddPct,
                Threshold = rule.Threshold,
            };
        }
        return null;
    }

    /// <summary>保证金占比检查 — 使用账户现成的 Margin 字段计算 Margin/Equity。</summary>
    private static RiskAlert? CheckMinMarginRatio(RiskRule rule, BrokerAccount account, List<PortfolioPosition> positions)
    {
        decimal equity = GetCurrentEquity(account, positions);
        if (equity <= 0) return null;

        // Frozen funds count as used margin. Example: margin 30,000 plus frozen 5,000 on equity
        // 100,000 is 35.0%, which fires at a threshold of 30 or lower because the comparison is at
        // or above.
        decimal marginPct = (account.Margin + account.Frozen) / equity * 100;

        if (marginPct >= rule.Threshold)
        {
            return new RiskAlert
            {
                RuleId = rule.Id,
                RuleName = rule.RuleName,
                RuleType = rule.RuleType,
                AlertLevel = "warning",
                Message = $"保证金占用 {marginPct:F1}% 超过阈值 {rule.Threshold}%（权益 {equity:N2}，保证金 {account.Margin + account.Frozen:N2}）",
                CurrentValue = marginPct,
                Threshold = rule.Threshold,
            };
        }
        return null;
    }

    /// <summary>每日最大亏损检查 — 对比今日期初权益与当前权益。</summary>
    private async Task<RiskAlert?> CheckMaxLossPerDayAsync(RiskRule rule, BrokerAccount account, List<PortfolioPosition> positions)
    {
        // Local calendar date; settlement dates are compared against its midnight.
        var today = DateTime.Today;
        // The latest settlement before today, so a Monday or a day after a holiday opens at the
        // previous trading day's close; today's own settlement, once made, is skipped.
        var previous = (await GetRecentSettlementsAsync(account.Id, 2)).FirstOrDefault(s => s.SettlementDate < today);

        decimal prevEquity;
        if (previous != null)
        {
            // Two rows are enough: if the newest settlement is dated today, the second row is the
            // previous trading day.
            prevEquity = previous.ClosingEquity;
        }
        else
        {
            // 无今日之前的结算记录：用当前账户快照近似为期初权益
            prevEquity = account.Balance + account.Margin + account.Frozen;
        }

        if (prevEquity <= 0) return null;

        decimal currentEquity = GetCurrentEquity(account, positions);
        // Example: a previous close of 200,000 and current equity of 190,000 give 5.0%; a gain
        // makes the value negative, so it never fires.
        decimal dailyLossPct = (prevEquity - currentEquity) / prevEquity * 100;

        if (dailyLossPct >= rule.Threshold)
        {
            return new RiskAlert
            {
                RuleId = rule.Id,
                RuleName = rule.RuleName,
                RuleType = rule.RuleType,
                AlertLevel = "warning",
                Message = $"单日亏损 {dailyLossPct:F1}% 超过阈值 {rule.Threshold}%（期初 {prevEquity:N2} → 当前 {currentEquity:N2}）",
                CurrentValue = dailyLossPct,
                Threshold = rule.Threshold,
            };
        }
        return null;
    }

    /// <summary>单一品种仓位限制 — 从 positions 列表中分组统计总持仓手数。</summary>
    private static RiskAlert? CheckMaxPosition(RiskRule rule, List<PortfolioPosition> positions)
    {
        // Only product or symbol scope is supported; any other scope, including the default
        // global, makes this rule pass.
        if (rule.Scope != "product" && rule.Scope != "symbol") return null;

        var matched = rule.Scope == "product"
            ? positions.Where(p => p.ProductId.Equals(rule.ScopeTarget, StringComparison.OrdinalIgnoreCase))
            : positions.Where(p => p.Symbol.Equals(rule.ScopeTarget, StringComparison.OrdinalIgnoreCase));

        // Lots are summed across all matching positions, and only a total strictly above the
        // threshold fires, so 10 lots against a limit of 10 passes.
        int totalVolume = matched.Sum(p => p.Volume);
        if (totalVolume > rule.Threshold)
        {
            return new RiskAlert
            {
                RuleId = rule.Id,
                RuleName = rule.RuleName,
                RuleType = rule.RuleType,
                AlertLevel = "warning",
                Message = $"品种 {rule.ScopeTarget} 总持仓 {totalVolume} 手超过限额 {rule.Threshold} 手",
                CurrentValue = totalVolume,
                Threshold = rule.Threshold,
            };
        }
        return null;
    }

    /// <summary>单一品种集中度限制 — 特定品种持仓成本占账户余额的比例。</summary>
    private static RiskAlert? CheckMaxConcentration(RiskRule rule, BrokerAccount account, List<PortfolioPosition> positions)
    {
        // Concentration is only measured per product; any other scope passes.
        if (rule.Scope != "product") return null;

        var matched = positions.Where(p => p.ProductId.Equals(rule.ScopeTarget, StringComparison.OrdinalIgnoreCase));
        decimal productCost = matched.Sum(p => p.EntryCost);

        // A zero or negative balance gives no ratio, and the rule passes.
        if (account.Balance <= 0) return null;

        // Example: entry costs of 45,000 in the product on a balance of 150,000 give 30.0%, which
        // fires only above the threshold, so not at exactly 30.
        decimal concPct = productCost / account.Balance * 100;
        if (concPct > rule.Threshold)
        {
            return new RiskAlert
            {
                RuleId = rule.Id,
                RuleName = rule.RuleName,
                RuleType = rule.RuleType,
                AlertLevel = "warning",
                Message = $"品种 {rule.ScopeTarget} 集中度 {concPct:F1}% 超过阈值 {rule.Threshold}%",
                CurrentValue = concPct,
                Threshold = rule.Threshold,
            };
        }
        return null;
    }

    // ==================== 告警动作 ====================

    private async Task ExecuteAlertActionAsync(RiskRule rule, RiskAlert alert, List<PortfolioPosition> positions)
    {
        // Runs on every check in which the rule is breached, not only when the event is raised, so
        // a close action repeats on each check until the breach clears or the positions are gone.
        switch (rule.Action)
        {
            case "auto_close_position":
                // 仅平掉匹配品种的第一笔持仓
                if (rule.Scope == "product")
                {
                    var matched = positions.Where(p => p.ProductId.Equals(rule.ScopeTarget, StringComparison.OrdinalIgnoreCase));
                    // Only the first matching position in list order is closed per check; any
                    // others are reached on later checks while the breach persists.
                    foreach (var pos in matched.Take(1))
                    {
                        // Each close is wrapped on its own: a failure, including a broker
                        // rejection, is only logged and neither stops the loop nor fails the risk
                        // check.
                        try { await ClosePortfolioPositionAsync(pos); _logger.LogInformation($"自动平仓 #{pos.Id} {pos.Symbol}"); }
                        catch (Exception ex) { _logger.LogWarning(ex, $"自动平仓失败 #{pos.Id}: {ex.Message}"); }
                    }
                }
                break;

            case "auto_close_all":
                // Every position in the snapshot passed to the check is closed, whatever its
                // product or asset type.
                foreach (var pos in positions)
                {
                    try { await ClosePortfolioPositionAsync(pos); _logger.LogInformation($"全平台仓 #{pos.Id} {pos.Symbol}"); }
                    catch (Exception ex) { _logger.LogWarning(ex, $"全平台仓失败 #{pos.Id}: {ex.Message}"); }
                }
                break;

            case "reject_order":
                // No blocking happens here; the block comes from the stored unresolved alert,
                // which ShouldRejectOrderAsync and CheckOrder query.
                _logger.LogInformation("规则 " + rule.RuleName + " 触发，后续报单将被拒绝");
                break;

            case "warn_only":
            // Any action string not matched above, including an empty one, only logs the alert
            // message.
            default:
                _logger.LogWarning("⚠ 风控告警: " + alert.Message);
                break;
        }
    }

    /// <summary>平掉组合持仓 — 期权走策略平仓，期货走 broker 平仓。</summary>
    private async Task ClosePortfolioPositionAsync(PortfolioPosition pos)
    {
        // Options with a saved strategy are closed through the strategy service; any other
        // position goes to the broker if it has a TradingPosition, and a position with neither is
        // left open without error.
        if (pos.AssetType == AssetType.Option && pos.SavedStrategy != null)
        {
            await _savedStrategyService.CloseStrategyAsync(pos.Id, "risk_rule");
            StopRuleEvaluator.ClearCache(pos.Id);
        }
        else if (pos.TradingPosition != null)
        {
            // The broker is resolved fresh from the factory, like in CheckRulesAsync. A close the
            // broker rejected (e.g. the product's session is shut) is a failure, logged by the caller
            // with its reason.
            var order = await _brokerServiceFactory().ClosePositionAsync(pos.TradingPosition);
            // Only an explicit Rejected status counts as failure; a null order falls through and
            // the cache is still cleared.
            if (order?.Status == BrokerOrderStatus.Rejected)
                throw new InvalidOperationException(order.RejectReason);
            StopRuleEvaluator.ClearCache(pos.Id);
        }
    }

    // ==================== 数据库操作 ====================

    private async Task EnsureTablesAsync(NpgsqlConnection conn)
    {
        // Both statements run on every database call because they only create a table that is
        // missing.
        const string sqlRules = @"
            CREATE TABLE IF NOT EXISTS risk_rules (
                id SERIAL PRIMARY KEY,
                rule_type VARCHAR(50) NOT NULL,
                rule_name VARCHAR(100) NOT NULL,
                description TEXT,
                scope VARCHAR(20) DEFAULT 'global',
                scope_target VARCHAR(50) DEFAULT '',
                threshold DECIMAL(20,4) NOT NULL,
                threshold_unit VARCHAR(20) DEFAULT 'percent',
                action VARCHAR(30) DEFAULT 'warn_only',
                is_enabled BOOLEAN DEFAULT true,
                create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                update_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )";
        await using var cmd1 = new NpgsqlCommand(sqlRules, conn);
        await cmd1.ExecuteNonQueryAsync();

        const string sqlAlerts = @"
            CREATE TABLE IF NOT EXISTS risk_alerts (
                id BIGSERIAL PRIMARY KEY,
                rule_id INT NOT NULL,
                rule_name VARCHAR(100) DEFAULT '',
                rule_type VARCHAR(50) DEFAULT '',
                alert_level VARCHAR(20) DEFAULT 'warning',
                message TEXT,
                current_value DECIMAL(20,4) DEFAULT 0,
                threshold DECIMAL(20,4) DEFAULT 0,
                is_resolved BOOLEAN DEFAULT false,
                create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                resolve_time TIMESTAMP
            )";
        await using var cmd2 = new NpgsqlCommand(sqlAlerts, conn);
        await cmd2.ExecuteNonQueryAsync();
    }

    private async Task SaveRuleInternalAsync(NpgsqlConnection conn, RiskRule rule)
    {
        // A positive Id updates that row; if no row has that Id, the UPDATE matches nothing and
        // the rule is silently not saved.
        if (rule.Id > 0)
        {
            const string sql = @"
                UPDATE risk_rules
                SET rule_type = @rt, rule_name = @rn, description = @desc,
                    scope = @sc, scope_target = @st, threshold = @th,
                    threshold_unit = @tu, action = @act, is_enabled = @ie,
                    update_time = CURRENT_TIMESTAMP
                WHERE id = @id";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", rule.Id);
            cmd.Parameters.AddWithValue("@rt", rule.RuleType);
            cmd.Parameters.AddWithValue("@rn", rule.RuleName);
            cmd.Parameters.AddWithValue("@desc", rule.Description);
            cmd.Parameters.AddWithValue("@sc", rule.Scope);
            cmd.Parameters.AddWithValue("@st", rule.ScopeTarget);
            cmd.Parameters.AddWithValue("@th", rule.Threshold);
            cmd.Parameters.AddWithValue("@tu", rule.ThresholdUnit);
            cmd.Parameters.AddWithValue("@act", rule.Action);
            cmd.Parameters.AddWithValue("@ie", rule.IsEnabled);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            // The table assigns the id; the rule object passed in keeps its old Id, so callers
            // reload to learn the new one.
            const string sql = @"
                INSERT INTO risk_rules
                    (rule_type, rule_name, description, scope, scope_target,
                     threshold, threshold_unit, action, is_enabled, create_time, update_time)
                VALUES
                    (@rt, @rn, @desc, @sc, @st,
                     @th, @tu, @act, @ie, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@rt", rule.RuleType);
            cmd.Parameters.AddWithValue("@rn", rule.RuleName);
            cmd.Parameters.AddWithValue("@desc", rule.Description);
            cmd.Parameters.AddWithValue("@sc", rule.Scope);
            cmd.Parameters.AddWithValue("@st", rule.ScopeTarget);
            cmd.Parameters.AddWithValue("@th", rule.Threshold);
            cmd.Parameters.AddWithValue("@tu", rule.ThresholdUnit);
            cmd.Parameters.AddWithValue("@act", rule.Action);
            cmd.Parameters.AddWithValue("@ie", rule.IsEnabled);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Opens its own connection, separate from the caller's, so each saved alert is a separate
    /// round trip.
    /// </summary>
    private async Task SaveAlertAsync(RiskAlert alert)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTablesAsync(conn);

        // 先更新同一条规则已存在的未确认告警，没有则新增
        const string findSql = @"
            UPDATE risk_alerts
            SET message = @msg, current_value = @cv, threshold = @th,
                alert_level = @level
            WHERE rule_id = @rid AND NOT is_resolved";
        // Updates every unresolved alert of the rule, keeping one open record per breach;
        // rule_name, rule_type and create_time keep their first values.
        await using var findCmd = new NpgsqlCommand(findSql, conn);
        findCmd.Parameters.AddWithValue("@rid", alert.RuleId);
        findCmd.Parameters.AddWithValue("@level", alert.AlertLevel);
        findCmd.Parameters.AddWithValue("@msg", alert.Message);
        findCmd.Parameters.AddWithValue("@cv", alert.CurrentValue);
        findCmd.Parameters.AddWithValue("@th", alert.Threshold);
        int affected = await findCmd.ExecuteNonQueryAsync();
        // Insert only when no open alert for this rule exists, such as the first breach or the
        // first one after a resolve.
        if (affected > 0) return;

        const string insertSql = @"
            INSERT INTO risk_alerts
                (rule_id, rule_name, rule_type, alert_level, message,
                 current_value, threshold, create_time)
            VALUES
                (@rid, @rn, @rt, @level, @msg,
                 @cv, @th, CURRENT_TIMESTAMP)";
        await using var cmd = new NpgsqlCommand(insertSql, conn);
        cmd.Parameters.AddWithValue("@rid", alert.RuleId);
        cmd.Parameters.AddWithValue("@rn", alert.RuleName);
        cmd.Parameters.AddWithValue("@rt", alert.RuleType);
        cmd.Parameters.AddWithValue("@level", alert.AlertLevel);
        cmd.Parameters.AddWithValue("@msg", alert.Message);
        cmd.Parameters.AddWithValue("@cv", alert.CurrentValue);
        cmd.Parameters.AddWithValue("@th", alert.Threshold);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<List<SettlementRecord>> GetRecentSettlementsAsync(long accountId, int limit)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The settlement table's DDL runs before the query so a fresh database can be read without
        // error.
        await using var createCmd = new NpgsqlCommand(DailySettlementService.TableDdl, conn);
        await createCmd.ExecuteNonQueryAsync();

        // Newest settlement first; callers rely on this order for the LIMIT and for picking the
        // previous trading day.
        const string sql = @"SELECT * FROM settlement_history
                    WHERE account_id = @aid ORDER BY settlement_date DESC LIMIT @lim";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@aid", accountId);
        cmd.Parameters.AddWithValue("@lim", limit);
        await using var reader = await cmd.ExecuteReaderAsync();

        var list = new List<SettlementRecord>();
        while (await reader.ReadAsync())
        {
            list.Add(new SettlementRecord
            {
                Id = reader.GetInt64(reader.GetOrdinal("id")),
                SettlementDate = reader.GetDateTime(reader.GetOrdinal("settlement_date")),
                ClosingEquity = reader.GetDecimal(reader.GetOrdinal("closing_equity")),
            });
        }
        return list;
    }

    // ==================== DB 读 ====================

    private static RiskRule ReadRule(NpgsqlDataReader reader)
    {
        // Nullable description and scope_target become empty strings; the other columns are read
        // directly.
        return new RiskRule
        {
            Id = reader.GetInt32(reader.GetOrdinal("id")),
            RuleType = reader.GetString(reader.GetOrdinal("rule_type")),
            RuleName = reader.GetString(reader.GetOrdinal("rule_name")),
            Description = reader.IsDBNull(reader.GetOrdinal("description")) ? "" : reader.GetString(reader.GetOrdinal("description")),
            Scope = reader.GetString(reader.GetOrdinal("scope")),
            ScopeTarget = reader.IsDBNull(reader.GetOrdinal("scope_target")) ? "" : reader.GetString(reader.GetOrdinal("scope_target")),
            Threshold = reader.GetDecimal(reader.GetOrdinal("threshold")),
            ThresholdUnit = reader.GetString(reader.GetOrdinal("threshold_unit")),
            Action = reader.GetString(reader.GetOrdinal("action")),
            IsEnabled = reader.GetBoolean(reader.GetOrdinal("is_enabled")),
            CreateTime = reader.GetDateTime(reader.GetOrdinal("create_time")),
            UpdateTime = reader.GetDateTime(reader.GetOrdinal("update_time")),
        };
    }

    /// <summary>
    /// A NULL resolve_time, which open alerts have, maps to null; NULL text columns become empty
    /// strings.
    /// </summary>
    private static RiskAlert ReadAlert(NpgsqlDataReader reader)
    {
        return new RiskAlert
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            RuleId = reader.GetInt32(reader.GetOrdinal("rule_id")),
            RuleName = reader.IsDBNull(reader.GetOrdinal("rule_name")) ? "" : reader.GetString(reader.GetOrdinal("rule_name")),
            RuleType = reader.IsDBNull(reader.GetOrdinal("rule_type")) ? "" : reader.GetString(reader.GetOrdinal("rule_type")),
            AlertLevel = reader.GetString(reader.GetOrdinal("alert_level")),
            Message = reader.IsDBNull(reader.GetOrdinal("message")) ? "" : reader.GetString(reader.GetOrdinal("message")),
            CurrentValue = reader.GetDecimal(reader.GetOrdinal("current_value")),
            Threshold = reader.GetDecimal(reader.GetOrdinal("threshold")),
            IsResolved = reader.GetBoolean(reader.GetOrdinal("is_resolved")),
            CreateTime = reader.GetDateTime(reader.GetOrdinal("create_time")),
            ResolveTime = reader.IsDBNull(reader.GetOrdinal("resolve_time")) ? null : reader.GetDateTime(reader.GetOrdinal("resolve_time")),
        };
    }
}

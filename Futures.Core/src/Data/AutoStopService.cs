/*
 * Every five seconds, scans open futures positions and saved strategies. It closes any position or
 * strategy whose stop-loss or take-profit has triggered, and settles placed strategies that have a
 * leg expiring within a week. It then runs risk rules on what is still open and refreshes limit
 * orders. Start drives the cycle from a timer, RefreshAsync runs the same cycle on demand, and a
 * single-slot semaphore lets only one cycle run at a time, skipping overlapping calls instead of
 * queueing them. Outcomes are reported per item through OnAutoClose and per cycle through
 * OnMonitorError and LastError.
 */
using Microsoft.Extensions.Logging;
using Futures.Core.Logging;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 止损止盈自动监控服务 — 每5秒扫描所有持仓
/// 触发止损/止盈时自动调用平仓
/// </summary>
public class AutoStopService : IAutoStopService, IDisposable
{
    private static readonly ILogger _logger =
        LogManager.CreateLogger("AutoStopService");
    /// <summary>
    /// Used as the timer period; the first tick fires at once because Start passes a zero due time.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Inclusive upper bound in IsNearExpiry: a leg 7 days from expiry counts as near, one 8 days
    /// away does not.
    /// </summary>
    private const int ExpiryCloseDays = 7;

    private readonly ITradingPositionService _tradingPositionService;
    private readonly ISavedStrategyService _savedStrategyService;
    /// <summary>
    /// Invoked again at every use, so each close, settlement, account read and limit-order refresh
    /// works on whatever broker instance the factory returns at that moment.
    /// </summary>
    private readonly Func<IBrokerService> _brokerServiceFactory;
    /// <summary>
    /// When null, the whole risk-rule step of the cycle is skipped.
    /// </summary>
    private readonly Func<IRiskControlService>? _riskControlServiceFactory;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Count 1 and maximum 1, used only as a non-blocking gate around MonitorCycleAsync.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Volatile because timer callbacks read it on pool threads while Start and Stop write it from
    /// the caller's thread.
    /// </summary>
    private volatile bool _isRunning;

    /// <summary>
    /// Reason codes sent are "take_profit", "stop_loss" or "expiry"; the last flag tells whether
    /// the id is a strategy id or a position id.
    /// </summary>
    public event Action<int, string, bool, bool>? OnAutoClose; // positionId/strategyId, reason, success, isStrategy
    public event Action<string>? OnMonitorError;

    public string? LastError { get; private set; }
    public bool IsRunning => _isRunning;

    /// <param name="riskControlServiceFactory">返回 IRiskControlService 的工厂，用于风控规则检查</param>
    public AutoStopService(
        ITradingPositionService tradingPositionService,
        ISavedStrategyService savedStrategyService,
        Func<IBrokerService> brokerServiceFactory,
        Func<IRiskControlService>? riskControlServiceFactory = null)
    {
        _tradingPositionService = tradingPositionService;
        _savedStrategyService = savedStrategyService;
        _brokerServiceFactory = brokerServiceFactory;
        _riskControlServiceFactory = riskControlServiceFactory;
    }

    /// <summary>
    /// 启动每5秒自动监控
    /// </summary>
    public void Start()
    {
        // A second Start while running does nothing.
        if (_isRunning) return;
        _isRunning = true;
        _timer = new System.Threading.Timer(
            async _ => await MonitorCycleAsync(),
            null,
            TimeSpan.Zero,
            CheckInterval);
        _logger.LogInformation("启动 — 每5秒监控止损止盈");
    }

    /// <summary>
    /// 停止监控
    /// </summary>
    public void Stop()
    {
        // Clearing the flag first makes any tick already dispatched return at the top of
        // MonitorCycleAsync; Change only suspends the timer, and Dispose releases it.
        _isRunning = false;
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _logger.LogInformation("停止监控");
    }

    /// <summary>
    /// 手动立即执行一次检查
    /// </summary>
    public async Task RefreshAsync()
    {
        // Does not wait for a cycle already in progress and does nothing while the service is
        // stopped, so the returned task can complete without any check having run.
        await MonitorCycleAsync();
    }

    private async Task MonitorCycleAsync()
    {
        if (!_isRunning) return;
        // A zero timeout means the call gives up at once if another cycle holds the slot, so a
        // cycle longer than five seconds makes later ticks be dropped.
        if (!await _semaphore.WaitAsync(0)) return;

        try
        {
            // Both lists are read once and this snapshot is used for the rest of the cycle,
            // including the risk portfolio.
            var positions = await _tradingPositionService.GetOpenPositionsAsync();
            var strategies = await _savedStrategyService.GetOpenStrategiesAsync();

            // 追踪本轮已平仓的持仓，风控检查时排除（避免用旧快照重复平仓已关持仓）。
            var closedFuturesIds = new System.Collections.Generic.HashSet<int>();
            var closedStrategyIds = new System.Collections.Generic.HashSet<int>();

            if (positions.Count > 0)
            {
                // Prices are refreshed on the fetched objects before their trigger flags are read
                // below.
                await _tradingPositionService.RefreshPricesAsync(positions);
                var triggered = positions.Where(p => p.IsStopLossTriggered || p.IsTakeProfitTriggered).ToList();
                foreach (var pos in triggered)
                {
                    string reason;
                    string reasonDisplay;
                    // When both flags are set, take-profit wins; the stop-loss display text falls
                    // back to "止损" only when StopTriggerReason is null or empty.
                    if (pos.IsTakeProfitTriggered)
                    {
                        reason = "take_profit";
                        reasonDisplay = "止盈";
                    }
                    else
                    {
                        reason = "stop_loss";
                        reasonDisplay = !string.IsNullOrEmpty(pos.StopTriggerReason) ? pos.StopTriggerReason : "止损";
                    }

                    try
                    {
                        _logger.LogInformation(
                            "自动{reason} #{posId} ({strategyName}) 品种={productName} 盈亏={pnl:F1}%",
                            reasonDisplay, pos.Id, pos.StrategyName, pos.ProductName, pos.PnLPercent);
                        var broker = _brokerServiceFactory();
                        // 通过 Broker 关闭持仓
                        var order = await broker.ClosePositionAsync(pos);
                        // A close the broker rejected (e.g. the product's session is shut) is a failure.
                        if (order?.Status == BrokerOrderStatus.Rejected)
                        {
                            _logger.LogWarning("❌ 自动{reason}被拒 #{posId}: {rejectReason}", reasonDisplay, pos.Id, order.RejectReason);
                            OnAutoClose?.Invoke(pos.Id, reason, false, false);
                            continue;
                        }
                        // The ID is recorded only after the broker call succeeds. A position whose
                        // close failed or was rejected stays in the portfolio passed to the risk rules.
                        closedFuturesIds.Add(pos.Id);
                        OnAutoClose?.Invoke(pos.Id, reason, true, false);
                        _logger.LogInformation("✅ 自动{reason}成功 #{posId}", reasonDisplay, pos.Id);
                    }
                    catch (Exception ex)
                    {
                        // Caught per position so one failed close does not stop the remaining
                        // positions; the id is not recorded, so the position stays in the risk
                        // portfolio.
                        _logger.LogError(ex, "❌ 自动{reason}失败 #{posId}", reasonDisplay, pos.Id);
                        OnAutoClose?.Invoke(pos.Id, reason, false, false);
                    }
                }
            }

            // ===== 策略监控 =====
            if (strategies.Count > 0)
            {
                await _savedStrategyService.RefreshPricesAsync(strategies);

                // 临近到期的已执行策略 → 平仓
                var expiringStrategies = strategies
                    .Where(s => s.IsPlaced && !s.IsTakeProfitTriggered && !s.IsStopLossTriggered
                             && IsNearExpiry(s))
                    .ToList();
                foreach (var expStrategy in expiringStrategies)
                {
                    try
                    {
                        _logger.LogInformation(
                            "自动平仓 策略#{strategyId} 临近到期（剩余≤{days}天） 品种={productName}",
                            expStrategy.Id, 21, expStrategy.ProductName);
                        var broker = _brokerServiceFactory();
                        var settlement = await broker.SettleStrategyCloseAsync(expStrategy.Id, "expiry");
                        _logger.LogInformation(
                            "临近到期平仓结算 释放占用 {released:N2} 已实现盈亏 {realized:N2}",
                            settlement.ReleasedFund, settlement.RealizedPnL);
                        // Recorded only after the settlement call returns without throwing.
                        closedStrategyIds.Add(expStrategy.Id);
                        OnAutoClose?.Invoke(expStrategy.Id, "expiry", true, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "❌ 临近到期平仓失败 策略#{strategyId}", expStrategy.Id);
                        OnAutoClose?.Invoke(expStrategy.Id, "expiry", false, true);
                    }
                }
                // Dropping settled strategies keeps them out of the triggered pass and out of the
                // risk portfolio. A strategy whose expiry settlement threw stays in the list, but
                // its flags were clear, so it is not settled again in this cycle.
                if (closedStrategyIds.Count > 0)
                    strategies = strategies.Where(s => !closedStrategyIds.Contains(s.Id)).ToList();

                var triggeredStrategies = strategies
                    .Where(s => s.IsStopLossTriggered || s.IsTakeProfitTriggered)
                    .ToList();
                foreach (var strategy in triggeredStrategies)
                {
                    string reason;
                    string reasonDisplay;
                    // Same precedence and display fallback as for futures positions.
                    if (strategy.IsTakeProfitTriggered)
                    {
                        reason = "take_profit";
                        reasonDisplay = "止盈";
                    }
                    else
                    {
                        reason = "stop_loss";
                        reasonDisplay = !string.IsNullOrEmpty(strategy.StopTriggerReason) ? strategy.StopTriggerReason : "止损";
                    }

                    try
                    {
                        _logger.LogInformation(
                            "自动{reason} 策略#{strategyId} ({strategyName}) 品种={productName} 盈亏={pnl:F1}%",
                            reasonDisplay, strategy.Id, strategy.Name, strategy.ProductName, strategy.PnLPercent);
                        var broker = _brokerServiceFactory();
                        // The reason code is passed through to the broker settlement.
                        var settle = await broker.SettleStrategyCloseAsync(strategy.Id, reason);
                        _logger.LogInformation(
                            "策略平仓结算 释放占用 {released:N2} 已实现盈亏 {realized:N2}",
                            settle.ReleasedFund, settle.RealizedPnL);
                        closedStrategyIds.Add(strategy.Id);
                        OnAutoClose?.Invoke(strategy.Id, reason, true, true);
                        _logger.LogInformation("✅ 自动{reason}成功 策略#{strategyId}", reasonDisplay, strategy.Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "❌ 自动{reason}失败 策略#{strategyId}", reasonDisplay, strategy.Id);
                        OnAutoClose?.Invoke(strategy.Id, reason, false, true);
                    }
                }
            }

            // 风控规则检查
            try
            {
                if (_riskControlServiceFactory != null)
                {
                    // 构建本轮仍开放的组合头寸供风控评估，排除本轮已平仓的持仓。
                    var portfolio = new List<PortfolioPosition>(positions.Count + strategies.Count);
                    foreach (var p in positions.Where(p => !closedFuturesIds.Contains(p.Id)))
                        portfolio.Add(PortfolioPosition.FromTradingPosition(p));
                    foreach (var s in strategies.Where(s => !closedStrategyIds.Contains(s.Id)))
                        portfolio.Add(PortfolioPosition.FromSavedStrategy(s));
                    // The account comes from a fresh broker instance, and its Id is passed
                    // separately to the rule check.
                    var account = await _brokerServiceFactory().GetAccountAsync();
                    await _riskControlServiceFactory().CheckRulesAsync(account.Id, account, portfolio);
                }
            }
            catch (Exception ex)
            {
                // Risk failures are only logged; they do not set LastError or raise
                // OnMonitorError.
                _logger.LogError(ex, "风控规则检查失败");
            }

            // 限价单刷新（独立 try/catch 避免互相拖累）
            try
            {
                // Returns the number of matched limit orders, which is logged only when positive.
                var matched = await _brokerServiceFactory().RefreshAsync();
                if (matched > 0)
                    _logger.LogInformation("限价单匹配: {count} 单", matched);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "限价单刷新失败");
            }
        }
        catch (Exception ex)
        {
            // Reached only by exceptions outside the inner try blocks, such as failures fetching
            // the lists or refreshing prices; the rest of that cycle is skipped.
            LastError = ex.Message;
            OnMonitorError?.Invoke(ex.Message);
            _logger.LogError(ex, "监控周期异常");
        }
        finally
        {
            // Release happens in finally so that a failed cycle never blocks every later tick.
            // Dispose may have run while this cycle was awaiting; the semaphore is then gone.
            try { _semaphore.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>策略是否有任一腿行权日在 ≤7 天内。</summary>
    private static bool IsNearExpiry(SavedStrategy s)
    {
        // Local calendar dates are compared, so time of day is ignored: an expiry next week on the
        // same weekday gives 7 and counts, while one that passed yesterday gives -1 and does not.
        var today = DateTime.Today;
        foreach (var leg in s.Legs)
        {
            // Legs without an expiry date are skipped; a strategy with no dated legs is never near
            // expiry.
            if (leg.ExpiryDate == null) continue;
            var days = (leg.ExpiryDate.Value.Date - today).Days;
            if (days >= 0 && days <= ExpiryCloseDays) return true;
        }
        return false;
    }

    public void Dispose()
    {
        // Stopping first makes late ticks return early before the timer and semaphore are
        // disposed.
        Stop();
        _timer?.Dispose();
        _semaphore.Dispose();
    }
}

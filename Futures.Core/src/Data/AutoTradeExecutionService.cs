/*
 * Evaluates analysis-driven trading opportunities and places automatic futures orders or multi-leg
 * options strategies through the same broker calls used for manual orders, recording each decision
 * as a row in auto_trade_log. EvaluateAsync handles one batch under a shared semaphore. For each
 * opportunity it publishes the latest direction and timing to the broker guard, then either takes
 * the options path or runs the futures checks for eligibility, session, open position and existing
 * auto orders before placing. A timer started by Start calls CheckFillsOnceAsync to log fills of
 * auto entry orders and cancel stale ones, while the AutoStop close event drives the take-profit
 * and stop-loss exit rows. Rows of one trade share an execution id from GetExecutionIdAsync, and
 * LogNewAsync drops any row whose (dedup key, action) pair already exists, so repeated ticks and
 * restarts do not duplicate history.
 */
using Futures.Core.Helpers;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 自动执行交易服务 — 评估高确信度交易机会并按计划自动下单
///
/// 由「研判」结果驱动，严格复用人工下单通道（placeOrder）：
/// - 方向为 看多/看空 且时机为 优/良，才视为可执行
/// - 限价取自研判计划（PlanEntryPrice）
/// - 优时机 → 市价单；良时机 → 限价单
/// - 已有持仓则跳过；同方向挂单计划未变则继续等待
/// - 后台按时间段持续跟踪：成交 / 止盈 / 止损平仓均写入 auto_trade_log
/// </summary>
public class AutoTradeExecutionService : IAutoTradeExecutionService, IDisposable
{
    private static readonly ILogger _logger = LogManager.CreateLogger("AutoTradeExecutionService");
    // 成交/出场跟踪改为定时器 + 委托强钩子，兜底间隔拉长为 10 秒
    private static readonly TimeSpan FillCheckInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Auto futures orders are recognized by this substring in the strategy name. Options strategy
    /// names end with OptionsAutoTag instead, and that tag does not contain this one.
    /// </summary>
    public const string AutoTag = "·AUTO";
    public const string OptionsAutoTag = "·期权AUTO";
    /// <summary>
    /// Close orders carry this suffix and must never be treated as entries.
    /// </summary>
    private const string CloseOrderSuffix = "-平仓";

    // 期货品种 → 主力合约映射查询键
    private static readonly Dictionary<string, string> MainContractMap
        = new(StringComparer.OrdinalIgnoreCase)
    {
        { "au", "SHFE.au" }, { "ag", "SHFE.ag" }, { "cu", "SHFE.cu" }, { "al", "SHFE.al" }, { "zn", "SHFE.zn" },
        { "pb", "SHFE.pb" }, { "ni", "SHFE.ni" }, { "sn", "SHFE.sn" }, { "rb", "SHFE.rb" }, { "hc", "SHFE.hc" },
        { "ss", "SHFE.ss" }, { "ru", "SHFE.ru" }, { "bu", "SHFE.bu" }, { "fu", "SHFE.fu" }, { "sp", "SHFE.sp" },
        { "ao", "SHFE.ao" }, { "br", "SHFE.br" }, { "sc", "INE.sc" }, { "lu", "INE.lu" }, { "nr", "INE.nr" },
        { "bc", "INE.bc" }, { "ec", "INE.ec" },
        { "a",  "DCE.a" }, { "b", "DCE.b" }, { "m", "DCE.m" }, { "y", "DCE.y" }, { "p", "DCE.p" },
        { "c",  "DCE.c" }, { "cs", "DCE.cs" }, { "jd", "DCE.jd" }, { "lh", "DCE.lh" }, { "i", "DCE.i" },
        { "j",  "DCE.j" }, { "jm", "DCE.jm" }, { "l", "DCE.l" }, { "pp", "DCE.pp" }, { "v", "DCE.v" },
        { "eg", "DCE.eg" }, { "eb", "DCE.eb" }, { "pg", "DCE.pg" }, { "rr", "DCE.rr" }, { "fb", "DCE.fb" },
        { "bb", "DCE.bb" },
        { "sr", "CZCE.SR" }, { "cf", "CZCE.CF" }, { "cy", "CZCE.CY" }, { "ta", "CZCE.TA" }, { "ma", "CZCE.MA" },
        { "fg", "CZCE.FG" }, { "sa", "CZCE.SA" }, { "rm", "CZCE.RM" }, { "oi", "CZCE.OI" }, { "rs", "CZCE.RS" },
        { "wh", "CZCE.WH" }, { "pm", "CZCE.PM" }, { "jr", "CZCE.JR" }, { "lr", "CZCE.LR" }, { "ri", "CZCE.RI" },
        { "sf", "CZCE.SF" }, { "sm", "CZCE.SM" }, { "zc", "CZCE.ZC" }, { "ur", "CZCE.UR" }, { "ap", "CZCE.AP" },
        { "cj", "CZCE.CJ" }, { "pf", "CZCE.PF" }, { "pk", "CZCE.PK" }, { "px", "CZCE.PX" }, { "sh", "CZCE.SH" },
        { "si", "GFEX.si" }, { "lc", "GFEX.lc" }, { "gf", "GFEX.gf" },
        { "if", "CFFEX.IF" }, { "ih", "CFFEX.IH" }, { "ic", "CFFEX.IC" }, { "im", "CFFEX.IM" },
        { "t",  "CFFEX.T" }, { "tf", "CFFEX.TF" }, { "ts", "CFFEX.TS" }, { "tl", "CFFEX.TL" },
    };

    /// <summary>
    /// All collaborators are injected and kept for the service's lifetime. Dispose releases only
    /// the timer and the semaphore, never these services.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    private readonly IBrokerService _brokerService;
    private readonly ITradingPositionService _positionService;
    private readonly IAutoStopService _autoStopService;
    private readonly IFuturesMappingPersistenceService _mappingService;
    private readonly ISignalHistoryService _signalHistoryService;
    private readonly IProductSessionService _sessionService;
    private readonly ISavedStrategyService _savedStrategyService;
    /// <summary>
    /// This one-slot gate is shared by EvaluateAsync, which waits for it, and CheckFillsOnceAsync,
    /// which skips the tick if the gate is busy. Order placement and fill tracking never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Guards only _nextExecutionId. Both the fast path and the re-seed in GetExecutionIdAsync take
    /// it, so increments never race.
    /// </summary>
    private readonly object _executionIdLock = new();
    /// <summary>
    /// These maps and sets are process-local and start empty after a restart. Each use has a
    /// database fallback.
    /// </summary>
    private readonly HashSet<long> _loggedOrderIds = new();
    /// <summary>
    /// Position id to execution id, filled by LinkPositionForOrderAsync after a futures fill and
    /// read by OnAutoClose. Position ids and strategy ids are separate number spaces, so strategies
    /// get their own map below.
    /// </summary>
    private readonly Dictionary<int, long> _positionToExecution = new();
    /// <summary>
    /// Strategy id to execution id for options strategies. It is set right after a successful
    /// options placement and refilled from the database by IsAutoOptionsStrategyAsync when missing.
    /// </summary>
    private readonly Dictionary<int, long> _strategyToExecution = new();
    /// <summary>
    /// Null until Start runs. Stop parks it with an infinite due time, and Dispose releases it.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Volatile because timer callbacks read it on thread-pool threads while Start and Stop write
    /// it from the caller's thread.
    /// </summary>
    private volatile bool _isRunning;
    /// <summary>
    /// Starts at -1, meaning not yet seeded from the database. GetExecutionIdAsync treats any value
    /// up to 0 as unseeded.
    /// </summary>
    private long _nextExecutionId = -1;
    /// <summary>
    /// Backing fields for the two switches. Neither is persisted here, so both start off in a new
    /// process.
    /// </summary>
    private bool _enabled;
    private bool _optionsEnabled;

    /// <summary>
    /// Gates the futures branch of EvaluateAsync. OnAutoClose keeps logging exits while either this
    /// switch or the options switch is on.
    /// </summary>
    public bool IsEnabled
    {
        get => _enabled;
        set
        {
            // The setter logs on every assignment, even when the value does not change.
            _enabled = value;
            _logger.LogInformation("期货自动执行开关 = {state}", value ? "开" : "关");
        }
    }

    /// <summary>期权自动执行开关（独立于期货开关）</summary>
    public bool IsOptionsEnabled
    {
        // Gates only the options branch. With it on and the futures switch off, products without
        // an executable options plan are skipped.
        get => _optionsEnabled;
        set
        {
            _optionsEnabled = value;
            _logger.LogInformation("期权自动执行开关 = {state}", value ? "开" : "关");
        }
    }
    /// <summary>
    /// Counts accepted futures orders, limit orders not yet filled included, and successful options
    /// placements. It is process-local and never reset here.
    /// </summary>
    public int ExecutedCount { get; private set; }
    /// <summary>
    /// Holds the most recent failure message. Later successes do not clear it.
    /// </summary>
    public string? LastError { get; private set; }
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Raised by LogNewAsync right after a row is inserted, on the thread that did the insert. Rows
    /// dropped by the dedup check raise nothing.
    /// </summary>
    public event Action<AutoTradeLogEntry>? OnExecutionLogAdded;
    /// <summary>
    /// Raised only when EvaluateAsync fails as a whole. Failures in ticks, sweeps and exits update
    /// LastError or the log instead.
    /// </summary>
    public event Action<string>? OnMonitorError;

    /// <summary>
    /// Only stores dependencies. No database or timer work happens until Start or the first
    /// evaluation.
    /// </summary>
    public AutoTradeExecutionService(IDbConnectionFactory db,
                                    IBrokerService brokerService,
                                    ITradingPositionService positionService,
                                    IAutoStopService autoStopService,
                                    IFuturesMappingPersistenceService mappingService,
                                    ISignalHistoryService signalHistoryService,
                                    IProductSessionService sessionService,
                                    ISavedStrategyService savedStrategyService)
    {
        _db = db;
        _brokerService = brokerService;
        _positionService = positionService;
        _autoStopService = autoStopService;
        _mappingService = mappingService;
        _signalHistoryService = signalHistoryService;
        _sessionService = sessionService;
        _savedStrategyService = savedStrategyService;
    }

    /// <summary>
    /// Safe to call twice: the running flag keeps a second event subscription and a second timer
    /// from being created.
    /// </summary>
    public void Start()
    {
        if (_isRunning) return;
        _isRunning = true;
        // 强钩子：AutoStop 监测到止盈/止损触发平仓时，经委托立即推送（不再等轮询）
        _autoStopService.OnAutoClose += OnAutoClose;
        // The first tick fires 3 seconds after Start, then every 10 seconds. The callback is async
        // void, and CheckFillsOnceAsync catches its own errors.
        _timer = new System.Threading.Timer(async _ => await CheckFillsOnceAsync(),
            null, TimeSpan.FromSeconds(3), FillCheckInterval);
        // The first log message is written only after the timer and hook are live.
        _logger.LogInformation("启动 — 每10秒跟踪自动执行订单成交");
    }

    /// <summary>
    /// A no-op when not running, so Dispose can call it unconditionally.
    /// </summary>
    public void Stop()
    {
        if (!_isRunning) return;
        _isRunning = false;
        // After this, take-profit and stop-loss closes are no longer written to the log until
        // Start runs again.
        _autoStopService.OnAutoClose -= OnAutoClose;
        // This stops future ticks. A tick already running finishes, and ticks that arrive after
        // Stop return early on _isRunning.
        _timer?.Change(-1, -1);
        // EvaluateAsync does not check _isRunning, so manual evaluations still place orders after
        // Stop.
        _logger.LogInformation("停止自动执行跟踪");
    }

    /// <summary>
    /// The order matters. Stop halts ticks and detaches the hook, then the timer is released, and
    /// only then the semaphore that ticks and evaluations share.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _timer?.Dispose();
        _semaphore.Dispose();
    }

    /// <summary>
    /// 根据最新研判结果评估可执行机会，对每个符合条件的订单下单
    /// </summary>
    public async Task<int> EvaluateAsync(IReadOnlyList<TradingOpportunity> opportunities)
    {
        // Returns 0 only when both switches are off. Either switch alone lets the loop run, and
        // each branch checks its own switch.
        if (!IsEnabled && !IsOptionsEnabled) return 0;
        // A null list returns before the semaphore is taken, so nothing is locked.
        if (opportunities == null) return 0;

        // Waits without a timeout. An evaluation blocks behind a running tick, whereas a tick
        // skips if an evaluation holds the gate.
        await _semaphore.WaitAsync();
        try
        {
            int placed = 0;
            // Captured once per batch, so every product's day key in this run uses the same date
            // even if the loop crosses midnight.
            var today = DateTime.Today;

            // Opportunities are processed one at a time, each with several broker and database
            // round trips, all inside the semaphore.
            foreach (var opp in opportunities)
            {
                // 向 BrokerService 推送最新执行方向 + 时机，供持有意愿锁守护判断每个挂单是否仍匹配
                _brokerService.AutoExecutionGuard[opp.ProductId] =
                    new AutoExecutionState(opp.FuturesDirection, opp.FuturesEntryTiming);

                // ── 期权模式：该品种有结构化可执行期权计划时优先走期权通道 ──
                if (IsOptionsEnabled)
                {
                    // Set only on the options branch. The null-forgiving use inside
                    // ExecuteOptionsOpportunityAsync relies on this non-null check.
                    var plan = opp.OptionsPlan;
                    // An executable options plan takes the product away from the futures path
                    // whether placement succeeds, skips or is rejected.
                    if (plan != null && plan.IsExecutable)
                    {
                        if (await ExecuteOptionsOpportunityAsync(opp))
                            placed++;
                        // Counts toward the batch total only when the options strategy was
                        // actually placed.
                        continue;
                    }
                }

                // The guard was updated above even for products skipped here, so the sweep still
                // sees their latest direction and timing.
                if (!IsEnabled) continue;
                // Ineligible opportunities are dropped without writing a log row. Only the checks
                // after this point produce skip rows.
                if (!IsEligible(opp, out var skipReason))
                    continue;

                // Returns 0 when no matching signal exists or the lookup fails. Rows then carry
                // signal id 0.
                var signalId = await ResolveSignalIdForOppAsync(opp);

                // This is a per-day key, e.g. "au|看多|yyyy-MM-dd". All skip rows for the product
                // and direction share it, and LogNewAsync dedups on (key, action). So only the
                // first skip of the day is recorded, whatever its reason.
                var dedupKey = BuildDedupKey(opp.ProductId, opp.FuturesDirection, today);

                // 交易时段门禁：现货/无夜盘品种休市或未营业时一律不自动下单（区分真实盘休市）
                if (!await _sessionService.IsTradingTimeAsync(DateTime.Now, opp.ProductId))
                {
                    // The execution id is drawn before LogNewAsync checks for duplicates, so a
                    // skip that is dropped as a duplicate still consumes a counter value.
                    await LogNewAsync(new AutoTradeLogEntry
                    {
                        ExecutionId = await GetExecutionIdAsync(),
                        DedupKey = dedupKey,
                        ProductId = opp.ProductId,
                        ProductName = opp.ProductName,
                        StrategyName = opp.FuturesStrategyName,
                        Direction = opp.FuturesDirection,
                        Action = "skip",
                        Price = opp.UnderlyingPrice,
                        Volume = opp.SuggestedVolume,
                        Status = "跳过",
                        Message = "当前非该品种交易时段（休市/无夜盘），跳过自动下单",
                        SignalId = signalId
                    });
                    // Nothing else for this product runs outside its session, including the
                    // cancellation of its old auto orders.
                    continue;
                }

                // ── 最新结论驱动：同品种只允许「方向 + 时机」对应的一个挂单 ──
                var allActiveOrders = await _brokerService.GetActiveOrdersAsync();
                // Only orders tagged with AutoTag count here, so manual orders for the same
                // product are never cancelled below. Options strategy names carry "·期权AUTO", which
                // does not contain "·AUTO", so they are not picked up.
                var activeOrders = allActiveOrders
                    .Where(o => !string.IsNullOrEmpty(o.StrategyName)
                                && o.StrategyName.Contains(AutoTag)
                                && string.Equals(o.ProductId, opp.ProductId, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Positions are read once per opportunity, and the first one for the product found
                // case-insensitively is the one reported in the skip message.
                var positions = await _positionService.GetOpenPositionsAsync();
                var openPos = positions.FirstOrDefault(p =>
                    string.Equals(p.ProductId, opp.ProductId, StringComparison.OrdinalIgnoreCase));

                // Any open position for the product blocks a new entry, whatever its direction or
                // whether it was opened manually.
                if (openPos != null)
                {
                    // While a position is open, existing auto orders for the product are left in
                    // place. Only the sweep can cancel them.
                    await LogNewAsync(new AutoTradeLogEntry
                    {
                        ExecutionId = await GetExecutionIdAsync(),
                        DedupKey = dedupKey,
                        ProductId = opp.ProductId,
                        ProductName = opp.ProductName,
                        StrategyName = opp.FuturesStrategyName,
                        Direction = opp.FuturesDirection,
                        Action = "skip",
                        Price = opp.UnderlyingPrice,
                        Volume = opp.SuggestedVolume,
                        Status = "跳过",
                        Message = $"已有持仓 #{openPos.Id}（{openPos.Direction}），不再自动开新仓",
                        SignalId = signalId
                    });
                    continue;
                }

                // Matches on the exact direction string. A pending opposite-direction order never
                // counts as unchanged and is cancelled below.
                var sameSideUnchanged = activeOrders.FirstOrDefault(o =>
                    string.Equals(o.Direction, opp.FuturesDirection, StringComparison.Ordinal));

                // 同方向挂单且关键计划/时机未变 → 继续等待；
                // 时机为优时不沿用旧挂单，统一撤旧挂新。
                if (sameSideUnchanged != null
                    && opp.FuturesEntryTiming != "优"
                    && Math.Abs((sameSideUnchanged.Price ?? 0m) - opp.PlanEntryPrice) <= 0.0001m
                    && sameSideUnchanged.Volume == opp.SuggestedVolume)
                {
                    // Example: a pending limit buy at 512.30 for 2 lots and a 良 plan at 512.30 for
                    // 2 lots means waiting. If the plan moves to 512.50, the check fails and the
                    // order is replaced. A null order price counts as 0, which never matches
                    // because IsEligible requires a positive plan price.
                    await LogNewAsync(new AutoTradeLogEntry
                    {
                        ExecutionId = await GetExecutionIdAsync(),
                        DedupKey = dedupKey,
                        ProductId = opp.ProductId,
                        ProductName = opp.ProductName,
                        StrategyName = opp.FuturesStrategyName,
                        Direction = opp.FuturesDirection,
                        Action = "skip",
                        Price = opp.UnderlyingPrice,
                        Volume = opp.SuggestedVolume,
                        Status = "跳过",
                        Message = "已有同方向挂单且计划未变，继续等待成交",
                        SignalId = signalId
                    });
                    // The skip row shares the day key, so after the first skip of the day this
                    // wait is no longer recorded.
                    continue;
                }

                // 最新结论与现有挂单不再匹配：撤销本品种全部自动挂单，再按当前研判重挂
                foreach (var order in activeOrders)
                    await CancelOrderWithLogAsync(order, "自动执行计划更新，撤单后按新计划重挂");

                // 订单绑定主力合约（而非当月合约）
                var symbol = await ResolveMainContractSymbolAsync(opp.ProductId);
                // Covers both an unmapped product and a mapping lookup that failed or came back
                // empty.
                if (string.IsNullOrEmpty(symbol))
                {
                    // The message reports a missing mapping even when the lookup itself threw.
                    await LogNewAsync(new AutoTradeLogEntry
                    {
                        ExecutionId = await GetExecutionIdAsync(),
                        DedupKey = dedupKey,
                        ProductId = opp.ProductId,
                        ProductName = opp.ProductName,
                        StrategyName = opp.FuturesStrategyName,
                        Direction = opp.FuturesDirection,
                        Action = "skip",
                        Price = opp.UnderlyingPrice,
                        Volume = opp.SuggestedVolume,
                        Status = "跳过",
                        Message = "无主力合约映射，无法下单",
                        SignalId = signalId
                    });
                    // Nothing blocks a retry, so the next batch tries the lookup again.
                    continue;
                }

                // ── 构建订单 ──
                // 复用人工下单通道，保证风控 / 拒单规则一致
                var order2 = await _brokerService.PlaceOrderAsync(
                    symbol,
                    opp.ProductId,
                    opp.FuturesDirection == "看多" ? BrokerOrderSide.BUY : BrokerOrderSide.SELL,
                    GetOrderType(opp.FuturesEntryTiming),
                    opp.SuggestedVolume,
                    opp.FuturesEntryTiming == "优"
                        ? (opp.UnderlyingPrice > 0 ? opp.UnderlyingPrice : null)
                        : opp.PlanEntryPrice,
                    opp.FuturesDirection,
                    opp.FuturesStrategyName + AutoTag,
                    $"{opp.FuturesEntryTiming}时机自动执行 计划入场 {opp.PlanEntryPrice:N2}",
                    1m,
                    opp.TakeProfitRule,
                    opp.StopLossRule);

                // The per-order key is "product|direction|p:{orderId}", e.g. "au|看多|p:123". Fill
                // and cancel rows for this order reuse it, through FindExecutionByOrderAsync.
                var orderDedupKey = BuildOrderDedupKey(opp.ProductId, opp.FuturesDirection, order2.Id);

                // A rejection still produces an order with an id, so the reject row is keyed by
                // that order.
                if (order2.Status == BrokerOrderStatus.Rejected)
                {
                    // The reject row takes a fresh execution id that nothing else shares. No check
                    // blocks on reject rows, so the product is tried again in the next batch.
                    await LogNewAsync(new AutoTradeLogEntry
                    {
                        ExecutionId = await GetExecutionIdAsync(),
                        DedupKey = orderDedupKey,
                        ProductId = opp.ProductId,
                        ProductName = opp.ProductName,
                        Contract = symbol,
                        StrategyName = opp.FuturesStrategyName,
                        Direction = opp.FuturesDirection,
                        Action = "reject",
                        ActionTime = DateTime.Now,
                        Price = order2.Price ?? opp.PlanEntryPrice,
                        Volume = order2.Volume,
                        Status = "失败",
                        Message = order2.RejectReason,
                        OrderId = order2.Id,
                        SignalId = signalId
                    });
                    // The broker's reason becomes the service's last error, overwriting any
                    // earlier one.
                    LastError = order2.RejectReason;
                    _logger.LogWarning("自动执行下单被拒 {product}: {reason}", opp.ProductId, order2.RejectReason);
                    // A rejection does not count toward ExecutedCount or the batch total.
                    continue;
                }

                // A new execution id is allocated only after the broker accepts the order. The
                // place row and any later fill, cancel and exit rows share it.
                var executionId = await GetExecutionIdAsync();
                // The price falls back from the order price to the filled price and then to the
                // plan price. The message follows the order type: limit orders wait, and anything
                // else is reported as filled.
                await LogNewAsync(new AutoTradeLogEntry
                {
                    ExecutionId = executionId,
                    DedupKey = orderDedupKey,
                    ProductId = opp.ProductId,
                    ProductName = opp.ProductName,
                    Contract = symbol,
                    StrategyName = opp.FuturesStrategyName,
                    Direction = opp.FuturesDirection,
                    Action = "place",
                    ActionTime = DateTime.Now,
                    Price = order2.Price ?? order2.FilledPrice ?? opp.PlanEntryPrice,
                    Volume = order2.Volume,
                    Status = "成功",
                    Message = order2.Type == BrokerOrderType.Limit
                        ? "已挂单，等待行情触及成交"
                        : "市价单已成交",
                    OrderId = order2.Id,
                    SignalId = signalId
                });

                // 市价单即刻成交：写一条 fill 记录；挂单成交交给 CheckFillsOnceAsync 监测
                if (order2.Status == BrokerOrderStatus.Filled)
                    await LogFillAsync(order2, executionId, orderDedupKey);

                // Incremented for every accepted order, whether or not it has filled yet.
                ExecutedCount++;
                placed++;
                _logger.LogInformation("自动执行下单 #{orderId} {product} {direction} {type} @ {price} ×{vol}手",
                    order2.Id, opp.ProductId, opp.FuturesDirection,
                    order2.Type, order2.Price ?? 0, order2.Volume);
            }

            // Counts accepted futures orders plus successful options placements in this batch.
            return placed;
        }
        catch (Exception ex)
        {
            // Any exception aborts the rest of the batch. Orders placed before it stay placed, but
            // the method returns 0.
            LastError = ex.Message;
            OnMonitorError?.Invoke(ex.Message);
            _logger.LogError(ex, "自动执行评估异常");
            return 0;
        }
        finally
        {
            // Released on every path, so a failed batch does not lock out the timer.
            _semaphore.Release();
        }
    }

    /// <summary>
    /// 期权模式执行一个机会：用 OptionsPositionPlan 直接建多腿期权策略（CSP/SPREAD）。
    /// 资金口径（leg_price × multiplier × quantity）与前端 startStrategy() 一致，
    /// 最终下单交给 BrokerService.PlaceStrategyOrdersAsync。
    /// </summary>
    private async Task<bool> ExecuteOptionsOpportunityAsync(TradingOpportunity opp)
    {
        // Never null here, because EvaluateAsync calls this only after checking that the plan
        // exists and is executable.
        var plan = opp.OptionsPlan!;
        // Read per call, so this key's date can differ from the batch date when a run crosses
        // midnight.
        var today = DateTime.Today;
        // Matches on the plan's direction under the options analysis type, not the futures
        // direction.
        var signalId = await ResolveOptionsSignalIdAsync(opp);

        // 同一期权策略模板每品种每日仅下单一次
        var dedupKey = BuildOptionsDedupKey(opp.ProductId, plan.StrategyId, today);
        // The dedup key is "product|opt:{strategyId}|yyyy-MM-dd", and only a 'place' row blocks. A
        // rejected attempt writes 'reject', so it can be retried the same day.
        if (await HasLoggedAsync(dedupKey, "place"))
        {
            // Skip rows reuse the day key with action 'skip', so only the first skip of the day
            // for this template is recorded, whichever check caused it.
            await LogNewAsync(new AutoTradeLogEntry
            {
                ExecutionId = await GetExecutionIdAsync(),
                DedupKey = dedupKey,
                ProductId = opp.ProductId,
                ProductName = opp.ProductName,
                StrategyName = plan.StrategyName,
                Direction = plan.Direction,
                AssetType = "options",
                Action = "skip",
                Price = opp.UnderlyingPrice,
                Volume = plan.SuggestedVolume,
                Status = "跳过",
                Message = $"期权策略[{plan.StrategyName}] 今日已自动下单，跳过",
                SignalId = signalId
            });
            // A false return means the caller counts nothing and does not fall back to the futures
            // path.
            return false;
        }

        // 交易时段门禁：夜盘未营业/现货休市时不自动下单（区分真实盘休市）
        if (!await _sessionService.IsTradingTimeAsync(DateTime.Now, opp.ProductId))
        {
            // Checked after the daily dedup, so a template already placed today is reported as
            // such even outside trading hours.
            await LogNewAsync(new AutoTradeLogEntry
            {
                ExecutionId = await GetExecutionIdAsync(),
                DedupKey = dedupKey,
                ProductId = opp.ProductId,
                ProductName = opp.ProductName,
                StrategyName = plan.StrategyName,
                Direction = plan.Direction,
                AssetType = "options",
                Action = "skip",
                Price = opp.UnderlyingPrice,
                Volume = plan.SuggestedVolume,
                Status = "跳过",
                Message = "当前非该品种交易时段（休市/无夜盘），跳过期权自动下单",
                SignalId = signalId
            });
            // As with futures, a closed session produces one skip row and no order.
            return false;
        }

        // 已有未平仓的自动期权策略则跳过（期权策略可多标的并存，但不重复开同品种）
        var openStrategies = await _savedStrategyService.GetOpenStrategiesAsync();
        // Only strategies whose name contains OptionsAutoTag count. A manual strategy on the same
        // product does not block auto opening.
        var existingAuto = openStrategies.FirstOrDefault(s =>
            s.Name.Contains(OptionsAutoTag)
            && string.Equals(s.ProductId, opp.ProductId, StringComparison.OrdinalIgnoreCase));
        // The first open auto strategy for the product is named in the message. Its direction and
        // template do not matter.
        if (existingAuto != null)
        {
            // Several open auto strategies can exist across products, but this check allows at
            // most one per product.
            await LogNewAsync(new AutoTradeLogEntry
            {
                ExecutionId = await GetExecutionIdAsync(),
                DedupKey = dedupKey,
                ProductId = opp.ProductId,
                ProductName = opp.ProductName,
                StrategyName = plan.StrategyName,
                Direction = plan.Direction,
                AssetType = "options",
                Action = "skip",
                Price = opp.UnderlyingPrice,
                Volume = plan.SuggestedVolume,
                Status = "跳过",
                Message = $"已有未平仓自动期权策略 #{existingAuto.Id} [{existingAuto.Name}]，不再重复开仓",
                SignalId = signalId
            });
            // The block lasts until that strategy is closed and drops out of the open list.
            return false;
        }

        // 资金上限检查（同 前端startStrategy 口径：累计占用 ≤ 账户权益50%）
        try
        {
            // Any exception from here through the cap check is caught below, and placement then
            // proceeds without a cap.
            var account = await _brokerService.GetAccountAsync();
            // Equity here is balance plus margin. The cap is applied only when equity is positive.
            // If account lookup or the sum throws, the check is skipped and placement continues.
            var equity = account.Balance + account.Margin;
            // Sums held funds over all open placed strategies, manual ones included, since the
            // list is not filtered by name.
            var allOpenPlaced = await _savedStrategyService.GetOpenPlacedStrategiesAsync();
            var currentHeld = allOpenPlaced.Sum(s => s.HeldFund);
            // This uses the plan's per-leg quantities scaled by SuggestedVolume, as placed. A futures
            // leg, long or short, takes its margin. A BUY option leg costs price × multiplier ×
            // quantity. A SELL option leg takes the larger of that premium and underlying ×
            // multiplier × margin rate × quantity. Example: a SELL leg at 20 with
            // multiplier 10 and quantity 1 has a premium of 200. With underlying 3000 and margin
            // rate 0.1, the margin is 3000 × 10 × 0.1 × 1 = 3000, so the leg counts as 3000.
            var newFund = plan.Legs.Sum(l =>
            {
                // The per-leg quantity is scaled by the suggested volume here, as it is for the
                // legs actually placed below.
                var pv = (decimal)l.EntryPrice * (decimal)l.Multiplier * (decimal)(l.Quantity * plan.SuggestedVolume);
                var uv = plan.UnderlyingPrice * (decimal)l.Multiplier * plan.MarginRate * (decimal)(l.Quantity * plan.SuggestedVolume);
                if (l.OptionType == 'F') return uv;
                if (l.Direction == "BUY") return pv;
                return Math.Max(pv, uv);
            });
            // Example: with equity 100,000 the cap is 50,000. If 45,000 is already held and the
            // new legs need 6,000, the total of 51,000 exceeds the cap and the opportunity is
            // skipped.
            if (equity > 0 && currentHeld + newFund > equity * 0.50m)
            {
                // The skip row records the three figures used in the comparison, rounded to whole
                // units.
                await LogNewAsync(new AutoTradeLogEntry
                {
                    ExecutionId = await GetExecutionIdAsync(),
                    DedupKey = dedupKey,
                    ProductId = opp.ProductId,
                    ProductName = opp.ProductName,
                    StrategyName = plan.StrategyName,
                    Direction = plan.Direction,
                    AssetType = "options",
                    Action = "skip",
                    Price = opp.UnderlyingPrice,
                    Volume = plan.SuggestedVolume,
                    Status = "跳过",
                    Message = $"组合期权占用超限（现有 {currentHeld:N0} + 新增约 {newFund:N0} > 权益50% {equity * 0.50m:N0}），跳过开仓",
                    SignalId = signalId
                });
                // Rejected by the cap, no strategy record is saved and no orders are sent.
                return false;
            }
        }
        catch (Exception ex)
        {
            // A failed lookup or sum only logs a warning. Placement continues as if the cap
            // passed.
            _logger.LogWarning(ex, "期权组合占用上限检查失败，继续");
        }

        // 按建议张数放大各腿数量（调用者传入 SuggestedVolume 对应 1 张）
        var scaledLegs = plan.Legs.Select(l => new SavedStrategyLeg
        {
            Symbol = l.Symbol,
            ExchangeId = l.ExchangeId,
            UnderlyingSymbol = l.UnderlyingSymbol,
            InstrumentName = l.InstrumentName,
            OptionType = l.OptionType,
            StrikePrice = l.StrikePrice,
            ExpiryDate = l.ExpiryDate,
            Quantity = l.Quantity * plan.SuggestedVolume,
            Direction = l.Direction,
            EntryPrice = l.EntryPrice,
            Multiplier = l.Multiplier
        }).ToList();

        // The name ends with OptionsAutoTag. IsAutoOptionsStrategyAsync and the existing-strategy
        // check above both find auto strategies by that suffix.
        var strategy = new SavedStrategy
        {
            Name = ProductChineseName.GetShortDisplayLabel(opp.ProductId) + " " + plan.StrategyName + OptionsAutoTag,
            ExchangeId = opp.ExchangeId,
            ProductId = opp.ProductId,
            ProductName = opp.ProductName,
            ContractMonth = plan.ContractMonth,
            Status = "ACTIVE",
            Legs = scaledLegs,
            Direction = plan.Direction,
            EntryPrice = plan.Legs.Count > 0 ? (decimal)plan.Legs[0].EntryPrice : opp.UnderlyingPrice,
            Volume = plan.SuggestedVolume,
            Multiplier = plan.Legs.Count > 0 ? (decimal)plan.Legs[0].Multiplier : 1m,
            UnderlyingPrice = plan.UnderlyingPrice,
            MarginRate = plan.MarginRate,
            CapitalDirection = plan.Legs.Any(l => l.Direction == "SELL") ? "SELL" : "BUY",
            TakeProfitRule = plan.TakeProfitRule,
            StopLossRule = plan.StopLossRule,
            TakeProfitSpec = plan.TakeProfitSpec,
            StopLossSpec = plan.StopLossSpec,
            EntryDescription = plan.EntryDescription,
            EntryTime = DateTime.Now,
            UpdateTime = DateTime.Now
        };

        // 先持久化，再下单 —— 服务端一次下单 strategy.Legs 全部腿
        int strategyId;
        // The strategy is saved before placing, so its id can be attached as PositionId to the
        // reject, place and fill rows. It is also the key the close hook receives later.
        try
        {
            // The record is saved as ACTIVE before the broker is called, so the broker receives a
            // strategy that already has an id.
            strategyId = await _savedStrategyService.SaveAsync(strategy);
        }
        catch (Exception ex)
        {
            // A save failure writes a 'reject' row under the day key. Only 'place' blocks repeats,
            // so the template is retried next batch.
            await LogNewAsync(new AutoTradeLogEntry
            {
                ExecutionId = await GetExecutionIdAsync(),
                DedupKey = dedupKey,
                ProductId = opp.ProductId,
                ProductName = opp.ProductName,
                StrategyName = plan.StrategyName,
                Direction = plan.Direction,
                AssetType = "options",
                Action = "reject",
                Price = opp.UnderlyingPrice,
                Volume = plan.SuggestedVolume,
                Status = "失败",
                Message = "期权策略保存失败: " + ex.Message,
                SignalId = signalId
            });
            // No orders were sent, so there is nothing to undo.
            LastError = ex.Message;
            return false;
        }
        // The broker call and every later row use this id, and the fill row records it in the
        // position column.
        strategy.Id = strategyId;

        // All legs go out in one call. The result reports success, the created orders and the
        // required funds.
        var result = await _brokerService.PlaceStrategyOrdersAsync(strategy);
        // Drawn after the broker call, so the reject row and the place and fill rows below all
        // share this one id.
        var executionId = await GetExecutionIdAsync();

        // On rejection, no place row is written, so the same-day dedup does not block a retry.
        if (!result.Success)
        {
            // PositionId holds the strategy id so the rejected attempt can be traced to its saved
            // record.
            await LogNewAsync(new AutoTradeLogEntry
            {
                ExecutionId = executionId,
                DedupKey = dedupKey,
                ProductId = opp.ProductId,
                ProductName = opp.ProductName,
                Contract = plan.Legs.Count > 0 ? plan.Legs[0].Symbol : opp.ProductId,
                StrategyName = plan.StrategyName,
                Direction = plan.Direction,
                AssetType = "options",
                Action = "reject",
                ActionTime = DateTime.Now,
                Price = opp.UnderlyingPrice,
                Volume = plan.SuggestedVolume,
                Status = "失败",
                Message = "期权策略下单被拒: " + result.RejectReason,
                PositionId = strategyId,
                SignalId = signalId
            });
            // Stored both as the last error and in the reject row's message.
            LastError = result.RejectReason;
            _logger.LogWarning("期权自动执行下单被拒 {product} [{strategy}]: {reason}",
                opp.ProductId, plan.StrategyName, result.RejectReason);
            // Nothing maps this strategy to the execution, because only successful placements are
            // tracked for exits.
            return false;
        }

        // 下单成功：写两条绑定日志（下达 + 成交）
        var entryPrice = plan.Legs.Count > 0 ? (decimal)plan.Legs[0].EntryPrice : opp.UnderlyingPrice;
        // This place row is what HasLoggedAsync finds to block a second placement of the template
        // today. The partial unique index also admits only one place row per key. The order id is
        // the first created order's id, or 0 if none was returned.
        await LogNewAsync(new AutoTradeLogEntry
        {
            ExecutionId = executionId,
            DedupKey = dedupKey,
            ProductId = opp.ProductId,
            ProductName = opp.ProductName,
            Contract = plan.Legs.Count > 0 ? plan.Legs[0].Symbol : opp.ProductId,
            StrategyName = plan.StrategyName,
            Direction = plan.Direction,
            AssetType = "options",
            Action = "place",
            ActionTime = DateTime.Now,
            Price = entryPrice,
            Volume = plan.SuggestedVolume,
            Status = "成功",
            Message = $"期权策略[{plan.StrategyName}] 已下单 {result.Orders.Count} 条腿（市价成交），占用 {result.TotalFundRequired:N2}",
            OrderId = result.Orders.Count > 0 ? result.Orders[0].Id : 0,
            PositionId = strategyId,
            SignalId = signalId
        });
        // The fill row is written at once from the placement result, not by the fill timer. Its
        // key is the day key plus "|f". With no exit row for the execution,
        // GetOpenExecutionLogsAsync reports this strategy as open.
        await LogNewAsync(new AutoTradeLogEntry
        {
            ExecutionId = executionId,
            DedupKey = dedupKey + "|f",
            ProductId = opp.ProductId,
            ProductName = opp.ProductName,
            Contract = plan.Legs.Count > 0 ? plan.Legs[0].Symbol : opp.ProductId,
            StrategyName = plan.StrategyName,
            Direction = plan.Direction,
            AssetType = "options",
            Action = "fill",
            ActionTime = DateTime.Now,
            Price = entryPrice,
            Volume = plan.SuggestedVolume,
            Status = "成功",
            Message = $"期权策略[{plan.StrategyName}] 成交 {result.Orders.Count} 条腿，策略 #{strategyId} 已建立",
            OrderId = result.Orders.Count > 0 ? result.Orders[0].Id : 0,
            PositionId = strategyId,
            SignalId = signalId
        });
        // This in-memory map lets the close hook find the execution without a database lookup.
        // After a restart it is rebuilt through FindExecutionByStrategyAsync.
        _strategyToExecution[strategyId] = executionId;

        // 关联信号与本次策略，并回填实际入场
        if (signalId > 0)
        {
            // Linking failures are only logged. The placement stands and still counts as executed.
            try
            {
                // The signal is linked to the strategy id, which lives in a different id space
                // from futures positions.
                await _signalHistoryService.LinkPositionAsync(signalId, strategyId);
                // The actual entry is the first leg's entry price, or the underlying price when
                // there are no legs.
                await _signalHistoryService.BackfillActualEntryAsync(
                    signalId, entryPrice, DateTime.Now, plan.SuggestedVolume);
            }
            catch (Exception ex)
            {
                // The signal simply stays unlinked. Nothing retries it later.
                _logger.LogWarning(ex, "期权信号关联回填失败 {product}: {msg}",
                    opp.ProductId, ex.Message);
            }
        }

        // Counted only after a successful placement and its log rows.
        ExecutedCount++;
        _logger.LogInformation("期权自动执行下单 策略#{sid} {product} [{strategy}] {direction} ×{vol}张 占用 {fund:N2}",
            strategyId, opp.ProductId, plan.StrategyName, plan.Direction,
            plan.SuggestedVolume, result.TotalFundRequired);
        // True tells EvaluateAsync to count this product as placed.
        return true;
    }

    /// <summary>
    /// 据机会反查其关联的「期权研判」信号 id（按产品/方向/今日日期匹配）。
    /// 反查失败视为无关联信号，返回 0，不影响执行流程。
    /// </summary>
    private async Task<long> ResolveOptionsSignalIdAsync(TradingOpportunity opp)
    {
        // Falls back to the futures direction when the plan carries no direction.
        try
        {
            return await _signalHistoryService.FindSignalIdAsync(
                opp.ProductId,
                opp.OptionsPlan?.Direction ?? opp.FuturesDirection,
                DateTime.Today,
                "期权研判");
        }
        catch (Exception ex)
        {
            // A failed lookup is treated as having no signal, so execution continues with id 0.
            _logger.LogWarning(ex, $"期权信号反查失败 {opp.ProductId}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// 成交监测：检查自动执行挂单是否已成交，并写入成交日志。
    /// 由定时器周期调用。
    /// </summary>
    public async Task CheckFillsOnceAsync()
    {
        // Ticks already queued when Stop runs end here without touching the broker.
        if (!_isRunning) return;
        // Zero wait: if an evaluation or an earlier tick holds the semaphore, this tick is dropped
        // rather than queued.
        if (!await _semaphore.WaitAsync(0)) return;

        try
        {
            // Only the latest 100 filled orders are scanned. An auto fill that drops out of that
            // window before a tick sees it is never logged by the timer.
            var filledOrders = await _brokerService.GetOrdersAsync(BrokerOrderStatus.Filled, 100);
            // FindExecutionByOrderAsync runs before LogFillAsync's in-memory check, so every
            // filled auto order in the window costs one or two queries per tick.
            foreach (var order in filledOrders)
            {
                // Close orders carry the "-平仓" suffix and are excluded. Exits are logged only
                // through OnAutoClose.
                if (!IsAutoEntryOrder(order))
                    continue;

                // After a restart the in-memory set is empty, so each recent fill goes through
                // LogFillAsync once more. The duplicate row is dropped, but the position link and
                // _positionToExecution are rebuilt.
                var (executionId, dedupKey) = await FindExecutionByOrderAsync(order);
                await LogFillAsync(order, executionId, dedupKey);
            }

            // The sweep runs under the same semaphore hold, so it never overlaps an evaluation's
            // cancel-and-replace.
            await SweepStaleAutoOrdersAsync();
        }
        catch (Exception ex)
        {
            // Tick errors update LastError but never raise OnMonitorError.
            LastError = ex.Message;
            _logger.LogWarning(ex, "自动执行成交跟踪异常");
        }
        finally
        {
            // Dispose may have run while this tick was awaiting; the semaphore is then gone.
            try { _semaphore.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// 挂单巡检：收盘后巡检所有活跃自动挂单，非交易时间直接撤单；
    /// 跨交易日未成交或最新研判方向 已变化则自动撤单
    /// </summary>
    private async Task SweepStaleAutoOrdersAsync()
    {
        // Has its own catch, so sweep failures are only logged and do not set LastError.
        try
        {
            // One timestamp serves both the global session test and the per-product checks.
            var now = DateTime.Now;
            // IsAutoEntryOrder excludes close orders and options orders, so only futures entry
            // orders can be cancelled here.
            var activeOrders = (await _brokerService.GetActiveOrdersAsync())
                .Where(o => IsAutoEntryOrder(o))
                .ToList();

            // With no pending auto orders, the session helpers are never called.
            if (activeOrders.Count == 0) return;

            // 收盘/休市后不用日期守卫——直接撤
            if (!TradingTimeHelper.IsTradingTime(now))
            {
                // Outside general trading hours, every pending auto entry order is cancelled
                // regardless of product or date.
                foreach (var order in activeOrders)
                    await CancelOrderWithLogAsync(order, "收盘/休市，自动撤单");
                // The per-product checks below run only during trading hours.
                return;
            }

            // 交易时段内：按品种交易日巡检；跨交易日未成交或研判改变则撤
            var sessionStart = TradingTimeHelper.CurrentTradingDayStart(now);
            // Each order gets at most one cancel per pass, and the product session check comes
            // first.
            foreach (var order in activeOrders)
            {
                // 品种交易日规则：无夜盘品种的过夜/隔夜挂单不得沿用，整单撤
                if (!await _sessionService.IsTradingTimeAsync(now, order.ProductId))
                {
                    // Products without a night session lose pending orders once their own session
                    // ends, even while others trade.
                    await CancelOrderWithLogAsync(order, "非该品种交易时段（无夜盘），自动撤单");
                    continue;
                }
                // A date-stale order is cancelled with the date message even if its state also
                // changed. Only one cancel per order per pass.
                var staleByDate = order.CreateTime < sessionStart;

                // 研判方向改变或时机转为 等/慎 则撤：不持等待研判结论的旧单
                var staleStateChange = _brokerService.AutoExecutionGuard.TryGetValue(
                        order.ProductId, out var currentState)
                    && (currentState.Direction != order.Direction
                        || currentState.Timing is "等" or "慎");

                // The guard state comes from the latest EvaluateAsync. A product missing from it
                // is never judged by state. Example: an order placed as 看多 is cancelled once the
                // newest analysis says 看空, or its timing turns to 等 or 慎. Orders created before
                // the current trading day's start are cancelled first, with the date message.
                if (staleByDate)
                    await CancelOrderWithLogAsync(order, "跨交易日未成交，自动撤单");
                else if (staleStateChange)
                    await CancelOrderWithLogAsync(order, "最新方向/时机与挂单不符，自动撤单");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "自动执行挂单巡检异常");
        }
    }

    /// <summary>
    /// 撤单并写入撤单日志（复用人工差异路线的撤单原语 + 自动执行日志）
    /// </summary>
    private async Task CancelOrderWithLogAsync(BrokerOrder order, string message)
    {
        // Any failure, from the broker or the log, is swallowed here, so the calling loop goes on
        // to the next order.
        try
        {
            // When the broker reports the cancel failed, no row is written and the order stays
            // pending.
            if (!await _brokerService.CancelOrderAsync(order.Id)) return;

            // Looked up after the cancel succeeds. The key found is normally the order's placement
            // key, so the cancel row sits beside its place row.
            var (executionId, dedupKey) = await FindExecutionByOrderAsync(order);
            // Dedup on (key, 'cancel') keeps each order to one cancel row even if it is cancelled
            // twice. AutoTag is stripped from the strategy name and the product name is left
            // empty.
            await LogNewAsync(new AutoTradeLogEntry
            {
                ExecutionId = executionId,
                DedupKey = dedupKey,
                ProductId = order.ProductId,
                ProductName = "",
                Contract = order.Symbol,
                StrategyName = order.StrategyName.Replace(AutoTag, ""),
                Direction = order.Direction,
                Action = "cancel",
                ActionTime = DateTime.Now,
                Price = order.Price ?? 0m,
                Volume = order.Volume,
                Status = "成功",
                Message = message,
                OrderId = order.Id,
                SignalId = await FindSignalIdByExecutionAsync(executionId),
            });
            // Logged only after the broker confirmed the cancel.
            _logger.LogInformation("自动执行撤单 #{orderId} {product} {direction} — {message}",
                order.Id, order.ProductId, order.Direction, message);
        }
        catch (Exception ex)
        {
            // The order id is kept in the warning, since no log row was written.
            _logger.LogWarning(ex, "自动执行撤单异常 #{orderId}", order.Id);
        }
    }

    /// <summary>
    /// 判断订单是否为自动执行开仓订单（自动入场，平仓单带 -平仓 后缀需排除）
    /// </summary>
    private static bool IsAutoEntryOrder(BrokerOrder order)
    {
        // Contains with a string argument is ordinal. "趋势·AUTO" passes, while a name with
        // "·期权AUTO" has no "·AUTO" substring and fails.
        if (string.IsNullOrEmpty(order.StrategyName)
            || !order.StrategyName.Contains(AutoTag))
            return false;
        // Example: "趋势·AUTO-平仓" contains the tag but ends with the close suffix, so it is not an
        // entry.
        return !order.StrategyName.EndsWith(CloseOrderSuffix, StringComparison.Ordinal);
    }

    /// <summary>
    /// 记录成交日志（幂等：每个订单只记录一次）
    /// </summary>
    private async Task LogFillAsync(BrokerOrder order, long executionId, string dedupKey)
    {
        // Repeated here because EvaluateAsync also calls this directly for market orders that
        // filled at once.
        if (!IsAutoEntryOrder(order))
            return;

        // The id is recorded before the write. If the insert fails, this process does not retry
        // that order's fill.
        if (!_loggedOrderIds.Add(order.Id))
            return;

        // The fill row uses the broker's fill time and price when present. A positive filled
        // volume takes precedence over the ordered volume.
        await LogNewAsync(new AutoTradeLogEntry
        {
            ExecutionId = executionId,
            DedupKey = dedupKey,
            ProductId = order.ProductId,
            ProductName = "",
            Contract = order.Symbol,
            StrategyName = order.StrategyName.Replace(AutoTag, ""),
            Direction = order.Direction,
            Action = "fill",
            ActionTime = order.FillTime ?? DateTime.Now,
            Price = order.FilledPrice ?? order.Price ?? 0m,
            Volume = order.FilledVolume > 0 ? order.FilledVolume : order.Volume,
            Status = "成功",
            Message = "限价单/市价单成交，已建立持仓",
            OrderId = order.Id,
            SignalId = await FindSignalIdByExecutionAsync(executionId)
        });

        // Runs after the fill row is inserted, because the signal fallback in
        // FindSignalIdByExecutionAsync reads that execution's first fill row.
        await LinkPositionForOrderAsync(order, executionId, dedupKey);

        // The log line shows the ordered volume and a filled price of 0 when none is set, unlike
        // the row above.
        _logger.LogInformation("自动执行成交 #{orderId} {product} @ {price:N2} ×{vol}手",
            order.Id, order.ProductId,
            order.FilledPrice ?? 0m,
            order.Volume);
    }

    /// <summary>
    /// 成交后尽快关联对应持仓，使出场跟踪可写入日志
    /// </summary>
    private async Task LinkPositionForOrderAsync(BrokerOrder order, long executionId, string dedupKey)
    {
        // Every failure is logged and swallowed, so a failed link never undoes the fill row
        // already written.
        try
        {
            // With no fill time, the current time is the reference, which suits fills found soon
            // after they happen.
            var fillTime = order.FillTime ?? DateTime.Now;
            // Matches product case-insensitively and direction, with an entry time within 10
            // minutes either side of the fill.
            var positions = (await _positionService.GetOpenPositionsAsync())
                .Where(p => string.Equals(p.ProductId, order.ProductId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Direction, order.Direction, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs((p.EntryTime - fillTime).TotalMinutes) <= 10)
                .ToList();

            // With no match, no link is made. A later exit then finds its execution through
            // FindExecutionByPositionAsync instead.
            if (positions.Count == 0) return;

            // Example: for a fill at 10:00, positions entered at 09:55 and 10:07 both match, and
            // the 09:55 one wins at 5 minutes apart.
            var best = positions.OrderBy(p => Math.Abs((p.EntryTime - fillTime).TotalMinutes)).First();
            // A later fill that picks the same position overwrites the mapping with its own
            // execution.
            _positionToExecution[best.Id] = executionId;
            _logger.LogInformation("自动执行持仓关联 持仓#{posId} ← 执行#{executionId} {product}",
                best.Id, executionId, order.ProductId);

            // 若机会携带信号 id，则把历史信号与本次持仓关联
            var signalId = await FindSignalIdByExecutionAsync(executionId);
            // Signal linking happens only when the execution's rows, or the fallback, yield a
            // positive signal id.
            if (signalId > 0)
            {
                await _signalHistoryService.LinkPositionAsync(signalId, best.Id);
                // The fill time is passed as is, and may be null when the broker did not report
                // one.
                await _signalHistoryService.BackfillActualEntryAsync(
                    signalId, order.FilledPrice ?? order.Price ?? 0m, order.FillTime,
                    order.FilledVolume > 0 ? order.FilledVolume : order.Volume);
            }
        }
        catch (Exception ex)
        {
            // Even when this fails, the position may already be in _positionToExecution, since the
            // map is written before the signal calls.
            _logger.LogWarning(ex, $"持仓关联失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 通过执行编号反查信号 id（execution_id 在 auto_trade_log 中以 BIGINT 存储）
    /// </summary>
    private async Task<long> FindSignalIdByExecutionAsync(long executionId)
    {
        // Ids of 0 or below never reach the database, so rows filed under execution 0 get no
        // signal.
        if (executionId <= 0) return 0;
        try
        {
            // Each lookup opens its own connection and runs the table setup first.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);

            // Takes the largest signal id among the execution's rows. COALESCE turns no rows or
            // all-null ids into 0.
            var sql = @"
                SELECT COALESCE(MAX(signal_id), 0) FROM auto_trade_log
                WHERE execution_id = @exec";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@exec", executionId);
            var scalar = await cmd.ExecuteScalarAsync();
            // Any positive id found on the rows wins, and the fallback is skipped.
            var signalId = scalar is null or DBNull ? 0L : Convert.ToInt64(scalar);
            // A stored positive id returns at once, without the history query below.
            if (signalId > 0) return signalId;

            // 回退：按该执行首条成交流水的品种+方向+日期反查
            const string fallbackSql = @"
                SELECT product_id, direction, action_time::date, COALESCE(asset_type, 'futures')
                FROM auto_trade_log
                WHERE execution_id = @exec AND action = 'fill'
                ORDER BY action_time ASC, id ASC LIMIT 1";
            // The fallback reuses the open connection after the first command has finished.
            await using var fallbackCmd = new NpgsqlCommand(fallbackSql, conn);
            fallbackCmd.Parameters.AddWithValue("@exec", executionId);
            await using var reader2 = await fallbackCmd.ExecuteReaderAsync();
            // With no fill row yet, for example an order still pending, the result is 0.
            if (await reader2.ReadAsync())
            {
                var productId = reader2.GetString(0);
                var direction = reader2.IsDBNull(1) ? "" : reader2.GetString(1);
                // The calendar date of the first fill is used as the signal's date.
                var tradingDate = reader2.GetDateTime(2);
                var sessionType = reader2.IsDBNull(3) ? "futures" : reader2.GetString(3);
                // Maps the stored asset type to the analysis type names used when signals were
                // first resolved for futures and options.
                var historySessionType = sessionType == "options" ? "期权研判" : "交易机会";
                // Both product and direction must be present. Otherwise the search would be too
                // broad, and 0 is returned.
                if (!string.IsNullOrEmpty(productId) && !string.IsNullOrEmpty(direction))
                    return await _signalHistoryService.FindSignalIdAsync(
                        productId, direction, tradingDate, historySessionType);
            }
            // Reached when no fill row exists or it lacks product or direction.
            return 0L;
        }
        catch (Exception ex)
        {
            // Lookup failures degrade to 0, so callers simply record no signal.
            _logger.LogWarning(ex, $"信号关联反查失败 #{executionId}: {ex.Message}");
            return 0L;
        }
    }

    /// <summary>
    /// 据机会反查其关联的研判信号 id（按产品/方向/今日日期匹配）
    /// </summary>
    private async Task<long> ResolveSignalIdForOppAsync(TradingOpportunity opp)
    {
        try
        {
            // Uses the futures direction and today's date under the futures opportunity type.
            return await _signalHistoryService.FindSignalIdAsync(
                opp.ProductId,
                opp.FuturesDirection,
                DateTime.Today,
                "交易机会");
        }
        catch (Exception ex)
        {
            // As with options, a failed lookup is treated as no signal.
            _logger.LogWarning(ex, $"信号反查失败 {opp.ProductId}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// 自动平仓通知（AutoStop 监测到止盈/止损触发平仓时的强钩子）：
    /// 仅处理自动执行关联的持仓，写入 tp_exit/sl_exit 出场日志。
    /// 手动持仓或非 TP/SL 触发均忽略。
    /// </summary>
    private async void OnAutoClose(int positionId, string reason, bool success, bool isStrategy)
    {
        // 自动执行总开关关闭时，不写出场日志、不推实时流，也不回填信号 exit*（停自动 ⇒ 停所有自动）。
        // AutoStop 的平仓保护常驻生效；关闭后此处静默，重启沿用。
        if (!IsEnabled && !IsOptionsEnabled) return;

        // The handler is async void, so an exception escaping it would be raised on the thread
        // pool. Everything is therefore caught here. It does not take the semaphore and can run
        // alongside a tick or an evaluation.
        try
        {
            // Closes for any other reason are ignored, so only take-profit and stop-loss exits are
            // written.
            if (reason != "take_profit" && reason != "stop_loss") return;

            // 策略平仓走策略通道（仅期权自动策略，名含「·期权AUTO」，写日志）；持仓与策略各自编号，id 不互相匹配
            if (isStrategy)
            {
                // Strategy ids are looked up in the strategy store only. A manual options strategy
                // returns false and gets no row.
                if (await IsAutoOptionsStrategyAsync(positionId))
                    await LogOptionsStrategyCloseAsync(positionId, reason, success);
                // Strategy closes never fall through to the position path, because the ids would
                // not match.
                return;
            }

            // 仅自动执行关联持仓写日志；优先查内存映射，缺失则查已平仓持仓补建
            if (!_positionToExecution.TryGetValue(positionId, out var executionId))
            {
                // Without a mapping, the position must be in the closed list or the close is
                // ignored. This also keeps manual positions that were never linked out of the log.
                var closedLookup = (await _positionService.GetClosedPositionsAsync())
                    .FirstOrDefault(p => p.Id == positionId);
                // A position missing from the closed list at this moment is not retried later.
                if (closedLookup == null) return;
                // The fallback picks the newest execution placed for the same product and
                // direction, which may not be the one that opened this position.
                executionId = await FindExecutionByPositionAsync(closedLookup);
            }

            // Read again even after a map hit, so the row's fields come from the closed record
            // when it is present.
            var closed = await _positionService.GetClosedPositionsAsync();
            var position = closed.FirstOrDefault(p => p.Id == positionId);
            // The closed record's current price is taken as the exit price, or 0 if the record is
            // missing.
            var closePrice = position?.CurrentPrice ?? 0m;
            var productId = position?.ProductId ?? "";
            var direction = position?.Direction ?? "";
            var volume = position?.Volume ?? 0;
            var productName = position?.ProductName ?? "";
            // Exits keep the signal found through the execution, which CloseSignalAsync below
            // needs.
            var signalId = await FindSignalIdByExecutionAsync(executionId);

            // The exit key is "product|direction|x:{positionId}", so each position gets at most
            // one tp_exit and one sl_exit row. A null position leaves product and direction empty.
            await LogNewAsync(new AutoTradeLogEntry
            {
                ExecutionId = executionId,
                DedupKey = BuildPositionDedupKey(productId, direction, positionId),
                ProductId = productId,
                ProductName = productName,
                Contract = position?.Symbol ?? "",
                StrategyName = position?.StrategyName.Replace(AutoTag, "") ?? "",
                Direction = direction,
                Action = reason == "take_profit" ? "tp_exit" : "sl_exit",
                ActionTime = position?.CloseTime ?? DateTime.Now,
                Price = closePrice,
                Volume = volume,
                Status = success ? "成功" : "失败",
                Message = reason == "take_profit" ? "触发止盈，自动平仓" : "触发止损，自动平仓",
                PositionId = positionId,
                SignalId = signalId
            });

            // 触发信号执行反馈：自动平仓成功则把对应 opportunity_suggestion 标为已平仓
            if (signalId > 0 && success)
            {
                // Only a successful close with a known signal marks the signal closed. Failed
                // closes just leave a 失败 row.
                try
                {
                    // Passes the same price that went into the exit row, plus the raw reason
                    // string.
                    await _signalHistoryService.CloseSignalAsync(signalId, closePrice, reason);
                }
                catch (Exception ex)
                {
                    // A signal sync failure is kept apart from the exit row, which has already
                    // been written.
                    _logger.LogWarning(ex, "自动平仓同步关闭信号 #{sid} 失败（持仓#{posId}）", signalId, positionId);
                }
            }
        }
        catch (Exception ex)
        {
            // Unexpected errors update LastError but raise no event.
            LastError = ex.Message;
            _logger.LogWarning(ex, "自动执行出场跟踪异常 #{posId}", positionId);
        }
    }

    /// <summary>
    /// 按持仓反查对应执行编号（用于已平仓持仓，内存映射缺失时）
    /// </summary>
    private async Task<long> FindExecutionByPositionAsync(TradingPosition pos)
    {
        // Throws on database errors. The caller's catch in OnAutoClose handles that.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Looks at place rows for the product and direction on any date and any asset type. The
        // highest execution id is taken as the most recent.
        const string sql = @"
            SELECT COALESCE(MAX(execution_id), 0) FROM auto_trade_log
            WHERE product_id = @pid AND direction = @dir AND action = 'place'";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@pid", pos.ProductId);
        cmd.Parameters.AddWithValue("@dir", pos.Direction);
        var scalar = await cmd.ExecuteScalarAsync();
        // COALESCE returns 0 when nothing matches, so the exit row is then filed under execution
        // 0.
        return scalar is null or DBNull ? await GetExecutionIdAsync() : Convert.ToInt64(scalar);
    }

    // ==================== 期权策略出场跟踪（与期货共享 AutoStop.OnAutoClose）====================

    /// <summary>判断该策略是否为自动期权策略（名称含「·期权AUTO」）</summary>
    private async Task<bool> IsAutoOptionsStrategyAsync(int strategyId)
    {
        // Any error counts as not an auto strategy, so the close is silently skipped.
        try
        {
            // Null means the id is unknown to the strategy store.
            var strategy = await _savedStrategyService.GetByIdAsync(strategyId);
            // The name check is ordinal and matches the tag anywhere in the name.
            // ExecuteOptionsOpportunityAsync appends it at the end.
            if (strategy == null || !strategy.Name.Contains(OptionsAutoTag, StringComparison.Ordinal))
                return false;

            // 建立 strategyId → executionId 映射（缺失时补建）
            if (!_strategyToExecution.TryGetValue(strategyId, out _))
            {
                // Only positive results are cached, so a strategy with no place row is looked up
                // again on its next close.
                var lookupId = await FindExecutionByStrategyAsync(strategyId);
                if (lookupId > 0)
                    _strategyToExecution[strategyId] = lookupId;
            }

            // True even when no execution was found. The close is then logged under execution 0.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"期权策略识别失败 #{strategyId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>按策略反查对应执行编号</summary>
    private async Task<long> FindExecutionByStrategyAsync(int strategyId)
    {
        // Throws on database errors. Both callers catch.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Options place rows store the strategy id in position_id, which is what this query
        // matches on.
        const string sql = @"
            SELECT COALESCE(MAX(execution_id), 0) FROM auto_trade_log
            WHERE position_id = @sid AND asset_type = 'options' AND action = 'place'";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@sid", strategyId);
        var scalar = await cmd.ExecuteScalarAsync();
        // No matching place row gives 0 through COALESCE.
        return scalar is null or DBNull ? 0L : Convert.ToInt64(scalar);
    }

    /// <summary>期权策略出场日志（复用 OnAutoClose + tp_exit/sl_exit 语义）</summary>
    private async Task LogOptionsStrategyCloseAsync(int strategyId, string reason, bool success)
    {
        // All failures here are logged and stored as LastError, and never reach the event source.
        try
        {
            var strategy = await _savedStrategyService.GetByIdAsync(strategyId);
            // A strategy deleted before this runs produces no exit row.
            if (strategy == null) return;

            // A cached execution skips the database query.
            if (!_strategyToExecution.TryGetValue(strategyId, out var executionId))
            {
                executionId = await FindExecutionByStrategyAsync(strategyId);
            }

            // A zero execution yields signal 0, so no signal is closed below.
            var signalId = await FindSignalIdByExecutionAsync(executionId);
            // A non-positive current price falls back to the entry price.
            var closePrice = strategy.CurrentPrice > 0 ? strategy.CurrentPrice : strategy.EntryPrice;
            // Product, direction and volume come from the saved strategy record as it stands at
            // close time.
            var productId = strategy.ProductId;
            var direction = strategy.Direction;
            var volume = strategy.Volume;

            // The key is "product|direction|optx:{strategyId}". It differs from the futures "x:"
            // prefix, so a futures position and a strategy that share an id number never collide.
            await LogNewAsync(new AutoTradeLogEntry
            {
                ExecutionId = executionId,
                DedupKey = BuildOptionsExitDedupKey(productId, direction, strategyId),
                ProductId = productId,
                ProductName = strategy.ProductName,
                Contract = strategy.Legs.Count > 0 ? strategy.Legs[0].Symbol : productId,
                StrategyName = strategy.Name.Replace(OptionsAutoTag, ""),
                Direction = direction,
                AssetType = "options",
                Action = reason == "take_profit" ? "tp_exit" : "sl_exit",
                ActionTime = strategy.CloseTime ?? DateTime.Now,
                Price = closePrice,
                Volume = volume,
                Status = success ? "成功" : "失败",
                Message = reason == "take_profit" ? "期权策略触发止盈，自动平仓" : "期权策略触发止损，自动平仓",
                PositionId = strategyId,
                SignalId = signalId
            });

            // As for futures, only a successful close with a known signal closes that signal.
            if (signalId > 0 && success)
            {
                try
                {
                    await _signalHistoryService.CloseSignalAsync(signalId, closePrice, reason);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "期权自动平仓同步关闭信号 #{sid} 失败（策略#{strategyId}）", signalId, strategyId);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from the lookup or the write are caught here, though LogNewAsync already
            // swallows its own write errors.
            LastError = ex.Message;
            _logger.LogWarning(ex, "期权策略出场跟踪异常 策略#{sid}", strategyId);
        }
    }

    /// <summary>
    /// 按订单补查执行编号和幂等键，覆盖旧映射缺失或重启后的 fill 日志。
    /// </summary>
    private async Task<(long ExecutionId, string DedupKey)> FindExecutionByOrderAsync(BrokerOrder order)
    {
        // Throws on database errors. The tick and the cancel path catch that.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // The exact match needs product, direction and order id to equal a place row. The newest
        // such row is returned with its stored key.
        const string sql = @"
            SELECT execution_id, dedup_key FROM auto_trade_log
            WHERE product_id = @pid AND direction = @dir AND action = 'place'
              AND order_id = @oid
            ORDER BY id DESC LIMIT 1";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@pid", order.ProductId);
        cmd.Parameters.AddWithValue("@dir", order.Direction);
        cmd.Parameters.AddWithValue("@oid", order.Id);
        await using var reader = await cmd.ExecuteReaderAsync();
        // A hit returns that place row's execution and key, so fill and cancel rows group with it.
        if (await reader.ReadAsync())
        {
            // A null key is returned as empty, and LogNewAsync then skips the dedup check for that
            // row.
            return (reader.GetInt64(0), reader.IsDBNull(1) ? "" : reader.GetString(1));
        }
        // The first reader must be closed before the second command runs on the same connection.
        await reader.CloseAsync();

        // Used when no place row carries this order id, for example an order placed before order
        // ids were logged. The newest place for the product and direction is taken.
        const string execSql = @"
            SELECT COALESCE(MAX(execution_id), 0) FROM auto_trade_log
            WHERE product_id = @pid AND direction = @dir AND action = 'place'";
        await using var execCmd = new NpgsqlCommand(execSql, conn);
        execCmd.Parameters.AddWithValue("@pid", order.ProductId);
        execCmd.Parameters.AddWithValue("@dir", order.Direction);
        var scalar = await execCmd.ExecuteScalarAsync();
        // COALESCE returns 0 when nothing matches, so the order is then attributed to execution 0.
        var executionId = scalar is null or DBNull ? await GetExecutionIdAsync() : Convert.ToInt64(scalar);
        // The key is rebuilt in the placement format, so a row written later still dedups on the
        // same key.
        return (executionId, BuildOrderDedupKey(order.ProductId, order.Direction, order.Id));
    }

    // ==================== 日志查询（供前端展示） ====================

    /// <summary>
    /// 获取最近的自动执行日志（按时间倒序）
    /// </summary>
    public async Task<List<AutoTradeLogEntry>> GetRecentLogsAsync(int limit = 50)
    {
        // Returns an empty list when the table has no rows. Database errors propagate to the
        // caller.
        var list = new List<AutoTradeLogEntry>();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Sorted by action time and then id, so rows written in the same instant keep their insert
        // order, newest first.
        var sql = @"
            SELECT * FROM auto_trade_log
            ORDER BY action_time DESC, id DESC LIMIT @lim";

        await using var cmd = new NpgsqlCommand(sql, conn);
        // The limit is passed through unchecked.
        cmd.Parameters.AddWithValue("@lim", limit);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(ReadLog(reader));
        }

        return list;
    }

    /// <summary>
    /// 获取当前仍处于执行跟踪中的开仓流水（最新状态为 fill，且同一 execution 尚未出现 tp_exit/sl_exit）
    /// </summary>
    public async Task<List<AutoTradeLogEntry>> GetOpenExecutionLogsAsync()
    {
        var list = new List<AutoTradeLogEntry>();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Returns the newest fill row of each execution that has no exit row yet. Example:
        // execution 42 with place and fill rows appears, and disappears once a tp_exit or sl_exit
        // row for 42 is written. Rows filed under execution 0 never appear.
        const string sql = @"
            SELECT * FROM auto_trade_log l
            WHERE l.action = 'fill'
              AND l.execution_id > 0
              AND NOT EXISTS (
                  SELECT 1 FROM auto_trade_log e
                  WHERE e.execution_id = l.execution_id
                    AND e.action IN ('tp_exit', 'sl_exit'))
              AND l.id = (
                  SELECT MAX(f.id) FROM auto_trade_log f
                  WHERE f.execution_id = l.execution_id AND f.action = 'fill')
            ORDER BY l.action_time DESC, l.id DESC";

        // The query takes no parameters.
        await using var cmd = new NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(ReadLog(reader));
        }

        return list;
    }

    /// <summary>
    /// 获取某次执行编号的完整生命周期日志。
    /// </summary>
    public async Task<List<AutoTradeLogEntry>> GetExecutionLogsAsync(long executionId)
    {
        var list = new List<AutoTradeLogEntry>();
        // Ids of 0 or below return an empty list without touching the database.
        if (executionId <= 0) return list;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Oldest first, so the rows read as the trade's lifecycle from place or skip through fill,
        // cancel and exit.
        const string sql = @"
            SELECT * FROM auto_trade_log
            WHERE execution_id = @exec
            ORDER BY action_time ASC, id ASC";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@exec", executionId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(ReadLog(reader));
        }
        return list;
    }

    // ==================== 评估规则 ====================

    /// <summary>
    /// 判断准入条件（静态，便于单测）
    /// 研判对品种的输出为 方向[看多/看空/等待]；此处视「看多/看空」为有效方向。
    /// </summary>
    internal static bool IsEligible(TradingOpportunity opp, out string reason)
    {
        // Set first so every return path leaves a defined reason. An empty string means eligible.
        reason = "";
        // A null opportunity is rejected rather than throwing.
        if (opp == null) { reason = "机会为空"; return false; }

        // Only the exact strings 看多 and 看空 pass. 等待 and anything else are rejected.
        if (opp.FuturesDirection is not ("看多" or "看空"))
        {
            reason = $"方向 {opp.FuturesDirection} 不支持自动执行";
            return false;
        }

        // Checks run in a fixed order, and the first failing one supplies the reason.
        if (opp.PlanEntryPrice <= 0)
        {
            reason = "缺少计划入场价";
            return false;
        }

        // Requires positive numeric stop-loss and first take-profit levels, even though the order
        // itself receives the textual rules.
        if (opp.NumericStopLoss <= 0)
        {
            reason = "缺少计划止损价";
            return false;
        }

        if (opp.NumericTakeProfit1 <= 0)
        {
            reason = "缺少计划止盈价";
            return false;
        }

        // Zero or negative volumes never reach the broker.
        if (opp.SuggestedVolume <= 0)
        {
            reason = "缺少建议手数";
            return false;
        }

        // 只执行已具备优/良条件；等/慎/等待条件状态由挂单巡检处理。
        if (opp.FuturesEntryTiming is not ("优" or "良"))
        {
            // Timings other than 优 and 良 never place. Pending orders for them are left to the
            // sweep's state check.
            reason = $"时机 {opp.FuturesEntryTiming} 需等待，不自动执行";
            return false;
        }

        // Checked last, so a chase warning is reported only when every other condition passes.
        if (opp.IsChaseWarning)
        {
            reason = "追涨/追空警告，不自动执行";
            return false;
        }

        // Eligible opportunities still face the session, position and pending-order checks in
        // EvaluateAsync.
        return true;
    }

    /// <summary>
    /// 按时机映射下单类型：优 → 市价（现价已触及计划入场）；良 → 限价（等回落/反弹）
    /// </summary>
    internal static BrokerOrderType GetOrderType(string timing)
    {
        // Any timing other than 优 maps to a limit order, not just 良.
        return timing == "优" ? BrokerOrderType.Market : BrokerOrderType.Limit;
    }

    /// <summary>
    /// Example: "au|看多|yyyy-MM-dd". The date comes from DateTime.Today when the batch starts.
    /// </summary>
    internal static string BuildDedupKey(string productId, string direction, DateTime date)
    {
        // The date is formatted as yyyy-MM-dd regardless of culture settings.
        return $"{productId}|{direction}|{date:yyyy-MM-dd}";
    }

    /// <summary>
    /// Example: product au, direction 看多, order 123 gives "au|看多|p:123". Place, fill, cancel and
    /// reject rows for that order share it.
    /// </summary>
    internal static string BuildOrderDedupKey(string productId, string direction, long orderId)
    {
        return $"{productId}|{direction}|p:{orderId}";
    }

    /// <summary>
    /// Example: position 7 long on au gives "au|看多|x:7". An unknown position gives "||x:7".
    /// </summary>
    internal static string BuildPositionDedupKey(string productId, string direction, int positionId)
    {
        return $"{productId}|{direction}|x:{positionId}";
    }

    /// <summary>
    /// 期权模式幂等键：同一期权策略模板每日只下单一次
    /// </summary>
    internal static string BuildOptionsDedupKey(string productId, int strategyId, DateTime date)
    {
        // Keyed by the plan's strategy template id, not by direction, so the same template cannot
        // be placed twice a day even if the direction flips.
        return $"{productId}|opt:{strategyId}|{date:yyyy-MM-dd}";
    }

    /// <summary>
    /// 期权平仓幂等键：成交键加标记区分，避免与开仓键撞车
    /// </summary>
    internal static string BuildOptionsExitDedupKey(string productId, string direction, int strategyId)
    {
        // The "optx:" marker keeps strategy exits apart from the options day keys and from futures
        // position exits.
        return $"{productId}|{direction}|optx:{strategyId}";
    }

    // ==================== 扩展：主力合约解析 + 日志仓储 ====================

    /// <summary>
    /// 解析品种主力合约代码（已含交易所前缀则原样返回；查不到映射返回 null）
    /// </summary>
    internal async Task<string> ResolveMainContractSymbolAsync(string productId)
    {
        // Any failure returns null, and EvaluateAsync records it as a missing mapping.
        try
        {
            // 已经含交易所前缀则原样返回
            if (productId.Contains('.')) return productId;
            // The lookup ignores case, so "AU" and "au" both map to "SHFE.au". CZCE values are
            // upper-case, and the others are lower-case.
            if (!MainContractMap.TryGetValue(productId, out var assetId)) return null;

            // The map gives an asset id such as "SHFE.au". The mapping service returns its latest
            // main contract code.
            var mapping = await _mappingService.GetLatestMappingAsync(assetId);
            // A missing mapping or an empty code yields null, so the order is skipped rather than
            // sent without a contract.
            return string.IsNullOrEmpty(mapping?.MappingTsCode) ? null : mapping.MappingTsCode;
        }
        catch (Exception ex)
        {
            // The error is logged with the product, then reported to the caller as null.
            _logger.LogWarning(ex, $"主力合约解析失败 {productId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Hands out execution ids. The first call reads MAX(execution_id) from auto_trade_log, and
    /// later calls add one to an in-memory counter without touching the database. Example: if the
    /// table's max is 41, calls return 42, 43, 44 and so on. An empty table yields 0 from COALESCE,
    /// so the first id is 1. The field starts at -1, and any value up to 0 means "not seeded yet".
    /// </summary>
    private async Task<long> GetExecutionIdAsync()
    {
        lock (_executionIdLock)
        {
            // This is the fast path once the counter is seeded. The increment happens inside the
            // lock, so two concurrent callers can never get the same id.
            if (_nextExecutionId > 0)
                return ++_nextExecutionId;
        }

        // Only unseeded callers reach this point. EnsureTableAsync runs first, so an empty
        // database gets the table before the MAX query.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Reads across all rows, futures and options alike, so both share one id sequence.
        const string sql = "SELECT COALESCE(MAX(execution_id), 0) FROM auto_trade_log";
        await using var cmd = new NpgsqlCommand(sql, conn);
        var maxExecutionId = await cmd.ExecuteScalarAsync();

        // Two first calls can both reach the database. The last one to re-seed wins, and each
        // caller still increments under the lock before returning.
        lock (_executionIdLock)
        {
            // Re-seeds from the database value on every slow-path call, then increments.
            _nextExecutionId = maxExecutionId is null or DBNull
                ? 0
                : Convert.ToInt64(maxExecutionId);
            return ++_nextExecutionId;
        }
    }

    private async Task<bool> HasLoggedAsync(string dedupKey, string action)
    {
        // An empty key never counts as logged.
        if (string.IsNullOrEmpty(dedupKey))
            return false;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Matches the exact key and action. The same key with a different action does not count.
        const string sql = "SELECT COUNT(*) FROM auto_trade_log WHERE dedup_key = @k AND action = @a";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@k", dedupKey);
        cmd.Parameters.AddWithValue("@a", action);
        // Any count above zero is treated as already logged.
        var count = Convert.ToInt64(await cmd.ExecuteScalarAsync());
        return count > 0;
    }

    /// <summary>
    /// This is the only writer to auto_trade_log. A row is skipped when a row with the same
    /// (dedup_key, action) already exists. Every skip, place, fill, cancel and exit row depends on
    /// this check to stay idempotent across timer ticks and restarts. Write failures are logged and
    /// swallowed, so callers never see them.
    /// </summary>
    private async Task LogNewAsync(AutoTradeLogEntry entry)
    {
        try
        {
            // An empty dedup key bypasses the check, so rows with an empty key are always
            // inserted.
            if (!string.IsNullOrEmpty(entry.DedupKey) && await HasLoggedAsync(entry.DedupKey, entry.Action))
                return;

            // Opened only after the dedup check passes, so a duplicate costs just the check's
            // connection.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTableAsync(conn);

            // created_at comes from the database clock, and action_time from the entry.
            const string sql = @"
                INSERT INTO auto_trade_log
                    (execution_id, dedup_key, product_id, product_name, contract, strategy_name, direction,
                     action, action_time, price, volume, status, message, order_id, position_id, signal_id,
                     asset_type, created_at)
                VALUES
                    (@exec, @dk, @pid, @pname, @contract, @sname, @dir,
                     @act, @at, @price, @vol, @st, @msg, @oid, @posid, @sigid,
                     @atype, CURRENT_TIMESTAMP)
                RETURNING id";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@exec", entry.ExecutionId);
            // A null key is stored as an empty string, which the partial unique index leaves out.
            cmd.Parameters.AddWithValue("@dk", entry.DedupKey ?? "");
            cmd.Parameters.AddWithValue("@pid", entry.ProductId);
            cmd.Parameters.AddWithValue("@pname", entry.ProductName ?? "");
            cmd.Parameters.AddWithValue("@contract", entry.Contract ?? "");
            cmd.Parameters.AddWithValue("@sname", entry.StrategyName ?? "");
            cmd.Parameters.AddWithValue("@dir", entry.Direction);
            cmd.Parameters.AddWithValue("@act", entry.Action);
            cmd.Parameters.AddWithValue("@at", entry.ActionTime);
            cmd.Parameters.AddWithValue("@price", entry.Price);
            cmd.Parameters.AddWithValue("@vol", entry.Volume);
            cmd.Parameters.AddWithValue("@st", entry.Status);
            cmd.Parameters.AddWithValue("@msg", entry.Message ?? "");
            cmd.Parameters.AddWithValue("@oid", entry.OrderId);
            cmd.Parameters.AddWithValue("@posid", entry.PositionId);
            cmd.Parameters.AddWithValue("@sigid", entry.SignalId);
            cmd.Parameters.AddWithValue("@atype", entry.AssetType);
            // RETURNING id always yields one value on a successful insert. The event fires only
            // after the row exists, so listeners can rely on entry.Id.
            long id = (long)(await cmd.ExecuteScalarAsync())!;

            // The generated id is written back onto the caller's entry object before listeners see
            // it.
            entry.Id = id;
            // The event is raised inside the try, so a listener that throws is logged as a write
            // failure here, after the row has been stored.
            OnExecutionLogAdded?.Invoke(entry);
        }
        catch (Exception ex)
        {
            // Callers cannot tell a dropped duplicate from a failed write.
            _logger.LogWarning(ex, "自动执行日志写入失败 {action} {product}", entry.Action, entry.ProductId);
        }
    }

    /// <summary>
    /// Columns read through HasColumn get a default when they are missing from the result set. That
    /// way, rows from SELECT * still load when a column is absent. asset_type defaults to
    /// "futures".
    /// </summary>
    private static AutoTradeLogEntry ReadLog(NpgsqlDataReader reader)
    {
        // Columns read without HasColumn, such as id, execution_id, product_id, action and
        // created_at, must be present. GetOrdinal throws when a column is missing.
        return new AutoTradeLogEntry
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            ExecutionId = reader.IsDBNull(reader.GetOrdinal("execution_id")) ? 0 : reader.GetInt64(reader.GetOrdinal("execution_id")),
            DedupKey = HasColumn(reader, "dedup_key") && !reader.IsDBNull(reader.GetOrdinal("dedup_key"))
                ? reader.GetString(reader.GetOrdinal("dedup_key"))
                : "",
            ProductId = reader.GetString(reader.GetOrdinal("product_id")),
            ProductName = HasColumn(reader, "product_name") && !reader.IsDBNull(reader.GetOrdinal("product_name"))
                ? reader.GetString(reader.GetOrdinal("product_name"))
                : "",
            Contract = HasColumn(reader, "contract") && !reader.IsDBNull(reader.GetOrdinal("contract"))
                ? reader.GetString(reader.GetOrdinal("contract"))
                : "",
            StrategyName = HasColumn(reader, "strategy_name") && !reader.IsDBNull(reader.GetOrdinal("strategy_name"))
                ? reader.GetString(reader.GetOrdinal("strategy_name"))
                : "",
            Direction = reader.IsDBNull(reader.GetOrdinal("direction")) ? "" : reader.GetString(reader.GetOrdinal("direction")),
            Action = reader.GetString(reader.GetOrdinal("action")),
            ActionTime = reader.GetDateTime(reader.GetOrdinal("action_time")),
            Price = reader.IsDBNull(reader.GetOrdinal("price")) ? 0 : reader.GetDecimal(reader.GetOrdinal("price")),
            Volume = reader.IsDBNull(reader.GetOrdinal("volume")) ? 0 : reader.GetInt32(reader.GetOrdinal("volume")),
            Status = reader.IsDBNull(reader.GetOrdinal("status")) ? "" : reader.GetString(reader.GetOrdinal("status")),
            Message = reader.IsDBNull(reader.GetOrdinal("message")) ? "" : reader.GetString(reader.GetOrdinal("message")),
            OrderId = reader.IsDBNull(reader.GetOrdinal("order_id")) ? 0 : reader.GetInt64(reader.GetOrdinal("order_id")),
            PositionId = reader.IsDBNull(reader.GetOrdinal("position_id")) ? 0 : reader.GetInt32(reader.GetOrdinal("position_id")),
            SignalId = HasColumn(reader, "signal_id") && !reader.IsDBNull(reader.GetOrdinal("signal_id"))
                ? reader.GetInt64(reader.GetOrdinal("signal_id"))
                : 0,
            AssetType = HasColumn(reader, "asset_type") && !reader.IsDBNull(reader.GetOrdinal("asset_type"))
                ? reader.GetString(reader.GetOrdinal("asset_type"))
                : "futures",
            CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at"))
        };
    }

    /// <summary>
    /// Runs idempotent DDL on every connection that reads or writes the log. The CREATE covers new
    /// databases, and the ALTERs add the later columns to tables that were created before them. The
    /// statements must stay IF NOT EXISTS, because they run many times per timer tick.
    /// </summary>
    private static async Task EnsureTableAsync(NpgsqlConnection conn)
    {
        // The CREATE already defines every column. The ALTERs below matter only for tables created
        // before some of them existed.
        const string sql = @"
            CREATE TABLE IF NOT EXISTS auto_trade_log (
                id BIGSERIAL PRIMARY KEY,
                execution_id BIGINT NOT NULL DEFAULT 0,
                dedup_key VARCHAR(100) DEFAULT '',
                product_id VARCHAR(20) NOT NULL,
                product_name VARCHAR(50) DEFAULT '',
                strategy_name VARCHAR(100) DEFAULT '',
                direction VARCHAR(10) DEFAULT '',
                action VARCHAR(20) NOT NULL,
                action_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                price DECIMAL(20,4) DEFAULT 0,
                volume INT DEFAULT 0,
                status VARCHAR(20) DEFAULT '',
                message TEXT DEFAULT '',
                order_id BIGINT DEFAULT 0,
                position_id INT DEFAULT 0,
                signal_id BIGINT DEFAULT 0,
                asset_type VARCHAR(10) DEFAULT 'futures',
                created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )";

        // Runs before the ALTERs, so they always find the table.
        await using (var cmd = new NpgsqlCommand(sql, conn))
        {
            await cmd.ExecuteNonQueryAsync();
        }

        // Each clause adds one column only if it is absent, so rerunning is harmless.
        var alterStatements = new[]
        {
            "ADD COLUMN IF NOT EXISTS execution_id BIGINT NOT NULL DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS dedup_key VARCHAR(100) DEFAULT ''",
            "ADD COLUMN IF NOT EXISTS strategy_name VARCHAR(100) DEFAULT ''",
            "ADD COLUMN IF NOT EXISTS order_id BIGINT DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS position_id INT DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS contract VARCHAR(40) DEFAULT ''",
            "ADD COLUMN IF NOT EXISTS signal_id BIGINT DEFAULT 0",
            "ADD COLUMN IF NOT EXISTS asset_type VARCHAR(10) DEFAULT 'futures'",
        };

        // Each clause runs as its own statement on the caller's connection, several times per
        // logged row.
        foreach (var clause in alterStatements)
        {
            // The clause text comes only from the fixed array above.
            await using var addCmd = new NpgsqlCommand($"ALTER TABLE auto_trade_log {clause}", conn);
            await addCmd.ExecuteNonQueryAsync();
        }

        // The unique index applies only to 'place' rows with a key (older rows got the '' default).
        // Two place rows can never share a dedup key, even if the check in LogNewAsync races.
        // Other actions rely only on that check.
        await using (var dedupIdx = new NpgsqlCommand(@"
            CREATE UNIQUE INDEX IF NOT EXISTS ux_auto_trade_log_place_dedup
            ON auto_trade_log (dedup_key) WHERE action = 'place' AND dedup_key <> ''", conn))
        {
            // Creating the index fails if the table already holds two place rows with the same
            // non-empty key.
            await dedupIdx.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Compares names case-insensitively across every field of the current result set.
    /// </summary>
    private static bool HasColumn(NpgsqlDataReader reader, string name)
    {
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Absent columns let ReadLog fall back to its defaults.
        return false;
    }
}

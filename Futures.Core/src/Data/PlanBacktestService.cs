/*
 * Replays a user's trade plan (direction, entry, stop and up to two take-profit prices) against
 * about six months of daily bars to see how it would have played out. GetCachedDailyQuotesAsync
 * keeps the fetched bars per upper-cased product id for 30 minutes. RunPlanBacktestAsync reads
 * them, overwrites the request's fee settings and multiplier from the product parameter service,
 * then passes both to Simulate. Simulate walks the bars day by day: it opens when a bar spans the
 * entry price and closes on the stop, a target, holding time or end of data. Each exit is recorded
 * through AddTrade, which deducts commission from CalcRoundTripCommission.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 计划回测服务：复用历史日线数据，把用户录入的 [Direction, Entry/StopLoss/TakeProfit]
/// 应用到之后每一天的 [Low, High, Close] 区间上做模拟。
/// <para>
/// - 缓存:按 productId 把最近 ~6 个月的日线缓存 30 分钟,重复调用不重拉
/// - 简化:不考虑盘中流动性、不考虑滑点、按整笔数量直接套利润
/// - 用法:GetCachedDailyQuotesAsync(productId) 先做一次预拉,再调 RunPlanBacktestAsync 多次
/// </para>
/// </summary>
public class PlanBacktestService : IPlanBacktestService
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(30); // 30 分钟过期
    /// <summary>
    /// Keyed by upper-cased product id; each entry holds its fetch time and the bars sorted by
    /// trade date.
    /// </summary>
    private readonly Dictionary<string, (DateTime fetchedAt, List<FuturesDailyQuote> quotes)> _cache = new();
    private readonly IFuturesDataService _dataService;
    private readonly IProductParamService _productParamService;

    public PlanBacktestService(IFuturesDataService dataService, IProductParamService productParamService)
    {
        _dataService = dataService;
        _productParamService = productParamService;
    }

    /// <summary>拉取产品的最近日线（有进程内缓存）：先查缓存，过期或没有时去拉一次，按日期排序后返回。</summary>
    public async Task<List<FuturesDailyQuote>?> GetCachedDailyQuotesAsync(string productId)
    {
        if (string.IsNullOrWhiteSpace(productId)) return null;
        // Upper-casing makes "rb" and "RB" share one cache entry and one fetch.
        var key = productId.ToUpperInvariant();

        // 1. Hit cache
        if (_cache.TryGetValue(key, out var cached) && (DateTime.Now - cached.fetchedAt) < CacheTtl)
            return cached.quotes;

        // 2. Fetch fresh (best-effort, fail-tolerant)
        try
        {
            // An empty result or an exception returns null without touching the cache, so the next
            // call tries again. An expired entry stays in place until a successful fetch replaces
            // it.
            var quotes = await _dataService.GetDailyQuotesAsync(key,
                DateTime.Now.AddMonths(-6), DateTime.Now);
            if (quotes.Count == 0) return null;

            var ordered = quotes.OrderBy(q => q.TradeDate).ToList();
            _cache[key] = (DateTime.Now, ordered);
            return ordered;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>把计划参数放回历史：取缓存的日线 → 确认方向/价位合理 → 从入场日往后，逐日按“当日高低价是否触及止损/止盈”模拟开平仓 → 汇总成绩单。</summary>
    public async Task<PlanBacktestResult> RunPlanBacktestAsync(PlanBacktestRequest request)
    {
        // Without bars, the result carries only the product id and strategy name.
        var quotes = await GetCachedDailyQuotesAsync(request.ProductId);
        if (quotes == null)
            return new PlanBacktestResult { ProductId = request.ProductId, StrategyName = request.StrategyName };

        // 优先使用真实的手续费与合约乘数设置，取不到乘数时回退到内置查表
        try
        {
            // The request is changed in place: a non-null fee replaces FeeConfig, and the
            // multiplier falls back to the built-in table when the service returns none. Any
            // exception is swallowed, and the request keeps the values it has at that point,
            // including any set before the failing call.
            var fee = await _productParamService.GetFeeAsync(request.ProductId);
            if (fee != null) request.FeeConfig = fee;
            var mult = await _productParamService.GetMultiplierAsync(request.ProductId);
            request.Multiplier = mult ?? FuturesStrategyService.GetContractMultiplier(request.ProductId);
        }
        catch { }

        return Simulate(quotes, request);
    }

    /// <summary>
    /// Returns a result with no trades when the inputs cannot form a valid plan, so callers see an
    /// empty result rather than an error.
    /// </summary>
    internal static PlanBacktestResult Simulate(List<FuturesDailyQuote> quotes, PlanBacktestRequest request)
    {
        var result = new PlanBacktestResult
        {
            ProductId = request.ProductId,
            StrategyName = request.StrategyName,
        };

        if (quotes == null || quotes.Count == 0) return result;
        // A non-positive entry price, or a direction other than 看多 or 看空, ends here with an empty
        // result.
        if (request.PlannedEntryPrice <= 0) return result;

        // 只考虑方向明确的策略；观望情绪跳过
        if (request.Direction != "看多" && request.Direction != "看空") return result;

        // Bars with a missing or non-positive close are dropped. A missing high or low falls back
        // to the close, which turns such a bar into a single price point.
        var bars = quotes
            .Where(q => q.Close > 0)
            .OrderBy(q => q.TradeDate)
            .Select(q => (
                Date: q.TradeDate,
                High: q.High ?? q.Close!.Value,
                Low: q.Low ?? q.Close!.Value,
                Close: q.Close!.Value))
            .ToList();

        if (bars.Count == 0) return result;

        result.CoverageStart = bars[0].Date;
        result.CoverageEnd = bars[bars.Count - 1].Date;

        bool IsLong = request.Direction == "看多";
        decimal entry = request.PlannedEntryPrice;
        decimal stop = request.StopLossPrice;
        // A missing first target defaults to the entry price, which then fails the checks below,
        // so a plan needs TakeProfitPrice1. A missing second target equals the first, which means
        // one full exit at TP1.
        decimal tp1 = request.TakeProfitPrice1 > 0 ? request.TakeProfitPrice1 : entry;
        decimal tp2 = request.TakeProfitPrice2 > 0 ? request.TakeProfitPrice2 : tp1;
        decimal pTpFract = Math.Clamp(request.PartialTpFraction, 0m, 1m);

        // 校验方向/价位合理
        if (IsLong)
        {
            // A long needs the stop below entry and TP1 above it; a short needs the opposite.
            if (!(stop < entry && tp1 > entry)) return result;
        }
        else
        {
            if (!(stop > entry && tp1 < entry)) return result;
        }

        const int PositionSize = 1000; // 模拟仓位数量
        // For example, a fraction of 0.3 takes 300 of the 1000 units at TP1. A fraction of 0 still
        // takes 1 unit, because partialSize is raised to at least 1.
        int partialSize = (int)(PositionSize * pTpFract);
        if (partialSize <= 0) partialSize = 1;

        var trades = new List<BacktestTrade>();
        bool tp1Filled = false;
        int remaining = PositionSize;
        DateTime? entryDate = null;
        BacktestTrade? active = null;

        for (int i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];

            // ── 入场 ──
            if (active == null)
            {
                // Entry fires when the bar's low-to-high range contains the planned price,
                // whatever the direction. After an exit, a later bar that touches the entry again
                // opens a new trade, and EntriesFound counts each one.
                bool triggered = IsLong
                    ? (bar.Low <= entry && bar.High >= entry) // 价格穿过计划入场位
                    : (bar.High >= entry && bar.Low <= entry);
                if (!triggered) continue;
                result.EntriesFound++;

                entryDate = bar.Date;
                tp1Filled = false;
                remaining = PositionSize;

                active = new BacktestTrade
                {
                    EntryTime = bar.Date,
                    Direction = request.Direction,
                    EntryPrice = entry,
                    StrategyName = request.StrategyName,
                };
            }

            // ── 当日内按优先级：止损 > 先止盈T1 > 终止盈T2 > 时间止损 ──
            bool stopHit = IsLong ? (bar.Low <= stop) : (bar.High >= stop);

            // TP1 触及后部分结算
            bool tp1Hit = !tp1Filled && (IsLong ? (bar.High >= tp1) : (bar.Low <= tp1));
            // TP2 触及后强平剩余
            bool tp2Hit = tp2 != tp1 && (IsLong ? (bar.High >= tp2) : (bar.Low <= tp2));

            // The stop is checked first, so a bar that reaches both the stop and a target counts
            // as a loss, including the entry bar itself. The whole remaining quantity exits at the
            // stop price, not at the bar's own price.
            if (stopHit)
            {
                AddTrade(trades, request, entry, entryDate!.Value, bar.Date, stop, "stop_loss", remaining,
                    "触及止损离场");
                active = null;
                continue;
            }

            // Worked example, long with entry 3500, stop 3450, TP1 3600, TP2 3700 and fraction
            // 0.5: a bar with high 3610 books 500 units at 3600 and leaves 500 open. A later bar
            // with high 3720 books the other 500 at 3700, while a bar with low 3440 closes them at
            // 3450 instead. A single bar that reaches both TP1 and TP2 records both exits.
            if (tp1Hit && !tp1Filled)
            {
                tp1Filled = true;
                if (tp1 == tp2)
                {
                    // 没有 TP2, 直接全平
                    AddTrade(trades, request, entry, entryDate!.Value, bar.Date, tp1, "take_profit", remaining,
                        "触及止盈清仓");
                    active = null;
                    continue;
                }
                else
                {
                    // 部分止盈 T1
                    AddTrade(trades, request, entry, entryDate!.Value, bar.Date, tp1, "partial_tp1", partialSize,
                        $"第一目标部分止盈{pTpFract * 100:F0}%");
                    remaining -= partialSize;
                }
            }

            if (tp2Hit)
            {
                AddTrade(trades, request, entry, entryDate!.Value, bar.Date, tp2, "take_profit", remaining,
                    "第二目标止盈");
                active = null;
                continue;
            }

            // ── 时间止损 ──
            int heldDays = (int)(bar.Date - entryDate!.Value).TotalDays;
            // heldDays counts calendar days from the entry bar, weekends included, and the trade
            // closes at that bar's close. A MaxHoldingDays of zero or less turns this exit off.
            if (request.MaxHoldingDays > 0 && heldDays >= request.MaxHoldingDays)
            {
                AddTrade(trades, request, entry, entryDate!.Value, bar.Date, bar.Close, "time_exit", remaining,
                    $"超时强平");
                active = null;
                continue;
            }
        }

        // ── 数据结束强平 ──
        if (active != null)
        {
            // A position still open after the last bar is closed at that bar's close.
            var lastBar = bars[bars.Count - 1];
            AddTrade(trades, request, entry, entryDate!.Value, lastBar.Date, lastBar.Close, "end_of_data", remaining,
                "数据结束平仓");
        }

        result.Trades = trades;
        return result;
    }

    /// <summary>
    /// PnL is (exit − entry) × volume × sign × multiplier, minus commission, with sign −1 for 看空.
    /// For example, a long of 500 units from 3500 to 3600 with multiplier 10 gives 500,000 gross.
    /// PnLPercent is the price move alone, 100/3500 ≈ 2.86%, without the multiplier or fees.
    /// </summary>
    private static void AddTrade(List<BacktestTrade> trades, PlanBacktestRequest request,
        decimal entry, DateTime entryTime, DateTime exitTime, decimal exitPrice,
        string exitReason, int volume, string note)
    {
        var direction = request.Direction == "看空" ? -1 : 1;
        var grossPnl = (exitPrice - entry) * volume * direction * (request.Multiplier > 0 ? request.Multiplier : 1);
        var commission = CalcRoundTripCommission(request, entry, volume);
        trades.Add(new BacktestTrade
        {
            EntryTime = entryTime,
            ExitTime = exitTime,
            Direction = request.Direction,
            EntryPrice = entry,
            ExitPrice = exitPrice,
            Volume = volume,
            PnL = grossPnl - commission,
            PnLPercent = entry > 0 ? (exitPrice - entry) / entry * 100m * direction : 0m,
            StrategyName = request.StrategyName,
            ExitReason = exitReason,
            Note = note,
        });
    }

    /// <summary>开平一笔的往返佣金：优先用真实的固定费（元/手 × 开平 × 手数），没有则回退到成交额 × 佣金率 × 2。</summary>
    private static decimal CalcRoundTripCommission(PlanBacktestRequest request, decimal entry, int volume)
    {
        var fee = request.FeeConfig;
        // Without a usable fee config, the rate applies to the entry notional for both legs, for
        // example 3500 × 10 × 500 × 0.0001 × 2 = 3500. The exit leg is also priced at entry.
        int mult = request.Multiplier > 0 ? request.Multiplier : 1;
        if (fee == null || fee.IsNone)
            return entry * mult * volume * request.CommissionRate * 2m;

        // CalculateFeePerLot receives one lot's notional at the entry price, and its result is
        // multiplied by the volume and by 2 for open and close.
        return fee.CalculateFeePerLot(entry * mult) * volume * 2m; // 开+平
    }
}

/*
 * Polls open trading signals on a timer, maps each signal's product to a contract symbol, fetches
 * that contract's latest price and closes the signal when its stop-loss or first take-profit level
 * is crossed. Start creates a timer that runs MonitorCycleAsync at once and then every 30 seconds,
 * and CheckOnceAsync runs the same cycle on demand. A one-slot semaphore, taken without waiting,
 * makes an overlapping cycle return at once instead of queuing. Each cycle filters the history
 * records, resolves symbols through a per-cycle cache, tests them with EvaluateTrigger and passes
 * hits to CloseAndNotifyAsync. Failures are stored in LastError and raised through OnMonitorError.
 */
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// 信号持仓自动监控服务
    ///
    /// 每 30 秒检查所有未平仓信号的最新价格:
    ///   - 止损 SL1: 多头 price ≤ SL1 / 空头 price ≥ SL1
    ///   - 止盈 TP1: 多头 price ≥ TP1 / 空头 price ≤ TP1
    ///   - 自动 CloseSignalAsync
    /// </summary>
    public class SignalAutoCloseService : ISignalAutoCloseService, IDisposable
    {
        private static readonly ILogger _logger = LogManager.CreateLogger("SignalAutoCloseService");
        /// <summary>
        /// Used as the timer period; the first tick has a due time of zero, so it fires as soon as
        /// Start runs.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

        private readonly ISignalHistoryService _signalHistoryService;
        private readonly ITradingPositionService _tradingPositionService;
        private readonly IFuturesMappingPersistenceService _mappingService;
        /// <summary>
        /// Null until Start creates it; Stop only pauses it and Dispose releases it.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// Volatile because timer callbacks read this flag on thread-pool threads while Start and
        /// Stop write it from the caller's thread.
        /// </summary>
        private volatile bool _isRunning;

        /// <summary>品种 → 交易所合约 映射表</summary>
        static readonly Dictionary<string, string> MainContractMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "au", "SHFE.au" }, { "ag", "SHFE.ag" }, { "cu", "SHFE.cu" },
            { "al", "SHFE.al" }, { "zn", "SHFE.zn" }, { "pb", "SHFE.pb" },
            { "ni", "SHFE.ni" }, { "sn", "SHFE.sn" }, { "rb", "SHFE.rb" },
            { "hc", "SHFE.hc" }, { "ss", "SHFE.ss" }, { "ru", "SHFE.ru" },
            { "bu", "SHFE.bu" }, { "fu", "SHFE.fu" }, { "sp", "SHFE.sp" },
            { "ao", "SHFE.ao" }, { "br", "SHFE.br" }, { "sc", "INE.sc" },
            { "lu", "INE.lu" }, { "nr", "INE.nr" }, { "bc", "INE.bc" },
            { "ec", "INE.ec" },
            { "a", "DCE.a" }, { "b", "DCE.b" }, { "m", "DCE.m" },
            { "y", "DCE.y" }, { "p", "DCE.p" }, { "c", "DCE.c" },
            { "cs", "DCE.cs" }, { "jd", "DCE.jd" }, { "lh", "DCE.lh" },
            { "i", "DCE.i" }, { "j", "DCE.j" }, { "jm", "DCE.jm" },
            { "l", "DCE.l" }, { "pp", "DCE.pp" }, { "v", "DCE.v" },
            { "eg", "DCE.eg" }, { "eb", "DCE.eb" }, { "pg", "DCE.pg" },
            { "rr", "DCE.rr" }, { "fb", "DCE.fb" }, { "bb", "DCE.bb" },
            { "sr", "CZCE.SR" }, { "cf", "CZCE.CF" }, { "cy", "CZCE.CY" },
            { "ta", "CZCE.TA" }, { "ma", "CZCE.MA" }, { "fg", "CZCE.FG" },
            { "sa", "CZCE.SA" }, { "rm", "CZCE.RM" }, { "oi", "CZCE.OI" },
            { "rs", "CZCE.RS" }, { "wh", "CZCE.WH" }, { "pm", "CZCE.PM" },
            { "jr", "CZCE.JR" }, { "lr", "CZCE.LR" }, { "ri", "CZCE.RI" },
            { "sf", "CZCE.SF" }, { "sm", "CZCE.SM" }, { "zc", "CZCE.ZC" },
            { "ur", "CZCE.UR" }, { "ap", "CZCE.AP" }, { "cj", "CZCE.CJ" },
            { "pf", "CZCE.PF" }, { "pk", "CZCE.PK" }, { "px", "CZCE.PX" },
            { "sh", "CZCE.SH" },
            { "si", "GFEX.si" }, { "lc", "GFEX.lc" }, { "gf", "GFEX.gf" },
            { "if", "CFFEX.IF" }, { "ih", "CFFEX.IH" }, { "ic", "CFFEX.IC" },
            { "im", "CFFEX.IM" }, { "t", "CFFEX.T" }, { "tf", "CFFEX.TF" },
            { "ts", "CFFEX.TS" }, { "tl", "CFFEX.TL" }
        };
        /// <summary>
        /// One slot, so at most one monitor cycle runs at a time, whether it came from the timer or
        /// from CheckOnceAsync.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        public SignalAutoCloseService(
            ISignalHistoryService signalHistoryService,
            ITradingPositionService tradingPositionService,
            IFuturesMappingPersistenceService mappingService)
        {
            _signalHistoryService = signalHistoryService;
            _tradingPositionService = tradingPositionService;
            _mappingService = mappingService;
        }

        /// <summary>自动关闭事件</summary>
        public event Action<SignalAutoCloseInfo>? OnSignalAutoClosed;

        /// <summary>监控错误事件</summary>
        public event Action<string>? OnMonitorError;

        /// <summary>最后一次错误信息</summary>
        public string? LastError { get; private set; }

        /// <summary>是否正在运行</summary>
        public bool IsRunning => _isRunning;

        /// <summary>最后一次自动关闭信息</summary>
        public SignalAutoCloseInfo? LastAutoClose { get; private set; }

        /// <summary>最后一次检查时间</summary>
        public DateTime? LastCheckedTime { get; private set; }

        /// <summary>上次检查的信号数</summary>
        public int CheckedSignalCount { get; private set; }

        public void Start()
        {
            if (_isRunning) return;
            _isRunning = true;
            // The timer does not await the async callback, so a cycle that takes longer than 30
            // seconds is still running at the next tick; that tick then finds the semaphore taken
            // and returns.
            _timer = new Timer(async _ => await MonitorCycleAsync(), null, TimeSpan.Zero, CheckInterval);
            _logger.LogInformation("启动 — 每30秒监控信号持仓止损止盈");
        }

        public void Stop()
        {
            _isRunning = false;
            // Stops later ticks without disposing the timer; a cycle already in progress runs to
            // its end, and any tick already queued returns because _isRunning is now false.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _logger.LogInformation("停止信号持仓监控");
        }

        /// <summary>手动检查一次</summary>
        public async Task CheckOnceAsync()
        {
            // Does nothing when the service is not running or when a cycle is already in progress,
            // because MonitorCycleAsync checks both before doing any work.
            await MonitorCycleAsync();
        }

        private async Task MonitorCycleAsync()
        {
            if (!_isRunning) return;
            // A zero timeout tests the semaphore without blocking, so a busy cycle causes this one
            // to be skipped rather than delayed.
            if (!await _semaphore.WaitAsync(0)) return;

            try
            {
                var allRecords = await _signalHistoryService.GetRecordsAsync(null, null, null, 100000);
                // Signals where neither level is positive can never trigger in EvaluateTrigger, so
                // they are left out here.
                var openSignals = allRecords
                    .Where(r => !r.IsClosed && (r.NumericStopLoss > 0 || r.NumericTakeProfit1 > 0))
                    .ToList();

                // Counts every open signal that has a level, including those later skipped for
                // lack of a symbol or price.
                CheckedSignalCount = openSignals.Count;

                // Built fresh each cycle, so mapping changes are picked up on the next cycle; a
                // product that fails to resolve is cached as an empty string and is not looked up
                // again in this cycle.
                var symbolCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var record in openSignals)
                {
                    if (!symbolCache.TryGetValue(record.ProductId, out var tqSymbol))
                    {
                        tqSymbol = await ResolveMainContractSymbolAsync(record.ProductId) ?? "";
                        symbolCache[record.ProductId] = tqSymbol;
                    }
                    if (string.IsNullOrEmpty(tqSymbol)) continue;

                    var latestPrice = await _tradingPositionService.GetLatestPriceAsync(tqSymbol);
                    // Matches both a missing price and a price of zero or below, so no trigger is
                    // ever tested against such a value.
                    if (latestPrice is null or <= 0) continue;

                    var (isStopLoss, isTakeProfit) = EvaluateTrigger(latestPrice.Value, record);

                    // When both flags are set, the reason is take_profit. For example, a long
                    // signal with SL1 100 and TP1 95 at price 97 meets both tests.
                    if (isStopLoss || isTakeProfit)
                    {
                        await CloseAndNotifyAsync(record, latestPrice.Value,
                            isTakeProfit ? "take_profit" : "stop_loss");
                    }
                }

                // Set only when the whole loop finishes; after an exception it keeps the time of
                // the last successful cycle.
                LastCheckedTime = DateTime.Now;
                _logger.LogInformation("信号持仓监控周期完成: 监控 {count} 条", CheckedSignalCount);
            }
            catch (Exception ex)
            {
                // Any exception ends the rest of this cycle; signals not yet checked wait for the
                // next tick.
                LastError = ex.Message;
                OnMonitorError?.Invoke(ex.Message);
                _logger.LogError(ex, "信号持仓监控周期异常");
            }
            finally
            {
                try
                {
                    // Guarded because Dispose may dispose the semaphore while this cycle is still
                    // running.
                    _semaphore.Release();
                }
                catch (ObjectDisposedException)
                {
                    // The service was disposed while this cycle was still running.
                }
            }
        }

        private async Task CloseAndNotifyAsync(SignalHistoryRecord record, decimal price, string reason)
        {
            try
            {
                // Errors are caught per signal, so a failed close is logged and reported while the
                // loop moves on to the next record.
                var closed = await _signalHistoryService.CloseSignalAsync(record.Id, price, reason);
                var info = new SignalAutoCloseInfo
                {
                    SignalId = record.Id,
                    ProductId = record.ProductId,
                    Direction = record.Direction,
                    Reason = reason,
                    TriggerPrice = price,
                    PnLPercent = closed.PnLPercent
                };
                // Assigned before the event fires, so handlers that read LastAutoClose see this
                // close.
                LastAutoClose = info;
                OnSignalAutoClosed?.Invoke(info);
                _logger.LogInformation(
                    "⏰ 信号自动{reason} #{id} {product} {direction} @ {price:N2} 盈亏={pnl:F2}%",
                    info.ReasonText, record.Id, record.ProductId, record.Direction, price, closed.PnLPercent);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "信号自动{reason}失败 #{id}", reason, record.Id);
                OnMonitorError?.Invoke($"信号 #{record.Id} 自动{reason}失败: {ex.Message}");
            }
        }

        private async Task<string?> ResolveMainContractSymbolAsync(string productId)
        {
            try
            {
                // A product id that contains a dot is taken as a full symbol and returned without
                // a mapping lookup.
                if (productId.Contains('.')) return productId;
                // Products missing from the map resolve to null, and the cycle skips their
                // signals.
                if (!MainContractMap.TryGetValue(productId, out var prefix)) return null;
                var mapping = await _mappingService.GetLatestMappingAsync(prefix);
                // An empty or missing mapping code also yields null, which the caller caches as an
                // empty string.
                return string.IsNullOrEmpty(mapping?.MappingTsCode) ? null : mapping.MappingTsCode;
            }
            catch (Exception ex)
            {
                // Returning null instead of rethrowing keeps one failing product from ending the
                // whole cycle.
                _logger.LogWarning(ex, "主力合约解析失败 {productId}: {msg}", productId, ex.Message);
                return null;
            }
        }

        /// <summary>按方向判定是否触发止损/止盈</summary>
        internal static (bool isStopLoss, bool isTakeProfit) EvaluateTrigger(decimal price, SignalHistoryRecord? record)
        {
            if (record == null || price <= 0) return (false, false);
            // Only these two direction values are evaluated; any other direction never triggers.
            if (record.Direction != "看多" && record.Direction != "看空") return (false, false);

            bool isShort = record.Direction == "看空";
            // A level of zero or below disables its test. For a short signal with SL1 105, a price
            // of 106 sets sl; for a long signal with SL1 105, a price of 104 sets it.
            bool sl = isShort
                ? record.NumericStopLoss > 0 && price >= record.NumericStopLoss
                : record.NumericStopLoss > 0 && price <= record.NumericStopLoss;
            // For a short signal with TP1 95, a price of 94 sets tp; for a long signal with TP1
            // 95, a price of 96 sets it.
            bool tp = isShort
                ? record.NumericTakeProfit1 > 0 && price <= record.NumericTakeProfit1
                : record.NumericTakeProfit1 > 0 && price >= record.NumericTakeProfit1;
            return (sl, tp);
        }

        public void Dispose()
        {
            // Stop runs before the timer is disposed so that no new cycle begins. A cycle already
            // in flight may still call Release on the semaphore after it has been disposed; that
            // cycle ignores the ObjectDisposedException.
            Stop();
            _timer?.Dispose();
            _semaphore.Dispose();
        }
    }
}

/*
 * Answers whether a futures product is trading at a given moment and whether it has a night
 * session, using three data sets that are loaded together from PostgreSQL: products with no
 * night-session rows, the trading calendar, and per-product session slots. Public calls read
 * cached copies under _cacheLock and reload when a cache is null or older than CacheTtl. LoadAsync
 * merges concurrent reloads into one shared task. IsTradingTimeAsync checks the calendar first,
 * then the product's slots, then falls back to TradingTimeHelper. A failed load keeps existing
 * caches and only puts the built-in no-night list in place when none is cached.
 */
using System.Collections.Concurrent;
using Dapper;
using Futures.Core.Helpers;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

public class ProductSessionService : IProductSessionService {
    private static readonly ILogger _logger = LogManager.CreateLogger("ProductSession");
    private readonly object _cacheLock = new();
    private readonly IDbConnectionFactory _db;

    /// <summary>
    /// Built-in no-night product ids, used when the query returns no rows or when a load fails
    /// before any set has been cached.
    /// </summary>
    private static readonly string[] FallbackNoNightProducts = ["if", "ih", "ic", "im",
        "t", "tf", "ts", "tl", "ap", "cj", "jr", "pm", "pk", "ri", "rs", "sf", "ur",
        "wh", "wr", "bb", "fb", "jd", "lg", "lh", "ec", "lc", "pd", "ps", "pt", "si", "sm"];

    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    private HashSet<string>? _noNightProducts;
    private HashSet<DateTime>? _tradingDays;
    private Dictionary<string, List<SessionSlot>>? _sessionSlots;

    /// <summary>
    /// One timestamp serves all three caches, because LoadCoreAsync replaces them together, so they
    /// expire at the same moment.
    /// </summary>
    private DateTime _loadedAt;

    /// <summary>
    /// 串行化加载，避免并发重复查询。
    /// 锁只守护 _loadInProgress / _pendingLoad 的读写，await 在锁外。
    /// </summary>
    private static readonly object _loadLock = new();

    /// <summary>
    /// These are static while the caches are per instance, so the in-progress flag and pending task
    /// are shared by every instance of the service.
    /// </summary>
    private static bool _loadInProgress;
    private static Task? _pendingLoad;

    public ProductSessionService(IDbConnectionFactory db) {
        _db = db;
    }

    /// <summary>查询品种是否支持夜盘时段（无夜盘的品种返回 false）。</summary>
    public async Task<bool> HasNightSessionAsync(string productId) {
        // A blank id is treated as having a night session, and no load is triggered.
        if (string.IsNullOrWhiteSpace(productId)) return true;
        var set = await GetNoNightSetAsync();
        lock (_cacheLock) {
            // GetNoNightSetAsync 返回的集合忽略大小写
            return !set.Contains(NormalizeProductId(productId) ?? productId);
        }
    }

    /// <summary>
    /// 判断指定时刻是否处于交易时间。
    /// 顺序：trading_calendar 检查 → product_trading_hours（按品种精确）→ TradingTimeHelper 回退。
    /// </summary>
    public async Task<bool> IsTradingTimeAsync(DateTime time, string productId) {
        var t = time.TimeOfDay;

        // 1. 交易日历检查：
        //    - 日盘 [09:00, 15:00)：日历覆盖当日时，当日必须属于交易日
        //    - 夜间（21:00 起或 09:00 前）：夜盘会话日为当日（21:00 后）或前一日（09:00 前）；
        //      日历覆盖时，会话日必须等于「下一交易日的前一个交易日」
        //    - 日历不覆盖时：会话日为周六或周日则不开夜盘
        var days = await GetTradingDaysSetAsync();
        // "Covers" means the date falls between the earliest and latest loaded trading days, not
        // that it is a trading day itself.
        var calendarCovers = CalendarCoversDate(days, time.Date);
        if (t >= new TimeSpan(9, 0, 0) && t < new TimeSpan(15, 0, 0)) {
            if (calendarCovers && !days.Contains(time.Date)) return false;
        } else if (t >= new TimeSpan(21, 0, 0) || t < new TimeSpan(9, 0, 0)) {
            // The night session belongs to the evening that started it: Tuesday 23:00 and
            // Wednesday 02:00 both give Tuesday as nightDate.
            var nightDate = t >= new TimeSpan(21, 0, 0) ? time.Date : time.Date.AddDays(-1);
            if (calendarCovers || CalendarCoversDate(days, nightDate)) {
                // 日历覆盖该日 → 用「next trading day 之前的 prev trading day」判定
                var nextTd = NextTradingDay(days, nightDate);
                // No later trading day is loaded, for example at the calendar's last date, so the
                // time is treated as closed.
                if (nextTd is null) return false;
                var prevTd = PreviousTradingDay(days, nextTd.Value);
                if (prevTd is not { } pt || pt != nightDate) return false;
            } else {
                // 日历不覆盖：周末会话日不开夜盘
                if (t >= new TimeSpan(21, 0, 0) && (nightDate.DayOfWeek == DayOfWeek.Sunday || nightDate.DayOfWeek == DayOfWeek.Saturday))
                    return false;
                if (t < new TimeSpan(9, 0, 0) && (nightDate.DayOfWeek == DayOfWeek.Sunday || nightDate.DayOfWeek == DayOfWeek.Saturday))
                    return false;
            }
        } else {
            // Times from 15:00 up to 21:00 are closed for every product, whatever the data says.
            return false;
        }

        // 2. 产品级时段优先
        var slots = await GetSessionSlotsAsync();
        // Option product ids map to their futures product, so options use the futures' slots.
        var key = NormalizeProductId(productId);
        if (slots.Count > 0 && key != null &&
            slots.TryGetValue(key, out var ranges) && ranges.Count > 0) {
            // Only the time of day is compared here, because the calendar step has already judged
            // the date.
            return ranges.Any(s => IsTimeInSession(t, s));
        }

        // 3. 无 DB 行：退回硬编码时间判定
        if (!TradingTimeHelper.IsTradingTime(time))
            return false;
        // 若品种在无夜盘清单中且当前处于夜间，则判定为非交易时段
        if (string.IsNullOrWhiteSpace(productId))
            return true;
        var noNight = await GetNoNightSetAsync();
        lock (_cacheLock) {
            // A product is closed at night only if it appears in the no-night set. Outside the
            // night window, the helper's earlier check decides.
            if (TradingTimeHelper.IsNightWindow(time.TimeOfDay))
                return !noNight.Contains(key ?? productId);
        }
        return true;
    }

    /// <summary>强制重新加载时段数据。</summary>
    public Task RefreshAsync() => LoadAsync(true);

    // ── 工具 ─────────────────────────────────────────────────────────

    private static string? NormalizeProductId(string? productId) {
        // Returns null for a blank id. Otherwise it returns the trimmed, lower-case id, or the
        // futures id when the mapper recognises the id as an option product.
        if (string.IsNullOrWhiteSpace(productId)) return null;
        var p = productId.Trim().ToLowerInvariant();
        if (FuturesOptionProductMapper.TryGetFuturesProductId(p, out var futuresId) && futuresId != null)
            return futuresId;
        return p;
    }

    /// <summary>
    /// 时间是否落在单个时段上。支持跨日（如 21:00–02:30）。
    /// </summary>
    private static bool IsTimeInSession(TimeSpan t, SessionSlot slot) {
        // End is exclusive. For 21:00–02:30 with CrossDay set, 23:00 and 01:00 match and 10:00
        // does not. A CrossDay slot whose End is not before Start is tested as a same-day range.
        if (slot.CrossDay && slot.End < slot.Start)
            return t >= slot.Start || t < slot.End;
        return t >= slot.Start && t < slot.End;
    }

    private static bool IsNightWindow(TimeSpan t) => TradingTimeHelper.IsNightWindow(t);

    // ── 缓存 ────────────────────────────────────────────────────────

    private async Task<HashSet<string>> GetNoNightSetAsync() {
        // When the cache is missing or stale, this loads (possibly joining a load already running)
        // and then reads again. If the set is still null, it returns a fresh built-in list.
        lock (_cacheLock)
            if (_noNightProducts is not null && DateTime.Now - _loadedAt < CacheTtl)
                return _noNightProducts;
        await LoadAsync(false);
        lock (_cacheLock)
            return _noNightProducts ?? FallbackSet();
    }

    /// <summary>本地交易日历（缓存）。</summary>
    private async Task<HashSet<DateTime>> GetTradingDaysSetAsync() {
        lock (_cacheLock)
            if (_tradingDays is not null && DateTime.Now - _loadedAt < CacheTtl)
                return _tradingDays;
        await LoadAsync(false);
        lock (_cacheLock)
            return _tradingDays ?? [];
    }

    /// <summary>product_id → 时段列表（起止日内时间，可跨日）。</summary>
    private async Task<Dictionary<string, List<SessionSlot>>> GetSessionSlotsAsync() {
        lock (_cacheLock)
            if (_sessionSlots is not null && DateTime.Now - _loadedAt < CacheTtl)
                return _sessionSlots;
        await LoadAsync(false);
        lock (_cacheLock)
            return _sessionSlots ?? new();
    }

    /// <summary>锁仅保护「_loadInProgress 位」，await 在锁外。</summary>
    private Task LoadAsync(bool force) {
        lock (_loadLock) {
            // A caller arriving during a load gets the same task instead of starting a second
            // round of queries. force is not checked here, so RefreshAsync during a load simply
            // waits for that load.
            if (_loadInProgress) return _pendingLoad ?? Task.CompletedTask;
            _loadInProgress = true;
            _pendingLoad = LoadCoreAsync(force);
            return _pendingLoad;
        }
    }

    private async Task LoadCoreAsync(bool force) {
        try {
            // The queries run one after another, each on its own connection. An exception in any
            // of them skips the cache swap below, so the three caches are replaced together or not
            // at all.
            var noNight = await QueryNoNightProductsAsync();
            var tradingDays = await QueryTradingDaysAsync();
            var slots = await QuerySessionSlotsAsync();

            HashSet<string> resolved;
            // An empty result uses the built-in list, so an empty table never means every product
            // has a night session.
            if (noNight.Count > 0) {
                resolved = new HashSet<string>(noNight, StringComparer.OrdinalIgnoreCase);
                _logger.LogInformation($"从 product_trading_hours 加载无夜盘品种 {resolved.Count} 个");
            } else {
                resolved = FallbackSet();
                _logger.LogWarning("product_trading_hours 无数据，回退内置无夜盘清单");
            }

            lock (_cacheLock) {
                _noNightProducts = resolved;
                _tradingDays = tradingDays;
                _sessionSlots = slots;
                // Resetting the timestamp restarts the TTL for all three caches.
                _loadedAt = DateTime.Now;
            }

            // 同步覆盖 TradingTimeHelper 静态清单，方便旧代码路径继续用
            TradingTimeHelper.SetProductsWithoutNightSession(resolved);
            _logger.LogInformation(
                $"交易日历加载 {tradingDays.Count} 天 | 品种时段 {slots.Count} 个品种");
        } catch (Exception ex) {
            _logger.LogWarning(ex, $"加载交易时段数据失败: {ex.Message}");
            lock (_cacheLock) {
                if (_noNightProducts is null) _noNightProducts = FallbackSet();
                // The new timestamp keeps a cached no-night set inside its TTL. Calendar or slot
                // caches that are still null make their getters call LoadAsync again on the next
                // request.
                _loadedAt = DateTime.Now;
            }
            TradingTimeHelper.SetProductsWithoutNightSession(_noNightProducts);
        } finally {
            // Clearing the flag lets the next stale or forced read start a fresh load.
            lock (_loadLock) {
                _loadInProgress = false;
                _pendingLoad = null;
            }
        }
    }

    private async Task<HashSet<string>> QueryNoNightProductsAsync() {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Selects products that have hours rows but no row whose session type is the one named
        // NIGHT in session_types.
        const string sql = """
            SELECT DISTINCT p.product_id
            FROM product_trading_hours p
            WHERE NOT EXISTS (
                SELECT 1 FROM product_trading_hours n
                WHERE n.product_id = p.product_id
                  AND n.session_type_id = (SELECT session_type_id FROM session_types WHERE type_name = 'NIGHT')
            )
            """;

        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }

    private async Task<HashSet<DateTime>> QueryTradingDaysAsync() {
        var result = new HashSet<DateTime>();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Only rows flagged as trading days are read. .Date below drops any time part, so set
        // lookups match time.Date.
        const string sql = "SELECT trade_date FROM trading_calendar WHERE is_trading_day = 1";
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetDateTime(0).Date);
        return result;
    }

    private async Task<Dictionary<string, List<SessionSlot>>> QuerySessionSlotsAsync() {
        var result = new Dictionary<string, List<SessionSlot>>(StringComparer.OrdinalIgnoreCase);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Rows are ordered by product and start time, so each product's slot list comes out in
        // start-time order.
        const string sql = """
            SELECT p.product_id, p.session_type_id, p.start_time, p.end_time, p.cross_day
            FROM product_trading_hours p
            ORDER BY p.product_id, p.start_time
            """;

        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) {
            // Stored in the same trimmed, lower-case form that NormalizeProductId produces.
            var productId = reader.GetString(0).Trim().ToLowerInvariant();
            var slot = new SessionSlot(
                ProductId: productId,
                SessionTypeId: reader.GetInt32(1),
                Start: reader.GetFieldValue<TimeSpan>(2),
                End: reader.GetFieldValue<TimeSpan>(3),
                CrossDay: reader.GetInt16(4) == 1
            );
            if (!result.TryGetValue(productId, out var list))
                result[productId] = list = [];
            list.Add(slot);
        }

        return result;
    }

    private static bool CalendarCoversDate(HashSet<DateTime> days, DateTime d) {
        // An empty set covers nothing. Gaps between min and max still count as covered. Each call
        // scans the whole set.
        if (days.Count == 0) return false;
        var min = DateTime.MaxValue;
        var max = DateTime.MinValue;
        foreach (var x in days) {
            if (x < min) min = x;
            if (x > max) max = x;
        }
        return d.Date >= min && d.Date <= max;
    }

    /// <summary>
    /// Strictly earlier; returns null if no earlier day is loaded.
    /// </summary>
    private static DateTime? PreviousTradingDay(HashSet<DateTime> days, DateTime d) {
        DateTime? best = null;
        foreach (var x in days) {
            if (x < d && (best is null || x > best.Value)) best = x;
        }
        return best;
    }

    /// <summary>
    /// Strictly later; returns null if no later day is loaded.
    /// </summary>
    private static DateTime? NextTradingDay(HashSet<DateTime> days, DateTime d) {
        DateTime? best = null;
        foreach (var x in days) {
            if (x > d && (best is null || x < best.Value)) best = x;
        }
        return best;
    }

    /// <summary>
    /// Builds a new case-insensitive set on every call.
    /// </summary>
    private static HashSet<string> FallbackSet() =>
        new(FallbackNoNightProducts, StringComparer.OrdinalIgnoreCase);

    // ── 内部记录类型 ────────────────────────────────────────────────

    private sealed record SessionSlot(
        string ProductId,
        int SessionTypeId,
        TimeSpan Start,
        TimeSpan End,
        bool CrossDay
    );
}

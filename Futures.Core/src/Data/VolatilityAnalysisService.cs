/*
 * Computes per-contract volatility summaries and strike-by-strike implied-volatility curves for
 * listed commodity options. It reads several PostgreSQL tables and a realtime futures price cache.
 * GetProductIdsAsync lists product letter codes. GetAnalysisAsync and GetAllIvCurvesAsync both
 * start from GetUnderlyingSymbolsForProductAsync, then, for each underlying futures contract, take
 * the cached futures price and run a chain of queries on one open connection. Those queries run
 * one after another, and each reader is closed before the next command starts. Implied volatility
 * is stored as a 0–1 fraction and is turned into a percent where it is used.
 */
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 商品期权波动率分析服务
/// 
/// 数据表：
///   options: symbol(PK), underlying_symbol, exchange_id, option_type(C/P), strike_price, expiry_date
///   quotes_option_realtime: symbol, implied_volatility(DECIMAL 0~1), open_interest, datetime
/// 
/// 命名规则：
///   期货合约代码 = rb2609（品种代码+年份+月份，全小写）
///   期权合约代码 = rb2609-C-3400（期货合约代码 + -C/P + 行权价）
///   options.underlying_symbol = rb2609（期权的标的期货合约代码）
///   LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = 品种代码（rb/cu/au）
/// </summary>
public class VolatilityAnalysisService : IVolatilityAnalysisService
{
    /// <summary>
    /// Creates new connections; each public method opens its own connection, passes it to every
    /// private helper it calls, and disposes it on return.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Supplies the latest futures price keyed as "EXCH.symbol"; a missing price comes back as null
    /// and becomes 0, which makes callers skip that contract.
    /// </summary>
    private readonly IRealtimePriceCache _priceCache;
    private static readonly ILogger _logger = LogManager.CreateLogger("VolatilityAnalysis");

    private static readonly string[] DomesticExchanges = { "CFFEX", "SHFE", "DCE", "CZCE", "INE", "GFEX" };

    public VolatilityAnalysisService(IDbConnectionFactory db, IRealtimePriceCache priceCache)
    {
        _db = db;
        _priceCache = priceCache;
    }

    // ==================== 品种列表 ====================

    public async Task<List<string>> GetProductIdsAsync()
    {
        // Returns distinct lowercase product letter codes for options that belong to
        // DomesticExchanges and are still live (a null expiry counts as live), in SQL alphabetical
        // order; symbols with no letters are excluded, so an empty code never appears.
        var list = new List<string>();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        const string sql = @"
            SELECT DISTINCT LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) AS product_code
            FROM options o
            WHERE o.exchange_id = ANY(@exchanges)
              AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
              AND o.underlying_symbol IS NOT NULL AND o.underlying_symbol != ''
              AND REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g') != ''
            ORDER BY product_code";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);

        await using var reader = await cmd.ExecuteReaderAsync();
        // The SQL already lowers and de-duplicates the codes; this case-insensitive set keeps the
        // first occurrence of each code and preserves the ORDER BY order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync())
        {
            var code = reader.GetString(0).ToLowerInvariant();
            if (seen.Add(code)) list.Add(code);
        }

        return list;
    }

    // ==================== 主查询 ====================

    public async Task<List<VolatilityAnalysisRow>> GetAnalysisAsync(string productId)
    {
        // Builds one row per underlying contract of productId (at most 12, earliest expiry first)
        // on a single connection; contracts without a cached price are dropped, so the list can be
        // shorter than the underlying list, or empty.
        var rows = new List<VolatilityAnalysisRow>();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // productId must be lowercase letters such as rb, because the SQL compares it with a
        // lowered, letters-only form of underlying_symbol; an uppercase value matches nothing and
        // yields an empty list.
        var underlyingSymbols = await GetUnderlyingSymbolsForProductAsync(conn, productId);
        if (underlyingSymbols.Count == 0) return rows;

        foreach (var info in underlyingSymbols)
        {
            var row = await BuildRowAsync(conn, info);
            if (row != null) rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// 获取品种下所有不同标的期货合约（只保留国内期货，最多12条）
    /// </summary>
    private async Task<List<UnderlyingInfo>> GetUnderlyingSymbolsForProductAsync(NpgsqlConnection conn, string productId)
    {
        // MIN ignores NULL expiries, so an underlying whose options all have NULL expiry gets a
        // NULL MIN; PostgreSQL sorts that last in ascending order, so such underlyings are the
        // first cut by LIMIT 12. The same contract code listed on two exchanges yields two
        // entries.
        var list = new List<UnderlyingInfo>();

        const string sql = @"
            SELECT DISTINCT o.underlying_symbol, 
                   MIN(o.expiry_date) AS expiry,
                   o.exchange_id
            FROM options o
            WHERE LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @productId
              AND o.exchange_id = ANY(@exchanges)
              AND o.underlying_symbol IS NOT NULL AND o.underlying_symbol != ''
              AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
            GROUP BY o.underlying_symbol, o.exchange_id
            ORDER BY MIN(o.expiry_date) ASC
            LIMIT 12";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@productId", productId);
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new UnderlyingInfo
            {
                Symbol = reader.GetString(0),
                ExpiryDate = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                ExchangeId = reader.GetString(2)
            });
        }

        return list;
    }

    /// <summary>
    /// 构建行数据：获取期货价格、计算剩余天数、提取ATM IV和Skew
    /// </summary>
    private async Task<VolatilityAnalysisRow?> BuildRowAsync(NpgsqlConnection conn, UnderlyingInfo info)
    {
        // Returns null, which drops the contract, when the symbol is empty or the cached price is
        // not positive; in a returned row, ATM IV, daily change and skew may each still be null.
        if (string.IsNullOrEmpty(info.Symbol)) return null;

        var contractMonth = ExtractContractMonth(info.Symbol);
        if (string.IsNullOrEmpty(contractMonth)) return null;

        // Key of the form EXCH.symbol, for example SHFE.rb2609; it is used for the price cache
        // lookup and for quotes_daily, and it is shown as UnderlyingSymbol.
        var futuresSymbol = $"{info.ExchangeId}.{info.Symbol}";

        // 获取期货价格（实时缓存）及前一交易日日K收盘价
        var (futuresPrice, prevClose) = await GetFuturesPriceAsync(conn, futuresSymbol);

        if (futuresPrice <= 0) return null;

        // 期货涨跌（对比前一交易日日K收盘）
        decimal futuresChangePercent = 0;
        if (prevClose > 0 && futuresPrice > 0)
        {
            // Example: price 3500 and prevClose 3400 give 100 / 3400 × 100 = 2.941…, which is
            // rounded to 2.94 when the row is built; without a previous close the change stays 0.
            futuresChangePercent = (futuresPrice - prevClose) / prevClose * 100;
        }

        // 剩余天数
        int daysToExpiry = 0;
        if (info.ExpiryDate.HasValue)
        {
            // Calendar days from local today to expiry; a null expiry leaves 0, which looks the
            // same as a contract expiring today.
            daysToExpiry = (info.ExpiryDate.Value.Date - DateTime.Today).Days;
        }

        // ATM IV 及变化
        var (atmIv, ivDailyChange, atmCallSymbol, atmPutSymbol) = await GetAtmIvAsync(conn, info, futuresPrice);

        // Skew = 虚值 Put IV - 虚值 Call IV
        var skew = await CalculateSkewAsync(conn, info, futuresPrice);

        return new VolatilityAnalysisRow
        {
            ContractMonth = contractMonth,
            UnderlyingSymbol = futuresSymbol,  // 期货合约代码（交易所.合约）
            DaysToExpiry = daysToExpiry,
            FuturesPrice = futuresPrice,
            FuturesChangePercent = Math.Round(futuresChangePercent, 2),
            AtmIv = atmIv,
            IvDailyChange = ivDailyChange,
            Skew = skew,
            ExpiryDate = info.ExpiryDate
        };
    }

    /// <summary>
    /// 获取期货价格：最新价来自实时缓存，前收盘价来自日K
    /// 返回(最新价格, 前收盘价)
    /// </summary>
    private async Task<(decimal Price, decimal PrevClose)> GetFuturesPriceAsync(NpgsqlConnection conn, string symbol)
    {
        // 从实时缓存获取
        decimal price = await _priceCache.GetLastPriceAsync(symbol) ?? 0;
        // The previous close is the close of the newest quotes_daily row dated before the
        // database's current date, so it stays the prior session's close all day; a missing row or
        // a non-decimal result leaves 0, which BuildRowAsync reports as no change.
        decimal prevClose = 0;

        // 始终查日K获取前一交易日收盘价（用于涨跌百分比）
        const string prevSql = @"
            SELECT ""close"" FROM quotes_daily
            WHERE symbol = @sym AND trade_date < CURRENT_DATE
            ORDER BY trade_date DESC LIMIT 1";

        await using var cmd2 = new NpgsqlCommand(prevSql, conn);
        cmd2.CommandTimeout = 10;
        cmd2.Parameters.AddWithValue("@sym", symbol);
        var prevResult = await cmd2.ExecuteScalarAsync();
        if (prevResult is decimal pc)
        {
            prevClose = pc;
        }

        return (price, prevClose);
    }

    /// <summary>
    /// 获取ATM IV及日变化
    /// 取行权价最接近期货价格的Call和Put期权
    /// </summary>
    private async Task<(decimal? AtmIv, decimal? IvDailyChange, string AtmCallSymbol, string AtmPutSymbol)> GetAtmIvAsync(
        NpgsqlConnection conn, UnderlyingInfo info, decimal futuresPrice)
    {
        // Picks the call and the put whose strikes are nearest the futures price, averages their
        // latest IVs, and compares that with the same construction from the previous calendar day.
        if (futuresPrice <= 0) return (null, null, null, null);

        // 找ATM期权（行权价最接近期货价格）
        const string atmSql = @"
            SELECT symbol, option_type, strike_price, 
                   ABS(strike_price - @futPrice) AS diff
            FROM options
            WHERE underlying_symbol = @underlying
              AND exchange_id = @exch
              AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
            ORDER BY diff ASC
            LIMIT 10";

        // Fetches up to 10 options of both types ordered by distance from the futures price; if
        // one type fills all ten places, the other type's list is empty and only one side
        // contributes.
        await using var cmd = new NpgsqlCommand(atmSql, conn);
        cmd.CommandTimeout = 10;
        cmd.Parameters.AddWithValue("@futPrice", futuresPrice);
        cmd.Parameters.AddWithValue("@underlying", info.Symbol);
        cmd.Parameters.AddWithValue("@exch", info.ExchangeId);

        var callOptions = new List<(string Symbol, decimal StrikePrice, decimal Diff)>();
        var putOptions = new List<(string Symbol, decimal StrikePrice, decimal Diff)>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var sym = reader.GetString(0);
            var optType = reader.GetChar(1);
            var strike = reader.GetDecimal(2);
            var diff = Math.Abs(strike - futuresPrice);
            // Any option type other than 'C' is treated as a put.
            if (optType == 'C') callOptions.Add((sym, strike, diff));
            else putOptions.Add((sym, strike, diff));
        }
        // The reader must be closed before GetLatestIvAsync runs, because the connection allows
        // only one open reader and the next command would fail otherwise.
        await reader.CloseAsync();

        // Example: futures 3480 with strikes 3450 and 3500 gives distances 30 and 20, so 3500 is
        // chosen; OrderBy is stable, so ties keep SQL order. An empty list yields a default tuple
        // with a null Symbol, which GetLatestIvAsync turns into a null IV.
        var bestCall = callOptions.OrderBy(c => c.Diff).FirstOrDefault();
        var bestPut = putOptions.OrderBy(p => p.Diff).FirstOrDefault();

        var callIv = await GetLatestIvAsync(conn, bestCall.Symbol);
        var putIv = await GetLatestIvAsync(conn, bestPut.Symbol);

        // ATM IV = (Call IV + Put IV) / 2
        decimal? atmIv = null;
        if (callIv.HasValue && putIv.HasValue)
        {
            // Example: call 25.30 and put 24.10 average to 24.70; when only one side has an IV,
            // that value is used unrounded.
            atmIv = Math.Round((callIv.Value + putIv.Value) / 2, 2);
        }
        else if (callIv.HasValue) atmIv = callIv;
        else if (putIv.HasValue) atmIv = putIv;

        // IV日变化（今天 vs 昨天）
        decimal? ivDailyChange = null;
        if (atmIv.HasValue)
        {
            // The previous-day IV is built from the same sides as atmIv, and the daily change is
            // atmIv minus that value in percentage points.
            decimal? prevCallIv = callIv.HasValue ? await GetPreviousIvAsync(conn, bestCall.Symbol) : (decimal?)null;
            decimal? prevPutIv = putIv.HasValue ? await GetPreviousIvAsync(conn, bestPut.Symbol) : (decimal?)null;
            decimal? prevIv = null;
            if (callIv.HasValue && putIv.HasValue)
            {
                if (prevCallIv.HasValue && prevPutIv.HasValue)
                    prevIv = Math.Round((prevCallIv.Value + prevPutIv.Value) / 2, 2);
            }
            else prevIv = prevCallIv ?? prevPutIv;
            if (prevIv.HasValue)
            {
                // Example: today 24.70 and previous 23.90 give 0.80 percentage points; with no
                // previous value the change stays null.
                ivDailyChange = Math.Round(atmIv.Value - prevIv.Value, 2);
            }
        }

        return (
            atmIv,
            ivDailyChange,
            bestCall.Symbol,
            bestPut.Symbol
        );
    }

    /// <summary>
    /// 获取某期权最近的IV值
    /// quotes_option_realtime.implied_volatility: DECIMAL 0~1 → 转换为百分比 ×100
    /// </summary>
    private async Task<decimal?> GetLatestIvAsync(NpgsqlConnection conn, string symbol)
    {
        // Takes the newest non-null IV of any date, so an old quote still counts as the latest;
        // 0.2530 becomes 25.30. A null or empty symbol returns null without a query.
        if (string.IsNullOrEmpty(symbol)) return null;

        const string sql = @"
            SELECT implied_volatility FROM quotes_option_realtime
            WHERE symbol = @sym AND implied_volatility IS NOT NULL
            ORDER BY datetime DESC LIMIT 1";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 10;
        cmd.Parameters.AddWithValue("@sym", symbol);

        var result = await cmd.ExecuteScalarAsync();
        return result is decimal iv ? iv * 100 : (decimal?)null;
    }

    /// <summary>
    /// 获取某期权前一天最后IV值（DECIMAL 0~1 → ×100 转百分比）
    /// </summary>
    private async Task<decimal?> GetPreviousIvAsync(NpgsqlConnection conn, string symbol)
    {
        if (string.IsNullOrEmpty(symbol)) return null;

        // DATE_TRUNC('day', NOW()) is midnight at the start of today in the session time zone, so
        // this returns the last IV recorded on any earlier calendar day, which is not necessarily
        // the previous trading day.
        const string sql = @"
            SELECT implied_volatility FROM quotes_option_realtime
            WHERE symbol = @sym AND implied_volatility IS NOT NULL
              AND datetime < DATE_TRUNC('day', NOW())
            ORDER BY datetime DESC LIMIT 1";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 10;
        cmd.Parameters.AddWithValue("@sym", symbol);

        var result = await cmd.ExecuteScalarAsync();
        return result is decimal iv ? iv * 100 : (decimal?)null;
    }

    /// <summary>
    /// 计算Skew = 虚值 Put IV - 虚值 Call IV
    /// Call取行权价 ≥ 期货价格×105%的最近一档，Put取行权价 ≤ 期货价格×95%的最近一档
    /// </summary>
    private async Task<decimal?> CalculateSkewAsync(NpgsqlConnection conn, UnderlyingInfo info, decimal futuresPrice)
    {
        if (futuresPrice <= 0) return null;

        // The thresholds are rounded to whole price units: futures 3480 gives a call threshold of
        // 3654 and a put threshold of 3306.
        var callStrike = Math.Round(futuresPrice * 1.05m, 0);
        var putStrike = Math.Round(futuresPrice * 0.95m, 0);

        // ROW_NUMBER ranks calls by ascending strike and puts by descending strike through the
        // negated strike, so rank 1 of each type is the strike closest beyond its threshold;
        // ordering by that rank interleaves the two types, so LIMIT 10 keeps the nearest few of
        // each type rather than ten of one type.
        const string otmSql = @"
            SELECT symbol, option_type FROM options
            WHERE underlying_symbol = @underlying
              AND exchange_id = @exch
              AND ((option_type = 'C' AND strike_price >= @callStrike)
                OR (option_type = 'P' AND strike_price <= @putStrike))
              AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
            ORDER BY 
                ROW_NUMBER() OVER (PARTITION BY option_type ORDER BY
                CASE 
                    WHEN option_type = 'C' THEN strike_price 
                    ELSE -strike_price 
                END ASC) ASC
            LIMIT 10";

        await using var cmd = new NpgsqlCommand(otmSql, conn);
        cmd.CommandTimeout = 10;
        cmd.Parameters.AddWithValue("@underlying", info.Symbol);
        cmd.Parameters.AddWithValue("@exch", info.ExchangeId);
        cmd.Parameters.AddWithValue("@callStrike", callStrike);
        cmd.Parameters.AddWithValue("@putStrike", putStrike);

        var callSymbols = new List<string>();
        var putSymbols = new List<string>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var sym = reader.GetString(0);
            var optType = reader.GetChar(1);
            if (optType == 'C') callSymbols.Add(sym);
            else putSymbols.Add(sym);
        }
        // The reader is closed for the same single-reader reason as in GetAtmIvAsync, before any
        // IV lookup reuses the connection.
        await reader.CloseAsync();

        // 虚值 Call IV
        decimal? callIv = null;
        // Take(1) limits each side to its rank-1 strike; if that option has no IV, the side stays
        // null and no farther strike is tried.
        foreach (var sym in callSymbols.Take(1))
        {
            callIv = await GetLatestIvAsync(conn, sym);
            if (callIv.HasValue) break;
        }

        // 虚值 Put IV
        decimal? putIv = null;
        foreach (var sym in putSymbols.Take(1))
        {
            putIv = await GetLatestIvAsync(conn, sym);
            if (putIv.HasValue) break;
        }

        if (putIv.HasValue && callIv.HasValue)
        {
            // Example: put IV 28.40 and call IV 22.10 give a skew of 6.30; if either side is
            // missing, the skew is null.
            return Math.Round(putIv.Value - callIv.Value, 2);
        }

        return null;
    }

    // ==================== IV Curve 主查询 ====================

    public async Task<IvCurveData?> GetIvCurveAsync(string underlyingSymbol, string exchangeId)
    {
        // Builds one curve for a single underlying and returns null when the cached futures price
        // is not positive or the underlying has no live options; IV is read for today and the four
        // windows before it, each window bounded by consecutive trading-day starts.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var futuresSymbol = $"{exchangeId}.{underlyingSymbol}";
        var (futuresPrice, _) = await GetFuturesPriceAsync(conn, futuresSymbol);
        if (futuresPrice <= 0) return null;

        var contractMonth = ExtractContractMonth(underlyingSymbol) ?? underlyingSymbol;
        var expiryDate = await GetExpiryDateForUnderlyingAsync(conn, underlyingSymbol, exchangeId);
        // The expiry comes from GetExpiryDateForUnderlyingAsync, which does not skip past dates,
        // so this value can be negative; a null expiry gives 0.
        int daysToExpiry = expiryDate.HasValue ? (expiryDate.Value.Date - DateTime.Today).Days : 0;

        var options = await GetOptionsForUnderlyingAsync(conn, underlyingSymbol, exchangeId);
        if (options.Count == 0) return null;

        var optionSymbols = options.Select(o => o.Symbol).ToArray();

        // boundaries holds today followed by five earlier dates; each window runs from its own
        // start to the next later start, for example yesterday covers [yesterdayStart,
        // todayStart), while today's window is open-ended.
        var boundaries = await GetPreviousTradingDayBoundaries(conn, DateTime.Today, 5);
        var todayStart = boundaries[0];
        var yesterdayStart = boundaries.Length > 1 ? boundaries[1] : todayStart.AddDays(-1);
        var day2Start = boundaries.Length > 2 ? boundaries[2] : todayStart.AddDays(-2);
        var day3Start = boundaries.Length > 3 ? boundaries[3] : todayStart.AddDays(-3);
        var day4Start = boundaries.Length > 4 ? boundaries[4] : todayStart.AddDays(-4);

        // 批量查询各日IV
        var todayIvs = await BatchGetIvAtDateAsync(conn, optionSymbols, todayStart, null);
        var yesterdayIvs = await BatchGetIvAtDateAsync(conn, optionSymbols, yesterdayStart, todayStart);
        var day2Ivs = await BatchGetIvAtDateAsync(conn, optionSymbols, day2Start, yesterdayStart);
        var day3Ivs = await BatchGetIvAtDateAsync(conn, optionSymbols, day3Start, day2Start);
        var day4Ivs = await BatchGetIvAtDateAsync(conn, optionSymbols, day4Start, day3Start);

        // OI
        var yesterdayOi = await BatchGetOiAtDateAsync(conn, optionSymbols, yesterdayStart, todayStart);

        var points = new List<IvCurvePoint>();
        // Each option becomes one point, so a call and a put at the same strike are separate
        // points told apart by OptionType; List.Sort is not stable, so their order at equal
        // strikes is not fixed.
        foreach (var opt in options)
        {
            points.Add(new IvCurvePoint
            {
                StrikePrice = opt.StrikePrice,
                OptionType = opt.OptionType,
                IvToday = ToPct(todayIvs, opt.Symbol),
                IvYesterday = ToPct(yesterdayIvs, opt.Symbol),
                IvDay2 = ToPct(day2Ivs, opt.Symbol),
                IvDay3 = ToPct(day3Ivs, opt.Symbol),
                IvDay4 = ToPct(day4Ivs, opt.Symbol),
                OpenInterest = todayIvs.TryGetValue(opt.Symbol, out var t) ? t.Oi : (long?)null,
                OpenInterestChange = GetOiChange(todayIvs, yesterdayOi, opt.Symbol)
            });
        }

        // 按行权价排序（前端需要按行权价排列）
        points.Sort((a, b) => a.StrikePrice.CompareTo(b.StrikePrice));

        return new IvCurveData
        {
            ContractMonth = contractMonth,
            UnderlyingSymbol = futuresSymbol,
            FuturesPrice = futuresPrice,
            DaysToExpiry = daysToExpiry,
            Points = points
        };
    }

    /// <summary>
    /// 获取产品所有合约的 IV Curve 数据
    /// </summary>
    public async Task<List<IvCurveData>> GetAllIvCurvesAsync(string productId)
    {
        // Repeats the GetIvCurveAsync steps for every underlying of productId (at most 12) on one
        // shared connection; underlyings without a price or without options are skipped, so the
        // list never holds nulls.
        var result = new List<IvCurveData>();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var underlyingSymbols = await GetUnderlyingSymbolsForProductAsync(conn, productId);
        if (underlyingSymbols.Count == 0) return result;

        foreach (var info in underlyingSymbols)
        {
            // A failure for one underlying is logged as a warning naming its symbol, and the loop
            // moves on, so the other contracts are still returned.
            try
            {
                if (string.IsNullOrEmpty(info.Symbol)) continue;
                var exchangeId = info.ExchangeId;
                var underlyingSymbol = info.Symbol;
                var futuresSymbol = $"{exchangeId}.{underlyingSymbol}";

                var (futuresPrice, _) = await GetFuturesPriceAsync(conn, futuresSymbol);
                if (futuresPrice <= 0) continue;

                var contractMonth = ExtractContractMonth(underlyingSymbol) ?? underlyingSymbol;
                var expiryDate = await GetExpiryDateForUnderlyingAsync(conn, underlyingSymbol, exchangeId);
                int daysToExpiry = expiryDate.HasValue ? (expiryDate.Value.Date - DateTime.Today).Days : 0;

                var options = await GetOptionsForUnderlyingAsync(conn, underlyingSymbol, exchangeId);
                if (options.Count == 0) continue;

                var optionSymbols = options.Select(o => o.Symbol).ToArray();

                // 交易日边界
                var boundaries = await GetPreviousTradingDayBoundaries(conn, DateTime.Today, 5);
                var todayStart = boundaries[0];
                var yesterdayStart = boundaries.Length > 1 ? boundaries[1] : todayStart.AddDays(-1);
                var day2Start = boundaries.Length > 2 ? boundaries[2] : todayStart.AddDays(-2);
                var day3Start = boundaries.Length > 3 ? boundaries[3] : todayStart.AddDays(-3);
                var day4Start = boundaries.Length > 4 ? boundaries[4] : todayStart.AddDays(-4);

                // 批量查询 IV（5次）
                var todayIvs = await BatchGetIvAtDateAsync(conn, optionSymbols, todayStart, null);
                var yesterdayIvs = await BatchGetIvAtDateAsync(conn, optionSymbols, yesterdayStart, todayStart);
                var day2Ivs = await BatchGetIvAtDateAsync(conn, optionSymbols, day2Start, yesterdayStart);
                var day3Ivs = await BatchGetIvAtDateAsync(conn, optionSymbols, day3Start, day2Start);
                var day4Ivs = await BatchGetIvAtDateAsync(conn, optionSymbols, day4Start, day3Start);

                // 批量查询 OI（1次）
                var yesterdayOi = await BatchGetOiAtDateAsync(conn, optionSymbols, yesterdayStart, todayStart);

                var points = new List<IvCurvePoint>();
                foreach (var opt in options)
                {
                    points.Add(new IvCurvePoint
                    {
                        StrikePrice = opt.StrikePrice,
                        OptionType = opt.OptionType,
                        IvToday = ToPct(todayIvs, opt.Symbol),
                        IvYesterday = ToPct(yesterdayIvs, opt.Symbol),
                        IvDay2 = ToPct(day2Ivs, opt.Symbol),
                        IvDay3 = ToPct(day3Ivs, opt.Symbol),
                        IvDay4 = ToPct(day4Ivs, opt.Symbol),
                        OpenInterest = todayIvs.TryGetValue(opt.Symbol, out var t) ? t.Oi : (long?)null,
                        OpenInterestChange = GetOiChange(todayIvs, yesterdayOi, opt.Symbol)
                    });
                }

                points.Sort((a, b) => a.StrikePrice.CompareTo(b.StrikePrice));

                result.Add(new IvCurveData
                {
                    ContractMonth = contractMonth,
                    UnderlyingSymbol = futuresSymbol,
                    FuturesPrice = futuresPrice,
                    DaysToExpiry = daysToExpiry,
                    Points = points
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Skip {info.Symbol}: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>获取标的下所有期权合约（含行权价）</summary>
    private async Task<List<OptionStrikeInfo>> GetOptionsForUnderlyingAsync(NpgsqlConnection conn, string underlyingSymbol, string exchangeId)
    {
        // Lists live options (expiry today or later, or null) for one underlying and exchange,
        // ascending by strike; option_type is read as one character and stored as a one-letter
        // string.
        var list = new List<OptionStrikeInfo>();
        const string sql = @"
            SELECT symbol, strike_price, option_type
            FROM options
            WHERE underlying_symbol = @underlying
              AND exchange_id = @exch
              AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
            ORDER BY strike_price ASC";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 15;
        cmd.Parameters.AddWithValue("@underlying", underlyingSymbol);
        cmd.Parameters.AddWithValue("@exch", exchangeId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new OptionStrikeInfo
            {
                Symbol = reader.GetString(0),
                StrikePrice = reader.GetDecimal(1),
                OptionType = reader.GetChar(2).ToString()
            });
        }
        return list;
    }

    /// <summary>获取标的在options表中的到期日</summary>
    private async Task<DateTime?> GetExpiryDateForUnderlyingAsync(NpgsqlConnection conn, string underlyingSymbol, string exchangeId)
    {
        // Returns the earliest non-null expiry among all options of the underlying, past dates
        // included; only a DateOnly scalar is converted to a DateTime at midnight, and a null or
        // any other result type returns null.
        const string sql = @"
            SELECT expiry_date FROM options
            WHERE underlying_symbol = @underlying AND exchange_id = @exch
              AND expiry_date IS NOT NULL
            ORDER BY expiry_date ASC LIMIT 1";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 10;
        cmd.Parameters.AddWithValue("@underlying", underlyingSymbol);
        cmd.Parameters.AddWithValue("@exch", exchangeId);

        var result = await cmd.ExecuteScalarAsync();
        return result is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : (DateTime?)null;
    }

    /// <summary>
    /// 查询今天之前最近N个交易日（返回今天加N个边界：[today, yesterday, day2, day3, day4, ...]）
    /// </summary>
    private async Task<DateTime[]> GetPreviousTradingDayBoundaries(NpgsqlConnection conn, DateTime today, int count)
    {
        // Trading days are calendar rows with is_trading_day = 1 strictly before today, newest
        // first, at most count of them.
        const string sql = @"
            SELECT trade_date FROM trading_calendar
            WHERE trade_date < @today AND is_trading_day = 1
            ORDER BY trade_date DESC LIMIT @count";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 10;
        cmd.Parameters.AddWithValue("@today", today.Date);
        cmd.Parameters.AddWithValue("@count", count);

        var dates = new List<DateTime>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            dates.Add(reader.GetDateTime(0));
        }

        // 补齐不足count天的边界
        while (dates.Count < count)
        {
            // If the calendar has fewer than count days, the missing entries are filled by
            // stepping back one calendar day from the oldest found date, or from today if none was
            // found; with count 5 and three rows D1 > D2 > D3, the dates D3−1 and D3−2 are
            // appended.
            var last = dates.Count > 0 ? dates[^1] : today.Date;
            dates.Add(last.AddDays(-1));
        }

        // The result always has count + 1 entries, with today's midnight first.
        return new[] { today.Date }.Concat(dates.Take(count)).ToArray();
    }

    /// <summary>
    /// 批量获取多个期权在指定日期范围的最后一条IV
    /// </summary>
    private async Task<Dictionary<string, (decimal Iv, long Oi)>> BatchGetIvAtDateAsync(NpgsqlConnection conn, string[] symbols, DateTime startDate, DateTime? endDate)
    {
        // Maps each symbol to the IV fraction and OI of its newest row in [startDate, endDate)
        // that has a non-null IV; a null endDate leaves the window open, and symbols with no such
        // row are absent from the map.
        var result = new Dictionary<string, (decimal, long)>();
        if (symbols.Length == 0) return result;

        // 分批次查询避免参数过多
        const int batchSize = 100;
        // Symbols are sent in groups of 100 as one array parameter; 250 symbols give queries of
        // 100, 100 and 50, and their results are merged into one dictionary.
        for (int i = 0; i < symbols.Length; i += batchSize)
        {
            var batch = symbols.Skip(i).Take(batchSize).ToArray();

            // 每个期权取区间内最后一条
            var sql = $@"
                WITH ranked AS (
                    SELECT symbol, implied_volatility, COALESCE(open_interest, 0) AS oi,
                           ROW_NUMBER() OVER (PARTITION BY symbol ORDER BY datetime DESC) AS rn
                    FROM quotes_option_realtime
                    WHERE symbol = ANY(@symbols)
                      AND implied_volatility IS NOT NULL
                      AND datetime >= @start" + (endDate.HasValue ? " AND datetime < @end" : "") + @"
                )
                SELECT symbol, implied_volatility, oi
                FROM ranked WHERE rn = 1";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.CommandTimeout = 15;
            cmd.Parameters.AddWithValue("@symbols", batch);
            cmd.Parameters.AddWithValue("@start", startDate);
            if (endDate.HasValue)
                cmd.Parameters.AddWithValue("@end", endDate.Value);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var sym = reader.GetString(0);
                var iv = reader.GetDecimal(1); // decimal 0~1
                // A null open interest arrives as 0 through COALESCE, so 0 here can mean either no
                // OI or a recorded zero.
                var oi = reader.GetInt64(2);
                result[sym] = (iv, oi);
            }
        }

        return result;
    }

    /// <summary>批量获取多个期权在指定日期范围的 OI（昨日收盘值）</summary>
    private async Task<Dictionary<string, long>> BatchGetOiAtDateAsync(NpgsqlConnection conn, string[] symbols, DateTime startDate, DateTime? endDate)
    {
        // Uses the same windowing and batching as BatchGetIvAtDateAsync but without the IV filter,
        // so the newest row in the window supplies the OI even when its IV is null.
        var result = new Dictionary<string, long>();
        if (symbols.Length == 0) return result;

        const int batchSize = 100;
        for (int i = 0; i < symbols.Length; i += batchSize)
        {
            var batch = symbols.Skip(i).Take(batchSize).ToArray();

            var sql = $@"
                WITH ranked AS (
                    SELECT symbol, COALESCE(open_interest, 0) AS oi,
                           ROW_NUMBER() OVER (PARTITION BY symbol ORDER BY datetime DESC) AS rn
                    FROM quotes_option_realtime
                    WHERE symbol = ANY(@symbols)
                      AND datetime >= @start" + (endDate.HasValue ? " AND datetime < @end" : "") + @"
                )
                SELECT symbol, oi FROM ranked WHERE rn = 1";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.CommandTimeout = 15;
            cmd.Parameters.AddWithValue("@symbols", batch);
            cmd.Parameters.AddWithValue("@start", startDate);
            if (endDate.HasValue)
                cmd.Parameters.AddWithValue("@end", endDate.Value);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var sym = reader.GetString(0);
                var oi = reader.GetInt64(1);
                result[sym] = oi;
            }
        }

        return result;
    }

    /// <summary>
    /// Converts the stored fraction to a percent rounded to two places, for example 0.25347 gives
    /// 25.35; a symbol absent from the map gives null.
    /// </summary>
    private static decimal? ToPct(Dictionary<string, (decimal Iv, long Oi)> data, string symbol)
    {
        if (data.TryGetValue(symbol, out var val))
        {
            return Math.Round(val.Iv * 100, 2);
        }
        return null;
    }

    /// <summary>
    /// Example: today 1200 and yesterday 1000 give +200; if either day has no row for the symbol,
    /// the change is null.
    /// </summary>
    private static long? GetOiChange(Dictionary<string, (decimal Iv, long Oi)> todayOi, Dictionary<string, long> yesterdayOi, string symbol)
    {
        long? todayV = todayOi.TryGetValue(symbol, out var t) ? t.Oi : (long?)null;
        long? yesterdayV = yesterdayOi.TryGetValue(symbol, out var y) ? y : (long?)null;

        if (todayV.HasValue && yesterdayV.HasValue)
        {
            return todayV.Value - yesterdayV.Value;
        }
        return null;
    }

    /// <summary>
    /// One option row used to build a curve point; OptionType is the one-letter string read from
    /// option_type.
    /// </summary>
    private class OptionStrikeInfo
    {
        public string Symbol { get; set; } = "";
        public decimal StrikePrice { get; set; }
        public string OptionType { get; set; } = "";
    }

    /// <summary>
    /// One underlying futures contract from GetUnderlyingSymbolsForProductAsync; ExpiryDate is the
    /// earliest live expiry among its options, or null.
    /// </summary>
    private class UnderlyingInfo
    {
        public string Symbol { get; set; } = "";
        public DateTime? ExpiryDate { get; set; }
        public string ExchangeId { get; set; } = "";
    }

    /// <summary>
    /// 从期货合约代码中提取合约月份
    /// 期权的underlying_symbol直接就是期货合约代码（如rb2609）
    /// 品种信息通过 LOWER(REGEXP_REPLACE(symbol,'[^a-zA-Z]','','g')) 获得
    /// 例如 rb2609 → 2609, cu2603 → 2603；无数字时原样返回
    /// </summary>
    private static string ExtractContractMonth(string underlyingSymbol)
    {
        // 提取数字部分
        var match = System.Text.RegularExpressions.Regex.Match(underlyingSymbol, @"(\d{2,4})");
        // \d{2,4} takes the first run of two or more digits, capped at four; a symbol without such
        // a run is returned unchanged, so callers never get null.
        if (!match.Success) return underlyingSymbol;

        var digits = match.Groups[1].Value;

        // 郑州商品交易所编码（3位）：第1位是年份个位(2020-2029)，后2位是月份
        if (digits.Length == 3)
        {
            // Example: a code such as ab609 yields 609, so year digit 6 becomes 2026 and the
            // result is 202609, six characters long unlike the four characters of the next branch.
            var yearDigit = int.Parse(digits.Substring(0, 1));
            var monthCode = digits.Substring(1);
            var fullYear = 2020 + yearDigit;  // 6→2026, 7→2027, 8→2028
            return $"{fullYear}{monthCode}";  // "2026" + "03" = "202603"
        }

        // 4位 YYMM：前2位是年份，后2位是月份
        if (digits.Length == 4)
        {
            // Example: rb2609 gives y 26 and m 09, so fy is 2026 and 2026 % 100 = 26, giving 2609;
            // adding 100 leaves the last two digits unchanged, so the output equals the input
            // digits.
            var y = int.Parse(digits.Substring(0, 2));
            var m = digits.Substring(2);
            var fy = 2000 + y;
            if (fy < DateTime.Today.Year) fy += 100;
            return $"{fy % 100}{m}";
        }

        // Reached only for a two-digit run, which is returned as it stands, for example ab09 gives
        // 09.
        return digits;
    }
}

using Dapper;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 合约、行情、交易日历与列表视图的读写服务（PostgreSQL：futures / options / exchanges /
/// trading_calendar / quotes_daily / quotes_option_daily / quotes_realtime / quotes_option_realtime）。
/// </summary>
public class FuturesDataService : IFuturesDataService
{
    private readonly IDbConnectionFactory _db;
    private readonly IProductParamService _productParamService;

    public FuturesDataService(IDbConnectionFactory db, IProductParamService productParamService)
    {
        _db = db;
        _productParamService = productParamService;
    }

    /// <summary>
    /// 夜盘从 21:00 开始属于下一交易日：晚于 "日线交易日 + 17 小时" 的实时报价才算比日线更新。
    /// </summary>
    internal static readonly TimeSpan DailyCloseCutoff = TimeSpan.FromHours(17);

    private static readonly Dictionary<string, string> ExchangeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SHFE"] = "上海期货交易所", ["DCE"] = "大连商品交易所", ["CZCE"] = "郑州商品交易所",
        ["CFFEX"] = "中国金融期货交易所", ["INE"] = "上海国际能源交易中心", ["GFEX"] = "广州期货交易所",
    };

    private const string FuturesDailyColumns =
        @"symbol, trade_date AS TradeDate, ""open"" AS Open, ""high"" AS High, ""low"" AS Low, ""close"" AS Close,
          volume, open_interest AS OpenInterest, settlement, pre_settlement AS PreSettlement, pre_close AS PreClose";

    private const string OptionDailyColumns =
        @"symbol, trade_date AS TradeDate, ""open"" AS Open, ""high"" AS High, ""low"" AS Low, ""close"" AS Close,
          volume, open_interest AS OpenInterest, settlement";

    private const string FuturesRealtimeColumns =
        "symbol, datetime, last_price AS LastPrice, volume, open_interest AS OpenInterest";

    private const string OptionRealtimeColumns =
        @"symbol, datetime, last_price AS LastPrice, volume, open_interest AS OpenInterest,
          bid_price1 AS BidPrice1, ask_price1 AS AskPrice1, greeks_delta AS GreeksDelta, implied_volatility AS ImpliedVolatility";

    private const string OptionContractColumns =
        @"symbol, exchange_id AS ExchangeId, underlying_symbol AS UnderlyingSymbol, product_id AS ProductId,
          option_type AS OptionType, strike_price AS StrikePrice, expiry_date AS ExpiryDate, multiplier,
          instrument_name AS InstrumentName";

    // ==================== 合约 ====================

    public async Task<List<FuturesContract>> GetFuturesAsync()
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<FuturesContract>(
            "SELECT symbol, product_id AS ProductId, expiry_date AS ExpiryDate FROM futures ORDER BY symbol");
        return rows.AsList();
    }

    public async Task<List<OptionContract>> GetOptionsAsync()
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<OptionContract>($"SELECT {OptionContractColumns} FROM options ORDER BY symbol");
        return rows.AsList();
    }

    public async Task<FuturesContract?> GetFuturesContractAsync(string symbol)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<FuturesContract>(
            "SELECT symbol, product_id AS ProductId, expiry_date AS ExpiryDate FROM futures WHERE symbol = @symbol",
            new { symbol });
    }

    public async Task<List<OptionContract>> GetOptionsByUnderlyingAsync(string underlyingSymbol)
    {
        // 股指：underlying_symbol 精确等于指数代码；商品：underlying_symbol 去掉数字后的字母部分等于品种代码
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<OptionContract>($@"
            SELECT {OptionContractColumns} FROM options
            WHERE underlying_symbol = @underlyingSymbol
               OR LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = LOWER(@underlyingSymbol)
            ORDER BY expiry_date, strike_price, option_type", new { underlyingSymbol });
        return rows.AsList();
    }

    public async Task<List<OptionContract>> GetOptionsByProductMonthAsync(string exchangeId, string productId, string contractMonth)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<OptionContract>($@"
            SELECT {OptionContractColumns} FROM options
            WHERE (@exchangeId = '' OR UPPER(exchange_id) = UPPER(@exchangeId))
              AND LOWER(product_id) = LOWER(@productId)
              AND SUBSTRING(symbol FROM '(\d{{3,4}})') = @contractMonth
            ORDER BY strike_price, option_type",
            new { exchangeId = exchangeId ?? "", productId, contractMonth });
        return rows.AsList();
    }

    public async Task<List<FuturesContract>> GetTodayExpiringFuturesAsync()
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<FuturesContract>(
            "SELECT symbol, product_id AS ProductId, expiry_date AS ExpiryDate FROM futures WHERE expiry_date = @today ORDER BY symbol",
            new { today = DateTime.Today });
        return rows.AsList();
    }

    public async Task<List<OptionContract>> GetTodayExpiringOptionsAsync()
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<OptionContract>(
            $"SELECT {OptionContractColumns} FROM options WHERE expiry_date = @today ORDER BY symbol",
            new { today = DateTime.Today });
        return rows.AsList();
    }

    // ==================== 仪表盘计数 ====================

    public Task<int> GetActiveFuturesCountAsync() =>
        CountAsync("SELECT COUNT(*) FROM futures WHERE expiry_date IS NULL OR expiry_date >= @today");

    public Task<int> GetActiveOptionsCountAsync() =>
        CountAsync("SELECT COUNT(*) FROM options WHERE expiry_date >= @today");

    /// <summary>今日新增：last_update 落在今天（合约表无上市日期列）</summary>
    public Task<int> GetTodayNewFuturesCountAsync() =>
        CountAsync("SELECT COUNT(*) FROM futures WHERE last_update >= @today");

    public Task<int> GetTodayNewOptionsCountAsync() =>
        CountAsync("SELECT COUNT(*) FROM options WHERE last_update >= @today");

    private async Task<int> CountAsync(string sql)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<int>(sql, new { today = DateTime.Today });
    }

    // ==================== 日线 ====================

    /// <summary>
    /// 按合约代码取日线。若合约代码无日线且不含数字（传入的是品种代码，如 "rb"、"RB"），
    /// 则按每个交易日持仓量最大的合约拼成主力连续序列。
    /// </summary>
    public async Task<List<FuturesDailyQuote>> GetDailyQuotesAsync(string symbol, DateTime start, DateTime end)
    {
        await using var conn = await OpenAsync();
        var args = new { symbol, start = start.Date, end = end.Date };
        var rows = (await conn.QueryAsync<FuturesDailyQuote>($@"
            SELECT {FuturesDailyColumns} FROM quotes_daily
            WHERE symbol = @symbol AND trade_date BETWEEN @start AND @end
            ORDER BY trade_date", args)).AsList();
        if (rows.Count > 0 || string.IsNullOrEmpty(symbol) || symbol.Any(char.IsDigit)) return rows;

        var productId = symbol.Contains('.') ? symbol[(symbol.LastIndexOf('.') + 1)..] : symbol;
        return (await conn.QueryAsync<FuturesDailyQuote>($@"
            SELECT DISTINCT ON (q.trade_date) {PrefixColumns(FuturesDailyColumns, "q")}
            FROM quotes_daily q JOIN futures f ON f.symbol = q.symbol
            WHERE LOWER(f.product_id) = LOWER(@productId) AND q.trade_date BETWEEN @start AND @end
            ORDER BY q.trade_date, q.open_interest DESC NULLS LAST",
            new { productId, start = start.Date, end = end.Date })).AsList();
    }

    public async Task<List<OptionDailyQuote>> GetOptionDailyQuotesAsync(string symbol, DateTime start, DateTime end)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<OptionDailyQuote>($@"
            SELECT {OptionDailyColumns} FROM quotes_option_daily
            WHERE symbol = @symbol AND trade_date BETWEEN @start AND @end
            ORDER BY trade_date", new { symbol, start = start.Date, end = end.Date });
        return rows.AsList();
    }

    public async Task<FuturesDailyQuote?> GetLatestDailyQuoteAsync(string symbol)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<FuturesDailyQuote>(
            $"SELECT {FuturesDailyColumns} FROM quotes_daily WHERE symbol = @symbol ORDER BY trade_date DESC LIMIT 1",
            new { symbol });
    }

    public async Task<OptionDailyQuote?> GetLatestOptionDailyQuoteAsync(string symbol)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<OptionDailyQuote>(
            $"SELECT {OptionDailyColumns} FROM quotes_option_daily WHERE symbol = @symbol ORDER BY trade_date DESC LIMIT 1",
            new { symbol });
    }

    public async Task<List<DailyDataEntry>> GetDailyDataVolumeAsync(DateTime start, DateTime end)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<DailyDataEntry>(@"
            SELECT COALESCE(f.trade_date, o.trade_date) AS TradeDate,
                   COALESCE(f.n, 0)::int AS FuturesCount, COALESCE(o.n, 0)::int AS OptionsCount
            FROM (SELECT trade_date, COUNT(*) AS n FROM quotes_daily
                  WHERE trade_date BETWEEN @start AND @end GROUP BY trade_date) f
            FULL JOIN (SELECT trade_date, COUNT(*) AS n FROM quotes_option_daily
                  WHERE trade_date BETWEEN @start AND @end GROUP BY trade_date) o ON o.trade_date = f.trade_date
            ORDER BY 1", new { start = start.Date, end = end.Date });
        return rows.AsList();
    }

    /// <summary>期货日线 UPSERT（symbol + trade_date），返回写入行数</summary>
    public async Task<int> SaveDailyQuotesAsync(IEnumerable<FuturesDailyQuote> quotes)
    {
        var list = quotes.ToList();
        if (list.Count == 0) return 0;
        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        var n = await conn.ExecuteAsync(@"
            INSERT INTO quotes_daily (symbol, trade_date, ""open"", ""high"", ""low"", ""close"", volume, open_interest,
                                      settlement, pre_settlement, pre_close)
            VALUES (@Symbol, @TradeDate, @Open, @High, @Low, @Close, @Volume, @OpenInterest,
                    @Settlement, @PreSettlement, @PreClose)
            ON CONFLICT (symbol, trade_date) DO UPDATE SET
                ""open"" = EXCLUDED.""open"", ""high"" = EXCLUDED.""high"", ""low"" = EXCLUDED.""low"", ""close"" = EXCLUDED.""close"",
                volume = EXCLUDED.volume, open_interest = EXCLUDED.open_interest, settlement = EXCLUDED.settlement,
                pre_settlement = EXCLUDED.pre_settlement, pre_close = EXCLUDED.pre_close",
            list.Select(q => new
            {
                q.Symbol, TradeDate = q.TradeDate.Date, q.Open, q.High, q.Low, q.Close, q.Volume, q.OpenInterest,
                q.Settlement, q.PreSettlement, q.PreClose,
            }), tx);
        await tx.CommitAsync();
        return n;
    }

    /// <summary>期权日线 UPSERT（symbol + trade_date），返回写入行数</summary>
    public async Task<int> SaveOptionDailyQuotesAsync(IEnumerable<OptionDailyQuote> quotes)
    {
        var list = quotes.ToList();
        if (list.Count == 0) return 0;
        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        var n = await conn.ExecuteAsync(@"
            INSERT INTO quotes_option_daily (symbol, trade_date, ""open"", ""high"", ""low"", ""close"", volume, open_interest, settlement)
            VALUES (@Symbol, @TradeDate, @Open, @High, @Low, @Close, @Volume, @OpenInterest, @Settlement)
            ON CONFLICT (symbol, trade_date) DO UPDATE SET
                ""open"" = EXCLUDED.""open"", ""high"" = EXCLUDED.""high"", ""low"" = EXCLUDED.""low"", ""close"" = EXCLUDED.""close"",
                volume = EXCLUDED.volume, open_interest = EXCLUDED.open_interest, settlement = EXCLUDED.settlement",
            list.Select(q => new
            {
                q.Symbol, TradeDate = q.TradeDate.Date, q.Open, q.High, q.Low, q.Close, q.Volume, q.OpenInterest, q.Settlement,
            }), tx);
        await tx.CommitAsync();
        return n;
    }

    // ==================== 实时行情 ====================

    public async Task<List<FuturesRealtimeQuote>> GetLatestQuotesAsync(int limit = 100)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<FuturesRealtimeQuote>($@"
            SELECT * FROM (
                SELECT DISTINCT ON (symbol) {FuturesRealtimeColumns} FROM quotes_realtime
                WHERE datetime >= (SELECT MAX(datetime) FROM quotes_realtime) - INTERVAL '1 day'
                ORDER BY symbol, datetime DESC) t
            ORDER BY datetime DESC LIMIT @limit", new { limit });
        return rows.AsList();
    }

    public async Task<List<OptionRealtimeQuote>> GetLatestOptionQuotesAsync(int limit = 100)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<OptionRealtimeQuote>($@"
            SELECT * FROM (
                SELECT DISTINCT ON (symbol) {OptionRealtimeColumns} FROM quotes_option_realtime
                WHERE datetime >= (SELECT MAX(datetime) FROM quotes_option_realtime) - INTERVAL '1 day'
                ORDER BY symbol, datetime DESC) t
            ORDER BY datetime DESC LIMIT @limit", new { limit });
        return rows.AsList();
    }

    public async Task<List<FuturesRealtimeQuote>> GetIntradayQuotesAsync(string symbol, DateTime start, DateTime end)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<FuturesRealtimeQuote>(
            $"SELECT {FuturesRealtimeColumns} FROM quotes_realtime WHERE symbol = @symbol AND datetime BETWEEN @start AND @end ORDER BY datetime",
            new { symbol, start, end });
        return rows.AsList();
    }

    public async Task<List<OptionRealtimeQuote>> GetOptionIntradayQuotesAsync(string symbol, DateTime start, DateTime end)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<OptionRealtimeQuote>(
            $"SELECT {OptionRealtimeColumns} FROM quotes_option_realtime WHERE symbol = @symbol AND datetime BETWEEN @start AND @end ORDER BY datetime",
            new { symbol, start, end });
        return rows.AsList();
    }

    public async Task<OptionRealtimeQuote?> GetLatestOptionQuoteAsync(string symbol)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<OptionRealtimeQuote>(
            $"SELECT {OptionRealtimeColumns} FROM quotes_option_realtime WHERE symbol = @symbol ORDER BY datetime DESC LIMIT 1",
            new { symbol });
    }

    /// <summary>最新成交价：实时行情优先，其次最近日线的收盘价 / 结算价；都没有返回 null</summary>
    public async Task<decimal?> GetLatestFuturesPriceAsync(string symbol)
    {
        await using var conn = await OpenAsync();
        var price = await conn.ExecuteScalarAsync<decimal?>(
            "SELECT last_price FROM quotes_realtime WHERE symbol = @symbol AND last_price > 0 ORDER BY datetime DESC LIMIT 1",
            new { symbol });
        if (price.HasValue) return price;
        return await conn.ExecuteScalarAsync<decimal?>(@"
            SELECT COALESCE(NULLIF(""close"", 0), NULLIF(settlement, 0)) FROM quotes_daily
            WHERE symbol = @symbol AND COALESCE(NULLIF(""close"", 0), NULLIF(settlement, 0)) > 0
            ORDER BY trade_date DESC LIMIT 1", new { symbol });
    }

    // ==================== 交易日历 ====================

    public async Task<List<TradingDay>> GetTradingDaysAsync(int year)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<TradingDay>(@"
            SELECT trade_date AS TradeDate, is_trading_day = 1 AS IsTradingDay FROM trading_calendar
            WHERE trade_date BETWEEN @start AND @end ORDER BY trade_date",
            new { start = new DateTime(year, 1, 1), end = new DateTime(year, 12, 31) });
        return rows.AsList();
    }

    public Task<List<CalendarDayEntry>> GetCalendarAsync(int year) =>
        GetCalendarRangeAsync(new DateTime(year, 1, 1), new DateTime(year, 12, 31));

    public Task<List<CalendarDayEntry>> GetCalendarMonthAsync(int year, int month) =>
        GetCalendarRangeAsync(new DateTime(year, month, 1), new DateTime(year, month, DateTime.DaysInMonth(year, month)));

    /// <summary>区间内每个自然日一条：交易日标记来自 trading_calendar（无记录视为非交易日），附当日到期合约</summary>
    private async Task<List<CalendarDayEntry>> GetCalendarRangeAsync(DateTime start, DateTime end)
    {
        await using var conn = await OpenAsync();
        var args = new { start, end };
        var trading = (await conn.QueryAsync<(DateTime Date, bool IsTrading)>(
            "SELECT trade_date, is_trading_day = 1 FROM trading_calendar WHERE trade_date BETWEEN @start AND @end", args))
            .ToDictionary(r => r.Date.Date, r => r.IsTrading);
        var futures = (await conn.QueryAsync<(DateTime Date, int Count, string Symbols)>(@"
            SELECT expiry_date, COUNT(*)::int, STRING_AGG(symbol, ', ' ORDER BY symbol) FROM futures
            WHERE expiry_date BETWEEN @start AND @end GROUP BY expiry_date", args))
            .ToDictionary(r => r.Date.Date);
        var options = (await conn.QueryAsync<(DateTime Date, int Count, string Symbols)>(@"
            SELECT expiry_date, COUNT(*)::int, STRING_AGG(symbol, ', ' ORDER BY symbol) FROM options
            WHERE expiry_date BETWEEN @start AND @end GROUP BY expiry_date", args))
            .ToDictionary(r => r.Date.Date);

        var days = new List<CalendarDayEntry>();
        for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
        {
            bool isTrading = trading.TryGetValue(d, out var t) && t;
            futures.TryGetValue(d, out var f);
            options.TryGetValue(d, out var o);
            days.Add(new CalendarDayEntry
            {
                Date = d,
                IsTradingDay = isTrading,
                IsFuturesTradingDay = isTrading,
                IsOptionsTradingDay = isTrading,
                IsStockTradingDay = isTrading,
                ExpiringFutures = f.Count,
                ExpiringFutureSymbols = f.Symbols ?? "",
                ExpiringOptions = o.Count,
                ExpiringOptionSymbols = o.Symbols ?? "",
            });
        }
        return days;
    }

    // ==================== 交易所 / 品种 / 月份 ====================

    public async Task<List<ExchangeInfo>> GetExchangesAsync()
    {
        await using var conn = await OpenAsync();
        var ids = await conn.QueryAsync<string>(@"
            SELECT exchange_id FROM exchanges
            UNION SELECT DISTINCT exchange_id FROM futures
            UNION SELECT DISTINCT exchange_id FROM options
            ORDER BY 1");
        return ids.Where(id => !string.IsNullOrEmpty(id))
            .Select(id => new ExchangeInfo { ExchangeId = id, DisplayName = ExchangeNames.GetValueOrDefault(id, id) })
            .ToList();
    }

    public async Task<List<ProductInfo>> GetFuturesProductsByExchangeAsync(string exchangeId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<ProductInfo>(@"
            SELECT product_id AS ProductId, COALESCE(MAX(product_name), '') AS ProductName FROM futures
            WHERE UPPER(exchange_id) = UPPER(@exchangeId) AND product_id IS NOT NULL AND product_id <> ''
            GROUP BY product_id ORDER BY product_id", new { exchangeId });
        return rows.AsList();
    }

    /// <summary>期货与期权的全部品种（期权品种名取同代码期货的品种名）</summary>
    public async Task<List<ProductInfo>> GetProductsByExchangeAsync(string exchangeId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<ProductInfo>(@"
            SELECT p.product_id AS ProductId, COALESCE(MAX(f.product_name), '') AS ProductName
            FROM (SELECT product_id FROM futures WHERE UPPER(exchange_id) = UPPER(@exchangeId)
                  UNION SELECT product_id FROM options WHERE UPPER(exchange_id) = UPPER(@exchangeId)) p
            LEFT JOIN futures f ON f.product_id = p.product_id
            WHERE p.product_id IS NOT NULL AND p.product_id <> ''
            GROUP BY p.product_id ORDER BY p.product_id", new { exchangeId });
        return rows.AsList();
    }

    public async Task<List<string>> GetOptionsUnderlyingSymbolsAsync(string exchangeId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<string>(@"
            SELECT DISTINCT underlying_symbol FROM options
            WHERE UPPER(exchange_id) = UPPER(@exchangeId) AND expiry_date >= @today
              AND underlying_symbol IS NOT NULL AND underlying_symbol <> ''
            ORDER BY underlying_symbol", new { exchangeId, today = DateTime.Today });
        return rows.AsList();
    }

    /// <summary>品种全部未到期月份（期权 + 期货），月份为合约代码中的数字段，如 "2509"、郑商所 "509"</summary>
    public async Task<List<string>> GetContractMonthsByProductAsync(string exchangeId, string productId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<string>(@"
            SELECT m FROM (
                SELECT SUBSTRING(symbol FROM '(\d{3,4})') AS m FROM options
                WHERE UPPER(exchange_id) = UPPER(@exchangeId) AND LOWER(product_id) = LOWER(@productId) AND expiry_date >= @today
                UNION
                SELECT SUBSTRING(symbol FROM '(\d{3,4})$') FROM futures
                WHERE UPPER(exchange_id) = UPPER(@exchangeId) AND LOWER(product_id) = LOWER(@productId)
                  AND (expiry_date IS NULL OR expiry_date >= @today)) t
            WHERE m IS NOT NULL ORDER BY m", new { exchangeId, productId, today = DateTime.Today });
        return rows.AsList();
    }

    /// <summary>品种未到期（showExpired 时含已到期）期货合约的月份，按到期日排序</summary>
    public async Task<List<string>> GetFuturesContractMonthsByProductAsync(string exchangeId, string productId, bool showExpired = false)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<string>(@"
            SELECT m FROM (
                SELECT SUBSTRING(symbol FROM '(\d{3,4})$') AS m, MIN(expiry_date) AS e FROM futures
                WHERE UPPER(exchange_id) = UPPER(@exchangeId) AND LOWER(product_id) = LOWER(@productId)
                  AND (@showExpired OR expiry_date IS NULL OR expiry_date >= @today)
                GROUP BY 1) t
            WHERE m IS NOT NULL ORDER BY e NULLS LAST, m", new { exchangeId, productId, showExpired, today = DateTime.Today });
        return rows.AsList();
    }

    // ==================== 列表视图 ====================

    private sealed class FuturesListSource
    {
        public string Symbol { get; set; } = "";
        public string? ProductId { get; set; }
        public string? ProductName { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? DDate { get; set; }
        public decimal? DClose { get; set; }
        public decimal? DSettle { get; set; }
        public decimal? DPreSettle { get; set; }
        public long? DOi { get; set; }
        public long? DPreOi { get; set; }
        public DateTime? RTime { get; set; }
        public decimal? RPrice { get; set; }
        public long? ROi { get; set; }
    }

    public async Task<List<FuturesListRow>> GetFuturesListAsync(string? exchangeId = null, string? productId = null, bool showExpired = false)
    {
        await using var conn = await OpenAsync();
        var src = await conn.QueryAsync<FuturesListSource>(@"
            SELECT f.symbol, f.product_id AS ProductId, f.product_name AS ProductName, f.expiry_date AS ExpiryDate,
                   d.trade_date AS DDate, d.""close"" AS DClose, d.settlement AS DSettle, d.pre_settlement AS DPreSettle,
                   d.open_interest AS DOi, d.pre_open_interest AS DPreOi,
                   r.datetime AS RTime, r.last_price AS RPrice, r.open_interest AS ROi
            FROM futures f
            LEFT JOIN LATERAL (SELECT trade_date, ""close"", settlement, pre_settlement, open_interest, pre_open_interest
                               FROM quotes_daily WHERE symbol = f.symbol ORDER BY trade_date DESC LIMIT 1) d ON TRUE
            LEFT JOIN LATERAL (SELECT datetime, last_price, open_interest FROM quotes_realtime
                               WHERE symbol = f.symbol ORDER BY datetime DESC LIMIT 1) r ON TRUE
            WHERE (@exchangeId::text IS NULL OR UPPER(f.exchange_id) = UPPER(@exchangeId))
              AND (@productId::text IS NULL OR LOWER(f.product_id) = LOWER(@productId))
              AND (@showExpired OR f.expiry_date IS NULL OR f.expiry_date >= @today)
            ORDER BY f.product_id, f.expiry_date",
            new { exchangeId, productId, showExpired, today = DateTime.Today });

        var today = DateTime.Today;
        return src.Select(s =>
        {
            // 实时报价晚于日线收盘 → 实时为今日，昨结/昨持仓取最近日线；否则日线即最新
            bool realtimeIsCurrent = s.RTime.HasValue && s.RPrice is > 0
                                     && (!s.DDate.HasValue || s.RTime.Value >= s.DDate.Value.Date + DailyCloseCutoff);
            var row = new FuturesListRow
            {
                Symbol = s.Symbol,
                ProductId = s.ProductId ?? "",
                ProductName = s.ProductName ?? "",
                DaysToExpiry = s.ExpiryDate.HasValue ? (s.ExpiryDate.Value.Date - today).TotalDays : 0,
                LastPrice = realtimeIsCurrent ? s.RPrice : s.DClose ?? s.DSettle,
                PreSettlement = realtimeIsCurrent ? s.DSettle : s.DPreSettle,
                OpenInterest = (realtimeIsCurrent ? s.ROi : s.DOi) ?? 0,
                PreOpenInterest = (realtimeIsCurrent ? s.DOi : s.DPreOi) ?? 0,
            };
            if (row.LastPrice.HasValue && row.PreSettlement is > 0)
                row.ChangePercent = (row.LastPrice.Value - row.PreSettlement.Value) / row.PreSettlement.Value;
            return row;
        }).ToList();
    }

    private sealed class OptionsListSource
    {
        public string Symbol { get; set; } = "";
        public string? UnderlyingSymbol { get; set; }
        public string? ProductId { get; set; }
        public string? ExchangeId { get; set; }
        public char OptionType { get; set; }
        public decimal StrikePrice { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? DDate { get; set; }
        public decimal? DClose { get; set; }
        public long? DOi { get; set; }
        public long? DVolume { get; set; }
        public decimal? D0Close { get; set; }
        public long? D0Oi { get; set; }
        public DateTime? RTime { get; set; }
        public decimal? RPrice { get; set; }
        public long? RVolume { get; set; }
        public long? ROi { get; set; }
        public decimal? BidPrice1 { get; set; }
        public decimal? AskPrice1 { get; set; }
        public decimal? ImpliedVolatility { get; set; }
        public decimal? GreeksDelta { get; set; }
    }

    public async Task<List<OptionsListRow>> GetOptionsListAsync(string? exchangeId = null, string? underlyingSymbol = null, string? optionType = null, bool showExpired = false)
    {
        await using var conn = await OpenAsync();
        var src = await conn.QueryAsync<OptionsListSource>(@"
            SELECT o.symbol, o.underlying_symbol AS UnderlyingSymbol, o.product_id AS ProductId, o.exchange_id AS ExchangeId,
                   o.option_type AS OptionType, o.strike_price AS StrikePrice, o.expiry_date AS ExpiryDate,
                   d1.trade_date AS DDate, d1.""close"" AS DClose, d1.open_interest AS DOi, d1.volume AS DVolume,
                   d0.""close"" AS D0Close, d0.open_interest AS D0Oi,
                   r.datetime AS RTime, r.last_price AS RPrice, r.volume AS RVolume, r.open_interest AS ROi,
                   r.bid_price1 AS BidPrice1, r.ask_price1 AS AskPrice1,
                   r.implied_volatility AS ImpliedVolatility, r.greeks_delta AS GreeksDelta
            FROM options o
            LEFT JOIN LATERAL (SELECT trade_date, ""close"", open_interest, volume FROM quotes_option_daily
                               WHERE symbol = o.symbol ORDER BY trade_date DESC LIMIT 1) d1 ON TRUE
            LEFT JOIN LATERAL (SELECT ""close"", open_interest FROM quotes_option_daily
                               WHERE symbol = o.symbol AND trade_date < d1.trade_date ORDER BY trade_date DESC LIMIT 1) d0 ON TRUE
            LEFT JOIN LATERAL (SELECT datetime, last_price, volume, open_interest, bid_price1, ask_price1,
                                      implied_volatility, greeks_delta
                               FROM quotes_option_realtime WHERE symbol = o.symbol ORDER BY datetime DESC LIMIT 1) r ON TRUE
            WHERE (@exchangeId::text IS NULL OR UPPER(o.exchange_id) = UPPER(@exchangeId))
              AND (@underlyingSymbol::text IS NULL OR o.underlying_symbol = @underlyingSymbol)
              AND (@optionType::text IS NULL OR o.option_type = @optionType)
              AND (@showExpired OR o.expiry_date >= @today)
            ORDER BY o.expiry_date, o.strike_price, o.option_type",
            new { exchangeId, underlyingSymbol, optionType, showExpired, today = DateTime.Today });

        return src.Select(s =>
        {
            bool realtimeIsCurrent = s.RTime.HasValue && s.RPrice is > 0
                                     && (!s.DDate.HasValue || s.RTime.Value >= s.DDate.Value.Date + DailyCloseCutoff);
            decimal? last = realtimeIsCurrent ? s.RPrice : s.DClose;
            decimal? prevClose = realtimeIsCurrent ? s.DClose : s.D0Close;
            long? oi = realtimeIsCurrent ? s.ROi : s.DOi;
            long? prevOi = realtimeIsCurrent ? s.DOi : s.D0Oi;
            var row = new OptionsListRow
            {
                Symbol = s.Symbol,
                UnderlyingSymbol = s.UnderlyingSymbol ?? "",
                ProductId = s.ProductId,
                ExchangeId = s.ExchangeId,
                OptionType = s.OptionType,
                StrikePrice = s.StrikePrice,
                ExpiryDate = s.ExpiryDate,
                LastPrice = last,
                BidPrice1 = s.BidPrice1,
                AskPrice1 = s.AskPrice1,
                Volume = (realtimeIsCurrent ? s.RVolume : s.DVolume) ?? 0,
                OpenInterest = oi ?? 0,
                DailyOiChange = oi.HasValue && prevOi.HasValue ? oi.Value - prevOi.Value : 0,
                ImpliedVolatility = s.ImpliedVolatility,
                GreeksDelta = s.GreeksDelta,
            };
            if (last.HasValue && prevClose.HasValue)
            {
                row.ChangeAmount = last.Value - prevClose.Value;
                if (prevClose.Value > 0) row.ChangePercent = row.ChangeAmount / prevClose.Value * 100m;
            }
            return row;
        }).ToList();
    }

    // ==================== 乘数 / 流动性 ====================

    /// <summary>期权合约取 options.multiplier；期货合约取品种参数，再回退内置乘数表</summary>
    public async Task<decimal> GetOptionMultiplierAsync(string symbol)
    {
        await using var conn = await OpenAsync();
        var optionMultiplier = await conn.ExecuteScalarAsync<int?>(
            "SELECT multiplier FROM options WHERE symbol = @symbol AND multiplier > 0", new { symbol });
        if (optionMultiplier.HasValue) return optionMultiplier.Value;

        var productId = await conn.ExecuteScalarAsync<string?>(
            "SELECT product_id FROM futures WHERE symbol = @symbol", new { symbol });
        if (string.IsNullOrEmpty(productId))
        {
            var code = symbol.Contains('.') ? symbol[(symbol.LastIndexOf('.') + 1)..] : symbol;
            productId = new string(code.TakeWhile(char.IsLetter).ToArray());
        }
        var configured = await _productParamService.GetMultiplierAsync(productId);
        if (configured is > 0) return configured.Value;
        return FuturesStrategyService.GetContractMultiplier(productId);
    }

    /// <summary>窗口内期权日线成交量合计最大的该品种期权合约</summary>
    public async Task<string?> GetMostLiquidOptionSymbolAsync(string productId, DateTime start, DateTime end)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<string?>(@"
            SELECT q.symbol FROM quotes_option_daily q JOIN options o ON o.symbol = q.symbol
            WHERE (LOWER(o.product_id) = LOWER(@productId) OR o.underlying_symbol = @underlyingParam
                   OR LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @underlyingParam)
              AND q.trade_date BETWEEN @start AND @end
            GROUP BY q.symbol HAVING SUM(q.volume) > 0
            ORDER BY SUM(q.volume) DESC, q.symbol LIMIT 1",
            new { productId, underlyingParam = FuturesOptionProductMapper.GetOptionQueryParam(productId), start = start.Date, end = end.Date });
    }

    // ==================== 工具 ====================

    private async Task<Npgsql.NpgsqlConnection> OpenAsync()
    {
        var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>给列清单的每一列加表别名前缀（保留 AS 别名）</summary>
    private static string PrefixColumns(string columns, string alias) =>
        string.Join(", ", columns.Split(',').Select(c => alias + "." + c.Trim()));
}

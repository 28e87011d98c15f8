/*
 * Reads option and futures data from PostgreSQL to serve option-market analytics for the exchanges
 * in DomesticExchanges: product and contract-month lists, per-strike Greek exposure with
 * high-exposure zones, put/call totals, an implied-volatility regime, call/put traded amounts, and
 * text notes on futures hedging and option open-interest change. Each public method opens its own
 * connection from the injected factory. Apart from the two product-list methods, each first maps
 * the caller's product id through FuturesOptionProductMapper. GetGreekExposureAsync chooses a
 * contract month when none is given, prices the underlying through GetUnderlyingPriceAsync and the
 * realtime price cache on its open connection, sums rows by strike, then runs DetectZones.
 */
using System.Text.RegularExpressions;
using Dapper;
using Futures.Core.Models;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 希腊字母风险敞口服务
/// 计算期权市场的Gamma Exposure, Delta Exposure等衍生指标
/// </summary>
public class GreekExposureService : IGreekExposureService
{
    private static readonly string[] DomesticExchanges = { "CFFEX", "SHFE", "DCE", "CZCE", "INE", "GFEX" };
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Source of the last futures price; GetUnderlyingPriceAsync returns 0 when it has none for the
    /// chosen symbol.
    /// </summary>
    private readonly IRealtimePriceCache _priceCache;

    public GreekExposureService(IDbConnectionFactory db, IRealtimePriceCache priceCache)
    {
        _db = db;
        _priceCache = priceCache;
    }

    /// <summary>
    /// Returns lowercase product keys derived from unexpired options that have a non-empty
    /// underlying, in exchange then product order, keeping the first occurrence of each key. The
    /// key comes from product_id when present and from the symbol otherwise, as the branches below
    /// trace.
    /// </summary>
    public async Task<List<string>> GetProductIdsAsync()
    {
        var products = new List<string>();
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // DISTINCT spans product_id, exchange_id and symbol, so one product can come back once per
        // option symbol; the HashSet below collapses those repeats into a single key.
        const string sql = @"
            SELECT DISTINCT
                o.product_id,
                o.exchange_id,
                o.symbol
            FROM options o
            WHERE o.exchange_id = ANY(@exchanges)
              AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
              AND o.underlying_symbol IS NOT NULL AND o.underlying_symbol != ''
            ORDER BY o.exchange_id, o.product_id";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);

        using var reader = await cmd.ExecuteReaderAsync();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync())
        {
            // A null product_id falls through to the symbol-based key; exchange_id and symbol are
            // read without a null check, so a null in either column would make GetString throw.
            var rawPid = reader.IsDBNull(0) ? "" : reader.GetString(0);
            var exchange = reader.GetString(1);
            var symbol = reader.GetString(2);

            string productKey;
            if (!string.IsNullOrEmpty(rawPid))
            {
                // Exact, case-sensitive match on the exchange code. For CZCE one trailing C or P
                // is dropped in either case and the rest lowercased, so "abC" becomes "ab".
                if (exchange == "CZCE")
                {
                    productKey = Regex
                        .Replace(rawPid, "[CP]$", "", RegexOptions.IgnoreCase)
                        .ToLowerInvariant();
                }
                else
                {
                    // For other exchanges a trailing "_o" is removed, then the last
                    // underscore-separated segment is the key, e.g. "x_y_o" → "x_y" → "y"; an id
                    // without underscores is used whole, lowercased.
                    var parts = Regex.Replace(rawPid, "_o$", "", RegexOptions.IgnoreCase).Split('_');
                    productKey = parts[^1].ToLowerInvariant();
                }
            }
            else
            {
                // With a dot, only the text between the first and second dots is used, e.g.
                // "DCE.m2501" → "m2501", whose leading letters give the key "m". A core that
                // starts with a digit yields an empty key, which is skipped below.
                var core = symbol.Contains('.') ? symbol.Split('.')[1] : symbol;
                var letterMatch = Regex.Match(core, @"^([A-Za-z]+)");
                productKey = letterMatch.Success ? letterMatch.Groups[1].Value.ToLowerInvariant() : "";
            }

            // Add returns false for a key already seen, so each key is listed once, at the
            // position of its first row.
            if (!string.IsNullOrEmpty(productKey) && seen.Add(productKey))
                products.Add(productKey);
        }
        return products;
    }

    /// <summary>
    /// Same key derivation and ordering as GetProductIdsAsync, but each key is paired with the
    /// exchange of the row that first produced it; since rows are ordered by exchange_id, a key
    /// found on two exchanges is reported with the exchange code that sorts first.
    /// </summary>
    public async Task<List<(string ProductId, string Exchange)>> GetOptionProductsAsync()
    {
        var products = new List<(string, string)>();
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        const string sql = @"
            SELECT DISTINCT
                o.product_id,
                o.exchange_id,
                o.symbol
            FROM options o
            WHERE o.exchange_id = ANY(@exchanges)
              AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
              AND o.underlying_symbol IS NOT NULL AND o.underlying_symbol != ''
            ORDER BY o.exchange_id, o.product_id";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);

        using var reader = await cmd.ExecuteReaderAsync();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync())
        {
            var rawPid = reader.IsDBNull(0) ? "" : reader.GetString(0);
            var exchange = reader.GetString(1);
            var symbol = reader.GetString(2);

            string productKey;
            if (!string.IsNullOrEmpty(rawPid))
            {
                if (exchange == "CZCE")
                {
                    productKey = Regex
                        .Replace(rawPid, "[CP]$", "", RegexOptions.IgnoreCase)
                        .ToLowerInvariant();
                }
                else
                {
                    var parts = Regex.Replace(rawPid, "_o$", "", RegexOptions.IgnoreCase).Split('_');
                    productKey = parts[^1].ToLowerInvariant();
                }
            }
            else
            {
                var core = symbol.Contains('.') ? symbol.Split('.')[1] : symbol;
                var letterMatch = Regex.Match(core, @"^([A-Za-z]+)");
                productKey = letterMatch.Success ? letterMatch.Groups[1].Value.ToLowerInvariant() : "";
            }

            if (!string.IsNullOrEmpty(productKey) && seen.Add(productKey))
                products.Add((productKey, exchange));
        }
        return products;
    }

    /// <summary>
    /// Lists month codes for unexpired options of the mapped product, ordered as text. Index
    /// futures take the first four-digit run in the option symbol and match underlying_symbol
    /// exactly; other products keep every digit of underlying_symbol, so "ab2505" gives "2505", and
    /// match either the lowercase letters of underlying_symbol or its whole value.
    /// </summary>
    public async Task<List<ContractMonthItem>> GetContractMonthsAsync(string productId)
    {
        var months = new List<ContractMonthItem>();
        var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);
        var isIndex = FuturesOptionProductMapper.IsIndexFutures(productId);
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        string sql;
        if (isIndex)
        {
            // The `symbol ~ '\d{4}'` condition means SUBSTRING always finds a match, so month_code
            // is not null when GetString reads it.
            sql = @"
                SELECT DISTINCT SUBSTRING(symbol FROM '(\d{4})') AS month_code
                FROM options
                WHERE underlying_symbol = @resolvedProductId
                  AND exchange_id = ANY(@exchanges)
                  AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                  AND symbol ~ '\d{4}'
                ORDER BY month_code";
        }
        else
        {
            // A commodity underlying with no digits yields an empty month code rather than a null,
            // so it is listed as an empty entry.
            sql = @"
                SELECT DISTINCT REGEXP_REPLACE(underlying_symbol, '[^0-9]', '', 'g') AS month_code
                FROM options
                WHERE (LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                       OR underlying_symbol = @resolvedProductId)
                  AND exchange_id = ANY(@exchanges)
                  AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                ORDER BY month_code";
        }

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 10;
        cmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var code = reader.GetString(0);
            // The code is used as its own display name; no formatting is applied.
            months.Add(new ContractMonthItem { MonthCode = code, DisplayName = code });
        }
        return months;
    }

    /// <summary>
    /// Builds the per-strike exposure table for one product. With no contract month, the month with
    /// the most unexpired option rows is detected and used for the underlying price and
    /// PrimaryContractMonth. The option filter below, however, is built from the caller's
    /// contractMonth only, so in that case all unexpired months are summed together. Options whose
    /// quotes are older than a day count as zero Greeks and zero open interest.
    /// </summary>
    public async Task<GreekExposureData> GetGreekExposureAsync(string productId, string? contractMonth = null)
    {
        // Timestamp is taken in UTC before any query runs.
        var data = new GreekExposureData { ProductId = productId, Timestamp = DateTime.UtcNow };

        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);
        var isIndex = FuturesOptionProductMapper.IsIndexFutures(productId);
        var effectiveContractMonth = contractMonth;
        // Detection picks the group with the highest row count; ties are settled by the database's
        // row order. Example: underlying ab2505 with 40 options and ab2509 with 30 gives "2505",
        // the digits of the winner.
        if (string.IsNullOrEmpty(contractMonth))
        {
            string detectSql;
            if (isIndex)
            {
                detectSql = @"
                    SELECT SUBSTRING(symbol FROM '(\d{4})') AS month_code, COUNT(*) AS count
                    FROM options
                    WHERE underlying_symbol = @resolvedProductId
                      AND exchange_id = ANY(@exchanges)
                      AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                      AND symbol ~ '\d{4}'
                    GROUP BY month_code
                    ORDER BY count DESC
                    LIMIT 1";
            }
            else
            {
                detectSql = @"
                    SELECT underlying_symbol, COUNT(*) AS count
                    FROM options
                    WHERE (LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                           OR underlying_symbol = @resolvedProductId)
                      AND exchange_id = ANY(@exchanges)
                      AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                    GROUP BY underlying_symbol
                    ORDER BY count DESC
                    LIMIT 1";
            }

            string? detectedRaw = null;
            using (var detectCmd = new NpgsqlCommand(detectSql, conn))
            {
                detectCmd.CommandTimeout = 10;
                detectCmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
                detectCmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
                using var detectReader = await detectCmd.ExecuteReaderAsync();
                // No row, or a null month code, leaves detectedRaw null and PrimaryContractMonth
                // unset; the price lookup then runs with the caller's null or empty month.
                if (await detectReader.ReadAsync() && !detectReader.IsDBNull(0))
                {
                    var rawUnderlying = detectReader.GetString(0);
                    // Index rows already carry the four-digit code; commodity rows carry the full
                    // underlying, so only its digits are kept.
                    detectedRaw = isIndex
                        ? rawUnderlying
                        : new string(rawUnderlying.Where(char.IsDigit).ToArray());
                }
            }
            if (!string.IsNullOrEmpty(detectedRaw))
            {
                effectiveContractMonth = detectedRaw;
                data.PrimaryContractMonth = effectiveContractMonth;
            }
        }
        else
        {
            data.PrimaryContractMonth = contractMonth;
        }

        // Runs on the same open connection; the detect reader was disposed at the end of the using
        // block above, which must happen before another command can execute on this Npgsql
        // connection.
        data.UnderlyingPrice = await GetUnderlyingPriceAsync(conn, productId, effectiveContractMonth);

        // The filter text holds only fixed SQL; the month itself is bound as @contractMonth. Index
        // symbols match the code anywhere; commodity underlyings must end with its last three
        // characters, e.g. "2505" → RIGHT → "505" matches underlyings ending in 505.
        var monthFilter = !string.IsNullOrEmpty(contractMonth)
            ? (isIndex
                ? "AND symbol LIKE '%' || @contractMonth || '%'"
                : "AND underlying_symbol LIKE '%' || RIGHT(@contractMonth, 3)")
            : "";

        // relevant_options limits quotes to matching symbols; latest_quotes keeps each symbol's
        // newest row from the past day that has a gamma or delta. The outer LEFT JOIN keeps
        // options with no such quote, and COALESCE turns their Greeks and OI into 0. The month
        // filter is repeated with table prefixes by string replacement, which works because each
        // filter names its column once.
        var sql = $@"
            WITH relevant_options AS (
                SELECT symbol FROM options
                WHERE (LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                       OR underlying_symbol = @resolvedProductId)
                  AND exchange_id = ANY(@exchanges)
                  AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                  {monthFilter}
            ),
            latest_quotes AS (
                SELECT DISTINCT ON (qr.symbol)
                    qr.symbol,
                    qr.greeks_gamma,
                    qr.greeks_delta,
                    qr.greeks_theta,
                    qr.greeks_vega,
                    qr.greeks_rho,
                    qr.open_interest
                FROM quotes_option_realtime qr
                INNER JOIN relevant_options ro ON qr.symbol = ro.symbol
                WHERE (qr.greeks_gamma IS NOT NULL OR qr.greeks_delta IS NOT NULL)
                  AND qr.datetime > NOW() - INTERVAL '1 day'
                ORDER BY qr.symbol, qr.datetime DESC
            )
            SELECT 
                o.strike_price,
                o.option_type,
                o.multiplier,
                COALESCE(lq.greeks_gamma, 0) AS gamma,
                COALESCE(lq.greeks_delta, 0) AS delta,
                COALESCE(lq.greeks_theta, 0) AS theta,
                COALESCE(lq.greeks_vega, 0) AS vega,
                COALESCE(lq.greeks_rho, 0) AS rho,
                COALESCE(lq.open_interest, 0) AS oi
            FROM options o
            LEFT JOIN latest_quotes lq ON o.symbol = lq.symbol
            WHERE (LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                   OR o.underlying_symbol = @resolvedProductId)
              AND o.exchange_id = ANY(@exchanges)
              AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
              {(isIndex ? monthFilter.Replace("symbol", "o.symbol") : monthFilter.Replace("underlying_symbol", "o.underlying_symbol"))}
            ORDER BY o.strike_price, o.option_type";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
        // The parameter exists only when a month was passed, the only case in which monthFilter
        // references it.
        if (!string.IsNullOrEmpty(contractMonth))
        {
            cmd.Parameters.AddWithValue("@contractMonth", contractMonth);
        }

        // Calls and puts are held apart so each strike can sum its two sides separately.
        var callRows = new List<(decimal Strike, decimal Gamma, decimal Delta, decimal Theta, decimal Vega, decimal Rho, long OI, int Multiplier)>();
        var putRows = new List<(decimal Strike, decimal Gamma, decimal Delta, decimal Theta, decimal Vega, decimal Rho, long OI, int Multiplier)>();

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var strike = reader.GetDecimal(0);
            // Any option_type other than 'C' is counted as a put. A null strike, type or
            // multiplier would make these typed reads throw; the Greeks and OI are already
            // coalesced to 0 in SQL.
            var optionType = reader.GetChar(1);
            var multiplier = reader.GetInt32(2);
            // Greeks arrive as double and are converted to decimal; Convert.ToDecimal throws
            // OverflowException for NaN, infinity or values beyond decimal's range.
            var gamma = Convert.ToDecimal(reader.GetDouble(3));
            var delta = Convert.ToDecimal(reader.GetDouble(4));
            var theta = Convert.ToDecimal(reader.GetDouble(5));
            var vega = Convert.ToDecimal(reader.GetDouble(6));
            var rho = Convert.ToDecimal(reader.GetDouble(7));
            var oi = reader.GetInt64(8);

            var row = (strike, gamma, delta, theta, vega, rho, oi, multiplier);
            if (optionType == 'C')
                callRows.Add(row);
            else
                putRows.Add(row);
        }

        // Aggregate by strike
        var strikes = callRows.Select(r => r.Strike)
            .Union(putRows.Select(r => r.Strike))
            .Distinct()
            .OrderBy(s => s);

        // Each strike rescans both lists, so the cost grows with strikes times rows. All contracts
        // at one strike, across months when no month filter applies, are summed together. Example:
        // two calls at 3000 with OI 100 and 50 give CallCount 2 and CallOI 150.
        foreach (var strike in strikes)
        {
            var gexRow = new GreekExposureRow { StrikePrice = strike };

            foreach (var c in callRows.Where(r => r.Strike == strike))
            {
                gexRow.CallCount++;
                gexRow.CallGamma += c.Gamma;
                gexRow.CallDelta += c.Delta;
                gexRow.CallTheta += c.Theta;
                gexRow.CallVega += c.Vega;
                gexRow.CallRho += c.Rho;
                gexRow.CallOI += c.OI;
                // The multiplier is overwritten rather than summed, so the last row at this strike
                // decides it.
                gexRow.CallMultiplier = c.Multiplier;
            }

            foreach (var p in putRows.Where(r => r.Strike == strike))
            {
                gexRow.PutCount++;
                gexRow.PutGamma += p.Gamma;
                gexRow.PutDelta += p.Delta;
                gexRow.PutTheta += p.Theta;
                gexRow.PutVega += p.Vega;
                gexRow.PutRho += p.Rho;
                gexRow.PutOI += p.OI;
                gexRow.PutMultiplier = p.Multiplier;
            }

            // Rows are appended in ascending strike order, which DetectZones uses to settle ties.
            data.Rows.Add(gexRow);
        }

        // Detect support/resistance zones
        DetectZones(data);

        return data;
    }

    /// <summary>
    /// Finds a futures symbol for the product and returns its last cached price, or 0 when no
    /// symbol or price is found. Lookups run in order: a symbol ending with the month on a listed
    /// exchange, e.g. "2505" matches "...2505"; then the unexpired contract with the earliest
    /// expiry, null expiries last; then any symbol for the product on any exchange.
    /// </summary>
    private async Task<decimal> GetUnderlyingPriceAsync(NpgsqlConnection conn, string productId, string? contractMonth = null)
    {
        // The futures product id comes from the mapper when it knows one, otherwise the option
        // product id lowercased; the queries compare it with LOWER(product_id).
        var futProductId = FuturesOptionProductMapper.TryGetFuturesProductId(productId, out var pid) && pid != null
            ? pid
            : productId.ToLowerInvariant();

        string? futSymbol = null;

        if (!string.IsNullOrEmpty(contractMonth))
        {
            const string monthSql = @"
                SELECT symbol FROM futures
                WHERE LOWER(product_id) = @pid
                  AND exchange_id = ANY(@exchanges)
                  AND symbol LIKE '%' || @month
                LIMIT 1";
            using var monthCmd = new NpgsqlCommand(monthSql, conn);
            monthCmd.CommandTimeout = 10;
            monthCmd.Parameters.AddWithValue("@pid", futProductId);
            monthCmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
            monthCmd.Parameters.AddWithValue("@month", contractMonth);
            // ExecuteScalarAsync yields null with no row, and the as-cast turns a DBNull into
            // null, so either case moves on to the next lookup.
            futSymbol = await monthCmd.ExecuteScalarAsync() as string;
        }

        if (string.IsNullOrEmpty(futSymbol))
        {
            const string periodSql = @"
                SELECT symbol FROM futures
                WHERE LOWER(product_id) = @pid
                  AND exchange_id = ANY(@exchanges)
                  AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                ORDER BY expiry_date ASC NULLS LAST
                LIMIT 1";
            using var periodCmd = new NpgsqlCommand(periodSql, conn);
            periodCmd.CommandTimeout = 10;
            periodCmd.Parameters.AddWithValue("@pid", futProductId);
            periodCmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
            futSymbol = await periodCmd.ExecuteScalarAsync() as string;
        }

        if (string.IsNullOrEmpty(futSymbol))
        {
            // This last attempt drops the exchange and expiry filters and has no ORDER BY, so
            // which symbol it returns is not fixed.
            const string anySql = "SELECT symbol FROM futures WHERE LOWER(product_id) = @pid LIMIT 1";
            using var anyCmd = new NpgsqlCommand(anySql, conn);
            anyCmd.CommandTimeout = 10;
            anyCmd.Parameters.AddWithValue("@pid", futProductId);
            futSymbol = await anyCmd.ExecuteScalarAsync() as string;
        }

        if (string.IsNullOrEmpty(futSymbol))
        {
            return 0;
        }

        var lastPrice = await _priceCache.GetLastPriceAsync(futSymbol);
        // A cache miss gives 0, the same as no symbol, so callers cannot tell the two cases apart
        // from the value.
        return lastPrice ?? 0;
    }

    /// <summary>
    /// Marks the strikes with the largest absolute net GEX as zones: the top fifth by magnitude, at
    /// least one, split into positive and negative lists. Example: 12 rows → 12 / 5 = 2 levels; 4
    /// rows → 1. A selected level with zero net GEX joins neither list.
    /// </summary>
    private static void DetectZones(GreekExposureData data)
    {
        if (data.Rows.Count == 0) return;

        // NetGEX, NetGamma and TotalOI are read from each row as GreekExposureRow computes them.
        // OrderByDescending is a stable sort, so among equal magnitudes the lower strike, earlier
        // in Rows, is kept at the cut.
        var sorted = data.Rows
            .Select(r => new { r.StrikePrice, Net = r.NetGEX, r.NetGamma, r.TotalOI, Abs = Math.Abs(r.NetGEX) })
            .OrderByDescending(x => x.Abs)
            .ToList();

        if (sorted.Count == 0) return;

        // Top 20% by absolute GEX are considered significant
        int topCount = Math.Max(1, sorted.Count / 5);
        var topLevels = sorted.Take(topCount).ToList();

        // Support/resistance: positive GEX = dealers are long gamma = price is suppressed
        // In Greek exposure, positive gamma = market makers sell rallies and buy dips (buffered price)
        // Negative gamma = market makers amplify moves (destabilizing)
        foreach (var level in topLevels.Where(l => l.Net > 0))
        {
            // Description strings embed line breaks and use current-culture number formats: strike
            // with two decimals, net GEX as a grouped integer.
            data.PositiveZones.Add(new GreekZone
            {
                StrikePrice = level.StrikePrice,
                NetExposure = level.Net,
                TotalGreek = level.NetGamma,
                TotalOI = level.TotalOI,
                Description = $"正Gamma区 @ {level.StrikePrice:F2}\n净GEX: {level.Net:N0}\n做市商对冲抑制价格波动"
            });
        }

        foreach (var level in topLevels.Where(l => l.Net < 0))
        {
            data.NegativeZones.Add(new GreekZone
            {
                StrikePrice = level.StrikePrice,
                NetExposure = level.Net,
                TotalGreek = level.NetGamma,
                TotalOI = level.TotalOI,
                Description = $"负Gamma区 @ {level.StrikePrice:F2}\n净GEX: {level.Net:N0}\n做市商对冲加剧价格波动"
            });
        }

        // Positive zones are listed strongest first; negative zones are ordered ascending so the
        // most negative comes first.
        data.PositiveZones = data.PositiveZones.OrderByDescending(z => z.NetExposure).ToList();
        data.NegativeZones = data.NegativeZones.OrderBy(z => z.NetExposure).ToList();
    }

    /// <summary>
    /// Returns up to 20 unexpired symbols at this strike and option type, earliest expiry first,
    /// across all contract months of the product. The strike must equal the stored strike_price
    /// exactly.
    /// </summary>
    public async Task<List<string>> GetOptionSymbolsForStrikeAsync(string productId, decimal strikePrice, char optionType)
    {
        var symbols = new List<string>();
        var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        const string sql = @"
            SELECT symbol FROM options
            WHERE (LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                   OR underlying_symbol = @resolvedProductId)
              AND exchange_id = ANY(@exchanges)
              AND strike_price = @strike
              AND option_type = @type
              AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
            ORDER BY expiry_date ASC LIMIT 20";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
        cmd.Parameters.AddWithValue("@strike", strikePrice);
        cmd.Parameters.AddWithValue("@type", optionType);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            symbols.Add(reader.GetString(0));

        return symbols;
    }

    /// <summary>
    /// 获取品种所在交易所(用于动态时间窗口计算)
    /// </summary>
    public async Task<string> GetExchangeForProductAsync(string productId)
    {
        // Returns an exchange code for the product, or "UNKNOWN" when no option matches. Expired
        // options count here, and with several exchanges the query has no ORDER BY, so which one
        // comes back is not fixed.
        var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        const string sql = @"
            SELECT DISTINCT exchange_id FROM options
            WHERE (LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                   OR underlying_symbol = @resolvedProductId)
              AND exchange_id = ANY(@exchanges)
            LIMIT 1";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);

        var result = await cmd.ExecuteScalarAsync();
        return result as string ?? "UNKNOWN";
    }

    /// <summary>
    /// Calculate Put/Call Ratio from latest option quotes
    /// </summary>
    public async Task<PcrData> GetPcrAsync(string productId, string? contractMonth = null)
    {
        // Sums the latest volume and open interest per option from the past 24 hours, split by
        // option type. Options without a recent quote still appear through the LEFT JOIN but add
        // nothing, and COALESCE makes empty sums 0, so with no data all four totals are 0.
        var result = new PcrData();
        var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);

        var isIndex = FuturesOptionProductMapper.IsIndexFutures(productId);
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Same month-matching rules as in GetGreekExposureAsync: index symbols contain the code,
        // and commodity underlyings end with its last three characters.
        var monthFilter = !string.IsNullOrEmpty(contractMonth)
            ? (isIndex
                ? "AND symbol LIKE '%' || @contractMonth || '%'"
                : "AND underlying_symbol LIKE '%' || RIGHT(@contractMonth, 3)")
            : "";

        var sql = $@"
            WITH relevant_options AS (
                SELECT symbol, option_type FROM options
                WHERE (LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                       OR underlying_symbol = @resolvedProductId)
                  AND exchange_id = ANY(@exchanges)
                  AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                  {monthFilter}
            ),
            latest_quotes AS (
                SELECT DISTINCT ON (qr.symbol)
                    qr.symbol, qr.volume, qr.open_interest
                FROM quotes_option_realtime qr
                INNER JOIN relevant_options ro ON qr.symbol = ro.symbol
                WHERE qr.datetime > NOW() - INTERVAL '24 hours'
                ORDER BY qr.symbol, qr.datetime DESC
            )
            SELECT
                COALESCE(SUM(CASE WHEN ro.option_type = 'C' THEN lq.volume ELSE 0 END), 0) AS call_vol,
                COALESCE(SUM(CASE WHEN ro.option_type = 'P' THEN lq.volume ELSE 0 END), 0) AS put_vol,
                COALESCE(SUM(CASE WHEN ro.option_type = 'C' THEN lq.open_interest ELSE 0 END), 0) AS call_oi,
                COALESCE(SUM(CASE WHEN ro.option_type = 'P' THEN lq.open_interest ELSE 0 END), 0) AS put_oi
            FROM relevant_options ro
            LEFT JOIN latest_quotes lq ON ro.symbol = lq.symbol";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);

        if (!string.IsNullOrEmpty(contractMonth))
            cmd.Parameters.AddWithValue("@contractMonth", contractMonth);

        using var reader = await cmd.ExecuteReaderAsync();
        // The query aggregates without GROUP BY, so it returns one row even when nothing matches.
        if (await reader.ReadAsync())
        {
            result.CallVolume = reader.GetInt64(0);
            result.PutVolume = reader.GetInt64(1);
            result.CallOI = reader.GetInt64(2);
            result.PutOI = reader.GetInt64(3);
        }

        return result;
    }

    /// <summary>
    /// Calculate IV percentile based on current ATM IV vs 30-day range
    /// </summary>
    public async Task<VolRegimeData> GetVolRegimeAsync(string productId, string? contractMonth = null)
    {
        // Compares the current average implied volatility with its 30-day range. Current IV is the
        // mean of each matching option's newest positive IV from the last two hours, over all
        // strikes. The range takes min and max over daily snapshots from the past 30 days plus at
        // most 5000 realtime rows. Percentile and regime stay unset when there is no current IV or
        // the range is flat.
        var result = new VolRegimeData();
        var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);

        var isIndex = FuturesOptionProductMapper.IsIndexFutures(productId);
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var monthFilterVol = !string.IsNullOrEmpty(contractMonth)
            ? (isIndex
                ? "AND o.symbol LIKE '%' || @contractMonth || '%'"
                : "AND o.underlying_symbol LIKE '%' || RIGHT(@contractMonth, 3)")
            : "";

        // Get current ATM IV
        var sql = $@"
            WITH relevant_options AS (
                SELECT symbol FROM options o
                WHERE (LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                       OR o.underlying_symbol = @resolvedProductId)
                  AND o.exchange_id = ANY(@exchanges)
                  AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
                  {monthFilterVol}
            )
            SELECT AVG(qr.implied_volatility)
            FROM (
                SELECT DISTINCT ON (qr.symbol) qr.implied_volatility
                FROM quotes_option_realtime qr
                INNER JOIN relevant_options ro ON qr.symbol = ro.symbol
                WHERE qr.implied_volatility IS NOT NULL AND qr.implied_volatility > 0
                  AND qr.datetime > NOW() - INTERVAL '2 hours'
                ORDER BY qr.symbol, qr.datetime DESC
            ) qr";

        using var currentCmd = new NpgsqlCommand(sql, conn);
        currentCmd.CommandTimeout = 30;
        currentCmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        currentCmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
        if (!string.IsNullOrEmpty(contractMonth))
            currentCmd.Parameters.AddWithValue("@contractMonth", contractMonth);

        var currentIv = await currentCmd.ExecuteScalarAsync();
        // AVG returns null when no option had a fresh IV; only a positive average is stored,
        // rounded to four decimals.
        if (currentIv is not (null or DBNull) && Convert.ToDecimal(currentIv) is var civ && civ > 0)
            result.CurrentIv = Math.Round(civ, 4);

        // Get historical IV range (past 30 days) - combined snapshot + realtime
        var histSql = $@"
            WITH relevant_options AS (
                SELECT symbol FROM options o
                WHERE (LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                       OR o.underlying_symbol = @resolvedProductId)
                  AND o.exchange_id = ANY(@exchanges)
                  AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
                  {monthFilterVol}
            ),
            hist_snapshot AS (
                SELECT ivd.implied_volatility
                FROM option_iv_daily ivd
                INNER JOIN relevant_options ro ON ivd.symbol = ro.symbol
                WHERE ivd.implied_volatility IS NOT NULL AND ivd.implied_volatility > 0
                  AND ivd.trade_date >= CURRENT_DATE - INTERVAL '30 days'
            ),
            hist_realtime AS (
                SELECT qr.implied_volatility
                FROM quotes_option_realtime qr
                INNER JOIN relevant_options ro ON qr.symbol = ro.symbol
                WHERE qr.implied_volatility IS NOT NULL AND qr.implied_volatility > 0
                  AND qr.datetime > NOW() - INTERVAL '30 days'
                LIMIT 5000
            ),
            hist_iv AS (
                SELECT implied_volatility FROM hist_snapshot
                UNION ALL
                SELECT implied_volatility FROM hist_realtime
            )
            SELECT
                MIN(implied_volatility) AS min_iv,
                MAX(implied_volatility) AS max_iv,
                AVG(implied_volatility) AS avg_iv,
                PERCENTILE_CONT(0.2) WITHIN GROUP (ORDER BY implied_volatility) AS p20,
                PERCENTILE_CONT(0.4) WITHIN GROUP (ORDER BY implied_volatility) AS p40,
                PERCENTILE_CONT(0.6) WITHIN GROUP (ORDER BY implied_volatility) AS p60,
                PERCENTILE_CONT(0.8) WITHIN GROUP (ORDER BY implied_volatility) AS p80
            FROM hist_iv";

        using var histCmd = new NpgsqlCommand(histSql, conn);
        histCmd.CommandTimeout = 30;
        histCmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        histCmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
        if (!string.IsNullOrEmpty(contractMonth))
            histCmd.Parameters.AddWithValue("@contractMonth", contractMonth);

        using var histReader = await histCmd.ExecuteReaderAsync();
        // Min and max stay 0 when the range is empty, which fails the histMax > histMin test
        // below.
        double histMin = 0, histMax = 0;
        if (await histReader.ReadAsync())
        {
            if (!histReader.IsDBNull(0)) histMin = histReader.GetDouble(0);
            if (!histReader.IsDBNull(1)) histMax = histReader.GetDouble(1);
        }
        await histReader.CloseAsync();

        // Calculate percentile and regime
        if (result.CurrentIv.HasValue && histMax > histMin)
        {
            // Linear position in the range, clamped to 0–100 and rounded to one decimal. Example:
            // current 0.25 with min 0.15 and max 0.35 gives (0.25 − 0.15) / 0.20 × 100 = 50.0. A
            // current IV outside the 30-day range clamps to 0 or 100.
            var percentileValue = ((double)result.CurrentIv.Value - histMin) / (histMax - histMin) * 100;
            result.IvPercentile = Math.Round((decimal)Math.Clamp(percentileValue, 0, 100), 1);
            result.Regime = VolRegimeData.ClassifyRegime(result.IvPercentile);
        }

        return result;
    }

    /// <summary>
    /// Calculate capital flow (amount) for calls vs puts
    /// </summary>
    public async Task<CapitalFlowData> GetCapitalFlowAsync(string productId, string? contractMonth = null)
    {
        // Sums each option's newest positive traded amount from the past 24 hours by option type,
        // matching months as GetPcrAsync does. Unlike GetPcrAsync, the sums start from quotes, so
        // options with no recent quote are simply absent; with none at all both totals are 0.
        var result = new CapitalFlowData();
        var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);

        var isIndex = FuturesOptionProductMapper.IsIndexFutures(productId);
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var monthFilter = !string.IsNullOrEmpty(contractMonth)
            ? (isIndex
                ? "AND o.symbol LIKE '%' || @contractMonth || '%'"
                : "AND o.underlying_symbol LIKE '%' || RIGHT(@contractMonth, 3)")
            : "";

        var sql = $@"
            WITH relevant_options AS (
                SELECT o.symbol, o.option_type FROM options o
                WHERE (LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                       OR o.underlying_symbol = @resolvedProductId)
                  AND o.exchange_id = ANY(@exchanges)
                  AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
                  {monthFilter}
            ),
            latest_amounts AS (
                SELECT DISTINCT ON (qr.symbol)
                    qr.symbol, qr.amount, ro.option_type
                FROM quotes_option_realtime qr
                INNER JOIN relevant_options ro ON qr.symbol = ro.symbol
                WHERE qr.amount IS NOT NULL AND qr.amount > 0
                  AND qr.datetime > NOW() - INTERVAL '24 hours'
                ORDER BY qr.symbol, qr.datetime DESC
            )
            SELECT
                COALESCE(SUM(CASE WHEN option_type = 'C' THEN amount ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN option_type = 'P' THEN amount ELSE 0 END), 0)
            FROM latest_amounts";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
        if (!string.IsNullOrEmpty(contractMonth))
            cmd.Parameters.AddWithValue("@contractMonth", contractMonth);

        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            // The sums are read as double and converted to decimal, which throws OverflowException
            // on a non-finite value.
            result.CallAmount = Convert.ToDecimal(reader.GetDouble(0));
            result.PutAmount = Convert.ToDecimal(reader.GetDouble(1));
        }

        return result;
    }

    /// <summary>
    /// 生成期货对冲验证说明:
    /// 检查期权标的期货合约的持仓量变化，验证做市商对冲行为。
    /// </summary>
    public async Task<string> GetFuturesHedgingNoteAsync(string productId, string? contractMonth = null)
    {
        // Builds a one-line note on the underlying futures contract. It derives a futures symbol,
        // confirms that it exists, then reports the latest open interest and volume, with optional
        // remarks on OI change, turnover, high OI and month agreement. Early returns give a
        // message when the symbol cannot be derived, is not in the futures table, or has no
        // positive OI.
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var futProductId = FuturesOptionProductMapper.TryGetFuturesProductId(productId, out var fpid) && fpid != null
            ? fpid
            : productId.ToLowerInvariant();

        // Determine underlying futures symbol from options contract month
        string? underlyingFutSymbol = null;

        // With a month, the symbol is the futures product id plus the month, e.g. "ab" + "2505" →
        // "ab2505"; without one, the underlying_symbol with the most unexpired options is used as
        // it stands.
        if (!string.IsNullOrEmpty(contractMonth))
        {
            underlyingFutSymbol = futProductId + contractMonth;
        }
        else
        {
            // Fallback: detect from options chain
            var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);
            const string detectMonthSql = @"
                SELECT underlying_symbol, COUNT(*) AS count
                FROM options
                WHERE (LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                       OR underlying_symbol = @resolvedProductId)
                  AND exchange_id = ANY(@exchanges)
                  AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                GROUP BY underlying_symbol
                ORDER BY count DESC
                LIMIT 1";
            using var cmd = new NpgsqlCommand(detectMonthSql, conn);
            cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
            cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
            var detected = await cmd.ExecuteScalarAsync() as string;
            if (!string.IsNullOrEmpty(detected))
                underlyingFutSymbol = detected;
        }

        // Verify the derived futures symbol exists in the futures table
        string? futSymbol = null;
        string? verifyNote = null;

        if (!string.IsNullOrEmpty(underlyingFutSymbol))
        {
            // Matched case-insensitively as a suffix of the stored symbol, so any prefix before
            // the derived text still matches.
            const string exactSql = @"
                SELECT symbol FROM futures
                WHERE LOWER(product_id) = @pid
                  AND exchange_id = ANY(@exchanges)
                  AND symbol ILIKE '%' || @underlying
                LIMIT 1";
            using var verifyCmd = new NpgsqlCommand(exactSql, conn);
            verifyCmd.CommandTimeout = 10;
            verifyCmd.Parameters.AddWithValue("@pid", futProductId);
            verifyCmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
            verifyCmd.Parameters.AddWithValue("@underlying", underlyingFutSymbol);
            var verifyResult = await verifyCmd.ExecuteScalarAsync();
            futSymbol = verifyResult as string;

            if (string.IsNullOrEmpty(futSymbol))
            {
                var productLabel = Futures.Core.Models.ProductChineseName.GetDisplayLabel(productId);
                verifyNote = $"期权标的月份 \"{underlyingFutSymbol}\" ({productLabel}) 对应的期货合约未收录，无法进行对冲验证。注意：分析基于的期权为 {underlyingFutSymbol} 月份合约，而数据库中暂无该月份期货数据。";
            }
        }

        // A derived but unlisted symbol returns the explanatory note; no derived symbol at all
        // returns the generic message below.
        if (!string.IsNullOrEmpty(verifyNote))
            return verifyNote;

        if (string.IsNullOrEmpty(futSymbol))
        {
            return "无法获取期权标的信息，没有找到 underlying_symbol 数据";
        }

        long futOI = 0, futVol = 0;
        // Only the newest realtime row is read; null columns leave the counts at 0, and OI of 0 or
        // less ends with a no-position message.
        const string latestSql = @"
            SELECT qr.open_interest, qr.volume
            FROM quotes_realtime qr
            WHERE qr.symbol = @sym
            ORDER BY qr.datetime DESC
            LIMIT 1";

        using (var oiCmd = new NpgsqlCommand(latestSql, conn))
        {
            oiCmd.CommandTimeout = 10;
            oiCmd.Parameters.AddWithValue("@sym", futSymbol);
            using var oiReader = await oiCmd.ExecuteReaderAsync();
            if (await oiReader.ReadAsync())
            {
                if (!oiReader.IsDBNull(0)) futOI = oiReader.GetInt64(0);
                if (!oiReader.IsDBNull(1)) futVol = oiReader.GetInt64(1);
            }
        }

        if (futOI <= 0)
        {
            return $"期货 {futSymbol} 当前无持仓数据";
        }

        // Takes the newest daily row with no date bound, so the comparison is against whichever
        // day was stored last.
        const string prevSql = @"
            SELECT open_interest, volume FROM quotes_daily
            WHERE symbol = @sym
            ORDER BY trade_date DESC
            LIMIT 1";

        long prevOI = 0;
        using var prevCmd = new NpgsqlCommand(prevSql, conn);
        prevCmd.CommandTimeout = 10;
        prevCmd.Parameters.AddWithValue("@sym", futSymbol);
        using var prevReader = await prevCmd.ExecuteReaderAsync();
        if (await prevReader.ReadAsync() && !prevReader.IsDBNull(0))
        {
            // The value is accepted as long, int or decimal; any other type leaves prevOI at 0,
            // which skips the change remark.
            var prevObj = prevReader.GetValue(0);
            if (prevObj is long pb) prevOI = pb;
            else if (prevObj is int pi) prevOI = pi;
            else if (prevObj is decimal pd) prevOI = (long)pd;
        }
        prevReader.Close();

        var notes = new List<string>();
        // futMonth is the text after the first dot when present, otherwise the whole symbol.
        var futMonth = futSymbol.Contains('.') ? futSymbol.Split('.')[1] : futSymbol;

        notes.Add($"期货 {futSymbol} | 持仓 {futOI:N0} | 成交量 {futVol:N0}");

        // 1. 持仓量对比
        if (prevOI > 0)
        {
            // Change is reported only beyond ±3%. Example: previous 10,000 and current 10,500 give
            // +5.0%, reported as 增仓 5.0%.
            var oiChange = (double)(futOI - prevOI) / (double)prevOI * 100;
            if (Math.Abs(oiChange) > 3)
            {
                var dir = oiChange > 0 ? "增仓" : "减仓";
                notes.Add($"较前日 {dir} {Math.Abs(oiChange):F1}%");
            }
        }

        // 4. 交易活跃度
        if (futVol > 0 && futOI > 0 && (double)futVol / (double)futOI > 1.5)
            notes.Add("交投活跃，换手率高");

        // 6. 持仓量水平提示（特别是疑似做市商/机构对冲）
        if (futOI > 1000000)
            notes.Add("期货持仓量处于高位，注意机构对冲/套保头寸");

        // 7. 合约月份说明
        if (underlyingFutSymbol != null && futSymbol.Contains(underlyingFutSymbol, StringComparison.OrdinalIgnoreCase))
            notes.Add($"期权标的月份 {underlyingFutSymbol} 与期货月份一致");
        else if (underlyingFutSymbol != null)
            notes.Add($"(期权标的 {underlyingFutSymbol}，期货参考近月 {futMonth})");

        // Remarks follow the leading position line and are joined with " | ".
        return string.Join(" | ", notes);
    }

    /// <summary>
    /// 持仓量变化信号 - 分析期权整体 OI 的日变化
    /// </summary>
    public async Task<string> GetOiChangeSignalsAsync(string productId, string? contractMonth = null)
    {
        // Compares the option chain's current total open interest with the last earlier trading
        // day and adds a call/put balance remark. Unlike the other month filters in this class,
        // commodity underlyings here must end with the whole month code, e.g. "2505", not its last
        // three characters.
        var resolvedProductId = FuturesOptionProductMapper.GetOptionQueryParam(productId);
        var isIndex = FuturesOptionProductMapper.IsIndexFutures(productId);
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var monthFilterOi = !string.IsNullOrEmpty(contractMonth)
            ? (isIndex
                ? "AND symbol LIKE '%' || @contractMonth || '%'"
                : "AND underlying_symbol LIKE '%' || @contractMonth")
            : "";

        var sql = $@"
            WITH relevant_options AS (
                SELECT symbol, option_type FROM options
                WHERE (LOWER(REGEXP_REPLACE(underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                       OR underlying_symbol = @resolvedProductId)
                  AND exchange_id = ANY(@exchanges)
                  AND (expiry_date IS NULL OR expiry_date >= CURRENT_DATE)
                  {monthFilterOi}
            ),
            latest_oi AS (
                SELECT DISTINCT ON (qr.symbol)
                    qr.symbol, qr.open_interest, ro.option_type
                FROM quotes_option_realtime qr
                INNER JOIN relevant_options ro ON qr.symbol = ro.symbol
                WHERE qr.datetime > NOW() - INTERVAL '24 hours'
                ORDER BY qr.symbol, qr.datetime DESC
            )
            SELECT
                COALESCE(SUM(CASE WHEN option_type = 'C' THEN open_interest ELSE 0 END), 0) AS call_oi,
                COALESCE(SUM(CASE WHEN option_type = 'P' THEN open_interest ELSE 0 END), 0) AS put_oi
            FROM latest_oi";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        cmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
        if (!string.IsNullOrEmpty(contractMonth))
            cmd.Parameters.AddWithValue("@contractMonth", contractMonth);

        long callOI = 0, putOI = 0;
        using var reader = await cmd.ExecuteReaderAsync();
        // The query aggregates without GROUP BY, so one row comes back even with no matches,
        // holding two zero sums.
        if (await reader.ReadAsync())
        {
            callOI = reader.GetInt64(0);
            putOI = reader.GetInt64(1);
        }
        await reader.CloseAsync();

        var totalOI = callOI + putOI;
        // With no current OI the method returns before the daily query runs.
        if (totalOI <= 0)
            return "暂无期权持仓数据";

        // 获取前日总 OI 做对比
        var dailySql = $@"
            SELECT COALESCE(SUM(open_interest), 0)
            FROM quotes_option_daily qod
            INNER JOIN options o ON qod.symbol = o.symbol
            WHERE (LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                   OR o.underlying_symbol = @resolvedProductId)
              AND o.exchange_id = ANY(@exchanges)
              {(isIndex ? monthFilterOi.Replace("symbol", "o.symbol") : monthFilterOi.Replace("underlying_symbol", "o.underlying_symbol"))}
              AND qod.trade_date = (
                  SELECT MAX(trade_date) FROM quotes_option_daily qod2
                  INNER JOIN options o2 ON qod2.symbol = o2.symbol
                  WHERE (LOWER(REGEXP_REPLACE(o2.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @resolvedProductId
                         OR o2.underlying_symbol = @resolvedProductId)
                    AND o2.exchange_id = ANY(@exchanges)
                    {(isIndex ? monthFilterOi.Replace("symbol", "o2.symbol") : monthFilterOi.Replace("underlying_symbol", "o2.underlying_symbol"))}
                    AND qod2.trade_date < CURRENT_DATE
              )";

        // The previous total sums quotes_option_daily on the latest trade_date before today among
        // matching options. This query has no expiry filter, so options that have since expired
        // still count toward the previous total.
        long prevTotalOI = 0;
        using var dailyCmd = new NpgsqlCommand(dailySql, conn);
        dailyCmd.CommandTimeout = 30;
        dailyCmd.Parameters.AddWithValue("@resolvedProductId", resolvedProductId);
        dailyCmd.Parameters.AddWithValue("@exchanges", DomesticExchanges);
        if (!string.IsNullOrEmpty(contractMonth))
            dailyCmd.Parameters.AddWithValue("@contractMonth", contractMonth);

        var prevObj = await dailyCmd.ExecuteScalarAsync();
        // The sum comes back as numeric. With no earlier day it is 0, and the note then reports no
        // comparison data.
        if (prevObj is not (null or DBNull))
            prevTotalOI = Convert.ToInt64(prevObj);

        var notes = new List<string>();
        if (prevTotalOI > 0)
        {
            // Bands: above 10% is a large rise, above 3% a rise, below −10% a large fall, below
            // −3% a fall, otherwise flat. Example: 20,000 → 23,000 gives +15.0%, the large-rise
            // remark.
            var oiChange = (double)(totalOI - prevTotalOI) / (double)prevTotalOI * 100;
            if (oiChange > 10)
                notes.Add($"期权总持仓大幅增加 {oiChange:F1}% (资金入场)");
            else if (oiChange > 3)
                notes.Add($"期权总持仓增加 {oiChange:F1}%");
            else if (oiChange < -10)
                notes.Add($"期权总持仓大幅减少 {oiChange:F1}% (资金离场)");
            else if (oiChange < -3)
                notes.Add($"期权总持仓减少 {oiChange:F1}%");
            else
                notes.Add($"期权总持仓基本持平 ({oiChange:F1}%)");
        }
        else
        {
            notes.Add($"期权总持仓 {totalOI:N0} (无前日对比数据)");
        }

        // Call vs Put OI ratio
        if (callOI > 0 && putOI > 0)
        {
            // Requires both sides to be positive. A ratio above 1.5 favours calls, below 0.67
            // favours puts, otherwise the remark is balanced; e.g. 3,000 call OI and 1,500 put OI
            // give 2.0.
            var oiRatio = (double)callOI / (double)putOI;
            if (oiRatio > 1.5)
                notes.Add("Call OI显著高于Put OI，市场偏向看涨期权");
            else if (oiRatio < 0.67)
                notes.Add("Put OI显著高于Call OI，市场偏向看跌期权");
            else
                notes.Add("Call/Put OI分布均衡");
        }

        // Remarks are joined with a full-width semicolon.
        return string.Join("；", notes);
    }
}

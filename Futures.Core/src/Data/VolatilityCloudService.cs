/*
 * Builds volatility-cloud data for options on the domestic exchanges. For each product, the grid
 * has one row per contract month, and each row has up to seven strike samples around the
 * at-the-money strike, with implied volatility and open interest today against the previous
 * trading day. GetCloudDataAsync opens one connection and lists product codes. It passes each code
 * to BuildProductAsync, which prices the futures and calls BuildMonthAsync for each underlying
 * contract. BuildMonthAsync loads current and previous-day option quotes and hands them to
 * BuildDeltaCells. Every query runs one after another on that shared connection. A product that
 * throws is logged and left out.
 */
using System.Text.RegularExpressions;
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

public class VolatilityCloudService : IVolatilityCloudService
{
    /// <summary>
    /// A shared static logger under the "VolatilityCloud" category, used only for per-product
    /// failures.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("VolatilityCloud");

    private readonly ISectorService _sectorService;
    private readonly IDbConnectionFactory _db;
    private readonly IRealtimePriceCache _priceCache;

    private static readonly string[] DomesticExchanges = new[] { "CFFEX", "SHFE", "DCE", "CZCE", "INE", "GFEX" };
    /// <summary>
    /// Labels are handed out by sample position; index 3, "50", is where the at-the-money strike is
    /// meant to land.
    /// </summary>
    private static readonly string[] DeltaLabels = new[] { "20P", "30P", "40P", "50", "40C", "30C", "20C" };

    public VolatilityCloudService(
        ISectorService sectorService,
        IDbConnectionFactory db,
        IRealtimePriceCache priceCache)
    {
        _sectorService = sectorService;
        _db = db;
        _priceCache = priceCache;
    }

    public async Task<List<VolatilityCloudSector>> GetCloudDataAsync()
    {
        // One connection serves every query for every product, so products are built one at a time
        // rather than in parallel.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var productIds = await GetActiveProductsAsync(conn);
        if (productIds.Count == 0) return new List<VolatilityCloudSector>();

        var cloudProducts = new List<VolatilityCloudProduct>();
        foreach (var prod in productIds)
        {
            // A failure inside one product is contained here, so the remaining products still
            // appear in the result.
            try
            {
                var product = await BuildProductAsync(conn, prod);
                if (product != null && product.Months.Count > 0)
                {
                    cloudProducts.Add(product);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Skip {prod}: {msg}", prod, ex.Message);
            }
        }

        // The mapping is looked up with the upper-cased product code. Codes without an entry are
        // grouped under "其他".
        var sectorMapping = await _sectorService.GetAllProductSectorMappingAsync();
        var sectorsDict = new Dictionary<string, List<VolatilityCloudProduct>>();
        // Sectors keep the order in which they are first met. Products arrive sorted by code, so
        // sector order follows each sector's alphabetically first product.
        var sectorOrder = new List<string>();

        foreach (var p in cloudProducts)
        {
            var sector = sectorMapping.GetValueOrDefault(p.ProductId.ToUpper(), "其他");
            if (!sectorsDict.ContainsKey(sector))
            {
                sectorsDict[sector] = new List<VolatilityCloudProduct>();
                sectorOrder.Add(sector);
            }
            sectorsDict[sector].Add(p);
        }

        var result = new List<VolatilityCloudSector>();
        foreach (var sec in sectorOrder)
        {
            result.Add(new VolatilityCloudSector
            {
                SectorName = sec,
                Products = sectorsDict[sec]
            });
        }

        return result;
    }

    /// <summary>
    /// Builds one product on its own connection. It returns null when there is no usable data or
    /// when any step throws. The id must be lower-case letters only, because the underlying query
    /// compares it against a lower-cased, letters-only form of the symbol.
    /// </summary>
    public async Task<VolatilityCloudProduct?> GetCloudForProductAsync(string productId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        try
        {
            return await BuildProductAsync(conn, productId);
        }
        catch (Exception ex)
        {
            // Unlike the bulk path, which logs at Warning, this is logged at Information and
            // reported to the caller as null.
            _logger.LogInformation(ex, "GetCloudForProductAsync({pid}): {msg}", productId, ex.Message);
            return null;
        }
    }

    // ═══════════════════════════════════════════════════
    // Data access
    // ═══════════════════════════════════════════════════

    private async Task<List<string>> GetActiveProductsAsync(NpgsqlConnection conn)
    {
        // The product code is the letters of the underlying symbol, lower-cased, so "CU2501"
        // becomes "cu". Contracts with a past expiry are excluded, and rows whose symbol has no
        // letters are dropped.
        var sql = @"
            SELECT DISTINCT LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) AS product_code
            FROM options o
            WHERE o.exchange_id = ANY(@exchanges)
              AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
              AND o.underlying_symbol IS NOT NULL AND o.underlying_symbol != ''
              AND REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g') != ''
            ORDER BY product_code";
        var rows = await conn.QueryAsync<string>(sql, new { exchanges = DomesticExchanges }, commandTimeout: 30);
        return rows.AsList();
    }

    private async Task<List<UnderlyingInfo>> GetUnderlyingsForProductAsync(NpgsqlConnection conn, string productId)
    {
        // Returns at most 12 distinct underlying/exchange pairs, taking the lowest by symbol text,
        // and only for contracts not yet expired.
        var sql = @"
            SELECT DISTINCT o.underlying_symbol, o.exchange_id
            FROM options o
            WHERE LOWER(REGEXP_REPLACE(o.underlying_symbol, '[^a-zA-Z]', '', 'g')) = @pid
              AND o.exchange_id = ANY(@exchanges)
              AND o.underlying_symbol IS NOT NULL AND o.underlying_symbol != ''
              AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
            ORDER BY o.underlying_symbol
            LIMIT 12";
        var rows = await conn.QueryAsync(sql, new { pid = productId, exchanges = DomesticExchanges }, commandTimeout: 15);

        return rows.Select(r => new UnderlyingInfo
        {
            Symbol = (string)r.underlying_symbol,
            ExchangeId = (string)r.exchange_id
        }).ToList();
    }

    private async Task<VolatilityCloudProduct?> BuildProductAsync(NpgsqlConnection conn, string productId)
    {
        var underlyings = await GetUnderlyingsForProductAsync(conn, productId);
        if (underlyings.Count == 0) return null;

        var displayName = ProductChineseName.GetShortDisplayLabel(productId);

        // The lowest-sorted underlying supplies the single futures price. That price serves as the
        // at-the-money reference for every month of the product.
        var first = underlyings[0];
        var futuresSymbol = $"{first.ExchangeId}.{first.Symbol}";
        var (futuresPrice, futuresPrevClose) = await GetFuturesPriceAsync(conn, futuresSymbol);
        // A cache miss yields price 0, which drops the whole product.
        if (futuresPrice <= 0) return null;

        decimal changePct = 0;
        // Example: a price of 105 and a previous close of 100 give 5.00. A missing previous close
        // leaves the change at 0.
        if (futuresPrevClose > 0)
            changePct = Math.Round((futuresPrice - futuresPrevClose) / futuresPrevClose * 100, 2);

        var months = new List<VolatilityCloudMonth>();
        foreach (var ul in underlyings)
        {
            var month = await BuildMonthAsync(conn, ul, futuresPrice);
            if (month != null) months.Add(month);
        }

        if (months.Count == 0) return null;

        return new VolatilityCloudProduct
        {
            ProductId = productId,
            DisplayName = displayName,
            FuturesPrice = futuresPrice,
            FuturesChangePercent = changePct,
            Months = months
        };
    }

    private async Task<VolatilityCloudMonth?> BuildMonthAsync(
        NpgsqlConnection conn, UnderlyingInfo ul, decimal futuresPrice)
    {
        var exchangeId = ul.ExchangeId;
        var underlyingSymbol = ul.Symbol;
        // ExtractContractMonth returns the whole symbol when it has no digits, so the result is
        // empty only when the symbol itself is empty.
        var contractMonth = ExtractContractMonth(underlyingSymbol);
        if (string.IsNullOrEmpty(contractMonth)) return null;

        var options = await GetOptionsWithIvAsync(conn, underlyingSymbol, exchangeId);
        if (options.Count == 0) return null;

        var today = DateTime.Today;
        // Element 0 is today and element 1 is the most recent trading day before today. The window
        // passed below therefore runs from the start of that trading day up to, but not including,
        // today.
        var prevDates = await GetPreviousTradingDayBoundaries(conn, today, 2);
        var yesterday = prevDates[0];
        var dayBefore = prevDates.Length > 1 ? prevDates[1] : yesterday.AddDays(-1);

        var optionSymbols = options.Select(o => o.Symbol).ToArray();
        var yesterdayIvs = await BatchGetIvAtDateAsync(conn, optionSymbols, dayBefore, yesterday);

        var cells = BuildDeltaCells(options, yesterdayIvs, futuresPrice);
        if (cells.Count == 0) return null;

        decimal? skew = null;
        // Skew is the 20P volatility minus the 20C volatility in percentage points. When fewer
        // than seven strikes are sampled, those labels are absent and skew stays null.
        var c20P = cells.FirstOrDefault(c => c.Label == "20P");
        var c20C = cells.FirstOrDefault(c => c.Label == "20C");
        if (c20P != null && c20P.IvToday.HasValue && c20C != null && c20C.IvToday.HasValue)
            skew = Math.Round(c20P.IvToday!.Value - c20C.IvToday!.Value, 2);

        return new VolatilityCloudMonth
        {
            ContractMonth = contractMonth,
            UnderlyingSymbol = $"{exchangeId}.{underlyingSymbol}",
            Skew = skew,
            Cells = cells
        };
    }

    // ═══════════════════════════════════════════════════
    // Delta bucketing
    // ═══════════════════════════════════════════════════

    private List<VolatilityCloudCell> BuildDeltaCells(
        List<OptionIvRecord> options,
        Dictionary<string, (decimal iv, long oi)> yesterdayIvs,
        decimal futuresPrice)
    {
        // Returns an empty list when there are no options. Otherwise the result has one cell per
        // sampled strike.
        if (options.Count == 0) return new List<VolatilityCloudCell>();

        var uniqueStrikes = options.Select(o => o.StrikePrice)
            .Distinct().OrderBy(s => s).ToList();
        if (uniqueStrikes.Count == 0) return new List<VolatilityCloudCell>();

        // Picks the strike nearest the futures price. On a tie the lower strike wins, because only
        // a strictly smaller distance replaces the current pick.
        int atmStrikeIdx = 0;
        decimal minDist = decimal.MaxValue;
        for (int i = 0; i < uniqueStrikes.Count; i++)
        {
            var dist = Math.Abs(uniqueStrikes[i] - futuresPrice);
            if (dist < minDist) { minDist = dist; atmStrikeIdx = i; }
        }

        // 每侧均匀采样 3 个合约（1 ATM + 3 OTM）
        var sampleIndices = new List<int>();
        // Example with 21 strikes and the at-the-money strike at index 10: put steps are 10/4 = 2,
        // giving 4, 6, 8. Call steps are also 2, giving 12, 14, 16. That makes seven samples, with
        // the at-the-money strike in the middle.
        var stepSize = Math.Max(1, atmStrikeIdx > 0
            ? Math.Max(1, atmStrikeIdx / 4) : 1);

        // OTM Put 侧（低于 ATM）: 3个
        for (int step = 3; step >= 1; step--)
        {
            // When the at-the-money index is small, out-of-range steps fall back to index 0. Any
            // duplicates this creates are removed by the Distinct below.
            var idx = atmStrikeIdx - step * stepSize;
            if (idx >= 0) sampleIndices.Add(idx);
            else if (sampleIndices.Count == 0) sampleIndices.Add(0);
        }
        sampleIndices.Sort();

        // ATM
        if (!sampleIndices.Contains(atmStrikeIdx))
        {
            // The insert keeps the list sorted, so the at-the-money strike sits between the
            // put-side and call-side samples.
            int ins = 0;
            while (ins < sampleIndices.Count && sampleIndices[ins] < atmStrikeIdx) ins++;
            sampleIndices.Insert(ins, atmStrikeIdx);
        }

        // OTM Call 侧（高于 ATM）: 3个
        var otmCallStep = Math.Max(1, uniqueStrikes.Count - 1 - atmStrikeIdx > 0
            ? Math.Max(1, (uniqueStrikes.Count - 1 - atmStrikeIdx) / 4) : 1);
        for (int step = 1; step <= 3; step++)
        {
            // Steps past the highest strike add the top index at most once.
            var idx = atmStrikeIdx + step * otmCallStep;
            if (idx < uniqueStrikes.Count) sampleIndices.Add(idx);
            else if (!sampleIndices.Contains(uniqueStrikes.Count - 1)) sampleIndices.Add(uniqueStrikes.Count - 1);
        }

        // At most seven indices can be collected: three below, one at the money and three above.
        sampleIndices = sampleIndices.Distinct().OrderBy(i => i).ToList();
        if (sampleIndices.Count > 7)
            sampleIndices = sampleIndices.Take(7).ToList();

        var cells = new List<VolatilityCloudCell>();
        var labels = DeltaLabels.ToList();

        // Labels are assigned by position, not by delta. The ATM sample is meant to land on
        // "50". With 7 samples the offset is 0 and labels run 20P..20C. With 5 samples the offset
        // is 1, giving 30P, 40P, 50, 40C, 30C. An index outside the label table produces a "?n"
        // label, which matches none of the branches below except the call branch.
        var atmCount = sampleIndices.IndexOf(atmStrikeIdx);
        // Example with the at-the-money strike at index 0 and three samples above it: atmCount is
        // 0 and the offset is 3. The labels come out as 50, 40C, 30C, 20C.
        var labelOffset = 3 - atmCount;

        for (int i = 0; i < sampleIndices.Count; i++)
        {
            var labelIdx = i + labelOffset;
            var label = labelIdx >= 0 && labelIdx < labels.Count ? labels[labelIdx] : $"?{labelIdx}";
            var strike = uniqueStrikes[sampleIndices[i]];

            // Options are sorted by strike and then type, so this takes the first listed call and
            // put at the sampled strike. Either one may be missing.
            var callOpt = options.FirstOrDefault(o => o.StrikePrice == strike && o.OptionType == "C");
            var putOpt = options.FirstOrDefault(o => o.StrikePrice == strike && o.OptionType == "P");

            string optType; decimal? iv; long oi = 0; long oiChange = 0;

            // The at-the-money cell averages call and put volatility when both exist, or uses
            // whichever one does. Open interest is their sum. Example: today 1200 + 800 against
            // yesterday 1000 + 900 gives an OI of 2000 and a change of 100. A leg with no previous
            // record counts as 0 yesterday.
            if (label == "50")
            {
                optType = "C";
                var civ = callOpt?.IvToday; var piv = putOpt?.IvToday;
                iv = civ.HasValue && piv.HasValue ? Math.Round((civ.Value + piv.Value) / 2, 2) : civ ?? piv;
                oi = (callOpt?.OpenInterest ?? 0) + (putOpt?.OpenInterest ?? 0);
                var cyOI = callOpt != null ? (yesterdayIvs.GetValueOrDefault(callOpt.Symbol).oi) : 0;
                var pyOI = putOpt != null ? (yesterdayIvs.GetValueOrDefault(putOpt.Symbol).oi) : 0;
                oiChange = oi - (cyOI + pyOI);
            }
            else if (label.EndsWith("P") || label == "P")
            {
                optType = "P"; iv = putOpt?.IvToday; oi = putOpt?.OpenInterest ?? 0;
                // For puts, the change is 0 when there is no previous record. The at-the-money
                // cell instead counts the full open interest as change in that case.
                oiChange = putOpt != null && yesterdayIvs.TryGetValue(putOpt.Symbol, out var pp) ? oi - pp.oi : 0;
            }
            else
            {
                // This branch handles call labels and any "?n" label.
                optType = "C"; iv = callOpt?.IvToday; oi = callOpt?.OpenInterest ?? 0;
                oiChange = callOpt != null && yesterdayIvs.TryGetValue(callOpt.Symbol, out var cp) ? oi - cp.oi : 0;
            }

            decimal? yIv = null;
            // When both legs exist but only one has a previous volatility, the previous
            // at-the-money volatility is null. When only one leg exists, its value is used.
            if (label == "50")
            {
                var callIvYesterday = callOpt != null && yesterdayIvs.TryGetValue(callOpt.Symbol, out var cyq) ? cyq.iv : (decimal?)null;
                var putIvYesterday = putOpt != null && yesterdayIvs.TryGetValue(putOpt.Symbol, out var pyq) ? pyq.iv : (decimal?)null;
                yIv = callIvYesterday.HasValue && putIvYesterday.HasValue ? Math.Round((callIvYesterday.Value + putIvYesterday.Value) / 2, 2)
                    : callOpt != null && putOpt != null ? null : callIvYesterday ?? putIvYesterday;
            }
            else if (optType == "P") { if (putOpt != null && yesterdayIvs.TryGetValue(putOpt.Symbol, out var pv)) yIv = pv.iv; }
            else if (callOpt != null && yesterdayIvs.TryGetValue(callOpt.Symbol, out var cy)) yIv = cy.iv;

            cells.Add(new VolatilityCloudCell
            {
                Label = label,
                StrikePrice = strike,
                OptionType = optType,
                IvToday = iv,
                IvYesterday = yIv,
                OpenInterest = Math.Max(oi, 0),
                OpenInterestChange = oiChange
            });
        }

        return cells;
    }

    // ═══════════════════════════════════════════════════
    // IV queries
    // ═══════════════════════════════════════════════════

    private async Task<List<OptionIvRecord>> GetOptionsWithIvAsync(
        NpgsqlConnection conn, string underlyingSymbol, string exchangeId)
    {
        // The lateral join takes each option's newest realtime quote that has a volatility.
        // Options with no such quote are dropped entirely, and a null open interest becomes 0.
        var sql = @"
            SELECT o.symbol, o.strike_price, o.option_type,
                   qr.implied_volatility, COALESCE(qr.open_interest, 0) AS oi
            FROM options o
            CROSS JOIN LATERAL (
                SELECT implied_volatility, open_interest
                FROM quotes_option_realtime
                WHERE symbol = o.symbol AND implied_volatility IS NOT NULL
                ORDER BY datetime DESC LIMIT 1
            ) qr
            WHERE o.underlying_symbol = @underlying
              AND o.exchange_id = @exch
              AND (o.expiry_date IS NULL OR o.expiry_date >= CURRENT_DATE)
            ORDER BY o.strike_price ASC, o.option_type ASC";
        var rows = await conn.QueryAsync(sql, new { underlying = underlyingSymbol, exch = exchangeId }, commandTimeout: 15);

        return rows.Select(r => new OptionIvRecord
        {
            Symbol = (string)r.symbol,
            StrikePrice = (decimal)r.strike_price,
            OptionType = (string)r.option_type,
            IvToday = (decimal)r.implied_volatility * 100,
            OpenInterest = (long)r.oi
        }).ToList();
    }

    /// <summary>
    /// Returns, for each symbol, the latest volatility and open interest within [startDate,
    /// endDate). When endDate is null, the window has no upper bound. Symbols with no quote in the
    /// window are absent from the dictionary.
    /// </summary>
    private async Task<Dictionary<string, (decimal iv, long oi)>> BatchGetIvAtDateAsync(
        NpgsqlConnection conn, string[] symbols, DateTime startDate, DateTime? endDate)
    {
        var result = new Dictionary<string, (decimal iv, long oi)>();
        if (symbols.Length == 0) return result;

        // Symbols are queried in chunks; 250 symbols means three queries of 100, 100 and 50.
        int batchSize = 100;
        for (int offset = 0; offset < symbols.Length; offset += batchSize)
        {
            var batch = symbols.Skip(offset).Take(batchSize).ToArray();
            var sql = @"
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
            var rows = await conn.QueryAsync(sql, new { symbols = batch, start = startDate, end = endDate }, commandTimeout: 15);
            foreach (var r in rows)
            {
                string sym = r.symbol;
                // The volatility is scaled to percent here too, so it is directly comparable with
                // the current-quote values.
                decimal iv = (decimal)r.implied_volatility * 100;
                long oi = (long)r.oi;
                result[sym] = (iv, oi);
            }
        }
        return result;
    }

    // ═══════════════════════════════════════════════════
    // Futures price
    // ═══════════════════════════════════════════════════

    private async Task<(decimal price, decimal prevClose)> GetFuturesPriceAsync(
        NpgsqlConnection conn, string symbol)
    {
        // Real-time price from cache
        var price = await _priceCache.GetLastPriceAsync(symbol) ?? 0m;

        // prev_close: from quotes_daily
        var prevClose = await conn.ExecuteScalarAsync<decimal?>(
            "SELECT \"close\" FROM quotes_daily WHERE symbol = @sym AND trade_date < CURRENT_DATE ORDER BY trade_date DESC LIMIT 1",
            new { sym = symbol }, commandTimeout: 10) ?? 0m;

        return (price, prevClose);
    }

    /// <summary>
    /// Returns today followed by up to `count` trading days before today, newest first. When the
    /// calendar is short, the list is padded one calendar day at a time.
    /// </summary>
    private async Task<DateTime[]> GetPreviousTradingDayBoundaries(NpgsqlConnection conn, DateTime today, int count)
    {
        var sql = @"SELECT trade_date FROM trading_calendar
              WHERE trade_date < @today AND is_trading_day = 1
              ORDER BY trade_date DESC LIMIT @count";
        var rows = await conn.QueryAsync<DateTime>(sql, new { today = today.Date, count }, commandTimeout: 10);
        var dates = rows.ToList();

        while (dates.Count < count)
        {
            // With no calendar rows and a count of 2, padding gives today, today minus 2 days and
            // today minus 3 days.
            var lastDate = dates.Count > 0 ? dates[^1] : today.AddDays(-1);
            dates.Add(lastDate.AddDays(-1));
        }

        return new[] { today.Date }.Concat(dates.Take(count)).ToArray();
    }

    private static string ExtractContractMonth(string underlyingSymbol)
    {
        // Takes the first run of two to four digits in the symbol.
        var m = Regex.Match(underlyingSymbol, @"(\d{2,4})");
        if (!m.Success) return underlyingSymbol;
        var digits = m.Groups[1].Value;

        if (digits.Length == 3)
        {
            // Three digits: 2020 plus the first digit, then the rest, so "SR501" becomes "202501".
            var year = 2020 + int.Parse(digits[..1]);
            return $"{year}{digits[1..]}";
        }
        else if (digits.Length == 4)
        {
            var ym = int.Parse(digits[..2]);
            var rest = digits[2..];
            // Four digits: century % 100 equals the first two digits either way, so "2501" becomes
            // "2501". The year is printed as an integer without padding.
            int century = 2000 + ym;
            if (century < DateTime.Today.Year) century += 100;
            var year = century % 100;
            return $"{year}{rest}";
        }

        // Two digits are returned unchanged.
        return digits;
    }

    // ═══════════════════════════════════════════════════
    // Data classes
    // ═══════════════════════════════════════════════════

    private class UnderlyingInfo
    {
        public string Symbol { get; set; } = "";
        public string ExchangeId { get; set; } = "";
    }

    private class OptionIvRecord
    {
        public string Symbol { get; set; } = "";
        public decimal StrikePrice { get; set; }
        public string OptionType { get; set; } = "";
        /// <summary>
        /// Holds the volatility in percent, already scaled by 100 when the record is read.
        /// </summary>
        public decimal? IvToday { get; set; }
        public long OpenInterest { get; set; }
    }
}

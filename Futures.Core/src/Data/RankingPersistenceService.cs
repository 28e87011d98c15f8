/*
 * Stores per-broker futures ranking data in the fut_holding_records table and reads it back as
 * ranked entries. On save, the volume, long-holding and short-holding entries for one contract,
 * broker and day are folded into a single row and upserted. On read, rows for an exchange and day
 * are regrouped per symbol, and each of the three measures is ranked separately by descending
 * value. Product and contract lists come from the same table. Each public method opens its own
 * connection from the factory, so no connection state is shared between calls.
 */
using Dapper;
using Futures.Core.Models;

namespace Futures.Core.Data;

public class RankingPersistenceService : IRankingPersistenceService
{
    private readonly IDbConnectionFactory _db;

    public RankingPersistenceService(IDbConnectionFactory db) => _db = db;

    // ── 写入 ──

    public async Task SaveEntriesAsync(List<CffexRankingEntry> entries)
    {
        // An empty list returns before any connection is opened.
        if (entries.Count == 0) return;

        // Each group becomes one table row. Entries for volume, long and short that share this key
        // are merged into that row.
        var grouped = entries.GroupBy(e => (e.ExchangeId, e.TradingDate, e.ProductId, e.InstrumentId, e.ShortName));
        var rows = new List<FutHoldingRecord>();

        foreach (var g in grouped)
        {
            var row = new FutHoldingRecord
            {
                TradeDate = g.Key.TradingDate.ToString("yyyyMMdd"),
                Symbol = g.Key.InstrumentId,
                Broker = g.Key.ShortName,
                Exchange = g.Key.ExchangeId
            };

            foreach (var e in g)
            {
                // Entry types other than 0, 1 and 2 are ignored. If a group has two entries of the
                // same type, the later one overwrites the earlier. A measure with no entry stays
                // null in the row.
                switch (e.DataTypeId)
                {
                    case 0:
                        row.Vol = e.Volume;
                        row.VolChg = e.VarVolume;
                        break;
                    case 1:
                        row.LongHld = e.Volume;
                        row.LongChg = e.VarVolume;
                        break;
                    case 2:
                        row.ShortHld = e.Volume;
                        row.ShortChg = e.VarVolume;
                        break;
                }
            }

            rows.Add(row);
        }

        await SaveTushareRowsAsync(rows);
    }

    private async Task SaveTushareRowsAsync(List<FutHoldingRecord> rows)
    {
        if (rows.Count == 0) return;

        // The transaction is committed only after every row has executed. If an exception is
        // thrown earlier, the disposed transaction is rolled back.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        // The upsert overwrites all six measure columns with the incoming values, nulls included.
        // Saving a row that lacks, say, short data therefore clears short_hld and short_chg for
        // that key.
        var sql = @"
            INSERT INTO fut_holding_records
                (trade_date, symbol, broker, exchange, vol, vol_chg, long_hld, long_chg, short_hld, short_chg, created_at)
            VALUES
                (@trade_date, @symbol, @broker, @exchange, @vol, @vol_chg, @long_hld, @long_chg, @short_hld, @short_chg, NOW())
            ON CONFLICT (trade_date, symbol, broker, exchange)
            DO UPDATE SET
                vol = EXCLUDED.vol,
                vol_chg = EXCLUDED.vol_chg,
                long_hld = EXCLUDED.long_hld,
                long_chg = EXCLUDED.long_chg,
                short_hld = EXCLUDED.short_hld,
                short_chg = EXCLUDED.short_chg,
                created_at = NOW()";

        // Given a sequence of parameter objects, Dapper runs the statement once for each element.
        // Null measures are sent as DBNull so the columns receive SQL NULL.
        await conn.ExecuteAsync(sql, rows.Select(r => new
        {
            trade_date = r.TradeDate,
            symbol = r.Symbol,
            broker = r.Broker,
            exchange = r.Exchange,
            vol = (object?)r.Vol ?? DBNull.Value,
            vol_chg = (object?)r.VolChg ?? DBNull.Value,
            long_hld = (object?)r.LongHld ?? DBNull.Value,
            long_chg = (object?)r.LongChg ?? DBNull.Value,
            short_hld = (object?)r.ShortHld ?? DBNull.Value,
            short_chg = (object?)r.ShortChg ?? DBNull.Value
        }));

        await tx.CommitAsync();
    }

    // ── 查询 ──

    public async Task<List<CffexRankingEntry>> GetRankingsAsync(
        string exchangeId, DateOnly date, string? productId = null, bool? isFutures = null)
    {
        // The isFutures argument is not applied in SQL. It is applied here, after ranking, so rank
        // numbers are computed over options and futures of a symbol alike.
        var rows = await QueryTushareRowsAsync(exchangeId, date, productId, isFutures);
        return ConvertToCffexEntries(rows, exchangeId, date)
            .Where(e => isFutures == null || e.IsFutures == isFutures.Value).ToList();
    }

    private async Task<List<FutHoldingRecord>> QueryTushareRowsAsync(
        string exchangeId, DateOnly date, string? productId = null, bool? isFutures = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var sql = new System.Text.StringBuilder(
            "SELECT trade_date, symbol, broker, exchange, vol, vol_chg, long_hld, long_chg, short_hld, short_chg " +
            "FROM fut_holding_records " +
            "WHERE exchange = @eid AND trade_date = @dateStr");

        // The product filter is a prefix match on the symbol; symbols whose letters continue past
        // the product code are dropped below, so "P" does not match PG or PP contracts. Matching
        // depends on case, while ExtractProductId reports products in upper case.
        if (!string.IsNullOrEmpty(productId))
            sql.Append(" AND symbol LIKE @pat");

        // Ordering by broker matters for ties. The ranking sorts are stable, so equal values keep
        // this alphabetical broker order.
        sql.Append(" ORDER BY symbol, broker");

        // When productId is null or empty, pat is never referenced, because the LIKE clause was
        // not appended.
        var result = await conn.QueryAsync(sql.ToString(), new
        {
            eid = exchangeId,
            dateStr = date.ToString("yyyyMMdd"),
            pat = productId != null ? productId + "%" : (string?)null
        });

        // Values that are not long after the as-cast become null, and a null measure is left out
        // of that measure's ranking.
        return result.Select(r => new FutHoldingRecord
        {
            TradeDate = (string)r.trade_date,
            Symbol = (string)r.symbol,
            Broker = (string)r.broker,
            Exchange = (string)r.exchange,
            Vol = r.vol as long?,
            VolChg = r.vol_chg as long?,
            LongHld = r.long_hld as long?,
            LongChg = r.long_chg as long?,
            ShortHld = r.short_hld as long?,
            ShortChg = r.short_chg as long?
        }).Where(r => string.IsNullOrEmpty(productId) || IsContractOfProduct(r.Symbol, productId)).ToList();
    }

    /// <summary>
    /// Ranks are consecutive with no shared places. For example, brokers A, B and C with volumes
    /// 500, 300 and 300 get ranks 1, 2 and 3, and B precedes C by the query's broker order.
    /// </summary>
    private static List<CffexRankingEntry> ConvertToCffexEntries(
        List<FutHoldingRecord> rows, string exchangeId, DateOnly date)
    {
        var entries = new List<CffexRankingEntry>();

        // 按 symbol 分组，每种合约分别对 vol/long_hld/short_hld 三类排名
        foreach (var symbolGroup in rows.GroupBy(r => r.Symbol).ToList())
        {
            // The product ID is upper-cased, so a stored "ag2506" reports product "AG".
            var instrumentId = symbolGroup.Key;
            var productId = ExtractProductId(instrumentId);
            var brokerRows = symbolGroup.ToList();

            // 根据品种判断 isFutures
            bool isFutures = IsFuturesSymbol(instrumentId);

            // vol 排名
            var volRanked = brokerRows.Where(r => r.Vol != null).OrderByDescending(r => r.Vol!.Value).ToList();
            // A rank is the list position plus one. Brokers with a null volume get no volume rank,
            // so rank counts can differ between the three measures.
            for (int i = 0; i < volRanked.Count; i++)
            {
                var r = volRanked[i];
                entries.Add(new CffexRankingEntry
                {
                    ExchangeId = exchangeId,
                    TradingDate = date,
                    ProductId = productId,
                    InstrumentId = instrumentId,
                    DataTypeId = 0, // Vol
                    RankNo = i + 1,
                    ShortName = r.Broker,
                    Volume = r.Vol ?? 0,
                    VarVolume = r.VolChg ?? 0,
                    IsFutures = isFutures
                });
            }

            // long_hld 排名
            var longRanked = brokerRows.Where(r => r.LongHld != null).OrderByDescending(r => r.LongHld!.Value).ToList();
            // This uses the same scheme as volume, applied to long holdings and their changes.
            for (int i = 0; i < longRanked.Count; i++)
            {
                var r = longRanked[i];
                entries.Add(new CffexRankingEntry
                {
                    ExchangeId = exchangeId,
                    TradingDate = date,
                    ProductId = productId,
                    InstrumentId = instrumentId,
                    DataTypeId = 1, // LongOpenInterest
                    RankNo = i + 1,
                    ShortName = r.Broker,
                    Volume = r.LongHld ?? 0,
                    VarVolume = r.LongChg ?? 0,
                    IsFutures = isFutures
                });
            }

            // short_hld 排名
            var shortRanked = brokerRows.Where(r => r.ShortHld != null).OrderByDescending(r => r.ShortHld!.Value).ToList();
            // This uses the same scheme as volume, applied to short holdings and their changes.
            for (int i = 0; i < shortRanked.Count; i++)
            {
                var r = shortRanked[i];
                entries.Add(new CffexRankingEntry
                {
                    ExchangeId = exchangeId,
                    TradingDate = date,
                    ProductId = productId,
                    InstrumentId = instrumentId,
                    DataTypeId = 2, // ShortOpenInterest
                    RankNo = i + 1,
                    ShortName = r.Broker,
                    Volume = r.ShortHld ?? 0,
                    VarVolume = r.ShortChg ?? 0,
                    IsFutures = isFutures
                });
            }
        }

        return entries;
    }

    public async Task<List<string>> GetProductsAsync(
        string exchangeId, DateOnly date, bool? isFutures = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The product is the leading run of letters of each symbol, in the case stored. Symbols
        // that start with a digit yield NULL. The isFutures argument filters the result by product.
        var sql = "SELECT DISTINCT SUBSTRING(symbol FROM '^[A-Za-z]+') FROM fut_holding_records WHERE exchange = @eid AND trade_date = @dateStr";

        // Sorting by the extracted prefix lists products alphabetically, with NULL placed by the
        // database's own ordering.
        sql += " ORDER BY 1";

        var result = await conn.QueryAsync<string>(sql, new
        {
            eid = exchangeId,
            dateStr = date.ToString("yyyyMMdd")
        });

        // A NULL product is tested as an empty string, which is not one of the option codes, so it
        // is kept when futures are requested.
        return result.Where(p => isFutures == null || IsFuturesSymbol(p ?? "") == isFutures.Value).ToList();
    }

    public async Task<List<string>> GetInstrumentsAsync(
        string exchangeId, DateOnly date, string productId, bool? isFutures = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The same prefix match as in the ranking query, then symbols whose letters continue past
        // the product code are dropped, so contracts of longer codes are not listed.
        var sql = "SELECT DISTINCT symbol FROM fut_holding_records WHERE exchange = @eid AND trade_date = @dateStr AND symbol LIKE @pat ORDER BY symbol";

        var result = await conn.QueryAsync<string>(sql, new
        {
            eid = exchangeId,
            dateStr = date.ToString("yyyyMMdd"),
            pat = productId + "%"
        });

        // The LIKE pattern guarantees each symbol starts with productId. This makes the index
        // lookup in IsContractOfProduct stay within the string.
        return result.Where(s => IsContractOfProduct(s, productId)).ToList();
    }

    // ── 辅助 ──

    /// <summary>
    /// A symbol matched by the product's prefix belongs to it unless its letters run on past the
    /// product code: "P2601" is a P contract, "PP2601" is not.
    /// </summary>
    private static bool IsContractOfProduct(string symbol, string productId) =>
        symbol.Length == productId.Length || !char.IsLetter(symbol[productId.Length]);

    /// <summary>
    /// The leading letters are returned in upper case. A symbol with no leading letter is returned
    /// whole, unchanged.
    /// </summary>
    private static string ExtractProductId(string symbol)
    {
        var m = System.Text.RegularExpressions.Regex.Match(symbol, @"^([A-Za-z]+)");
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : symbol;
    }

    /// <summary>判断 symbol 是否为期货（非期权）</summary>
    private static bool IsFuturesSymbol(string symbol)
    {
        // 期权 symbol 含期权后缀，如 IO2506-C-3200 或 MO2506C3200
        // 期货 symbol 如 IF2506、IC2506、IM2506
        var productId = ExtractProductId(symbol);
        // 股指期权品种: IO, HO, MO（中金所）
        return !new[] { "IO", "HO", "MO" }.Contains(productId);
    }
}

/*
 * Stores and reads stock listings, suspension state, daily stock and index price bars, and
 * per-period financial figures in four PostgreSQL tables through Npgsql. Each write runs one
 * parameterized statement per record inside one transaction, and rolls back and rethrows on any
 * failure. Reads map result columns into model objects by position, so each SELECT list and its
 * mapping code must stay in step. Tables are created on demand with CREATE TABLE IF NOT EXISTS:
 * the stocks table only by the listing save, the other three by their saves and by their reads.
 * The listing save overwrites existing rows, while the bar and financial saves leave existing keys
 * untouched.
 */
using Futures.Core.Models;
using Npgsql;

namespace Futures.Core.Data
{
    public class StockService : IStockService
    {
        /// <summary>
        /// Supplies a fresh connection for every call. The service keeps no other instance state,
        /// so concurrent calls on one instance share nothing but the static financial-table cache
        /// further down.
        /// </summary>
        private readonly IDbConnectionFactory _db;

        /// <summary>
        /// Each public method opens its own connection from the factory and disposes it before
        /// returning, so the service holds no open connection between calls.
        /// </summary>
        public StockService(IDbConnectionFactory db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns every row of the stocks table, sorted by ts_code. It does not create the table,
        /// so on a database where no listing save has run the query fails instead of returning an
        /// empty list.
        /// </summary>
        public async Task<List<StockInfo>> GetAllStocksAsync()
        {
            var result = new List<StockInfo>();
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // The column order here fixes the reader indexes used below. Index 0 is ts_code and
            // index 13 is last_resume_date, so adding or reordering a column means shifting every
            // GetString index after it.
            var sql = @"SELECT ts_code, symbol, name, area, industry, market, exchange,
                           list_status, list_date, delist_date, is_hs,
                           suspend_flag, last_suspend_date, last_resume_date
                    FROM stocks ORDER BY ts_code";
            await using var cmd = new NpgsqlCommand(sql, conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // NULL text columns become empty strings, and NULL list_status and suspend_flag
                // fall back to "L" and "N", matching the schema defaults. ts_code and symbol are
                // read without a null check because the schema declares both NOT NULL.
                result.Add(new StockInfo
                {
                    TsCode = reader.GetString(0),
                    Symbol = reader.GetString(1),
                    Name = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Area = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    Industry = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    Market = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    Exchange = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    ListStatus = reader.IsDBNull(7) ? "L" : reader.GetString(7),
                    ListDate = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    DelistDate = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    IsHs = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    SuspendFlag = reader.IsDBNull(11) ? "N" : reader.GetString(11),
                    LastSuspendDate = reader.IsDBNull(12) ? "" : reader.GetString(12),
                    LastResumeDate = reader.IsDBNull(13) ? "" : reader.GetString(13),
                });
            }
            return result;
        }

        /// <summary>
        /// Returns the number of listed stocks. Rows with any other list_status, including NULL,
        /// are not counted.
        /// </summary>
        public async Task<int> GetActiveStockCountAsync()
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // Counts rows whose list_status is exactly 'L'. This query assumes the stocks table
            // already exists. Before the first SaveStocksAsync it throws instead of returning 0.
            var cmd = new NpgsqlCommand("SELECT COUNT(*) FROM stocks WHERE list_status='L'", conn);
            // Convert.ToInt32 throws OverflowException rather than wrapping if the count ever
            // exceeds int.MaxValue.
            var result = await cmd.ExecuteScalarAsync();
            // COUNT(*) returns a bigint, which is narrowed to int here.
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Upserts each stock by ts_code in one transaction: either all rows apply or none do. An
        /// empty input returns 0 without opening a connection or creating the table.
        /// </summary>
        public async Task<int> SaveStocksAsync(IEnumerable<StockInfo> stocks)
        {
            // Materializing the input once means a lazy sequence is enumerated a single time, and
            // the count check and the insert loop see the same items.
            var list = stocks.ToList();
            if (list.Count == 0) return 0;

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // Every upsert below runs on this one transaction, so readers on other connections see
            // either the whole batch or none of it once it commits.
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // CREATE TABLE IF NOT EXISTS runs inside the transaction, so a rollback on a first
                // save also undoes the table creation. It needs a UNIQUE(ts_code) constraint for
                // the ON CONFLICT clause below to be accepted.
                await EnsureTableAsync(conn);
                int count = 0;
                foreach (var s in list)
                {
                    // The conflict branch updates only the descriptive columns. symbol,
                    // created_at, suspend_flag and both suspend dates keep their stored values, so
                    // re-saving the listing does not clear a suspension recorded by
                    // UpdateSuspendStatusAsync. A first insert takes suspend_flag = 'N' from the
                    // column default.
                    var sql = @"INSERT INTO stocks 
                            (ts_code, symbol, name, area, industry, market, exchange,
                             list_status, list_date, delist_date, is_hs, created_at, updated_at)
                            VALUES (@ts_code, @symbol, @name, @area, @industry, @market, @exchange,
                                    @list_status, @list_date, @delist_date, @is_hs, NOW(), NOW())
                            ON CONFLICT (ts_code) DO UPDATE SET
                                name = EXCLUDED.name,
                                area = EXCLUDED.area,
                                industry = EXCLUDED.industry,
                                market = EXCLUDED.market,
                                exchange = EXCLUDED.exchange,
                                list_status = EXCLUDED.list_status,
                                list_date = EXCLUDED.list_date,
                                delist_date = EXCLUDED.delist_date,
                                is_hs = EXCLUDED.is_hs,
                                updated_at = NOW()";
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@ts_code", s.TsCode);
                    cmd.Parameters.AddWithValue("@symbol", s.Symbol);
                    // A null Name, or a null value in any of these optional text fields, is stored
                    // as SQL NULL. On read it comes back as an empty string, so null and "" cannot
                    // be told apart after a round trip.
                    cmd.Parameters.AddWithValue("@name", (object?)s.Name ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@area", (object?)s.Area ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@industry", (object?)s.Industry ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@market", (object?)s.Market ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@exchange", (object?)s.Exchange ?? DBNull.Value);
                    // list_status and symbol are passed without a null fallback. The schema
                    // default 'L' applies only when the column is omitted from the INSERT, not
                    // when a value is given.
                    cmd.Parameters.AddWithValue("@list_status", s.ListStatus);
                    cmd.Parameters.AddWithValue("@list_date", (object?)s.ListDate ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@delist_date", (object?)s.DelistDate ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@is_hs", (object?)s.IsHs ?? DBNull.Value);
                    await cmd.ExecuteNonQueryAsync();
                    // Counts every row sent, whether it was inserted or updated.
                    count++;
                }
                // The commit happens only after every row has executed. An exception on any row
                // reaches the catch block, and the earlier rows of the batch are discarded with
                // it.
                await tx.CommitAsync();
                return count;
            }
            catch
            {
                // The rollback comes before the rethrow so the connection is not disposed with an
                // open transaction. The bare throw keeps the original exception and its stack
                // trace for the caller.
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Each tuple sets a row's suspend flag and one of its two dates. A SuspendType of "S"
        /// marks the row suspended and records last_suspend_date. Any other value, including null
        /// or empty, marks it resumed and records last_resume_date. The previous date of the other
        /// kind is left untouched.
        /// </summary>
        public async Task UpdateSuspendStatusAsync(IEnumerable<(string TsCode, string SuspendType, string TradeDate)> suspendData)
        {
            // The tuples are copied once so the emptiness check and the loop share one
            // enumeration. An empty input returns before a connection is opened.
            var data = suspendData.ToList();
            if (data.Count == 0) return;

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Tuples are applied in list order. If one ts_code appears twice, the last tuple
                // decides the final suspend_flag.
                foreach (var (tsCode, suspendType, tradeDate) in data)
                {
                    string sql;
                    // The comparison is ordinal and case-sensitive. Only "S" counts as a
                    // suspension, so "s", " S" or null all take the resume branch and set
                    // suspend_flag to 'N'.
                    if (suspendType == "S")
                    {
                        sql = @"UPDATE stocks SET suspend_flag = 'S', last_suspend_date = @trade_date, updated_at = NOW()
                            WHERE ts_code = @ts_code";
                    }
                    else
                    {
                        sql = @"UPDATE stocks SET suspend_flag = 'N', last_resume_date = @trade_date, updated_at = NOW()
                            WHERE ts_code = @ts_code";
                    }
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@ts_code", tsCode);
                    // The trade date is stored as the given text, with no parsing or format check.
                    // It lands in a VARCHAR(10) column, so a longer string makes PostgreSQL reject
                    // the statement and rolls back the whole batch.
                    cmd.Parameters.AddWithValue("@trade_date", tradeDate);
                    // An unknown ts_code matches no row and changes nothing, with no error. This
                    // method never creates the stocks table, so it fails if SaveStocksAsync has
                    // not run first.
                    await cmd.ExecuteNonQueryAsync();
                }
                // One commit covers all tuples. With three tuples where the second fails, the
                // first tuple's update is rolled back too.
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns only rows whose suspend_flag is exactly 'S', the value UpdateSuspendStatusAsync
        /// writes. The result is ordered by ts_code and uses the same column-to-field mapping as
        /// GetAllStocksAsync. Like that method, it does not create the stocks table.
        /// </summary>
        public async Task<List<StockInfo>> GetSuspendedStocksAsync()
        {
            var result = new List<StockInfo>();
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            var sql = @"SELECT ts_code, symbol, name, area, industry, market, exchange,
                           list_status, list_date, delist_date, is_hs,
                           suspend_flag, last_suspend_date, last_resume_date
                    FROM stocks WHERE suspend_flag = 'S' ORDER BY ts_code";
            await using var cmd = new NpgsqlCommand(sql, conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(new StockInfo
                {
                    TsCode = reader.GetString(0),
                    Symbol = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Name = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Area = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    Industry = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    Market = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    Exchange = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    ListStatus = reader.IsDBNull(7) ? "L" : reader.GetString(7),
                    ListDate = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    DelistDate = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    IsHs = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    SuspendFlag = reader.IsDBNull(11) ? "N" : reader.GetString(11),
                    LastSuspendDate = reader.IsDBNull(12) ? "" : reader.GetString(12),
                    LastResumeDate = reader.IsDBNull(13) ? "" : reader.GetString(13),
                });
            }
            return result;
        }

        /// <summary>
        /// Called only from SaveStocksAsync. The UNIQUE(ts_code) constraint here is what the ON
        /// CONFLICT upsert relies on. Changing the key would break that clause.
        /// </summary>
        private static async Task EnsureTableAsync(NpgsqlConnection conn)
        {
            // The date columns are VARCHAR(10) text, not DATE, so any ordering on them compares
            // strings. The suspend_flag default 'N' is what makes a freshly inserted listing read
            // back as not suspended.
            var sql = @"CREATE TABLE IF NOT EXISTS stocks (
            id SERIAL PRIMARY KEY,
            ts_code VARCHAR(20) NOT NULL,
            symbol VARCHAR(20) NOT NULL,
            name VARCHAR(100),
            area VARCHAR(50),
            industry VARCHAR(100),
            market VARCHAR(20),
            exchange VARCHAR(10),
            list_status VARCHAR(4) DEFAULT 'L',
            list_date VARCHAR(10),
            delist_date VARCHAR(10),
            is_hs VARCHAR(4),
            suspend_flag VARCHAR(4) DEFAULT 'N',
            last_suspend_date VARCHAR(10),
            last_resume_date VARCHAR(10),
            created_at TIMESTAMP DEFAULT NOW(),
            updated_at TIMESTAMP DEFAULT NOW(),
            UNIQUE(ts_code)
        )";
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }

        // ── Stock daily OHLCV (stock_daily table) ─────────────────────────

        public async Task<int> SaveStockDailyAsync(List<StockDailyRecord> records)
        {
            // An empty list returns 0 before any connection is opened, so the table is not created
            // by an empty call.
            if (records.Count == 0) return 0;
            // The whole batch shares one connection and one transaction. With 500 records that
            // means 500 separate INSERT round trips, committed together at the end.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Creating the table here provides UNIQUE(ts_code, trade_date), which the ON
                // CONFLICT target needs. Without it the insert would be rejected.
                await EnsureStockDailyTableAsync(conn);
                int count = 0;
                foreach (var r in records)
                {
                    // DO NOTHING means a record whose (ts_code, trade_date) is already stored
                    // leaves the stored bar unchanged. A corrected value sent again for the same
                    // day is silently ignored, and no error is raised.
                    var sql = @"INSERT INTO stock_daily 
                    (ts_code, trade_date, open, high, low, close, pre_close, change, pct_chg, vol, amount,
                     vwap, turnover_rate, turnover_rate_f, total_mv, circ_mv, pe_ttm, pb, dividend_yield, volume_ratio)
                    VALUES (@ts_code, @trade_date, @open, @high, @low, @close, @pre_close, @change, @pct_chg, @vol, @amount,
                     @vwap, @turnover_rate, @turnover_rate_f, @total_mv, @circ_mv, @pe_ttm, @pb, @dividend_yield, @volume_ratio)
                    ON CONFLICT (ts_code, trade_date) DO NOTHING";
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@ts_code", r.TsCode);
                    cmd.Parameters.AddWithValue("@trade_date", r.TradeDate);
                    // open, high, low, close, pre_close and change are DECIMAL(18,2) in the
                    // schema. Values with more than two decimal places are rounded by PostgreSQL
                    // on insert, so 10.126 is stored as 10.13.
                    cmd.Parameters.AddWithValue("@open", r.Open);
                    cmd.Parameters.AddWithValue("@high", r.High);
                    cmd.Parameters.AddWithValue("@low", r.Low);
                    cmd.Parameters.AddWithValue("@close", r.Close);
                    cmd.Parameters.AddWithValue("@pre_close", r.PreClose);
                    cmd.Parameters.AddWithValue("@change", r.Change);
                    cmd.Parameters.AddWithValue("@pct_chg", r.PctChg);
                    cmd.Parameters.AddWithValue("@vol", r.Vol);
                    cmd.Parameters.AddWithValue("@amount", r.Amount);
                    // The optional valuation figures are stored as SQL NULL when absent, and
                    // MapStockDaily turns NULL back into null, so a missing value never becomes 0.
                    cmd.Parameters.AddWithValue("@vwap", r.Vwap ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@turnover_rate", r.TurnoverRate ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@turnover_rate_f", r.TurnoverRateF ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@total_mv", r.TotalMv ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@circ_mv", r.CircMv ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@pe_ttm", r.PeTtm ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@pb", r.Pb ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@dividend_yield", r.DividendYield ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@volume_ratio", r.VolumeRatio ?? (object)DBNull.Value);
                    await cmd.ExecuteNonQueryAsync();
                    // Counts rows attempted, including those skipped by DO NOTHING. The returned
                    // number can be higher than the number of new rows.
                    count++;
                }
                // Committing once at the end keeps the batch atomic. If record 400 of 500 fails,
                // none of the first 399 remain stored.
                await tx.CommitAsync();
                return count;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Maps each ts_code to its latest stored trade date.
        /// </summary>
        public async Task<Dictionary<string, string>> GetStockDailyLatestDatesAsync()
        {
            var result = new Dictionary<string, string>();
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // Creating the table first means an empty database yields an empty dictionary instead
            // of a query error.
            await EnsureStockDailyTableAsync(conn);
            // MAX on trade_date compares strings, since the column is VARCHAR(10). This gives the
            // latest date only while every stored date uses one fixed-width,
            // most-significant-first format.
            var sql = @"SELECT ts_code, MAX(trade_date) AS latest_date
                    FROM stock_daily
                    GROUP BY ts_code";
            await using var cmd = new NpgsqlCommand(sql, conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // One entry per ts_code, because of the GROUP BY. A code with no rows in
                // stock_daily has no key here, so callers must handle a missing key.
                result[reader.GetString(0)] = reader.GetString(1);
            }
            return result;
        }

        /// <summary>
        /// Returns up to days bars for one code, oldest first. days = 0 gives an empty list, and a
        /// negative value makes PostgreSQL reject the LIMIT and throw.
        /// </summary>
        public async Task<List<StockDailyRecord>> GetStockDailyAsync(string tsCode, int days = 60)
        {
            var result = new List<StockDailyRecord>();
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureStockDailyTableAsync(conn);
            // The column order here is the one MapStockDaily reads by index. vwap through
            // volume_ratio are positions 11 to 19.
            var sql = @"SELECT ts_code, trade_date, open, high, low, close, pre_close, change, pct_chg, vol, amount,
                           vwap, turnover_rate, turnover_rate_f, total_mv, circ_mv, pe_ttm, pb, dividend_yield, volume_ratio
                    FROM stock_daily
                    WHERE ts_code = @ts_code
                    ORDER BY trade_date DESC
                    LIMIT @limit";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ts_code", tsCode);
            // The limit is sent as a parameter, so one SQL text serves every window size.
            cmd.Parameters.AddWithValue("@limit", days);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Each row goes through the shared mapper. A NULL in open, high, low, close,
                // pre_close, change, pct_chg, vol or amount would make GetDecimal throw, because
                // those fields are read without a null check.
                result.Add(MapStockDaily(reader));
            }
            // Rows were read newest first so LIMIT keeps the latest days; reversing returns them
            // oldest to newest. With days = 60 and 300 stored rows, the 60 most recent come back
            // in ascending date order.
            result.Reverse();
            return result;
        }

        // -- stock_index_daily (index OHLCV) -----------------------------------

        public async Task<int> SaveStockIndexDailyAsync(List<StockIndexRecord> records)
        {
            // An empty list returns 0 before any connection is opened, so the index table is not
            // created by an empty call.
            if (records.Count == 0) return 0;
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // The table creation runs inside the transaction. On a first save that later
                // fails, the rollback removes the new table as well as the rows.
                await EnsureStockIndexDailyTableAsync(conn);
                int count = 0;
                foreach (var r in records)
                {
                    // An existing (ts_code, trade_date) row is left unchanged, so sending the same
                    // day again neither updates it nor raises an error.
                    var sql = @"INSERT INTO stock_index_daily 
                    (ts_code, trade_date, open, high, low, close, pre_close, change, pct_chg, vol, amount)
                    VALUES (@ts_code, @trade_date, @open, @high, @low, @close, @pre_close, @change, @pct_chg, @vol, @amount)
                    ON CONFLICT (ts_code, trade_date) DO NOTHING";
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@ts_code", r.TsCode);
                    cmd.Parameters.AddWithValue("@trade_date", r.TradeDate);
                    cmd.Parameters.AddWithValue("@open", r.Open);
                    cmd.Parameters.AddWithValue("@high", r.High);
                    cmd.Parameters.AddWithValue("@low", r.Low);
                    cmd.Parameters.AddWithValue("@close", r.Close);
                    cmd.Parameters.AddWithValue("@pre_close", r.PreClose);
                    cmd.Parameters.AddWithValue("@change", r.Change);
                    cmd.Parameters.AddWithValue("@pct_chg", r.PctChg);
                    cmd.Parameters.AddWithValue("@vol", r.Vol);
                    cmd.Parameters.AddWithValue("@amount", r.Amount);
                    await cmd.ExecuteNonQueryAsync();
                    // Counts rows attempted, including duplicates skipped by DO NOTHING.
                    count++;
                }
                await tx.CommitAsync();
                return count;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns up to days index bars for one code, oldest first. It creates the table if
        /// needed, so an unknown code or an empty database yields an empty list.
        /// </summary>
        public async Task<List<StockIndexRecord>> GetStockIndexDailyAsync(string tsCode, int days = 60)
        {
            var result = new List<StockIndexRecord>();
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureStockIndexDailyTableAsync(conn);
            var sql = @"SELECT ts_code, trade_date, open, high, low, close, pre_close, change, pct_chg, vol, amount
                    FROM stock_index_daily
                    WHERE ts_code = @ts_code
                    ORDER BY trade_date DESC
                    LIMIT @limit";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ts_code", tsCode);
            cmd.Parameters.AddWithValue("@limit", days);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The mapping is written inline here, not through MapStockDaily, because this
                // table has only the first eleven columns. The indexes follow the SELECT list
                // above.
                result.Add(new StockIndexRecord
                {
                    TsCode = reader.GetString(0),
                    TradeDate = reader.GetString(1),
                    Open = reader.GetDecimal(2),
                    High = reader.GetDecimal(3),
                    Low = reader.GetDecimal(4),
                    Close = reader.GetDecimal(5),
                    PreClose = reader.GetDecimal(6),
                    Change = reader.GetDecimal(7),
                    PctChg = reader.GetDecimal(8),
                    Vol = reader.GetDecimal(9),
                    Amount = reader.GetDecimal(10),
                });
            }
            // Same as the daily stock read: the query picks the newest rows, and this puts them
            // back into ascending date order for callers.
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Returns the single newest bar for one index code, picked by the text ordering of
        /// trade_date.
        /// </summary>
        public async Task<StockIndexRecord?> GetLatestIndexAsync(string tsCode)
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // Ensuring the table first turns an empty database into a null result rather than a
            // query error.
            await EnsureStockIndexDailyTableAsync(conn);
            var sql = @"SELECT ts_code, trade_date, open, high, low, close, pre_close, change, pct_chg, vol, amount
                    FROM stock_index_daily
                    WHERE ts_code = @ts_code
                    ORDER BY trade_date DESC
                    LIMIT 1";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ts_code", tsCode);
            await using var reader = await cmd.ExecuteReaderAsync();
            // Returns only the row with the highest trade_date for the code, or null if the code
            // has no rows.
            if (await reader.ReadAsync())
            {
                return new StockIndexRecord
                {
                    TsCode = reader.GetString(0),
                    TradeDate = reader.GetString(1),
                    Open = reader.GetDecimal(2),
                    High = reader.GetDecimal(3),
                    Low = reader.GetDecimal(4),
                    Close = reader.GetDecimal(5),
                    PreClose = reader.GetDecimal(6),
                    Change = reader.GetDecimal(7),
                    PctChg = reader.GetDecimal(8),
                    Vol = reader.GetDecimal(9),
                    Amount = reader.GetDecimal(10),
                };
            }
            return null;
        }

        // -- stock_financial ----------------------------------------------------

        public async Task<int> SaveFinancialAsync(List<StockFinancial> records)
        {
            // An empty list returns 0 without opening a connection or touching the table cache.
            if (records.Count == 0) return 0;
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // Outside the transaction: concurrent saves must see the table once it is created.
            await EnsureStockFinancialTableAsync(conn);
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                int count = 0;
                foreach (var r in records)
                {
                    // Rows are keyed by (ts_code, end_date). A record for an already stored period
                    // is skipped, so revised figures for the same end_date do not replace the
                    // first ones saved.
                    var sql = @"INSERT INTO stock_financial 
                    (ts_code, end_date, ann_date, eps, bps, roe, gross_margin, net_profit_margin,
                     revenue_yoy, profit_yoy, debt_to_assets,
                     eps_diluted, roa, ebit_margin, ebitda_margin, asset_turnover,
                     inventory_turnover, current_ratio, quick_ratio, cash_ratio,
                     ocf_to_revenue, debt_to_equity, cf_ratio)
                    VALUES (@ts_code, @end_date, @ann_date, @eps, @bps, @roe, @gross_margin, @net_profit_margin,
                     @revenue_yoy, @profit_yoy, @debt_to_assets,
                     @eps_diluted, @roa, @ebit_margin, @ebitda_margin, @asset_turnover,
                     @inventory_turnover, @current_ratio, @quick_ratio, @cash_ratio,
                     @ocf_to_revenue, @debt_to_equity, @cf_ratio)
                    ON CONFLICT (ts_code, end_date) DO NOTHING";
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@ts_code", r.TsCode);
                    cmd.Parameters.AddWithValue("@end_date", r.EndDate);
                    // A null AnnDate is stored as NULL. On read it comes back as an empty string,
                    // not null.
                    cmd.Parameters.AddWithValue("@ann_date", (object?)r.AnnDate ?? DBNull.Value);
                    // Each nullable ratio becomes SQL NULL when absent, and MapStockFinancial maps
                    // it back to null. A missing figure therefore round-trips as null, never as 0.
                    cmd.Parameters.AddWithValue("@eps", r.Eps ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@bps", r.Bps ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@roe", r.Roe ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@gross_margin", r.GrossMargin ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@net_profit_margin", r.NetProfitMargin ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@revenue_yoy", r.RevenueYoy ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@profit_yoy", r.ProfitYoy ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@debt_to_assets", r.DebtToAssets ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@eps_diluted", r.EpsDiluted ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@roa", r.Roa ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@ebit_margin", r.EbitMargin ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@ebitda_margin", r.EbitdaMargin ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@asset_turnover", r.AssetTurnover ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@inventory_turnover", r.InventoryTurnover ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@current_ratio", r.CurrentRatio ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@quick_ratio", r.QuickRatio ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@cash_ratio", r.CashRatio ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@ocf_to_revenue", r.OcfToRevenue ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@debt_to_equity", r.DebtToEquity ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@cf_ratio", r.CfRatio ?? (object)DBNull.Value);
                    await cmd.ExecuteNonQueryAsync();
                    // Counts rows attempted, not rows inserted.
                    count++;
                }
                // All rows of the batch commit together. Any failure rolls back the inserts but
                // not the table, which was created before the transaction began.
                await tx.CommitAsync();
                return count;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns up to count reporting periods for one code. count = 0 gives an empty list, and a
        /// negative count is rejected by PostgreSQL.
        /// </summary>
        public async Task<List<StockFinancial>> GetFinancialAsync(string tsCode, int count = 4)
        {
            var result = new List<StockFinancial>();
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // This goes through the cached check, so after the first successful creation for this
            // connection string it costs only a dictionary lookup.
            await EnsureStockFinancialTableAsync(conn);
            var sql = @"SELECT ts_code, end_date, ann_date, eps, bps, roe, gross_margin, net_profit_margin,
                           revenue_yoy, profit_yoy, debt_to_assets,
                           eps_diluted, roa, ebit_margin, ebitda_margin, asset_turnover,
                           inventory_turnover, current_ratio, quick_ratio, cash_ratio,
                           ocf_to_revenue, debt_to_equity, cf_ratio
                    FROM stock_financial
                    WHERE ts_code = @ts_code
                    ORDER BY end_date DESC
                    LIMIT @limit";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ts_code", tsCode);
            // end_date is text, so DESC ordering is a string comparison, and the newest period
            // comes first only while every end_date uses one fixed-width format.
            cmd.Parameters.AddWithValue("@limit", count);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(MapStockFinancial(reader));
            }
            // Unlike the daily reads, this list is not reversed, so the most recent reporting
            // period comes first. With count = 4 that is the latest four periods, newest at index
            // 0.
            return result;
        }

        // -- Table creation helpers --------------------------------------------
        private static async Task EnsureStockDailyTableAsync(NpgsqlConnection conn)
        {
            // Dates are stored as VARCHAR(10), and the latest-date and ordering queries compare
            // them as text. Every writer must use one fixed-width date format.
            var sql = @"CREATE TABLE IF NOT EXISTS stock_daily (
            id SERIAL PRIMARY KEY,
            ts_code VARCHAR(20) NOT NULL,
            trade_date VARCHAR(10) NOT NULL,
            open DECIMAL(18,2) DEFAULT 0,
            high DECIMAL(18,2) DEFAULT 0,
            low DECIMAL(18,2) DEFAULT 0,
            close DECIMAL(18,2) DEFAULT 0,
            pre_close DECIMAL(18,2) DEFAULT 0,
            change DECIMAL(18,2) DEFAULT 0,
            pct_chg DECIMAL(18,4) DEFAULT 0,
            vol DECIMAL(20,2) DEFAULT 0,
            amount DECIMAL(24,4) DEFAULT 0,
            vwap DECIMAL(18,4),
            turnover_rate DECIMAL(18,4),
            turnover_rate_f DECIMAL(18,4),
            total_mv DECIMAL(24,2),
            circ_mv DECIMAL(24,2),
            pe_ttm DECIMAL(18,4),
            pb DECIMAL(18,4),
            dividend_yield DECIMAL(18,4),
            volume_ratio DECIMAL(18,4),
            created_at TIMESTAMP DEFAULT NOW(),
            UNIQUE(ts_code, trade_date)
        )";
            // A missing table is created and an existing one is left unchanged. This runs inside
            // the caller's transaction on saves and outside any explicit transaction on reads.
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Creates the index bar table with the same price and volume precisions as stock_daily,
        /// minus the valuation columns. UNIQUE(ts_code, trade_date) is the conflict target the
        /// index save relies on.
        /// </summary>
        private static async Task EnsureStockIndexDailyTableAsync(NpgsqlConnection conn)
        {
            var sql = @"CREATE TABLE IF NOT EXISTS stock_index_daily (
            id SERIAL PRIMARY KEY,
            ts_code VARCHAR(20) NOT NULL,
            trade_date VARCHAR(10) NOT NULL,
            open DECIMAL(18,2) DEFAULT 0,
            high DECIMAL(18,2) DEFAULT 0,
            low DECIMAL(18,2) DEFAULT 0,
            close DECIMAL(18,2) DEFAULT 0,
            pre_close DECIMAL(18,2) DEFAULT 0,
            change DECIMAL(18,2) DEFAULT 0,
            pct_chg DECIMAL(18,4) DEFAULT 0,
            vol DECIMAL(20,2) DEFAULT 0,
            amount DECIMAL(24,4) DEFAULT 0,
            created_at TIMESTAMP DEFAULT NOW(),
            UNIQUE(ts_code, trade_date)
        )";
            // This runs on every index save and read, with no caching, unlike the financial table
            // check below.
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The databases (by connection string) whose stock_financial table is set up. The
        /// financial collection saves several stocks at once, and concurrent CREATE TABLE IF NOT
        /// EXISTS collide on a new database, so the table is created once, under the semaphore.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _financialTableReady = new();
        /// <summary>
        /// A single process-wide lock, shared by all databases. Callers wait on it only while a
        /// connection string is not yet marked ready, so it is taken at most during the first
        /// creation per database.
        /// </summary>
        private static readonly SemaphoreSlim _financialTableLock = new(1, 1);

        /// <summary>
        /// Creates stock_financial at most once per connection string in this process, using a
        /// check outside the lock and a second check inside it.
        /// </summary>
        private static async Task EnsureStockFinancialTableAsync(NpgsqlConnection conn)
        {
            // This check skips the lock once the table is known to exist. Once a connection string
            // is recorded, the CREATE is never run again for the life of the process, even if the
            // table is later dropped.
            if (_financialTableReady.ContainsKey(conn.ConnectionString)) return;
            var sql = @"CREATE TABLE IF NOT EXISTS stock_financial (
            id SERIAL PRIMARY KEY,
            ts_code VARCHAR(20) NOT NULL,
            end_date VARCHAR(10) NOT NULL,
            ann_date VARCHAR(10),
            eps DECIMAL(18,4),
            bps DECIMAL(18,4),
            roe DECIMAL(18,4),
            gross_margin DECIMAL(18,4),
            net_profit_margin DECIMAL(18,4),
            revenue_yoy DECIMAL(18,4),
            profit_yoy DECIMAL(18,4),
            debt_to_assets DECIMAL(18,4),
            eps_diluted DECIMAL(18,4),
            roa DECIMAL(18,4),
            ebit_margin DECIMAL(18,4),
            ebitda_margin DECIMAL(18,4),
            asset_turnover DECIMAL(18,4),
            inventory_turnover DECIMAL(18,4),
            current_ratio DECIMAL(18,4),
            quick_ratio DECIMAL(18,4),
            cash_ratio DECIMAL(18,4),
            ocf_to_revenue DECIMAL(18,4),
            debt_to_equity DECIMAL(18,4),
            cf_ratio DECIMAL(18,4),
            created_at TIMESTAMP DEFAULT NOW(),
            UNIQUE(ts_code, end_date)
        )";
            await _financialTableLock.WaitAsync();
            try
            {
                // A second caller that waited on the lock while the first created the table finds
                // the key here and returns without issuing another CREATE.
                if (_financialTableReady.ContainsKey(conn.ConnectionString)) return;
                await using var cmd = new NpgsqlCommand(sql, conn);
                await cmd.ExecuteNonQueryAsync();
                // The key is recorded only after the CREATE succeeds. If the statement throws,
                // nothing is recorded, the finally block still releases the lock, and the next
                // call retries.
                _financialTableReady[conn.ConnectionString] = true;
            }
            finally { _financialTableLock.Release(); }
        }

        // -- Mapping helpers ----------------------------------------------------
        private static StockDailyRecord MapStockDaily(NpgsqlDataReader reader)
        {
            // The indexes match the SELECT list in GetStockDailyAsync. The first eleven fields are
            // read as non-null decimals, and positions 11 to 19 keep NULL as null.
            return new StockDailyRecord
            {
                TsCode = reader.GetString(0),
                TradeDate = reader.GetString(1),
                Open = reader.GetDecimal(2),
                High = reader.GetDecimal(3),
                Low = reader.GetDecimal(4),
                Close = reader.GetDecimal(5),
                PreClose = reader.GetDecimal(6),
                Change = reader.GetDecimal(7),
                PctChg = reader.GetDecimal(8),
                Vol = reader.GetDecimal(9),
                Amount = reader.GetDecimal(10),
                Vwap = reader.IsDBNull(11) ? null : reader.GetDecimal(11),
                TurnoverRate = reader.IsDBNull(12) ? null : reader.GetDecimal(12),
                TurnoverRateF = reader.IsDBNull(13) ? null : reader.GetDecimal(13),
                TotalMv = reader.IsDBNull(14) ? null : reader.GetDecimal(14),
                CircMv = reader.IsDBNull(15) ? null : reader.GetDecimal(15),
                PeTtm = reader.IsDBNull(16) ? null : reader.GetDecimal(16),
                Pb = reader.IsDBNull(17) ? null : reader.GetDecimal(17),
                DividendYield = reader.IsDBNull(18) ? null : reader.GetDecimal(18),
                VolumeRatio = reader.IsDBNull(19) ? null : reader.GetDecimal(19),
            };
        }

        /// <summary>
        /// Column indexes follow the SELECT list in GetFinancialAsync. All ratio fields keep NULL
        /// as null rather than 0, so a missing figure stays distinct from a zero value.
        /// </summary>
        private static StockFinancial MapStockFinancial(NpgsqlDataReader reader)
        {
            // ts_code and end_date are read without a null check because the schema declares both
            // NOT NULL. ann_date is nullable and maps NULL to an empty string.
            return new StockFinancial
            {
                TsCode = reader.GetString(0),
                EndDate = reader.GetString(1),
                AnnDate = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Eps = reader.IsDBNull(3) ? null : reader.GetDecimal(3),
                Bps = reader.IsDBNull(4) ? null : reader.GetDecimal(4),
                Roe = reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                GrossMargin = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                NetProfitMargin = reader.IsDBNull(7) ? null : reader.GetDecimal(7),
                RevenueYoy = reader.IsDBNull(8) ? null : reader.GetDecimal(8),
                ProfitYoy = reader.IsDBNull(9) ? null : reader.GetDecimal(9),
                DebtToAssets = reader.IsDBNull(10) ? null : reader.GetDecimal(10),
                EpsDiluted = reader.IsDBNull(11) ? null : reader.GetDecimal(11),
                Roa = reader.IsDBNull(12) ? null : reader.GetDecimal(12),
                EbitMargin = reader.IsDBNull(13) ? null : reader.GetDecimal(13),
                EbitdaMargin = reader.IsDBNull(14) ? null : reader.GetDecimal(14),
                AssetTurnover = reader.IsDBNull(15) ? null : reader.GetDecimal(15),
                InventoryTurnover = reader.IsDBNull(16) ? null : reader.GetDecimal(16),
                CurrentRatio = reader.IsDBNull(17) ? null : reader.GetDecimal(17),
                QuickRatio = reader.IsDBNull(18) ? null : reader.GetDecimal(18),
                CashRatio = reader.IsDBNull(19) ? null : reader.GetDecimal(19),
                OcfToRevenue = reader.IsDBNull(20) ? null : reader.GetDecimal(20),
                DebtToEquity = reader.IsDBNull(21) ? null : reader.GetDecimal(21),
                CfRatio = reader.IsDBNull(22) ? null : reader.GetDecimal(22),
            };
        }
    }
}

/*
 * Stores trading positions in a PostgreSQL table and keeps their prices current. A position is
 * inserted on open, listed as open or recently closed, closed once with its net P&L written, and
 * deleted only after it is closed. Each public database method opens and disposes its own
 * connection from the connection factory, and the open and list paths first run a
 * once-per-database schema step. Prices come first from the realtime price cache and then from the
 * quote tables, trying symbol variants built by GenerateCandidateSymbols. RefreshPricesAsync then
 * repairs multipliers, computes P&L, evaluates take-profit and stop-loss rules, and writes prices
 * and corrected symbols back.
 */
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Core.Services;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data
{
    /// <summary>
    /// Implements ITradingPositionService over one trading_positions table. Instances hold no
    /// position data between calls, only the injected services, while the schema-initialization set
    /// and its lock are static and shared by every instance.
    /// </summary>
    public class TradingPositionService : ITradingPositionService
    {
        /// <summary>
        /// Static, so every instance logs under the same category.
        /// </summary>
        private static readonly ILogger _logger = LogManager.CreateLogger("TradingPosition");
        private readonly string _connectionString;
        /// <summary>
        /// Source of contract multipliers and margin rates, used when opening a position and when
        /// RefreshPricesAsync repairs multipliers of 1 or less.
        /// </summary>
        private readonly Futures.Core.Data.IProductParamService _productParamService;
        private readonly Futures.Core.Services.IConfigService _configService;
        /// <summary>
        /// Creates a new connection per call; every method here disposes it with await using before
        /// returning.
        /// </summary>
        private readonly IDbConnectionFactory _db;
        /// <summary>
        /// Realtime last-price source consulted before any database query in GetLatestPriceAsync
        /// and RefreshPricesAsync.
        /// </summary>
        private readonly IRealtimePriceCache _priceCache;

        /// <summary>
        /// 刷新价格时获取行情或连接 PostgreSQL 失败触发的事件。
        /// 不影响核心数据存储，调用方可选择订阅此事件来做用户提示。
        /// </summary>
        public event Action<string>? OnError;

        /// <summary>
        /// Async initialization of trading_positions table - ensures it exists.
        /// ⚡ 只执行一次，后续调用立即返回
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _initializedDatabases = new();
        /// <summary>
        /// One permit shared by all instances and all databases, so schema setup for two different
        /// databases also runs one at a time.
        /// </summary>
        private static readonly SemaphoreSlim _tableInitSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Double-checked: the unlocked read lets later callers skip the semaphore, and the second
        /// read inside the lock stops a caller that was waiting from running the DDL again. The
        /// set is static and keyed by database, so this runs once per database, not once per instance
        /// (the settings can switch the database while the program runs).
        /// </summary>
        private async Task EnsureTablesAsync(NpgsqlConnection conn)
        {
            // Fast path without the lock once this connection string has been set up. The key is
            // the whole connection string, so the same database reached through a differently
            // written string is set up again, which the IF NOT EXISTS clauses make a no-op.
            if (_initializedDatabases.ContainsKey(conn.ConnectionString)) return;
            // Waits asynchronously, so a caller does not block a thread while another caller runs
            // the DDL.
            await _tableInitSemaphore.WaitAsync();
            try
            {
                // Returning here still passes through finally, which releases the permit taken
                // above.
                if (_initializedDatabases.ContainsKey(conn.ConnectionString)) return;
                _initializedDatabases[conn.ConnectionString] = true; // 乐观标记

                // Base schema. A table that already exists is left as it is, so any column added
                // after it was first created has to come from the ALTER list below.
                var createSql = @"
                CREATE TABLE IF NOT EXISTS trading_positions (
                id SERIAL PRIMARY KEY,
                product_id VARCHAR(20) NOT NULL,
                product_name VARCHAR(100),
                symbol VARCHAR(50) NOT NULL,
                strategy_id INT NOT NULL,
                strategy_name VARCHAR(100) NOT NULL,
                direction VARCHAR(10) NOT NULL,
                entry_price DECIMAL(20,4),
                current_price DECIMAL(20,4),
                volume INT DEFAULT 1,
                entry_description TEXT,
                strike_leg1 VARCHAR(50),
                strike_leg2 VARCHAR(50),
                strike_leg3 VARCHAR(50),
                strike_leg4 VARCHAR(50),
                leg1_symbol VARCHAR(50),
                leg2_symbol VARCHAR(50),
                leg3_symbol VARCHAR(50),
                leg4_symbol VARCHAR(50),
                monetized_greek VARCHAR(100),
                exit_condition TEXT,
                take_profit_rule TEXT,
                stop_loss_rule TEXT,
                status VARCHAR(20) DEFAULT 'open',
                entry_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                close_time TIMESTAMP,
                close_reason VARCHAR(50),
                multiplier DECIMAL(10,2) DEFAULT 1,
                capital_direction VARCHAR(10) DEFAULT 'BUY',
                underlying_price DECIMAL(20,4) DEFAULT 0,
                margin_rate DECIMAL(5,4) DEFAULT 0.12,
                update_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )";

                // Runs on the caller's connection, which must already be open.
                await using var cmd = new NpgsqlCommand(createSql, conn);
                await cmd.ExecuteNonQueryAsync();

                // Columns such as close_price, the tp_ and sl_ rule fields and the three fee
                // columns appear only here, so a freshly created table also gets them through
                // these statements. ADD COLUMN IF NOT EXISTS makes each one a no-op when the
                // column is already present.
                var alters = new[] {
                "ADD COLUMN IF NOT EXISTS leg1_symbol VARCHAR(50)",
                "ADD COLUMN IF NOT EXISTS leg2_symbol VARCHAR(50)",
                "ADD COLUMN IF NOT EXISTS leg3_symbol VARCHAR(50)",
                "ADD COLUMN IF NOT EXISTS leg4_symbol VARCHAR(50)",
                "ADD COLUMN IF NOT EXISTS multiplier DECIMAL(10,2) DEFAULT 1",
                "ADD COLUMN IF NOT EXISTS close_price DECIMAL(20,4)",
                "ADD COLUMN IF NOT EXISTS capital_direction VARCHAR(10) DEFAULT 'BUY'",
                "ADD COLUMN IF NOT EXISTS underlying_price DECIMAL(20,4) DEFAULT 0",
                "ADD COLUMN IF NOT EXISTS margin_rate DECIMAL(5,4) DEFAULT 0.12",
                "ADD COLUMN IF NOT EXISTS tp_condition VARCHAR(30) DEFAULT 'none'",
                "ADD COLUMN IF NOT EXISTS tp_operator VARCHAR(10) DEFAULT 'gte'",
                "ADD COLUMN IF NOT EXISTS tp_threshold DECIMAL(20,4)",
                "ADD COLUMN IF NOT EXISTS tp_trailing_activation DECIMAL(10,2)",
                "ADD COLUMN IF NOT EXISTS tp_trailing_distance DECIMAL(10,2)",
                "ADD COLUMN IF NOT EXISTS sl_condition VARCHAR(30) DEFAULT 'none'",
                "ADD COLUMN IF NOT EXISTS sl_operator VARCHAR(10) DEFAULT 'gte'",
                "ADD COLUMN IF NOT EXISTS sl_threshold DECIMAL(20,4)",
                "ADD COLUMN IF NOT EXISTS sl_trailing_activation DECIMAL(10,2)",
                "ADD COLUMN IF NOT EXISTS sl_trailing_distance DECIMAL(10,2)",
                // 交易费用
                "ADD COLUMN IF NOT EXISTS open_fee DECIMAL(20,2) DEFAULT 0",
                "ADD COLUMN IF NOT EXISTS close_fee DECIMAL(20,2) DEFAULT 0",
                "ADD COLUMN IF NOT EXISTS net_pnl DECIMAL(20,2) DEFAULT 0"
            };
                // Each statement has its own try block, so a failing ALTER is swallowed and the
                // remaining ones still run.
                foreach (var alter in alters)
                {
                    try
                    {
                        await using var altcmd = new NpgsqlCommand($"ALTER TABLE trading_positions {alter}", conn);
                        await altcmd.ExecuteNonQueryAsync();
                    }
                    catch { }
                }
            }
            finally
            {
                // Released on every path, including the early return and any exception from CREATE
                // TABLE, so a failure does not leave later callers waiting.
                _tableInitSemaphore.Release();
            }
        }

        /// <summary>
        /// Stores the injected services and loads the configuration once.
        /// </summary>
        public TradingPositionService(
            Futures.Core.Data.IProductParamService productParamService,
            Futures.Core.Services.IConfigService configService,
            IDbConnectionFactory db,
            IRealtimePriceCache priceCache)
        {
            _productParamService = productParamService;
            _configService = configService;
            _db = db;
            _priceCache = priceCache;
            // Configuration is read only here, so later changes to the settings do not change
            // _connectionString for this instance.
            var cfg = configService.Load();
            _connectionString = cfg.GetPgConnectionString();
        }

        /// <summary>
        /// 交易所无关的合约符号候选生成器。
        /// 输入：华为云 IDB 格式 "ProductCode.LocalPart"，如 "LC.LC2606"
        /// 输出：所有可能的交易所前缀变体（含各交易所正式名称）
        /// </summary>
        public static List<string> GenerateCandidateSymbols(string sym)
        {
            var candidates = new List<string>();

            // Uses LastIndexOf, so for a symbol with several dots everything before the last dot
            // becomes the product code. With no dot, or a dot at the very end such as "FG2606.",
            // the result is an empty list. A null symbol throws here.
            int dotIdx = sym.LastIndexOf('.');
            if (dotIdx < 0 || dotIdx >= sym.Length - 1) return candidates;

            string productCode = sym.Substring(0, dotIdx);
            string localPart = sym.Substring(dotIdx + 1);

            // Swapping the two halves is always the first candidate: "FG2606.ZCE" gives
            // "ZCE.FG2606", and "LC.LC2606" gives "LC2606.LC".
            string reversed = localPart + "." + productCode;
            candidates.Add(reversed);

            // Only the part after the dot is looked up as an alias key. For "FG2606.ZCE" the key
            // matches and adds "CZCE.FG2606". Because the product code has letters followed by
            // four digits, it then also adds "CZCE.FG606".
            if (ExchangeAliases.TryGetValue(localPart, out var sdkExchange))
            {
                candidates.Add(sdkExchange + "." + productCode);

                var yearConverted = ConvertYearFormat(productCode);
                if (yearConverted != productCode)
                    candidates.Add(sdkExchange + "." + yearConverted);
            }

            // Reverse mapping: when the suffix is already the long form, the short key is offered
            // instead. So "FG2606.CZCE" yields "CZCE.FG2606" and "ZCE.FG2606". The comparison
            // ignores case, like the dictionary's comparer.
            foreach (var kvp in ExchangeAliases)
            {
                if (string.Equals(localPart, kvp.Value, StringComparison.OrdinalIgnoreCase))
                    candidates.Add(kvp.Key + "." + productCode);
            }

            // Candidates may repeat or may equal the input. The cache loop in GetLatestPriceAsync
            // and step A2 in RefreshPricesAsync skip the one equal to the original symbol.
            return candidates;
        }

        // 交易所别名表：华为云格式 ↔ SDK/频道名
        private static readonly Dictionary<string, string> ExchangeAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            { "ZCE", "CZCE" },
        };

        /// <summary>
        /// 年份格式转换：去掉年份数字中的十位（保留个位）。
        /// "FG2606" → "FG606"（郑商所 4位→3位年份），
        /// "MA2901" → "MA901"，"UR2609" → "UR609"，
        /// "TA2601" → "TA601"，"SR2701" → "SR701"。
        /// 仅在品种代码后跟恰好 4 位数字（年 2 位 + 月 2 位）时生效。
        /// </summary>
        private static string ConvertYearFormat(string localPart)
        {
            // The leading segment must be non-digits, followed by exactly four captured digits.
            // Anything after them, digits included, is kept as the tail, so "FG26061" becomes
            // "FG6061".
            var match = System.Text.RegularExpressions.Regex.Match(localPart, @"^(\D+)(\d{4})(.*)$");
            // Inputs with no leading letters or fewer than four digits, such as "ZCE" or "FG606",
            // come back unchanged. GenerateCandidateSymbols then adds no converted candidate.
            if (!match.Success) return localPart;

            string alpha = match.Groups[1].Value;
            string digits = match.Groups[2].Value;
            string rest = match.Groups[3].Value;

            // digits 形如 "YYMM"：去掉年份(digits)第一位，得 "YMM"
            string newDigits = digits.Substring(1); // "2606" → "606"
            return alpha + newDigits + rest;     // "FG" + "606" + "" = "FG606"
        }

        /// <summary>
        /// Checks only the text after the first dot, unlike the LastIndexOf splits elsewhere in
        /// this class. That text must end in digits, then C or P in either case, then optional
        /// digits. So "X.m2601C3000" matches, while "X.m2601-C-3000" and a dotless "m2601C3000" do
        /// not.
        /// </summary>
        public static bool IsOptionSymbol(string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return false;
            int dot = symbol.IndexOf('.');
            if (dot < 0) return false;
            return System.Text.RegularExpressions.Regex.IsMatch(symbol.Substring(dot + 1), @"\d+[CP]\d*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // ── 建仓（Open）─────────────────────────────────────────

        /// <summary>
        /// 建仓：从 AI 策略或手动指定插入新仓位记录
        /// </summary>
        public async Task<Models.TradingPosition> OpenPositionAsync(
            string productId,
            string productName,
            string symbol,
            string direction,
            decimal entryPrice,
            int volume,
            string strategyName,
            int strategyId,
            string entryDescription,
            Models.StrategyExecutionPlan plan,
            string capitalDirection = "BUY",
            decimal underlyingPrice = 0,
            decimal? multiplierOverride = null,
            decimal? marginRateOverride = null,
            decimal openFee = 0)
        {
            // Resolve multiplier: override → product_params → fallback
            decimal multiplierLocal = multiplierOverride
                ?? (await _productParamService.GetMultiplierAsync(productId))
                ?? (decimal)FuturesStrategyService.GetContractMultiplier(productId);

            // Exactly 1 is not logged, and 1 is also what RefreshPricesAsync treats as a bad
            // multiplier and tries to replace. The chain above stops at the first non-null value:
            // the override, then the product parameter table, then the static per-product
            // fallback.
            if (multiplierLocal != 1.0m)
                _logger.LogInformation($"Multiplier for {productId}: {multiplierLocal}");

            // Resolve marginRate: override → product_params → default
            var productParam = await _productParamService.GetByProductIdAsync(productId);
            // The product parameter row is fetched even when an override is given. With no
            // override, and no row or a null MarginRate, 0.12 is used, which matches the column
            // default.
            decimal marginRateLocal = marginRateOverride
                ?? productParam?.MarginRate
                ?? 0.12m;

            // 无论是什么策略一律插入一条记录
            await using var conn = _db.CreateConnection();
            // The connection is opened before EnsureTablesAsync, which needs an open connection to
            // run its DDL.
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);

            // entry_price and current_price both take @eprice, so a new position starts with zero
            // P&L. The database sets status and both timestamps, and RETURNING hands back the
            // generated id and entry_time.
            const string sql = @"
            INSERT INTO trading_positions
                (product_id, product_name, symbol, strategy_id, strategy_name, direction,
                 entry_price, current_price, volume, entry_description,
                 strike_leg1, strike_leg2, strike_leg3, strike_leg4,
                 leg1_symbol, leg2_symbol, leg3_symbol, leg4_symbol,
                 monetized_greek, exit_condition, take_profit_rule, stop_loss_rule,
                 multiplier, capital_direction, underlying_price, margin_rate,
                 open_fee,
                 tp_condition, tp_operator, tp_threshold,
                 tp_trailing_activation, tp_trailing_distance,
                 sl_condition, sl_operator, sl_threshold,
                 sl_trailing_activation, sl_trailing_distance,
                 status, entry_time, update_time)
            VALUES
                (@pid, @pname, @sym, @sid, @sname, @dir,
                 @eprice, @eprice, @vol, @desc,
                 @s1, @s2, @s3, @s4,
                 @l1, @l2, @l3, @l4,
                 @mgreek, @exit, @tp, @sl,
                 @mult, @capdir, @underlying, @mr,
                 @ofee,
                 @tpc, @tpo, @tpt, @tpta, @tptd,
                 @slc, @slo, @slt, @slta, @sltd,
                 'open', CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
            RETURNING id, entry_time";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@pid", productId);
            cmd.Parameters.AddWithValue("@pname", productName);
            cmd.Parameters.AddWithValue("@sym", symbol);
            cmd.Parameters.AddWithValue("@sid", strategyId);
            cmd.Parameters.AddWithValue("@sname", strategyName);
            cmd.Parameters.AddWithValue("@dir", direction);
            cmd.Parameters.AddWithValue("@eprice", entryPrice);
            cmd.Parameters.AddWithValue("@vol", volume);
            cmd.Parameters.AddWithValue("@desc", entryDescription);
            // Leg and text fields are stored as empty strings rather than NULL when the plan
            // leaves them unset. plan itself must not be null, or these lines throw.
            cmd.Parameters.AddWithValue("@s1", plan.StrikeLeg1 ?? "");
            cmd.Parameters.AddWithValue("@s2", plan.StrikeLeg2 ?? "");
            cmd.Parameters.AddWithValue("@s3", plan.StrikeLeg3 ?? "");
            cmd.Parameters.AddWithValue("@s4", plan.StrikeLeg4 ?? "");
            cmd.Parameters.AddWithValue("@l1", plan.Leg1Symbol ?? "");
            cmd.Parameters.AddWithValue("@l2", plan.Leg2Symbol ?? "");
            cmd.Parameters.AddWithValue("@l3", plan.Leg3Symbol ?? "");
            cmd.Parameters.AddWithValue("@l4", plan.Leg4Symbol ?? "");
            cmd.Parameters.AddWithValue("@mgreek", plan.MonetizedGreek ?? "");
            cmd.Parameters.AddWithValue("@exit", plan.ExitCondition ?? "");
            cmd.Parameters.AddWithValue("@tp", plan.TakeProfitRule ?? "");
            cmd.Parameters.AddWithValue("@sl", plan.StopLossRule ?? "");
            cmd.Parameters.AddWithValue("@mult", multiplierLocal);
            cmd.Parameters.AddWithValue("@capdir", capitalDirection);
            cmd.Parameters.AddWithValue("@underlying", underlyingPrice);
            cmd.Parameters.AddWithValue("@mr", marginRateLocal);
            cmd.Parameters.AddWithValue("@ofee", openFee);
            // TakeProfitSpec and StopLossSpec must be non-null. A missing condition or operator
            // falls back to 'none' or 'gte', the same values as the column defaults, while missing
            // numbers go in as SQL NULL.
            cmd.Parameters.AddWithValue("@tpc", plan.TakeProfitSpec.Condition ?? "none");
            cmd.Parameters.AddWithValue("@tpo", plan.TakeProfitSpec.Operator ?? "gte");
            cmd.Parameters.AddWithValue("@tpt", (object?)plan.TakeProfitSpec.Threshold ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tpta", (object?)plan.TakeProfitSpec.TrailingActivation ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tptd", (object?)plan.TakeProfitSpec.TrailingDistance ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@slc", plan.StopLossSpec.Condition ?? "none");
            cmd.Parameters.AddWithValue("@slo", plan.StopLossSpec.Operator ?? "gte");
            cmd.Parameters.AddWithValue("@slt", (object?)plan.StopLossSpec.Threshold ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@slta", (object?)plan.StopLossSpec.TrailingActivation ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sltd", (object?)plan.StopLossSpec.TrailingDistance ?? DBNull.Value);

            // The INSERT with RETURNING yields one row, so the single ReadAsync is expected to
            // succeed before id and entry_time are read.
            await using var reader = await cmd.ExecuteReaderAsync();
            await reader.ReadAsync();
            int id = reader.GetInt32(0);
            var entryTime = reader.GetDateTime(1);
            // The returned object is built from the arguments rather than re-read, with UpdateTime
            // set to the entry_time the database returned.
            await reader.CloseAsync();

            // Leg and text fields here keep the plan's own values, which may be null, whereas the
            // row holds empty strings; a later read through ReadPosition returns "" for them.
            var position = new Models.TradingPosition
            {
                Id = id,
                ProductId = productId,
                ProductName = productName,
                Symbol = symbol,
                StrategyId = strategyId,
                StrategyName = strategyName,
                Direction = direction,
                EntryPrice = entryPrice,
                CurrentPrice = entryPrice,
                Volume = volume,
                EntryDescription = entryDescription,
                StrikeLeg1 = plan.StrikeLeg1,
                StrikeLeg2 = plan.StrikeLeg2,
                StrikeLeg3 = plan.StrikeLeg3,
                StrikeLeg4 = plan.StrikeLeg4,
                Leg1Symbol = plan.Leg1Symbol,
                Leg2Symbol = plan.Leg2Symbol,
                Leg3Symbol = plan.Leg3Symbol,
                Leg4Symbol = plan.Leg4Symbol,
                MonetizedGreek = plan.MonetizedGreek,
                ExitCondition = plan.ExitCondition,
                TakeProfitRule = plan.TakeProfitRule,
                StopLossRule = plan.StopLossRule,
                TakeProfitSpec = plan.TakeProfitSpec,
                StopLossSpec = plan.StopLossSpec,
                Status = "open",
                EntryTime = entryTime,
                UpdateTime = entryTime,
                Multiplier = multiplierLocal,
                CapitalDirection = capitalDirection,
                UnderlyingPrice = underlyingPrice,
                MarginRate = marginRateLocal,
                OpenFee = openFee
            };

            _logger.LogInformation($"Opened position #{id}: {productName} {strategyName} @ {entryPrice}");
            return position;
        }

        // ── 查询开仓 ───────────────────────────────────────────

        public async Task<List<Models.TradingPosition>> GetOpenPositionsAsync()
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // Schema setup runs before SELECT *, so on a database where the table did not exist
            // yet the columns ReadPosition expects are created first.
            await EnsureTablesAsync(conn);

            // Newest entries first, and every open row is returned, with no limit.
            const string sql = @"SELECT * FROM trading_positions WHERE status = 'open' ORDER BY entry_time DESC";
            await using var cmd = new NpgsqlCommand(sql, conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<Models.TradingPosition>();
            while (await reader.ReadAsync())
                list.Add(ReadPosition(reader));

            return list;
        }

        /// <summary>
        /// Returns at most the 50 most recently closed positions, latest close_time first; older
        /// closed rows are not reachable through this method.
        /// </summary>
        public async Task<List<Models.TradingPosition>> GetClosedPositionsAsync()
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);

            const string sql = @"SELECT * FROM trading_positions WHERE status = 'closed' ORDER BY close_time DESC LIMIT 50";
            await using var cmd = new NpgsqlCommand(sql, conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<Models.TradingPosition>();
            while (await reader.ReadAsync())
                list.Add(ReadPosition(reader));

            return list;
        }

        // ── 平仓 ───────────────────────────────────────────

        public async Task<int> ClosePositionAsync(int positionId, string reason, decimal? closePrice = null, decimal closeFee = 0)
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // 先查出 entry_price, multiplier, volume, direction, current_price 用于计算 P&L
            const string selSql = @"
            SELECT entry_price, multiplier, volume, direction, current_price,
                   COALESCE(open_fee, 0) AS open_fee
            FROM trading_positions WHERE id = @id AND status = 'open'";
            // The snapshot matches only an open row, so closing an unknown or already closed id
            // returns 0 before any write.
            await using var snapCmd = new NpgsqlCommand(selSql, conn);
            snapCmd.Parameters.AddWithValue("@id", positionId);
            await using var snapReader = await snapCmd.ExecuteReaderAsync();

            if (!await snapReader.ReadAsync())
            {
                return 0; // position not found (already closed)
            }

            // entry_price and volume are read without null checks, so a NULL in either throws.
            // multiplier, direction, current_price and open_fee fall back to 1, "", the entry
            // price and 0.
            decimal entryPrice = snapReader.GetDecimal(snapReader.GetOrdinal("entry_price"));
            decimal multiplier = snapReader.IsDBNull(snapReader.GetOrdinal("multiplier"))
                ? 1m : snapReader.GetDecimal(snapReader.GetOrdinal("multiplier"));
            int volume = snapReader.GetInt32(snapReader.GetOrdinal("volume"));
            string direction = snapReader.IsDBNull(snapReader.GetOrdinal("direction"))
                ? "" : snapReader.GetString(snapReader.GetOrdinal("direction"));
            decimal currentPrice = snapReader.IsDBNull(snapReader.GetOrdinal("current_price"))
                ? entryPrice : snapReader.GetDecimal(snapReader.GetOrdinal("current_price"));
            decimal openFee = snapReader.IsDBNull(snapReader.GetOrdinal("open_fee"))
                ? 0m : snapReader.GetDecimal(snapReader.GetOrdinal("open_fee"));
            // The reader is closed before the UPDATE because the same connection cannot run a
            // second command while a reader is still open.
            await snapReader.CloseAsync();

            // 使用传入价格或当前价格作为平仓价
            decimal exitPrice = closePrice.HasValue && closePrice.Value > 0m
                ? closePrice.Value
                : currentPrice;

            // 计算净盈亏 = 毛盈亏（平仓价 - 开仓价）× 乘数 × 手数 − 开仓费 − 平仓费
            decimal direction多空 = (direction == "看多" || direction == "BUY") ? 1m : -1m;
            // The sign is +1 only for an exact "看多" or "BUY" and -1 for anything else, including
            // an empty direction. Example: entry 3000, exit 3100, multiplier 10, volume 2 and sign
            // +1 give a gross of 100 × 10 × 2 = 2000. With sign -1 the same numbers give -2000.
            decimal grossPnL = (exitPrice - entryPrice) * multiplier * volume * direction多空;
            // Both fees are subtracted whatever the direction. Continuing the example with an open
            // fee of 5 and a close fee of 5, the net is 1990 long or -2010 short. The gross uses
            // the passed price when it is above zero and otherwise the last stored current_price.
            decimal netPnL = grossPnL - openFee - closeFee;

            // Repeating status = 'open' means a row closed by another caller between the SELECT
            // and this UPDATE is left alone, and rows comes back 0. COALESCE keeps the stored
            // close_price only when closePrice is null. A non-positive value is still written, and
            // ReadPosition then falls back to CurrentPrice for display.
            const string sql = @"
            UPDATE trading_positions
            SET status = 'closed', close_time = CURRENT_TIMESTAMP,
                close_reason = @reason,
                close_price = COALESCE(@closePrice, close_price),
                close_fee = @cfee,
                net_pnl = @npnl,
                update_time = CURRENT_TIMESTAMP
            WHERE id = @id AND status = 'open'";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", positionId);
            cmd.Parameters.AddWithValue("@reason", reason);
            cmd.Parameters.AddWithValue("@closePrice", (object?)closePrice ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cfee", closeFee);
            cmd.Parameters.AddWithValue("@npnl", netPnL);

            // id is the primary key, so rows is 0 or 1.
            int rows = await cmd.ExecuteNonQueryAsync();
            // The rule cache is cleared and the close logged only when this call actually closed
            // the row.
            if (rows > 0)
            {
                // ⚡ 清除该仓位的规则评估缓存
                StopRuleEvaluator.ClearCache(positionId);
                _logger.LogInformation($"Closed position #{positionId}, reason: {reason}, net_pnl={netPnL:N2}");
            }
            return rows;
        }

        /// <summary>
        /// 物理删除已平仓的期权组合
        /// </summary>
        public async Task DeletePositionAsync(int positionId)
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // The status filter means an open position is never removed here. An open or unknown
            // id deletes nothing, and the zero count is only logged, not returned.
            const string sql = "DELETE FROM trading_positions WHERE id = @id AND status = 'closed'";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", positionId);

            int rows = await cmd.ExecuteNonQueryAsync();
            _logger.LogInformation($"Deleted position #{positionId}, rows affected: {rows}");
        }

        // ── 辅助 ───────────────────────────────────────────

        public async Task<decimal?> GetLatestPriceAsync(string symbol)
        {
            // 先通过统一的 IRealtimePriceCache（DataService 推送的 WS 行情）获取，
            // 与 RefreshPricesAsync 保持相同的候选 symbol 回退逻辑；
            // 仍未命中时再从 PostgreSQL 行情表兜底查询。
            var p = await _priceCache.GetLastPriceAsync(symbol);
            // A cached price counts only when it is above zero; 0 or a negative value is treated
            // as a miss.
            if (p.HasValue && p.Value > 0) return p;

            // The same variant list drives the cache lookups below and the database lookups later,
            // so both try the same spellings.
            var candidates = GenerateCandidateSymbols(symbol);
            foreach (var candidate in candidates)
            {
                // The original symbol was already asked for above, so it is skipped to avoid an
                // identical second cache request.
                if (string.Equals(candidate, symbol, StringComparison.OrdinalIgnoreCase)) continue;
                var pc = await _priceCache.GetLastPriceAsync(candidate);
                if (pc.HasValue && pc.Value > 0) return pc;
            }

            // Any database failure, from opening the connection to any query, ends the search and
            // returns null instead of throwing.
            try
            {
                await using var conn = _db.CreateConnection();
                await conn.OpenAsync();

                // Option quotes are searched before futures quotes. Each table tries the symbol
                // itself and its exact variants first, then a suffix match.
                foreach (var table in new[] { "quotes_option_realtime", "quotes_realtime" })
                {
                    // The original symbol goes first here, since the cache loop skipped it only
                    // because it had already been tried.
                    foreach (var candidate in candidates.Prepend(symbol))
                    {
                        // The table name comes only from the two-element array above, and the
                        // symbol goes in as a parameter. Only the newest row by datetime is
                        // considered.
                        await using var cmd = new NpgsqlCommand($"SELECT last_price FROM {table} WHERE symbol = @sym ORDER BY datetime DESC LIMIT 1", conn);
                        cmd.Parameters.AddWithValue("@sym", candidate);
                        var result = await cmd.ExecuteScalarAsync();
                        // A NULL, non-decimal or non-positive last_price counts as a miss, and the
                        // next candidate is tried.
                        if (result is decimal d && d > 0m) return d;
                    }

                    // The suffix search uses the text before the last dot. With no dot, or a dot
                    // at position 0, it is skipped for this table.
                    int dotIdx = symbol.LastIndexOf('.');
                    if (dotIdx <= 0) continue;

                    string productCode = symbol.Substring(0, dotIdx);
                    await using var likeCmd = new NpgsqlCommand($"SELECT last_price FROM {table} WHERE symbol LIKE @pat ORDER BY datetime DESC LIMIT 1", conn);
                    // Matches any symbol ending in the product code. "FG2606.ZCE" searches for
                    // '%FG2606', so a row stored as "CZCE.FG2606" also matches, and the newest
                    // such row wins.
                    likeCmd.Parameters.AddWithValue("@pat", "%" + productCode);
                    var likeResult = await likeCmd.ExecuteScalarAsync();
                    if (likeResult is decimal ld && ld > 0m) return ld;
                }
            }
            catch { }

            // Reached when neither the cache nor either table gave a positive price, or after a
            // swallowed database error.
            return null;
        }

        /// <summary>
        /// 批量刷新持仓的实时价格和盈亏。
        /// 按 symbol 去重后先从实时行情缓存批量获取，未命中的品种再从 PostgreSQL 行情表兜底查询；
        /// 刷新 current_price、盈亏与止盈止损触发状态，并自动修正格式不一致的 symbol。
        /// </summary>
        public async Task<List<Models.TradingPosition>> RefreshPricesAsync(
            List<Models.TradingPosition> positions)
        {
            // An empty list is returned as is, without touching the cache, the database or
            // OnError.
            if (positions.Count == 0) return positions;

            // ⚡ 1. 按 symbol 去重后批量获取当前价格
            var distinctSymbols = positions.Select(p => p.Symbol).Distinct().ToList();
            // Keys ignore case, so two symbols that differ only in case share one price, even
            // though the Distinct above, using the default comparer, lists both.
            var priceMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Maps a position's symbol to the spelling found in quotes_realtime. Step 3 rewrites
            // matching open rows to that spelling.
            var correctedSymbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // corrupted → correct

            // Step 1: 从 DataService WebSocket + 内存缓存批量获取（DataService 在后台持续接收行情推送）
            try
            {
                // One batched cache call. A failure is reported through OnError, and the database
                // lookups below then run for every symbol.
                var cached = await _priceCache.GetLastPricesAsync(distinctSymbols);
                foreach (var kvp in cached)
                {
                    // Null or non-positive cached prices are dropped, leaving those symbols to the
                    // database fallback.
                    if (kvp.Value.HasValue && kvp.Value.Value > 0)
                        priceMap[kvp.Key] = kvp.Value.Value;
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"价格缓存获取失败: {ex.Message}");
            }

            // Step 2: 缓存未命中的品种从 PostgreSQL 兜底获取
            await using var conn = _db.CreateConnection();
            // Gates everything below that needs the database: the fallback lookups, the multiplier
            // repair and all writes.
            bool connected = true;
            try
            {
                await conn.OpenAsync();
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"PostgreSQL 连接失败: {ex.Message}");
                // If the connection fails, the prices found in the cache are still applied, with
                // P&L and triggers, in memory only: no database lookup, multiplier fix or write.
                connected = false;
            }

            // 只查询 Step 1 缓存中未命中的品种，减少 PostgreSQL 压力
            var missingSymbols = connected ? distinctSymbols.Where(s => !priceMap.ContainsKey(s)).ToList() : new List<string>();
            // Each missing symbol tries four sources in order and stops at the first positive
            // price. A1 is a suffix match on the full symbol, A2 an exact match on each variant,
            // A3 a suffix match on the product code, and A4 an exact match in the option table.
            // Only A1 to A3 can record a symbol correction.
            foreach (var fullSymbol in missingSymbols)
            {
                // === A1: 行情价格主查询：优先尝试 quotes_realtime（期货）==========
                try
                {
                    // Suffix match: a stored row whose symbol ends with the full position symbol
                    // counts. When its spelling differs, ignoring case, the pair is queued for
                    // repair.
                    const string sql = @"SELECT symbol, last_price FROM quotes_realtime WHERE symbol LIKE @pat ORDER BY datetime DESC LIMIT 1";
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@pat", "%" + fullSymbol);
                    await using var reader = await cmd.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                    {
                        string foundSymbol = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        decimal price = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                        if (price > 0m && !string.IsNullOrEmpty(foundSymbol))
                        {
                            priceMap[fullSymbol] = price;
                            // 检测是否需要修正 trading_positions 中的 symbol
                            if (!string.Equals(foundSymbol, fullSymbol, StringComparison.OrdinalIgnoreCase))
                                correctedSymbols[fullSymbol] = foundSymbol;
                            // continue moves to the next symbol, so A2 to A4 are skipped once a
                            // price is found.
                            continue;
                        }
                    }
                }
                catch { /* 预期的错误 */ }

                // === A2: 精确匹配失败 → 尝试跨交易所变体（SDK 格式）=========
                {
                    // Same guard as in GenerateCandidateSymbols, which would return an empty list
                    // without a usable dot. In that case A2 is skipped and A3 is tried.
                    int dotIdx = fullSymbol.LastIndexOf('.');
                    if (dotIdx >= 0 && dotIdx < fullSymbol.Length - 1)
                    {
                        var candidates = GenerateCandidateSymbols(fullSymbol);
                        bool found = false;
                        foreach (var candidate in candidates)
                        {
                            // The original spelling was already covered by A1's pattern, so only
                            // variants are queried.
                            if (string.Equals(candidate, fullSymbol, StringComparison.OrdinalIgnoreCase)) continue;
                            try
                            {
                                // Exact match per variant; the first variant with a positive price
                                // wins, and its stored spelling becomes the correction target.
                                // Example: if "FG2606.ZCE" is found as "CZCE.FG606", open rows
                                // with the old spelling are later rewritten to "CZCE.FG606".
                                const string sql = @"SELECT symbol, last_price FROM quotes_realtime WHERE symbol = @sym ORDER BY datetime DESC LIMIT 1";
                                await using var cmd = new NpgsqlCommand(sql, conn);
                                cmd.Parameters.AddWithValue("@sym", candidate);
                                await using var reader = await cmd.ExecuteReaderAsync();
                                if (await reader.ReadAsync())
                                {
                                    string foundSymbol = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                    decimal price = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                                    if (price > 0m && !string.IsNullOrEmpty(foundSymbol))
                                    {
                                        priceMap[fullSymbol] = price;
                                        if (!string.Equals(foundSymbol, fullSymbol, StringComparison.OrdinalIgnoreCase))
                                            correctedSymbols[fullSymbol] = foundSymbol;
                                        found = true;
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                        if (found) continue;
                    }
                }

                // === A3: 期货行情仍未命中 → 模糊搜索期货 DB ==========
                {
                    // A3 needs a product code of at least one character before the last dot.
                    int dotIdx = fullSymbol.LastIndexOf('.');
                    if (dotIdx > 0)
                    {
                        // For "FG2606.ZCE" the code is "FG2606". For "LC.LC2606" it is only "LC",
                        // so the pattern '%LC' matches any symbol ending in LC, and the newest
                        // such row is taken.
                        string productCode = fullSymbol.Substring(0, dotIdx);

                        // 3a: 尝试模糊搜索 quotes_realtime (FND 期货最新数据)
                        try
                        {
                            const string sql = @"SELECT symbol, last_price FROM quotes_realtime WHERE symbol LIKE @pat ORDER BY datetime DESC LIMIT 1";
                            await using var cmd = new NpgsqlCommand(sql, conn);
                            cmd.Parameters.AddWithValue("@pat", "%" + productCode);
                            await using var reader = await cmd.ExecuteReaderAsync();
                            if (await reader.ReadAsync())
                            {
                                string foundSym = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                decimal price = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                                if (price > 0m && !string.IsNullOrEmpty(foundSym))
                                {
                                    priceMap[fullSymbol] = price;
                                    if (!string.Equals(foundSym, fullSymbol, StringComparison.OrdinalIgnoreCase))
                                        correctedSymbols[fullSymbol] = foundSym;
                                    // continue inside the try still jumps to the next symbol in
                                    // the outer loop, skipping A4.
                                    continue;
                                }
                            }
                        }
                        catch { }
                    }
                }

                // === A4: 期权行情最终兜底 → 查 quotes_option_realtime ==========
                if (!priceMap.ContainsKey(fullSymbol))
                {
                    // The option table is matched only exactly on the original spelling, and a hit
                    // here does not queue a symbol correction.
                    const string sql = @"SELECT last_price FROM quotes_option_realtime WHERE symbol = @sym ORDER BY datetime DESC LIMIT 1";
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@sym", fullSymbol);
                    try
                    {
                        var result = await cmd.ExecuteScalarAsync();
                        if (result is decimal d && d > 0m)
                            priceMap[fullSymbol] = d;
                    }
                    catch { }
                }
            }

            // Fires when no symbol got a price from either source, including when the cache gave
            // none and the connection failed. A partial result raises nothing here.
            if (priceMap.Count == 0)
            {
                OnError?.Invoke("未能从本地行情服务 / PostgreSQL 获取到任何合约的最新价格，请检查数据源配置");
            }

            // multiplier <= 1 → 从产品参数表自愈
            var badMult = positions.Where(p => p.Multiplier <= 1m).ToList();
            // Runs before the P&L loop, so a repaired multiplier is already used in this refresh.
            // A multiplier of 1 or less is treated as unset, and only a product value above 1
            // replaces it.
            if (connected && badMult.Count > 0)
            {
                // Each product id is looked up once, and empty ids are skipped, so their positions
                // keep the old multiplier.
                var badPids = badMult.Select(p => p.ProductId).Distinct().Where(id => !string.IsNullOrEmpty(id)).ToList();
                foreach (var pid in badPids)
                {
                    var fixedMult = await _productParamService.GetMultiplierAsync(pid);
                    if (fixedMult.HasValue && fixedMult.Value > 1m)
                    {
                        foreach (var p in positions.Where(p => p.ProductId == pid && p.Multiplier <= 1m))
                        {
                            p.Multiplier = fixedMult.Value;
                            // The multiplier <= 1 condition stops the write from overwriting a row
                            // whose stored multiplier is already above 1.
                            const string fixSql = "UPDATE trading_positions SET multiplier = @mult WHERE id = @id AND multiplier <= 1";
                            await using var fxCmd = new NpgsqlCommand(fixSql, conn);
                            fxCmd.Parameters.AddWithValue("@mult", fixedMult.Value);
                            fxCmd.Parameters.AddWithValue("@id", p.Id);
                            await fxCmd.ExecuteNonQueryAsync();
                        }
                        _logger.LogInformation($"Fixed multiplier for {pid}: {fixedMult.Value}");
                    }
                }
            }

            // ⚡ 2. 批量更新所有持仓的 current_price、pnl 和止盈止损触发状态，单次数据库连接
            foreach (var p in positions)
            {
                // Positions without a positive price keep the CurrentPrice and P&L they arrived
                // with, such as the values ReadPosition computed from the stored row.
                if (priceMap.TryGetValue(p.Symbol, out var newPrice) && newPrice > 0)
                {
                    p.CurrentPrice = newPrice;
                    // ⚡ 实时 P&L 计算 = 当前行情 × 乘数（始终基于最新数据）
                    decimal direction = (p.Direction == "看多" || p.Direction == "BUY") ? 1m : -1m;
                    p.PnLAbsolute = (newPrice - p.EntryPrice) * p.Multiplier * p.Volume * direction;
                    // A zero entry price gives 0% instead of dividing by zero. Fees are not part
                    // of this live P&L.
                    p.PnLPercent = p.EntryPrice > 0 ? (newPrice - p.EntryPrice) / p.EntryPrice * 100m * direction : 0;
                }

                // ── 止盈/止损触发检查（在价格刷新后立即评估）──
                // 优先使用结构化规则，兼容传统文本规则
                if (p.TakeProfitSpec.IsActive)
                {
                    // An active structured spec takes precedence, and the text rule is passed
                    // along with it; the text rule is evaluated on its own only when the spec is
                    // inactive. Evaluation also runs for positions that got no new price this
                    // time, using their current fields.
                    var evaluator = StopRuleEvaluator.BuildTypedRule(p.TakeProfitSpec, "take_profit", p.TakeProfitRule);
                    var tpResult = StopRuleEvaluator.Evaluate(evaluator, p);
                    // Flags are only set to true here, never cleared, so a flag that is already
                    // true on the object stays true.
                    if (tpResult.IsTriggered) p.IsTakeProfitTriggered = true;
                }
                else if (!string.IsNullOrEmpty(p.TakeProfitRule))
                {
                    var tpResult = StopRuleEvaluator.EvaluateLegacy(p.TakeProfitRule, p);
                    if (tpResult.IsTriggered) p.IsTakeProfitTriggered = true;
                }

                // Stop-loss follows the same precedence as take-profit and also records the
                // evaluator's reason text.
                if (p.StopLossSpec.IsActive)
                {
                    var evaluator = StopRuleEvaluator.BuildTypedRule(p.StopLossSpec, "stop_loss", p.StopLossRule);
                    var slResult = StopRuleEvaluator.Evaluate(evaluator, p);
                    if (slResult.IsTriggered)
                    {
                        p.IsStopLossTriggered = true;
                        p.StopTriggerReason = slResult.Reason;
                    }
                }
                else if (!string.IsNullOrEmpty(p.StopLossRule))
                {
                    var slResult = StopRuleEvaluator.EvaluateLegacy(p.StopLossRule, p);
                    if (slResult.IsTriggered)
                    {
                        p.IsStopLossTriggered = true;
                        p.StopTriggerReason = slResult.Reason;
                    }
                }
            }

            // Without a connection the in-memory results are returned and nothing is written.
            if (!connected) return positions;

            // 批量更新当前价格
            foreach (var p in positions)
            {
                // Every position is written, including those without a new price, whose unchanged
                // current_price is written back with a fresh update_time.
                const string sql = @"UPDATE trading_positions SET current_price = @cp, update_time = CURRENT_TIMESTAMP WHERE id = @id";
                await using var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@cp", p.CurrentPrice);
                cmd.Parameters.AddWithValue("@id", p.Id);
                await cmd.ExecuteNonQueryAsync();
            }

            // ⚡ 3. 自愈：批量刷新过程中发现的 symbol 格式不一致，自动修正 DB 中的 trading_positions
            if (correctedSymbols.Count > 0)
            {
                foreach (var kvp in correctedSymbols)
                {
                    // Rewrites every open row with the old spelling, not only those in this list.
                    // The objects returned here keep their old Symbol until they are read again.
                    const string sql = @"UPDATE trading_positions SET symbol = @correct_sym, update_time = CURRENT_TIMESTAMP WHERE symbol = @corrupted_sym AND status = 'open'";
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@correct_sym", kvp.Value);
                    cmd.Parameters.AddWithValue("@corrupted_sym", kvp.Key);
                    try
                    {
                        // A failing rewrite is swallowed, so one failure does not stop the other
                        // corrections or the return.
                        var healed = await cmd.ExecuteNonQueryAsync();
                        if (healed > 0)
                            _logger.LogInformation($"Auto-healed symbol: '{kvp.Key}' → '{kvp.Value}' ({healed} positions)");
                    }
                    catch { }
                }
            }

            return positions;
        }

        /// <summary>
        /// Linear, case-insensitive scan of the result's column names. It detects a missing column
        /// without the exception GetOrdinal raises for an unknown name.
        /// </summary>
        private static bool HasColumn(NpgsqlDataReader reader, string name)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the reader's current row. Base columns such as id, product_id, symbol, direction,
        /// status, entry_price, volume and entry_time are read without null checks, so a NULL there
        /// throws. Later columns are read inside try blocks, so a reader without them leaves the
        /// model's values. Finally the display P&amp;L is derived from the stored prices.
        /// </summary>
        private static Models.TradingPosition ReadPosition(NpgsqlDataReader reader)
        {
            var p = new Models.TradingPosition
            {
                Id = reader.GetInt32(reader.GetOrdinal("id")),
                ProductId = reader.GetString(reader.GetOrdinal("product_id")),
                ProductName = reader.IsDBNull(reader.GetOrdinal("product_name"))
                    ? "" : reader.GetString(reader.GetOrdinal("product_name")),
                Symbol = reader.GetString(reader.GetOrdinal("symbol")),
                StrategyId = reader.GetInt32(reader.GetOrdinal("strategy_id")),
                StrategyName = reader.GetString(reader.GetOrdinal("strategy_name")),
                Direction = reader.GetString(reader.GetOrdinal("direction")),
                EntryPrice = reader.GetDecimal(reader.GetOrdinal("entry_price")),
                CurrentPrice = reader.IsDBNull(reader.GetOrdinal("current_price"))
                    ? 0 : reader.GetDecimal(reader.GetOrdinal("current_price")),
                Volume = reader.GetInt32(reader.GetOrdinal("volume")),
                EntryDescription = reader.IsDBNull(reader.GetOrdinal("entry_description"))
                    ? "" : reader.GetString(reader.GetOrdinal("entry_description")),
                StrikeLeg1 = reader.IsDBNull(reader.GetOrdinal("strike_leg1"))
                    ? "" : reader.GetString(reader.GetOrdinal("strike_leg1")),
                StrikeLeg2 = reader.IsDBNull(reader.GetOrdinal("strike_leg2"))
                    ? "" : reader.GetString(reader.GetOrdinal("strike_leg2")),
                StrikeLeg3 = reader.IsDBNull(reader.GetOrdinal("strike_leg3"))
                    ? "" : reader.GetString(reader.GetOrdinal("strike_leg3")),
                StrikeLeg4 = reader.IsDBNull(reader.GetOrdinal("strike_leg4"))
                    ? "" : reader.GetString(reader.GetOrdinal("strike_leg4")),
                Leg1Symbol = reader.IsDBNull(reader.GetOrdinal("leg1_symbol"))
                    ? "" : reader.GetString(reader.GetOrdinal("leg1_symbol")),
                Leg2Symbol = reader.IsDBNull(reader.GetOrdinal("leg2_symbol"))
                    ? "" : reader.GetString(reader.GetOrdinal("leg2_symbol")),
                Leg3Symbol = reader.IsDBNull(reader.GetOrdinal("leg3_symbol"))
                    ? "" : reader.GetString(reader.GetOrdinal("leg3_symbol")),
                Leg4Symbol = reader.IsDBNull(reader.GetOrdinal("leg4_symbol"))
                    ? "" : reader.GetString(reader.GetOrdinal("leg4_symbol")),
                MonetizedGreek = reader.IsDBNull(reader.GetOrdinal("monetized_greek"))
                    ? "" : reader.GetString(reader.GetOrdinal("monetized_greek")),
                ExitCondition = reader.IsDBNull(reader.GetOrdinal("exit_condition"))
                    ? "" : reader.GetString(reader.GetOrdinal("exit_condition")),
                TakeProfitRule = reader.IsDBNull(reader.GetOrdinal("take_profit_rule"))
                    ? "" : reader.GetString(reader.GetOrdinal("take_profit_rule")),
                StopLossRule = reader.IsDBNull(reader.GetOrdinal("stop_loss_rule"))
                    ? "" : reader.GetString(reader.GetOrdinal("stop_loss_rule")),
                Status = reader.GetString(reader.GetOrdinal("status")),
                EntryTime = reader.GetDateTime(reader.GetOrdinal("entry_time")),
                CloseTime = reader.IsDBNull(reader.GetOrdinal("close_time"))
                    ? null : reader.GetDateTime(reader.GetOrdinal("close_time")),
                CloseReason = reader.IsDBNull(reader.GetOrdinal("close_reason"))
                    ? "" : reader.GetString(reader.GetOrdinal("close_reason")),
            };

            // multiplier is in the base CREATE TABLE too, but a NULL here leaves Multiplier as the
            // model sets it.
            try
            {
                int o = reader.GetOrdinal("multiplier");
                if (!reader.IsDBNull(o))
                    p.Multiplier = reader.GetDecimal(o);
            }
            catch { /* multiplier 列在旧版 DB 中不存在，保持 init 默认值 1 */ }
            try
            {
                int ordinal = reader.GetOrdinal("capital_direction");
                if (!reader.IsDBNull(ordinal))
                    p.CapitalDirection = reader.GetString(ordinal);
            }
            catch { }
            try
            {
                // close_price exists only through the ALTER list. A NULL leaves ClosePrice unset,
                // which the P&L step below reads as "use CurrentPrice".
                int ordinal = reader.GetOrdinal("close_price");
                if (!reader.IsDBNull(ordinal))
                    p.ClosePrice = reader.GetDecimal(ordinal);
            }
            catch { }
            try
            {
                int ordinal = reader.GetOrdinal("underlying_price");
                if (!reader.IsDBNull(ordinal))
                    p.UnderlyingPrice = reader.GetDecimal(ordinal);
            }
            catch { }
            try
            {
                int ordinal = reader.GetOrdinal("margin_rate");
                if (!reader.IsDBNull(ordinal))
                    p.MarginRate = reader.GetDecimal(ordinal);
            }
            catch { }
            // 交易费用
            try
            {
                // The fee and net P&L columns follow the same pattern. NetPnL is the value
                // ClosePositionAsync stored and is not recomputed here.
                int ordinal = reader.GetOrdinal("open_fee");
                if (!reader.IsDBNull(ordinal)) p.OpenFee = reader.GetDecimal(ordinal);
            }
            catch { }
            try
            {
                int ordinal = reader.GetOrdinal("close_fee");
                if (!reader.IsDBNull(ordinal)) p.CloseFee = reader.GetDecimal(ordinal);
            }
            catch { }
            try
            {
                int ordinal = reader.GetOrdinal("net_pnl");
                if (!reader.IsDBNull(ordinal)) p.NetPnL = reader.GetDecimal(ordinal);
            }
            catch { }

            // ── 结构化止盈/止损规则字段 ──
            p.TakeProfitSpec = ReadTypedRuleSpec(reader, "tp_");
            p.StopLossSpec = ReadTypedRuleSpec(reader, "sl_");

            // P&L computed from DB for display
            // 已平仓：使用存储的 close_price（最准确）
            decimal price = p.Status == "closed" && p.ClosePrice.HasValue && p.ClosePrice.Value > 0
                ? p.ClosePrice.Value
                : p.CurrentPrice;
            // Closed positions use their stored close price when it is positive, otherwise
            // CurrentPrice. Example: a closed short with entry 4000, close_price 3900, multiplier
            // 5 and volume 1 gives (3900 - 4000) × 5 × 1 × -1 = 500 and 2.5%. Nothing is computed
            // when either price is 0 or less. These figures leave fees out, unlike NetPnL.
            if (price > 0 && p.EntryPrice > 0)
            {
                decimal direction = (p.Direction == "看多" || p.Direction == "BUY") ? 1m : -1m;
                p.PnLAbsolute = (price - p.EntryPrice) * p.Multiplier * p.Volume * direction;
                p.PnLPercent = (price - p.EntryPrice) / p.EntryPrice * 100m * direction;
            }
            return p;
        }

        /// <summary>从 DB Reader 中读取结构化止盈/止损规则字段</summary>
        private static Models.TypedRuleSpec ReadTypedRuleSpec(NpgsqlDataReader reader, string prefix)
        {
            // All five columns must exist before any is read. If one is missing, the spec comes
            // back with its defaults, so a partial schema never yields a half-filled rule.
            var spec = new Models.TypedRuleSpec();
            if (!HasColumn(reader, prefix + "condition") ||
                !HasColumn(reader, prefix + "operator") ||
                !HasColumn(reader, prefix + "threshold") ||
                !HasColumn(reader, prefix + "trailing_activation") ||
                !HasColumn(reader, prefix + "trailing_distance"))
                return spec;
            // A NULL in a column leaves that property at its default. The try blocks also swallow
            // cast errors, such as a value whose stored type does not match the getter.
            try
            {
                int o = reader.GetOrdinal(prefix + "condition");
                if (!reader.IsDBNull(o)) spec.Condition = reader.GetString(o);
            }
            catch { }
            try
            {
                int o = reader.GetOrdinal(prefix + "operator");
                if (!reader.IsDBNull(o)) spec.Operator = reader.GetString(o);
            }
            catch { }
            try
            {
                int o = reader.GetOrdinal(prefix + "threshold");
                if (!reader.IsDBNull(o)) spec.Threshold = reader.GetDecimal(o);
            }
            catch { }
            try
            {
                int o = reader.GetOrdinal(prefix + "trailing_activation");
                if (!reader.IsDBNull(o)) spec.TrailingActivation = reader.GetDecimal(o);
            }
            catch { }
            try
            {
                int o = reader.GetOrdinal(prefix + "trailing_distance");
                if (!reader.IsDBNull(o)) spec.TrailingDistance = reader.GetDecimal(o);
            }
            catch { }
            return spec;
        }
    }
}

/*
 * Checks, probes and builds a PostgreSQL database with the TimescaleDB extension, using the host,
 * port, database, user and password supplied on each call. Every public method builds its own
 * connection through CreateConnection, opens it and disposes it before returning, so no connection
 * or other state is kept between calls. TestConnectionAsync only proves that the server accepts
 * the credentials. CheckInitializedAsync looks for four marker tables. InitializeCoreSchemaAsync
 * runs the two DDL arrays in order, core first and then business. All three catch exceptions and
 * report them through their returned tuples instead of throwing.
 */
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 数据库初始化服务实现 — TimescaleDB + PostgreSQL
/// </summary>
public class DatabaseInitializerService : IDatabaseInitializerService
{
    /// <summary>
    /// Opens a connection and runs a trivial query, so a bad host, bad credentials or a missing
    /// database all show up as ok false, with the provider's exception message as message. On
    /// success message is empty.
    /// </summary>
    public async Task<(bool ok, string message)> TestConnectionAsync(
        string host, int port, string database, string user, string password)
    {
        // The try also covers building the connection, not only opening it, so a value that the
        // connection string builder rejects ends up in message and does not escape to the caller.
        try
        {
            // await using disposes the connection on every exit path, including the catch. With
            // Npgsql's default pooling, disposal hands the physical connection back to the pool.
            await using var conn = CreateConnection(host, port, database, user, password);
            // Opening is bounded by the 3-second Timeout set in CreateConnection, so an
            // unreachable host is reported after roughly three seconds.
            await conn.OpenAsync();
            // SELECT 1 makes the server run a real statement after authentication. Its result is
            // thrown away because only success matters.
            await using var cmd = new NpgsqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync();
            return (true, "");
        }
        catch (Exception ex)
        {
            // Every exception, including timeouts, is turned into a return value. Callers must
            // inspect ok, because this method never throws for connection problems.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns initialized true only when all four marker tables exist in public. ok false
    /// means the check itself could not run.
    /// </summary>
    public async Task<(bool ok, bool initialized, string message)> CheckInitializedAsync(
        string host, int port, string database, string user, string password)
    {
        // The try covers connection creation and every lookup query, so any of them failing takes
        // the ok false path.
        try
        {
            // No separate probe statement runs here, because the first COUNT query proves the
            // connection works.
            await using var conn = CreateConnection(host, port, database, user, password);
            await conn.OpenAsync();

            // 检查 futures + trading_calendar + options + quotes_daily 是否存在
            var tables = new[] { "futures", "trading_calendar", "options", "quotes_daily" };
            // Tables are checked one query at a time in the listed order, so a fully initialized
            // database costs four round trips and the loop stops at the first miss. For example,
            // if futures and trading_calendar exist but options does not, three queries run and
            // quotes_daily is never checked.
            foreach (var t in tables)
            {
                // information_schema.tables lists only tables on which the connecting role has
                // some privilege, so a table that exists but is hidden from this user counts as
                // missing. The schema is fixed to public, so tables with these names in another
                // schema do not count.
                await using var cmd = new NpgsqlCommand(@"
                    SELECT COUNT(*) FROM information_schema.tables
                    WHERE table_schema='public' AND table_name=@t", conn);
                // The table name is sent as a bound parameter value and compared against
                // table_name. It is not spliced into the SQL text.
                cmd.Parameters.AddWithValue("@t", t);
                // COUNT(*) returns a PostgreSQL bigint. Convert.ToInt64 turns the boxed scalar
                // into a long for the zero test.
                var count = Convert.ToInt64(await cmd.ExecuteScalarAsync());
                // The first missing table ends the check with ok true and initialized false.
                // A connection or query failure is reported separately with ok false, so
                // callers can tell "not set up" apart from "cannot reach".
                if (count == 0)
                    return (true, false, "");
            }
            // All four marker tables come from CoreSchemaDdl. A database where the core step
            // finished but BusinessSchemaDdl stopped partway therefore still reports initialized
            // true.
            return (true, true, "");
        }
        catch (Exception ex)
        {
            // When ok is false, initialized says nothing about the schema. Callers should branch
            // on ok first.
            return (false, false, ex.Message);
        }
    }

    /// <summary>
    /// Tries to create the TimescaleDB extension, then runs every CoreSchemaDdl entry followed by
    /// every BusinessSchemaDdl entry on one connection. It returns ok true only if every entry
    /// succeeded. The inline entries use IF NOT EXISTS, ON CONFLICT DO NOTHING or if_not_exists, so
    /// running them again against a built database creates no duplicate tables, indexes or seed
    /// rows. A rerun after a partial failure can therefore create what is still missing.
    /// </summary>
    public async Task<(bool ok, string message)> InitializeCoreSchemaAsync(
        string host, int port, string database, string user, string password)
    {
        try
        {
            await using var conn = CreateConnection(host, port, database, user, password);
            // One connection stays open for the whole run, so every statement executes in the same
            // session.
            await conn.OpenAsync();

            // 启用 TimescaleDB 扩展
            try
            {
                // The extension has to exist before the hypertable statements in CoreSchemaDdl,
                // because create_hypertable is a TimescaleDB function. CASCADE also installs any
                // extensions that timescaledb depends on.
                await using var extCmd = new NpgsqlCommand(
                    "CREATE EXTENSION IF NOT EXISTS timescaledb CASCADE", conn);
                // Any failure here is swallowed. If the extension is really absent, the first
                // create_hypertable call, in the quotes_realtime entry, fails instead and the
                // method returns that error. The tables created by earlier entries stay in place.
                await extCmd.ExecuteNonQueryAsync();
            }
            catch { /* 可能已存在或无权限 */ }

            // 执行核心表 DDL
            foreach (var ddl in CoreSchemaDdl)
            {
                // Entries run strictly in array order, which matters where one table references
                // another. For example, session_types must exist before product_trading_hours
                // declares its foreign key to it. An entry holding several semicolon-separated
                // statements is sent as one command, and the first statement that fails ends the
                // whole method.
                await using var cmd = new NpgsqlCommand(ddl, conn);
                // Each DDL command gets up to 120 seconds instead of the 30-second default that
                // CreateConnection puts in the connection string.
                cmd.CommandTimeout = 120;
                // Entries taken from other services' TableDdl members run in this same loop, and
                // their failures surface the same way as the inline statements.
                await cmd.ExecuteNonQueryAsync();
            }

            // 执行业务表 DDL
            foreach (var ddl in BusinessSchemaDdl)
            {
                // Business entries run only after every core entry has succeeded, because any
                // exception in the first loop jumps straight to the catch.
                await using var cmd = new NpgsqlCommand(ddl, conn);
                cmd.CommandTimeout = 120;
                // review_report_strategy references review_report, so that array order must be
                // kept when entries are added or moved.
                await cmd.ExecuteNonQueryAsync();
            }

            // Reaching this return means both arrays ran without an exception. The extension step
            // may still have failed quietly, but only in a case where the hypertable statements
            // that depend on it succeeded anyway.
            return (true, "");
        }
        catch (Exception ex)
        {
            // A failure partway through leaves the schema partly created. message carries only the
            // text of the failing statement's exception.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Builds an unopened connection from the separate parts, and the caller owns and disposes it.
    /// Going through the builder instead of concatenating strings means a value containing a
    /// separator, such as a semicolon in the password, is quoted and cannot break the connection
    /// string.
    /// </summary>
    private static NpgsqlConnection CreateConnection(string host, int port, string database, string user, string password)
    {
        // Timeout is the connect timeout in seconds. CommandTimeout is the default limit per
        // command, and it applies to every command unless the command sets its own, as the DDL
        // loops do with 120.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Database = database,
            Username = user,
            Password = password,
            CommandTimeout = 30,
            Timeout = 3
        };
        var connStr = builder.ConnectionString;
        // Npgsql keys its pools by connection string, so calls with identical arguments share
        // pooled physical connections, while a different password or database opens a separate
        // pool.
        return new NpgsqlConnection(connStr);
    }

    // ============================================================
    // DDL 定义
    // ============================================================

    private static readonly string[] CoreSchemaDdl =
    {
        // 交易日历
        @"CREATE TABLE IF NOT EXISTS trading_calendar (
            trade_date DATE PRIMARY KEY,
            is_trading_day SMALLINT NOT NULL
        );",

        // 交易所
        @"CREATE TABLE IF NOT EXISTS exchanges (
            exchange_id VARCHAR(10) PRIMARY KEY
        );",

        // 期货合约
        @"CREATE TABLE IF NOT EXISTS futures (
            symbol VARCHAR(50) PRIMARY KEY,
            exchange_id VARCHAR(10) NOT NULL,
            product_id VARCHAR(20),
            product_name VARCHAR(100),
            instrument_name VARCHAR(100),
            expiry_date DATE,
            last_update TIMESTAMP DEFAULT CURRENT_TIMESTAMP
        );
        CREATE INDEX IF NOT EXISTS idx_futures_exchange ON futures (exchange_id);
        CREATE INDEX IF NOT EXISTS idx_futures_expiry ON futures (expiry_date);",

        // 交易时段类型
        @"CREATE TABLE IF NOT EXISTS session_types (
            session_type_id SERIAL PRIMARY KEY,
            type_name VARCHAR(20) NOT NULL UNIQUE
        );
        INSERT INTO session_types (type_name) VALUES ('DAY'), ('NIGHT') ON CONFLICT DO NOTHING;",

        // 产品交易时段
        @"CREATE TABLE IF NOT EXISTS product_trading_hours (
            id SERIAL PRIMARY KEY,
            product_id VARCHAR(20) NOT NULL,
            exchange_id VARCHAR(10) NOT NULL,
            session_type_id INT NOT NULL REFERENCES session_types(session_type_id),
            start_time TIME NOT NULL,
            end_time TIME NOT NULL,
            cross_day SMALLINT DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS idx_product_session ON product_trading_hours (product_id, exchange_id, session_type_id);",

        // 期权合约
        @"CREATE TABLE IF NOT EXISTS options (
            symbol VARCHAR(50) PRIMARY KEY,
            exchange_id VARCHAR(10) NOT NULL,
            underlying_symbol VARCHAR(50),
            product_id VARCHAR(20),
            option_type CHAR(1) NOT NULL CHECK (option_type IN ('C','P')),
            strike_price DECIMAL(20,4) NOT NULL,
            expiry_date DATE NOT NULL,
            multiplier INT DEFAULT 1,
            instrument_name VARCHAR(100),
            last_update TIMESTAMP DEFAULT CURRENT_TIMESTAMP
        );
        CREATE INDEX IF NOT EXISTS idx_options_underlying ON options (underlying_symbol);",

        // 实时行情 — TimescaleDB 超表
        @"CREATE TABLE IF NOT EXISTS quotes_realtime (
            id BIGSERIAL,
            symbol VARCHAR(50) NOT NULL,
            datetime TIMESTAMP(3) NOT NULL,
            last_price DECIMAL(20,4),
            volume BIGINT,
            open_interest BIGINT,
            average DECIMAL(20,4),
            amount DECIMAL(20,4),
            ask_price1 DECIMAL(20,4), ask_volume1 INT,
            ask_price2 DECIMAL(20,4), ask_volume2 INT,
            ask_price3 DECIMAL(20,4), ask_volume3 INT,
            ask_price4 DECIMAL(20,4), ask_volume4 INT,
            ask_price5 DECIMAL(20,4), ask_volume5 INT,
            bid_price1 DECIMAL(20,4), bid_volume1 INT,
            bid_price2 DECIMAL(20,4), bid_volume2 INT,
            bid_price3 DECIMAL(20,4), bid_volume3 INT,
            bid_price4 DECIMAL(20,4), bid_volume4 INT,
            bid_price5 DECIMAL(20,4), bid_volume5 INT,
            PRIMARY KEY (id, datetime)
        );
        SELECT create_hypertable('quotes_realtime', 'datetime', chunk_time_interval => INTERVAL '1 day', if_not_exists => TRUE);
        CREATE INDEX IF NOT EXISTS idx_quotes_realtime_symbol_datetime ON quotes_realtime (symbol, datetime);
        CREATE INDEX IF NOT EXISTS idx_quotes_realtime_datetime ON quotes_realtime (datetime DESC);",

        // 日行情
        @"CREATE TABLE IF NOT EXISTS quotes_daily (
            symbol VARCHAR(50) NOT NULL,
            trade_date DATE NOT NULL,
            ""open"" DECIMAL(20,4),
            ""high"" DECIMAL(20,4),
            ""low"" DECIMAL(20,4),
            ""close"" DECIMAL(20,4),
            volume BIGINT,
            open_interest BIGINT,
            amount DECIMAL(20,4),
            settlement DECIMAL(20,4),
            upper_limit DECIMAL(20,4),
            lower_limit DECIMAL(20,4),
            pre_settlement DECIMAL(20,4),
            pre_close DECIMAL(20,4),
            pre_open_interest BIGINT,
            PRIMARY KEY (symbol, trade_date)
        );",

        // 期权实时行情 + Greeks
        @"CREATE TABLE IF NOT EXISTS quotes_option_realtime (
            id BIGSERIAL,
            symbol VARCHAR(50) NOT NULL,
            datetime TIMESTAMP(3) NOT NULL,
            last_price DECIMAL(20,4),
            volume BIGINT,
            open_interest BIGINT,
            average DECIMAL(20,4),
            amount DECIMAL(20,4),
            ask_price1 DECIMAL(20,4), ask_volume1 INT,
            ask_price2 DECIMAL(20,4), ask_volume2 INT,
            ask_price3 DECIMAL(20,4), ask_volume3 INT,
            ask_price4 DECIMAL(20,4), ask_volume4 INT,
            ask_price5 DECIMAL(20,4), ask_volume5 INT,
            bid_price1 DECIMAL(20,4), bid_volume1 INT,
            bid_price2 DECIMAL(20,4), bid_volume2 INT,
            bid_price3 DECIMAL(20,4), bid_volume3 INT,
            bid_price4 DECIMAL(20,4), bid_volume4 INT,
            bid_price5 DECIMAL(20,4), bid_volume5 INT,
            greeks_delta DECIMAL(20,4),
            greeks_gamma DECIMAL(20,4),
            greeks_theta DECIMAL(20,4),
            greeks_vega DECIMAL(20,4),
            greeks_rho DECIMAL(20,4),
            implied_volatility DECIMAL(20,4),
            intrinsic_value DECIMAL(20,4),
            time_value DECIMAL(20,4),
            historical_volatility DECIMAL(20,4),
            PRIMARY KEY (id, datetime)
        );
        SELECT create_hypertable('quotes_option_realtime', 'datetime', chunk_time_interval => INTERVAL '1 day', if_not_exists => TRUE);
        CREATE INDEX IF NOT EXISTS idx_quotes_option_realtime_symbol_datetime ON quotes_option_realtime (symbol, datetime);
        CREATE INDEX IF NOT EXISTS idx_quotes_option_realtime_datetime ON quotes_option_realtime (datetime DESC);",

        // 期权日行情
        @"CREATE TABLE IF NOT EXISTS quotes_option_daily (
            symbol VARCHAR(50) NOT NULL,
            trade_date DATE NOT NULL,
            ""open"" DECIMAL(20,4),
            ""high"" DECIMAL(20,4),
            ""low"" DECIMAL(20,4),
            ""close"" DECIMAL(20,4),
            volume BIGINT,
            open_interest BIGINT,
            amount DECIMAL(20,4),
            settlement DECIMAL(20,4),
            PRIMARY KEY (symbol, trade_date)
        );",

        // 期权收盘IV + Greeks
        @"CREATE TABLE IF NOT EXISTS option_iv_daily (
            symbol VARCHAR(50) NOT NULL,
            trade_date DATE NOT NULL,
            implied_volatility DECIMAL(20,4),
            greeks_delta DECIMAL(20,4),
            greeks_gamma DECIMAL(20,4),
            greeks_theta DECIMAL(20,4),
            greeks_vega DECIMAL(20,4),
            last_price DECIMAL(20,4),
            underlying_price DECIMAL(20,4),
            source VARCHAR(20) DEFAULT 'tq',
            created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            PRIMARY KEY (symbol, trade_date)
        );
        CREATE INDEX IF NOT EXISTS idx_option_iv_daily_trade_date ON option_iv_daily (trade_date);",

        // 仓单日报
        @"CREATE TABLE IF NOT EXISTS fut_wsr (
            id BIGSERIAL PRIMARY KEY,
            trade_date DATE NOT NULL,
            symbol VARCHAR(50) NOT NULL,
            fut_name VARCHAR(100),
            warehouse VARCHAR(200),
            wh_id VARCHAR(50),
            pre_vol BIGINT NOT NULL DEFAULT 0,
            vol BIGINT NOT NULL DEFAULT 0,
            vol_chg BIGINT NOT NULL DEFAULT 0,
            area VARCHAR(100),
            year VARCHAR(20),
            grade VARCHAR(100),
            brand VARCHAR(100),
            place VARCHAR(200),
            pd DECIMAL(20,4),
            is_ct VARCHAR(10),
            unit VARCHAR(20),
            exchange VARCHAR(10),
            created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            UNIQUE (trade_date, symbol, warehouse, wh_id)
        );",

        // 主力合约映射
        @"CREATE TABLE IF NOT EXISTS fut_mappings (
            ts_code VARCHAR(50) NOT NULL,
            trade_date DATE NOT NULL,
            mapping_ts_code VARCHAR(50),
            PRIMARY KEY (ts_code, trade_date)
        );",

        // 期货会员持仓排名（FutHoldingPersistenceService / RankingPersistenceService）
        FutHoldingPersistenceService.TableDdl,

        // 合约参数（ContractParamService）
        ContractParamService.TableDdl,

        // 行情快照（模拟撮合取价）
        @"CREATE TABLE IF NOT EXISTS market_data (
            id BIGSERIAL PRIMARY KEY,
            symbol VARCHAR(50) NOT NULL,
            price DECIMAL(20,4),
            recv_time TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
        );
        CREATE INDEX IF NOT EXISTS idx_market_data_symbol_time ON market_data (symbol, recv_time DESC);",

        // 最新价
        @"CREATE TABLE IF NOT EXISTS latest_market_data (
            symbol VARCHAR(50) PRIMARY KEY,
            price DECIMAL(20,4)
        );",

        // 系统日志 — TimescaleDB 超表
        @"CREATE TABLE IF NOT EXISTS system_logs (
            id BIGSERIAL,
            ts TIMESTAMPTZ NOT NULL DEFAULT CURRENT_TIMESTAMP,
            source VARCHAR(30),
            level VARCHAR(10),
            category VARCHAR(50),
            message TEXT,
            exception TEXT
        );
        SELECT create_hypertable('system_logs', 'ts', if_not_exists => TRUE);",

        // 仿真账户（SimulatedBrokerService）
        @"CREATE TABLE IF NOT EXISTS broker_account (
            id BIGSERIAL PRIMARY KEY,
            account_id VARCHAR(50) NOT NULL,
            account_name VARCHAR(100),
            balance DECIMAL(20,2) DEFAULT 1000000,
            frozen DECIMAL(20,2) DEFAULT 0,
            margin DECIMAL(20,2) DEFAULT 0,
            total_pnl DECIMAL(20,2) DEFAULT 0,
            total_commission DECIMAL(20,2) DEFAULT 0,
            status VARCHAR(20) DEFAULT 'connected',
            update_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP
        );",

        // 仿真委托（SimulatedBrokerService）
        @"CREATE TABLE IF NOT EXISTS broker_orders (
            id BIGSERIAL PRIMARY KEY,
            symbol VARCHAR(50) NOT NULL,
            product_id VARCHAR(20) NOT NULL,
            side VARCHAR(10) NOT NULL,
            type VARCHAR(10) NOT NULL,
            volume INT NOT NULL,
            filled_volume INT DEFAULT 0,
            price DECIMAL(20,4),
            filled_price DECIMAL(20,4),
            slippage_ticks DECIMAL(10,2) DEFAULT 0,
            commission DECIMAL(20,2) DEFAULT 0,
            direction VARCHAR(10),
            strategy_name VARCHAR(100),
            status VARCHAR(20) DEFAULT 'Pending',
            reject_reason TEXT,
            take_profit_rule TEXT DEFAULT '',
            stop_loss_rule TEXT DEFAULT '',
            frozen_margin DECIMAL(20,2) DEFAULT 0,
            fund_required DECIMAL(20,2) DEFAULT 0,
            entry_description TEXT DEFAULT '',
            create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            fill_time TIMESTAMP,
            update_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP
        );",
    };

    /// <summary>
    /// The foreign keys declared here point only at tables created earlier in this array:
    /// saved_strategy_legs follows saved_strategies inside the same string, and
    /// review_report_strategy follows review_report. Both references use ON DELETE CASCADE, so
    /// deleting a strategy or a report also deletes its child rows.
    /// </summary>
    private static readonly string[] BusinessSchemaDdl =
    {
        // 交易日历备注
        @"CREATE TABLE IF NOT EXISTS calendar_memos (
            id SERIAL PRIMARY KEY,
            memo_date DATE NOT NULL UNIQUE,
            memo_text TEXT NOT NULL DEFAULT '',
            created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            updated_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
        );",

        // 风控规则
        @"CREATE TABLE IF NOT EXISTS risk_rules (
            id SERIAL PRIMARY KEY,
            rule_type VARCHAR(50) NOT NULL,
            rule_name VARCHAR(100) NOT NULL,
            description TEXT,
            scope VARCHAR(20) DEFAULT 'global',
            scope_target VARCHAR(50) DEFAULT '',
            threshold DECIMAL(20,4) NOT NULL,
            threshold_unit VARCHAR(20) DEFAULT 'percent',
            action VARCHAR(30) DEFAULT 'warn_only',
            is_enabled BOOLEAN DEFAULT true,
            create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            update_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP
        );",

        // 风控预警
        @"CREATE TABLE IF NOT EXISTS risk_alerts (
            id BIGSERIAL PRIMARY KEY,
            rule_id INT NOT NULL,
            rule_name VARCHAR(100) DEFAULT '',
            rule_type VARCHAR(50) DEFAULT '',
            alert_level VARCHAR(20) DEFAULT 'warning',
            message TEXT,
            current_value DECIMAL(20,4) DEFAULT 0,
            threshold DECIMAL(20,4) DEFAULT 0,
            is_resolved BOOLEAN DEFAULT false,
            create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            resolve_time TIMESTAMP
        );",

        // 结算历史
        DailySettlementService.TableDdl,

        // 自动交易日志
        @"CREATE TABLE IF NOT EXISTS auto_trade_log (
            id BIGSERIAL PRIMARY KEY,
            execution_id BIGINT NOT NULL DEFAULT 0,
            dedup_key VARCHAR(100) DEFAULT '',
            product_id VARCHAR(20) NOT NULL,
            product_name VARCHAR(50) DEFAULT '',
            strategy_name VARCHAR(100) DEFAULT '',
            direction VARCHAR(10) DEFAULT '',
            action VARCHAR(20) NOT NULL,
            action_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            price DECIMAL(20,4) DEFAULT 0,
            volume INT DEFAULT 0,
            status VARCHAR(20) DEFAULT '',
            message TEXT DEFAULT '',
            order_id BIGINT DEFAULT 0,
            position_id INT DEFAULT 0,
            signal_id BIGINT DEFAULT 0,
            asset_type VARCHAR(10) DEFAULT 'futures',
            created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
        );",

        // 已保存期权策略 + 策略腿
        @"CREATE TABLE IF NOT EXISTS saved_strategies (
            id SERIAL PRIMARY KEY,
            name VARCHAR(200) NOT NULL,
            exchange_id VARCHAR(10) DEFAULT '',
            product_id VARCHAR(20) DEFAULT '',
            product_name VARCHAR(100) DEFAULT '',
            contract_month VARCHAR(20) DEFAULT '',
            status VARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
            direction VARCHAR(10) DEFAULT '看多',
            volume INT DEFAULT 1,
            multiplier DECIMAL(20,4) DEFAULT 1,
            entry_price DECIMAL(20,4) DEFAULT 0,
            current_price DECIMAL(20,4) DEFAULT 0,
            pnl_absolute DECIMAL(20,4) DEFAULT 0,
            pnl_percent DECIMAL(20,4) DEFAULT 0,
            underlying_price DECIMAL(20,4) DEFAULT 0,
            capital_direction VARCHAR(10) DEFAULT 'BUY',
            margin_rate DECIMAL(8,4) DEFAULT 0.12,
            entry_description TEXT DEFAULT '',
            monetized_greek TEXT DEFAULT '',
            exit_condition TEXT DEFAULT '',
            take_profit_rule TEXT DEFAULT '',
            stop_loss_rule TEXT DEFAULT '',
            is_take_profit_triggered BOOLEAN DEFAULT false,
            is_stop_loss_triggered BOOLEAN DEFAULT false,
            stop_trigger_reason TEXT DEFAULT '',
            close_reason TEXT DEFAULT '',
            tp_condition VARCHAR(30) DEFAULT 'none',
            tp_operator VARCHAR(10) DEFAULT 'gte',
            tp_threshold DECIMAL(20,4),
            tp_trailing_activation DECIMAL(10,2),
            tp_trailing_distance DECIMAL(10,2),
            sl_condition VARCHAR(30) DEFAULT 'none',
            sl_operator VARCHAR(10) DEFAULT 'gte',
            sl_threshold DECIMAL(20,4),
            sl_trailing_activation DECIMAL(10,2),
            sl_trailing_distance DECIMAL(10,2),
            held_fund DECIMAL(20,4) DEFAULT 0,
            realized_pnl DECIMAL(20,4) DEFAULT 0,
            is_placed BOOLEAN DEFAULT false,
            entry_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            close_time TIMESTAMP,
            created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            updated_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
        );
        CREATE TABLE IF NOT EXISTS saved_strategy_legs (
            id SERIAL PRIMARY KEY,
            strategy_id INT NOT NULL REFERENCES saved_strategies(id) ON DELETE CASCADE,
            leg_index INT NOT NULL DEFAULT 0,
            symbol VARCHAR(50) NOT NULL,
            exchange_id VARCHAR(10) DEFAULT '',
            underlying_symbol VARCHAR(50) DEFAULT '',
            instrument_name VARCHAR(100) DEFAULT '',
            quantity INT DEFAULT 1,
            direction VARCHAR(10) DEFAULT 'BUY',
            option_type CHAR(1),
            strike_price DECIMAL(20,4) DEFAULT 0,
            expiry_date DATE,
            entry_price DOUBLE PRECISION DEFAULT 0,
            multiplier DOUBLE PRECISION DEFAULT 1
        );
        CREATE INDEX IF NOT EXISTS idx_saved_strategy_legs_strategy ON saved_strategy_legs (strategy_id);",

        // 回顾复盘报告
        @"CREATE TABLE IF NOT EXISTS review_report (
            id BIGSERIAL PRIMARY KEY,
            period_start DATE NOT NULL,
            period_end DATE NOT NULL,
            generated_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            auto_total_executions INT DEFAULT 0,
            auto_filled INT DEFAULT 0,
            auto_tp INT DEFAULT 0,
            auto_sl INT DEFAULT 0,
            auto_open INT DEFAULT 0,
            auto_reject INT DEFAULT 0,
            auto_skip INT DEFAULT 0,
            auto_closed INT DEFAULT 0,
            auto_win INT DEFAULT 0,
            auto_win_rate DECIMAL(8,3) DEFAULT 0,
            auto_total_pnl DECIMAL(20,4) DEFAULT 0,
            auto_avg_pnl DECIMAL(20,4) DEFAULT 0,
            auto_avg_slippage DECIMAL(20,4) DEFAULT 0,
            auto_avg_holding_hours DECIMAL(20,4) DEFAULT 0,
            auto_profit_factor DECIMAL(20,4) DEFAULT 0,
            summary_text TEXT DEFAULT '',
            report_text TEXT DEFAULT ''
        );
        CREATE INDEX IF NOT EXISTS ix_review_report_generated ON review_report (generated_at DESC);",

        // 回顾复盘策略明细
        @"CREATE TABLE IF NOT EXISTS review_report_strategy (
            id BIGSERIAL PRIMARY KEY,
            report_id BIGINT NOT NULL REFERENCES review_report(id) ON DELETE CASCADE,
            strategy_name VARCHAR(100) NOT NULL,
            live_trades INT DEFAULT 0,
            live_win_rate DECIMAL(8,3) DEFAULT 0,
            live_avg_pnl DECIMAL(20,4) DEFAULT 0,
            live_profit_factor DECIMAL(20,4) DEFAULT 0,
            backtest_trades INT DEFAULT 0,
            backtest_win_rate DECIMAL(8,3) DEFAULT 0,
            backtest_avg_pnl DECIMAL(20,4) DEFAULT 0,
            backtest_profit_factor DECIMAL(20,4) DEFAULT 0,
            win_rate_gap DECIMAL(8,3) DEFAULT 0,
            avg_pnl_gap DECIMAL(20,4) DEFAULT 0,
            note VARCHAR(500) DEFAULT ''
        );",
    };
}

using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 数据库初始化服务实现 — TimescaleDB + PostgreSQL
/// </summary>
public class DatabaseInitializerService : IDatabaseInitializerService
{
    /// <summary>
    /// Opens a connection and runs a trivial query, so a bad host, bad credentials or a missing
    /// database all show up as Success false, with the provider's exception message as Message. On
    /// success Message is empty.
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(
        string host, int port, string database, string user, string password)
    {
        try
        {
            await using var conn = CreateConnection(host, port, database, user, password);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync();
            return (true, "");
        }
        catch (Exception ex)
        {
            // Every exception, including timeouts, is turned into a return value. Callers must
            // inspect Success, because this method never throws for connection problems.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns Initialized true only when all four marker tables exist in public. Success false
    /// means the check itself could not run.
    /// </summary>
    public async Task<(bool Success, bool Initialized, string Message)> CheckInitializedAsync(
        string host, int port, string database, string user, string password)
    {
        try
        {
            await using var conn = CreateConnection(host, port, database, user, password);
            await conn.OpenAsync();

            // 检查 futures + trading_calendar + options + quotes_daily 是否存在
            var tables = new[] { "futures", "trading_calendar", "options", "quotes_daily" };
            foreach (var t in tables)
            {
                // The match is exact and limited to the public schema. A table of the same name in
                // another schema, or one created with a quoted mixed-case name, does not count.
                await using var cmd = new NpgsqlCommand(@"
                    SELECT COUNT(*) FROM information_schema.tables
                    WHERE table_schema='public' AND table_name=@t", conn);
                cmd.Parameters.AddWithValue("@t", t);
                var count = Convert.ToInt64(await cmd.ExecuteScalarAsync());
                // The first missing table ends the check with Success true and Initialized false.
                // A connection or query failure is reported separately with Success false, so
                // callers can tell "not set up" apart from "cannot reach".
                if (count == 0)
                    return (true, false, "");
            }
            // Only these four tables are checked. A database where the later core scripts or the
            // business scripts failed still reports as initialized.
            return (true, true, "");
        }
        catch (Exception ex)
        {
            return (false, false, ex.Message);
        }
    }

    /// <summary>
    /// This creates extensions, tables, indexes and hypertables, and seeds session_types. The
    /// connecting user needs DDL rights on the target database, and TimescaleDB must be installed
    /// on the server for the hypertable scripts to succeed.
    /// </summary>
    public async Task<(bool Success, string Message)> InitializeCoreSchemaAsync(
        string host, int port, string database, string user, string password)
    {
        try
        {
            await using var conn = CreateConnection(host, port, database, user, password);
            await conn.OpenAsync();

            // 启用 TimescaleDB 扩展
            try
            {
                // TimescaleDB must be enabled before the core DDL runs, because the
                // quotes_realtime, quotes_option_realtime and system_logs scripts call
                // create_hypertable. Any failure here is swallowed, so a missing extension or
                // missing permission surfaces later as an error from the first create_hypertable
                // call instead of here.
                await using var extCmd = new NpgsqlCommand(
                    "CREATE EXTENSION IF NOT EXISTS timescaledb CASCADE", conn);
                await extCmd.ExecuteNonQueryAsync();
            }
            catch { /* 可能已存在或无权限 */ }

            // 执行核心表 DDL
            foreach (var ddl in CoreSchemaDdl)
            {
                // Each string may hold several statements separated by semicolons (table, indexes,
                // hypertable call, seed insert). They run as one command, and every statement uses
                // IF NOT EXISTS, if_not_exists or ON CONFLICT DO NOTHING, so running
                // initialization again on an existing database is meant to leave it as it is.
                await using var cmd = new NpgsqlCommand(ddl, conn);
                // This overrides the 30-second default from the connection string, since creating
                // a hypertable or an index on a populated table can take longer. The value is in
                // seconds.
                cmd.CommandTimeout = 120;
                // The first failing script throws to the outer catch and stops the loop. Tables
                // from earlier scripts stay in place because no transaction wraps the loop, and a
                // later call resumes through the IF NOT EXISTS guards.
                await cmd.ExecuteNonQueryAsync();
            }

            // 执行业务表 DDL
            foreach (var ddl in BusinessSchemaDdl)
            {
                await using var cmd = new NpgsqlCommand(ddl, conn);
                cmd.CommandTimeout = 120;
                await cmd.ExecuteNonQueryAsync();
            }

            return (true, "");
        }
        catch (Exception ex)
        {
            // A failure partway through leaves the schema partly created. Message carries only the
            // text of the failing statement's exception.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Timeout is the connect timeout, in seconds, so an unreachable host fails after about 3
    /// seconds. CommandTimeout = 30 is the default for each command, and the schema scripts raise
    /// it.
    /// </summary>
    private static NpgsqlConnection CreateConnection(string host, int port, string database, string user, string password)
    {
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
        // The builder puts each value into the connection string as a separate keyword, so a
        // password that contains ';' or '=' cannot add extra settings.
        var connStr = builder.ConnectionString;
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
    };

    /// <summary>
    /// These run only after every core script has succeeded. review_report must come before
    /// review_report_strategy, because the latter declares a foreign key to review_report(id) with
    /// ON DELETE CASCADE.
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
        @"CREATE TABLE IF NOT EXISTS settlement_history (
            id BIGSERIAL PRIMARY KEY,
            account_id BIGINT NOT NULL,
            settlement_date DATE NOT NULL,
            prev_equity DECIMAL(20,4) DEFAULT 0,
            end_equity DECIMAL(20,4) DEFAULT 0,
            daily_pnl DECIMAL(20,4) DEFAULT 0,
            commission DECIMAL(20,4) DEFAULT 0,
            is_settled BOOLEAN DEFAULT false,
            created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
            UNIQUE (account_id, settlement_date)
        );",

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
            live_total_pnl DECIMAL(20,4) DEFAULT 0,
            live_avg_holding_hours DECIMAL(20,4) DEFAULT 0,
            live_avg_slippage DECIMAL(20,4) DEFAULT 0,
            backtest_trades INT DEFAULT 0,
            backtest_win_rate DECIMAL(8,3) DEFAULT 0,
            backtest_avg_pnl DECIMAL(20,4) DEFAULT 0,
            backtest_profit_factor DECIMAL(20,4) DEFAULT 0,
            backtest_total_pnl DECIMAL(20,4) DEFAULT 0,
            backtest_avg_holding_hours DECIMAL(20,4) DEFAULT 0,
            backtest_avg_slippage DECIMAL(20,4) DEFAULT 0,
            deviation_win_rate DECIMAL(8,3) DEFAULT 0,
            deviation_avg_pnl DECIMAL(20,4) DEFAULT 0,
            deviation_total_pnl DECIMAL(20,4) DEFAULT 0,
            deviation_profit_factor DECIMAL(20,4) DEFAULT 0
        );",
    };
}

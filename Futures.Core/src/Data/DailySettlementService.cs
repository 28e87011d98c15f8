using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

public class DailySettlementService : IDailySettlementService
{
    private readonly IDbConnectionFactory _db;
    private readonly ITradingPositionService _positionService;
    private readonly IBrokerService _brokerService;
    private readonly IProductSessionService _sessionService;
    private static readonly ILogger _logger = LogManager.CreateLogger("Settlement");

    private static readonly decimal DefaultCommissionRate = 0.0001m;
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);
    private Timer? _timer;

    public DailySettlementService(
        ITradingPositionService positionService,
        IBrokerService brokerService,
        IDbConnectionFactory db,
        IProductSessionService sessionService)
    {
        _positionService = positionService;
        _brokerService = brokerService;
        _db = db;
        _sessionService = sessionService;
    }

    /// <summary>
    /// 交易日结束后结算：启动时即结算程序关闭期间已结束的交易日，运行中每 5 分钟检查一次。
    /// </summary>
    public void Start()
    {
        if (_timer != null) return;
        _timer = new Timer(async _ => await SettleLastClosedDayAsync(), null, TimeSpan.Zero, CheckInterval);
        _logger.LogInformation("启动 — 每个交易日结束后（含夜盘）结算");
    }

    /// <summary>
    /// Settles the latest trading day that has ended, i.e. the latest before today, so its night
    /// session's fills and closes (picked by calendar date) are in; a day already settled keeps
    /// its record. A trading day is one whose 10:00 is trading time (the trading calendar, or
    /// weekdays where the calendar has no rows).
    /// </summary>
    private async Task SettleLastClosedDayAsync()
    {
        try
        {
            var day = DateTime.Today.AddDays(-1);
            while (!await _sessionService.IsTradingTimeAsync(day.AddHours(10), ""))
                day = day.AddDays(-1);
            var account = await _brokerService.GetAccountAsync();
            await SettleAsync(day, account.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"收盘后结算失败: {ex.Message}");
        }
    }

    public async Task<SettlementRecord> SettleAsync(DateTime tradeDate, long accountId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // A date already settled returns its record rather than inserting a second one.
        var existing = await GetSettlementAsync(tradeDate, accountId);
        if (existing != null) return existing;

        // Opening equity is the closing equity of the latest settlement strictly before this date.
        // With no earlier row it starts from the account's equity (balance + margin + frozen), and
        // deposits and withdrawals are stored as 0.
        var account = await _brokerService.GetAccountAsync();
        var previous = await GetPreviousSettlementAsync(conn, tradeDate, accountId);
        decimal openingEquity = previous?.ClosingEquity ?? account.Balance + account.Margin + account.Frozen;

        var openPositions = await _positionService.GetOpenPositionsAsync();
        // Prices must be refreshed before valuing, because the PnL uses each position's
        // CurrentPrice.
        await _positionService.RefreshPricesAsync(openPositions);

        decimal positionPnL = 0m;
        foreach (var p in openPositions)
        {
            // Either of the two direction labels counts as long. Any other value, including null,
            // is treated as short. For example, entry 100, current 105, multiplier 10 and volume 2
            // give +100 long and −100 short.
            decimal dirMult = p.Direction is "看多" or "BUY" ? 1m : -1m;
            decimal pnl = (p.CurrentPrice - p.EntryPrice) * p.Multiplier * p.Volume * dirMult;
            positionPnL += pnl;
            _logger.LogInformation($"Position #{p.Id} {p.Symbol}: entry={p.EntryPrice} cur={p.CurrentPrice} pnl={pnl:F2}");
        }

        // The day's closes and fills are those dated after the previous settlement's date up to this
        // date (this date alone for a first settlement), so a night session's trades after midnight
        // on a non-trading day, or a day left unsettled, fall in exactly one settlement.
        var from = previous?.SettlementDate.Date ?? tradeDate.Date.AddDays(-1);
        bool InWindow(DateTime? time) => time?.Date > from && time?.Date <= tradeDate.Date;
        var closedPositions = await _positionService.GetClosedPositionsAsync();
        decimal tradingPnL = 0m;
        foreach (var p in closedPositions)
        {
            // Rows without a close time are ignored.
            if (InWindow(p.CloseTime))
            {
                decimal dirMult = p.Direction is "看多" or "BUY" ? 1m : -1m;
                // A missing or non-positive close price falls back to the current price. If that
                // is also non-positive, the position contributes 0.
                decimal closePrice = p.ClosePrice is > 0 ? p.ClosePrice.Value : p.CurrentPrice;
                decimal pnl = closePrice > 0
                    ? (closePrice - p.EntryPrice) * p.Multiplier * p.Volume * dirMult
                    : 0m;
                tradingPnL += pnl;
            }
        }

        decimal commission = await GetTodayCommissionAsync(conn, from, tradeDate);
        // The account's equity already holds the day's closed PnL and booked commission, so a first
        // settlement opens at the equity before them.
        if (previous == null) openingEquity -= tradingPnL - commission;
        // Zero or a negative sum, including the zero returned when the query fails, means no
        // recorded commission. The charge is then estimated from turnover, e.g. a turnover of
        // 1,000,000 gives 1,000,000 × 0.0001 = 100.
        if (commission <= 0)
        {
            decimal turnover = EstimateTurnover(openPositions, closedPositions, InWindow);
            commission = turnover * DefaultCommissionRate;
        }
        // After an earlier settlement the day's position PnL is the change since it: what takes the
        // previous closing to the account's equity now (balance + margin + frozen + floating PnL at
        // the refreshed prices), so a held position is not counted again.
        if (previous != null)
            positionPnL = account.Balance + account.Margin + account.Frozen + positionPnL - openingEquity - tradingPnL + commission;

        decimal margin = account.Margin;
        decimal frozen = account.Frozen;

        decimal totalPnL = tradingPnL + positionPnL;
        // Closing equity = opening equity + trading PnL + position PnL − commission.
        decimal closingEquity = openingEquity + totalPnL - commission;
        // A non-positive closing equity gives a ratio of 0 and so a risk level of 100, which also
        // avoids dividing by zero. For example, margin 20,000 on equity 100,000 gives a ratio of
        // 20 and a risk level of 80.
        decimal marginRatio = closingEquity > 0 ? margin / closingEquity * 100 : 0;
        decimal riskLevel = 100 - marginRatio;

        // UNIQUE(settlement_date, account_id) allows one row per account and day; a settled date
        // returned early above.
        await using var cmd = new NpgsqlCommand(@"
            INSERT INTO settlement_history
                (settlement_date, account_id, account_name,
                 opening_equity, deposit, withdraw,
                 trading_pnl, position_pnl, total_pnl,
                 commission, margin, frozen,
                 closing_equity, margin_ratio, risk_level,
                 status, create_time)
            VALUES
                (@date, @aid, @aname,
                 @oe, 0, 0,
                 @tpnl, @ppnl, @totalpnl,
                 @comm, @margin, @frozen,
                 @ce, @mr, @rl,
                 'settled', CURRENT_TIMESTAMP)
            RETURNING id, create_time", conn);

        cmd.Parameters.AddWithValue("@date", tradeDate.Date);
        cmd.Parameters.AddWithValue("@aid", accountId);
        cmd.Parameters.AddWithValue("@aname", account.AccountName);
        cmd.Parameters.AddWithValue("@oe", openingEquity);
        cmd.Parameters.AddWithValue("@tpnl", tradingPnL);
        cmd.Parameters.AddWithValue("@ppnl", positionPnL);
        cmd.Parameters.AddWithValue("@totalpnl", totalPnL);
        cmd.Parameters.AddWithValue("@comm", commission);
        cmd.Parameters.AddWithValue("@margin", margin);
        cmd.Parameters.AddWithValue("@frozen", frozen);
        cmd.Parameters.AddWithValue("@ce", closingEquity);
        // The stored and returned ratios are rounded to 2 places to match the DECIMAL(10,2)
        // columns. The money columns hold 2 places but are sent unrounded.
        cmd.Parameters.AddWithValue("@mr", Math.Round(marginRatio, 2));
        cmd.Parameters.AddWithValue("@rl", Math.Round(riskLevel, 2));

        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();
        // RETURNING always yields one row after a successful insert, so the single read gives the
        // id and the server timestamp.
        long id = reader.GetInt64(0);
        var createTime = reader.GetDateTime(1);
        await reader.CloseAsync();

        var result = new SettlementRecord
        {
            Id = id,
            SettlementDate = tradeDate.Date,
            AccountId = accountId,
            AccountName = account.AccountName,
            OpeningEquity = openingEquity,
            TradingPnL = tradingPnL,
            PositionPnL = positionPnL,
            TotalPnL = totalPnL,
            Commission = commission,
            Margin = margin,
            Frozen = frozen,
            ClosingEquity = closingEquity,
            MarginRatio = Math.Round(marginRatio, 2),
            RiskLevel = Math.Round(riskLevel, 2),
            Status = "settled",
            CreateTime = createTime,
            SettleTime = createTime,
        };

        _logger.LogInformation($"✅ 结算完成 {tradeDate:yyyy-MM-dd}: OE={openingEquity:N2} → CE={closingEquity:N2} PnL={totalPnL:N2}");
        return result;
    }

    public async Task<SettlementRecord?> GetSettlementAsync(DateTime tradeDate, long accountId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // If several rows share the date, the newest by create_time wins. Returns null when none
        // exist.
        await using var cmd = new NpgsqlCommand(@"SELECT * FROM settlement_history
                    WHERE settlement_date = @date AND account_id = @aid
                    ORDER BY create_time DESC LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@date", tradeDate.Date);
        cmd.Parameters.AddWithValue("@aid", accountId);

        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadSettlement(reader) : null;
    }

    public async Task<List<SettlementRecord>> GetRecentSettlementsAsync(long accountId, int limit = 20)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        await using var cmd = new NpgsqlCommand(@"SELECT * FROM settlement_history
                    WHERE account_id = @aid
                    ORDER BY settlement_date DESC LIMIT @lim", conn);
        cmd.Parameters.AddWithValue("@aid", accountId);
        cmd.Parameters.AddWithValue("@lim", limit);

        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<SettlementRecord>();
        while (await reader.ReadAsync())
            list.Add(ReadSettlement(reader));
        return list;
    }

    public async Task<decimal> GetEstimatedEquityAsync(long accountId)
    {
        var account = await _brokerService.GetAccountAsync();
        var openPositions = await _positionService.GetOpenPositionsAsync();
        await _positionService.RefreshPricesAsync(openPositions);

        decimal floatingPnL = 0m;
        foreach (var p in openPositions)
        {
            decimal dirMult = p.Direction is "看多" or "BUY" ? 1m : -1m;
            floatingPnL += (p.CurrentPrice - p.EntryPrice) * p.Multiplier * p.Volume * dirMult;
        }

        // The estimate adds balance, margin, frozen funds and floating PnL of open positions at
        // refreshed prices. It reads no stored settlement, and accountId is not used.
        return account.Balance + account.Margin + account.Frozen + floatingPnL;
    }

    private async Task<SettlementRecord?> GetPreviousSettlementAsync(NpgsqlConnection conn, DateTime tradeDate, long accountId)
    {
        await using var cmd = new NpgsqlCommand(@"SELECT * FROM settlement_history
                    WHERE account_id = @aid AND settlement_date < @date
                    ORDER BY settlement_date DESC LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@aid", accountId);
        cmd.Parameters.AddWithValue("@date", tradeDate.Date);

        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadSettlement(reader) : null;
    }

    /// <summary>
    /// Sums filled broker order commission dated after from up to the date. Any database error is logged and treated
    /// as 0, so settlement continues with an estimate.
    /// </summary>
    private static async Task<decimal> GetTodayCommissionAsync(NpgsqlConnection conn, DateTime from, DateTime tradeDate)
    {
        try
        {
            await using var cmd = new NpgsqlCommand(@"
                SELECT COALESCE(SUM(commission), 0)
                FROM broker_orders
                WHERE status = 'Filled' AND fill_time::date > @from AND fill_time::date <= @date", conn);
            cmd.Parameters.AddWithValue("@from", from);
            cmd.Parameters.AddWithValue("@date", tradeDate.Date);
            var result = await cmd.ExecuteScalarAsync();
            // COALESCE makes an empty day return 0 rather than null. Any non-decimal result is
            // also read as 0.
            return result is decimal d ? d : 0m;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"读取当日手续费失败: {ex.Message}");
            return 0m;
        }
    }

    /// <summary>
    /// Notional at entry price: price × multiplier × volume over the positions opened or closed in
    /// the settlement's window, so a day without either is charged nothing.
    /// </summary>
    private static decimal EstimateTurnover(List<TradingPosition> openPositions, List<TradingPosition> closedPositions, Func<DateTime?, bool> inWindow)
    {
        decimal turnover = 0;
        foreach (var p in openPositions.Concat(closedPositions))
            if (inWindow(p.EntryTime) || inWindow(p.CloseTime))
                turnover += p.EntryPrice * p.Multiplier * p.Volume;
        return turnover;
    }

    /// <summary>The table's DDL, also run by the core schema and by the risk rules before they read it.</summary>
    internal const string TableDdl = @"
            CREATE TABLE IF NOT EXISTS settlement_history (
                id BIGSERIAL PRIMARY KEY,
                settlement_date DATE NOT NULL,
                account_id BIGINT NOT NULL,
                account_name VARCHAR(100),
                opening_equity DECIMAL(20,2) DEFAULT 0,
                deposit DECIMAL(20,2) DEFAULT 0,
                withdraw DECIMAL(20,2) DEFAULT 0,
                trading_pnl DECIMAL(20,2) DEFAULT 0,
                position_pnl DECIMAL(20,2) DEFAULT 0,
                total_pnl DECIMAL(20,2) DEFAULT 0,
                commission DECIMAL(20,2) DEFAULT 0,
                tax DECIMAL(20,2) DEFAULT 0,
                margin DECIMAL(20,2) DEFAULT 0,
                frozen DECIMAL(20,2) DEFAULT 0,
                closing_equity DECIMAL(20,2) DEFAULT 0,
                margin_ratio DECIMAL(10,2) DEFAULT 0,
                risk_level DECIMAL(10,2) DEFAULT 100,
                status VARCHAR(20) DEFAULT 'pending',
                create_time TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                settle_time TIMESTAMP,
                UNIQUE(settlement_date, account_id)
            )";

    /// <summary>
    /// Runs before every query so the table exists on first use. IF NOT EXISTS makes it a no-op
    /// afterward, but it does not alter an existing table's columns.
    /// </summary>
    private static async Task EnsureTableAsync(NpgsqlConnection conn)
    {
        await using var cmd = new NpgsqlCommand(TableDdl, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// account_name, tax and settle_time are checked for null. The other columns are read directly
    /// and rely on their defaults or on SettleAsync always supplying them.
    /// </summary>
    private static SettlementRecord ReadSettlement(NpgsqlDataReader reader) => new()
    {
        Id = reader.GetInt64(reader.GetOrdinal("id")),
        SettlementDate = reader.GetDateTime(reader.GetOrdinal("settlement_date")),
        AccountId = reader.GetInt64(reader.GetOrdinal("account_id")),
        AccountName = reader.IsDBNull(reader.GetOrdinal("account_name")) ? "" : reader.GetString(reader.GetOrdinal("account_name")),
        OpeningEquity = reader.GetDecimal(reader.GetOrdinal("opening_equity")),
        Deposit = reader.GetDecimal(reader.GetOrdinal("deposit")),
        Withdraw = reader.GetDecimal(reader.GetOrdinal("withdraw")),
        TradingPnL = reader.GetDecimal(reader.GetOrdinal("trading_pnl")),
        PositionPnL = reader.GetDecimal(reader.GetOrdinal("position_pnl")),
        TotalPnL = reader.GetDecimal(reader.GetOrdinal("total_pnl")),
        Commission = reader.GetDecimal(reader.GetOrdinal("commission")),
        Tax = reader.IsDBNull(reader.GetOrdinal("tax")) ? 0 : reader.GetDecimal(reader.GetOrdinal("tax")),
        Margin = reader.GetDecimal(reader.GetOrdinal("margin")),
        Frozen = reader.GetDecimal(reader.GetOrdinal("frozen")),
        ClosingEquity = reader.GetDecimal(reader.GetOrdinal("closing_equity")),
        MarginRatio = reader.GetDecimal(reader.GetOrdinal("margin_ratio")),
        RiskLevel = reader.GetDecimal(reader.GetOrdinal("risk_level")),
        Status = reader.GetString(reader.GetOrdinal("status")),
        CreateTime = reader.GetDateTime(reader.GetOrdinal("create_time")),
        SettleTime = reader.IsDBNull(reader.GetOrdinal("settle_time")) ? null : reader.GetDateTime(reader.GetOrdinal("settle_time")),
    };
}

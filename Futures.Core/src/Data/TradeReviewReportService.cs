/*
 * Builds a weekly review of automated futures trading. It reads auto_trade_log rows for a date
 * window and groups them per execution into fill, exit, reject and skip statistics plus per-trade
 * live results. It then compares those live results, per strategy name, against backtests of a
 * matching strategy template. Rule checks over the statistics and comparisons produce improvement
 * suggestions, and the report, its summary and its formatted text go to review_report with child
 * rows in review_report_strategy and review_report_suggestion. GenerateAsync runs these steps in
 * order and raises OnReportGenerated last; every database entry point creates the report tables
 * first if they are absent.
 */
using System.Text;
using Npgsql;
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 周复盘报告服务：回测 vs 实盘 + 改进建议。
///
/// 设计要点:
/// - 实盘侧读 auto_trade_log（成交/止盈/止损），解析成交价与出场价算 PnL
/// - 回测侧用 IStrategyBacktestService.RunSavedStrategyBacktestAsync 跑策略模板，
///   与实盘头寸按「策略名」对账，量化回测偏差（乐观还是保守）
/// - 改进建议由规则推断 + 执行统计交叉生成
/// - 报告持久化到 review_report 及子表
/// </summary>
public class TradeReviewReportService : ITradeReviewReportService
{
    /// <summary>
    /// One static logger is shared by all instances; it logs due-check and generation progress and
    /// per-product backtest failures.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("TradeReviewReportService");

    /// <summary>
    /// Each database method asks this factory for a new connection and disposes it before
    /// returning, so no connection is held between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Used only while reconciling live trades against backtests; a failure here is logged per
    /// product and does not stop report generation.
    /// </summary>
    private readonly IStrategyBacktestService _backtestService;

    /// <summary>周复盘到期天数</summary>
    public const int WeeklyDueDays = 7;

    public TradeReviewReportService(IDbConnectionFactory db, IStrategyBacktestService backtestService)
    {
        _db = db;
        _backtestService = backtestService;
    }

    /// <inheritdoc />
    public event Action<TradeReviewReport>? OnReportGenerated;

    // ─── 周期判定（纯逻辑，可测） ───

    /// <inheritdoc />
    public bool IsWeeklyDue(DateTime? lastGeneratedAt) => IsDue(lastGeneratedAt, DateTime.Now, WeeklyDueDays);

    /// <inheritdoc />
    public async Task<DateTime?> GetLastGeneratedAtAsync()
    {
        // The tables are ensured first so that on a new database MAX runs over an empty
        // review_report and returns NULL instead of failing on a missing table.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);
        await using var cmd = new NpgsqlCommand("SELECT MAX(generated_at) FROM review_report", conn);
        var result = await cmd.ExecuteScalarAsync();
        // NULL, which arrives as DBNull, means no report was ever saved, and IsDue treats a null
        // last time as due.
        return result is null or DBNull ? null : Convert.ToDateTime(result);
    }

    /// <inheritdoc />
    public async Task<TradeReviewReport?> GenerateWeeklyIfDueAsync()
    {
        // The stored generated_at comes from the database's CURRENT_TIMESTAMP and is compared
        // against local DateTime.Now; e.g. a last run 6.99 days ago is not due, 7.0 days ago is.
        var last = await GetLastGeneratedAtAsync();
        // A null return tells the caller nothing was generated this time, which is distinct from a
        // report with zero activity.
        if (!IsDue(last, DateTime.Now, WeeklyDueDays)) return null;
        _logger.LogInformation("周复盘报告到期（上次: {last}），开始自动生成", last?.ToString("yyyy-MM-dd") ?? "无");
        var report = await GenerateAsync();
        _logger.LogInformation("周复盘报告已生成 #{id} 周期 {start} ~ {end}", report.Id, report.PeriodStart.ToString("MM-dd"), report.PeriodEnd.ToString("MM-dd"));
        return report;
    }

    // ─── 报告生成 ───

    /// <inheritdoc />
    public async Task<TradeReviewReport> GenerateAsync(DateTime? periodStart = null, DateTime? periodEnd = null)
    {
        // The end is pushed to the last tick of its calendar day, so an end of 15:30 on some day
        // becomes 23:59:59.9999999 on that same day and the whole day is included.
        var end = (periodEnd ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
        // The default start is six days before the end date, so with WeeklyDueDays of 7 the window
        // spans seven calendar days including the end day; an explicit start is cut to midnight.
        var start = (periodStart ?? end.Date.AddDays(-(WeeklyDueDays - 1))).Date;

        // 1. 读取成交日志
        var logs = await LoadLogsAsync(start, end);

        // 2. 分析 → 执行统计 + 实盘头寸
        var analysis = AnalyzeLogs(logs);
        // This is the same stats object that AnalyzeLogs filled, not a copy taken at this point.
        var stats = analysis.Stats;

        // 3. 回测 vs 实盘对账
        var snapshots = await BuildStrategySnapshotsAsync(analysis.LiveTrades, start, end);

        // 4. 改进建议
        var suggestions = BuildSuggestions(stats, snapshots);

        // GeneratedAt here is local time for the in-memory report; the saved row takes its own
        // timestamp from the database instead.
        var report = new TradeReviewReport
        {
            PeriodStart = start,
            PeriodEnd = end,
            GeneratedAt = DateTime.Now,
            AutoStats = stats,
            StrategySnapshots = snapshots,
            Suggestions = suggestions
        };
        // The summary must be set before the report text is built, because BuildReportText prints
        // SummaryText under its conclusion heading.
        report.SummaryText = BuildSummary(report);
        report.ReportText = BuildReportText(report);

        // The id is assigned only after the parent row and all child rows are inserted, so event
        // handlers see the persisted id.
        report.Id = await SaveAsync(report);
        // Handlers run synchronously after saving, so an exception thrown by one reaches the
        // caller while the report is already stored.
        OnReportGenerated?.Invoke(report);
        return report;
    }

    // ─── 历史报告 ───

    /// <inheritdoc />
    public async Task<List<TradeReviewReport>> GetRecentReportsAsync(int limit = 5)
    {
        var reports = new List<TradeReviewReport>();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureTableAsync(conn);

        // Ties on generated_at are broken by id descending so the later insert comes first; limit
        // comes straight from the caller.
        await using var cmd = new NpgsqlCommand(@"
            SELECT * FROM review_report ORDER BY generated_at DESC, id DESC LIMIT @lim", conn);
        cmd.Parameters.AddWithValue("@lim", limit);
        // The report reader is disposed before the child queries start, because a single Npgsql
        // connection allows only one open reader at a time.
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                reports.Add(ReadReport(reader));
        }

        // With no reports there are no ids to look up, so the child queries are skipped entirely.
        if (reports.Count == 0) return reports;

        // 批量加载子表
        var ids = reports.Select(r => r.Id).ToList();

        // Each child table is loaded with one query for all reports, using a PostgreSQL array
        // parameter with ANY instead of one query per report.
        await using (var sCmd = new NpgsqlCommand(@"
                SELECT * FROM review_report_strategy WHERE report_id = ANY(@ids) ORDER BY live_trades DESC", conn))
        {
            // A List of long is sent by Npgsql as a bigint array, matching the report_id column
            // type.
            sCmd.Parameters.AddWithValue("@ids", ids);
            await using var sReader = await sCmd.ExecuteReaderAsync();
            var snapshots = new List<(long reportId, StrategyPerformanceSnapshot snap)>();
            while (await sReader.ReadAsync())
                snapshots.Add((sReader.GetInt64(sReader.GetOrdinal("report_id")), ReadSnapshot(sReader)));
            // Closed explicitly so the suggestion query can open its reader on the same connection
            // while this using scope is still active.
            await sReader.CloseAsync();

            await using var gCmd = new NpgsqlCommand(@"
                SELECT * FROM review_report_suggestion WHERE report_id = ANY(@ids) ORDER BY id", conn);
            gCmd.Parameters.AddWithValue("@ids", ids);
            await using var gReader = await gCmd.ExecuteReaderAsync();
            var suggestions = new List<(long reportId, ImprovementSuggestion sug)>();
            while (await gReader.ReadAsync())
                suggestions.Add((gReader.GetInt64(gReader.GetOrdinal("report_id")), ReadSuggestion(gReader)));

            foreach (var report in reports)
            {
                // Rows are matched to reports by id in memory, keeping the SQL order: snapshots by
                // live trade count descending, suggestions by insertion id.
                report.StrategySnapshots.AddRange(snapshots.Where(s => s.reportId == report.Id).Select(s => s.snap));
                report.Suggestions.AddRange(suggestions.Where(s => s.reportId == report.Id).Select(s => s.sug));
            }
        }
        return reports;
    }

    // ─── 核心：回测 vs 实盘对账 ───

    private async Task<List<StrategyPerformanceSnapshot>> BuildStrategySnapshotsAsync(
        IReadOnlyList<LiveTrade> liveTrades, DateTime start, DateTime end)
    {
        var snapshots = new List<StrategyPerformanceSnapshot>();
        // No live trades means no strategies to reconcile, and the empty list later makes the
        // report text print its no-data line.
        if (liveTrades == null || liveTrades.Count == 0) return snapshots;

        // 按策略名分组
        var groups = liveTrades.GroupBy(t => t.StrategyName)
            .OrderByDescending(g => g.Count())
            .ToList();

        // 每次报告最多跑 12 个策略×品种回测（避免长生成时间）
        int totalBacktests = 0;

        // Groups are visited in descending trade count, so the shared budget of 12 backtests goes
        // to the most-traded strategies first; the default string grouping is ordinal and
        // case-sensitive.
        foreach (var group in groups)
        {
            var strategyName = string.IsNullOrWhiteSpace(group.Key) ? "（未命名策略）" : group.Key;
            var trades = group.ToList();
            // Open trades count toward LiveTrades but not toward win rate, average or profit
            // factor; e.g. 5 trades with 1 open and 3 winners among 4 closed gives 75%.
            var liveClosed = trades.Where(t => !t.IsOpen).ToList();

            var snap = new StrategyPerformanceSnapshot
            {
                StrategyName = strategyName,
                LiveTrades = trades.Count,
                LiveWinRate = liveClosed.Count > 0 ? liveClosed.Count(t => t.IsWin) * 100.0 / liveClosed.Count : 0,
                LiveAvgPnLPercent = liveClosed.Count > 0 ? liveClosed.Sum(t => t.PnLPercent) / liveClosed.Count : 0,
                LiveProfitFactor = ProfitFactor(liveClosed.Select(t => t.PnLPercent)),
            };
            // This note can be replaced below by the gap, no-data or unmatched note, so it
            // survives only when none of those apply.
            if (liveClosed.Count < trades.Count)
                snap.Note = $"其中 {trades.Count - liveClosed.Count} 笔持仓中（胜率按已出场计算）";

            // 找匹配的内置策略模板
            var strategy = FuturesStrategy.AllWithCustom.FirstOrDefault(
                s => string.Equals(s.Name, strategyName, StringComparison.Ordinal));

            // Lookup is an exact ordinal name match; once 12 backtests have run, later matched
            // strategies keep only their live figures and get no backtest figures or note from
            // this block.
            if (strategy != null && totalBacktests < 12)
            {
                // 对实盘涉及的每个品种各跑一次回测（最多 4 个品种）
                var btTrades = new List<BacktestTrade>();
                // Products are taken in first-seen order without duplicates and capped at four per
                // strategy, which also bounds how fast the budget is used.
                foreach (var product in trades.Select(t => t.ProductId).Distinct().Take(4))
                {
                    try
                    {
                        // Every backtest uses the same fixed sizing and exits over the same window
                        // as the live trades: 100000 capital, 20% per position, 5% stop loss and
                        // 8% take profit.
                        var config = new BacktestConfig
                        {
                            ProductId = product,
                            StrategyId = strategy.Id,
                            StrategyName = "futures_strategy",
                            StartDate = start,
                            EndDate = end,
                            InitialCapital = 100_000m,
                            PositionSizeFraction = 0.2m,
                            MainContractOnly = true,
                            FixedStopLossPct = 0.05m,
                            FixedTakeProfitPct = 0.08m,
                        };
                        // The strategy id is passed both as an argument and inside the config; a
                        // null result or null trade list simply adds nothing.
                        var result = await _backtestService.RunSavedStrategyBacktestAsync(strategy.Id, config);
                        if (result?.Trades != null) btTrades.AddRange(result.Trades);
                    }
                    catch (Exception ex)
                    {
                        // A failed product is logged and skipped, yet still consumes one unit of
                        // the budget because the counter is incremented after the try block.
                        _logger.LogWarning(ex, "策略回测失败 {strategy}/{product}", strategyName, product);
                    }
                    totalBacktests++;
                    // This ends only the product loop; the outer loop keeps building live-only
                    // snapshots for the remaining strategies.
                    if (totalBacktests >= 12) break;
                }

                // Trades from all of the strategy's products are pooled into one set of backtest
                // figures.
                if (btTrades.Count > 0)
                {
                    snap.BacktestTrades = btTrades.Count;
                    // Backtest wins are judged by absolute PnL above zero, whereas live wins use
                    // PnLPercent above zero from AnalyzeLogs.
                    snap.BacktestWinRate = btTrades.Count(t => t.PnL > 0) * 100.0 / btTrades.Count;
                    snap.BacktestAvgPnLPercent = btTrades.Sum(t => t.PnLPercent) / btTrades.Count;
                    snap.BacktestProfitFactor = ProfitFactor(btTrades.Select(t => t.PnLPercent));

                    // Positive gaps mean the backtest looked better than live trading; e.g.
                    // backtest 60% against live 35% gives a win-rate gap of +25 points.
                    snap.WinRateGap = snap.BacktestWinRate - snap.LiveWinRate;
                    snap.AvgPnLGap = snap.BacktestAvgPnLPercent - snap.LiveAvgPnLPercent;

                    // This replaces any open-position note, so the significant-gap warning takes
                    // precedence in the report.
                    if (snap.HasSignificantGap)
                        snap.Note = $"回测乐观偏差 +{snap.WinRateGap:F0}pp — 优先复核该策略参数";
                }
                else
                {
                    // Reached both when history is missing and when every product's backtest
                    // failed or returned no trades.
                    snap.Note = "回测无数据（该品种缺历史行情），暂无法对账";
                }
            }
            else if (strategy == null)
            {
                // Strategies without a template keep zero backtest figures, which later triggers
                // the missing-backtest suggestion.
                snap.Note = "未匹配到内置策略模板（自定义/期权策略不计回测对账）";
            }

            snapshots.Add(snap);
        }
        return snapshots;
    }

    // ─── 摘要与正文 ───

    private static string BuildSummary(TradeReviewReport r)
    {
        // The summary is a single line reused as the report's conclusion; its figures come from
        // AutoStats and the suggestion count.
        var s = r.AutoStats;
        return $"周期 {r.PeriodStart:MM-dd}~{r.PeriodEnd:MM-dd}: 挂单 {s.TotalExecutions} 笔 / 成交 {s.FilledCount} 笔"
            + $"（止盈 {s.TpCount} | 止损 {s.SlCount} | 持仓中 {s.OpenCount}），胜率 {s.WinRateText}，"
            + $"累计 {s.TotalPnLText}，改进建议 {r.Suggestions.Count} 条";
    }

    /// <summary>
    /// Renders a fixed three-section text: execution results, per-strategy live versus backtest,
    /// then suggestions, closing with the summary line.
    /// </summary>
    private static string BuildReportText(TradeReviewReport r)
    {
        var sb = new StringBuilder();
        var s = r.AutoStats;
        sb.AppendLine("╔══════════════════════════════════════════╗");
        sb.AppendLine($"║  自动执行复盘报告  {r.PeriodText}  ║");
        sb.AppendLine("╚══════════════════════════════════════════╝");
        sb.AppendLine($"生成: {r.GeneratedAt:yyyy-MM-dd HH:mm} | 周期: {r.PeriodStart:MM-dd} ~ {r.PeriodEnd:MM-dd}");
        sb.AppendLine();

        sb.AppendLine("📊 一、自动执行战绩");
        sb.AppendLine($"  挂单 {s.TotalExecutions} 笔 | 成交 {s.FilledCount} 笔 | 止盈 {s.TpCount} | 止损 {s.SlCount} | 持仓中 {s.OpenCount}");
        sb.AppendLine($"  胜率 {s.WinRateText}（{s.ClosedCount} 笔已出场） | 平均单笔 {s.AvgPnLText} | 累计 {s.TotalPnLText}");
        sb.AppendLine($"  盈利因子 {s.ProfitFactorText} | 平均滑点 {s.SlippageText} | 平均持仓 {s.HoldingText}");
        sb.AppendLine($"  被拒 {s.RejectCount} 次 | 跳过 {s.SkipCount} 次");
        // AnalyzeLogs already keeps at most three reasons, so Take(3) only guards against longer
        // lists set elsewhere.
        if (s.RejectReasons.Count > 0) sb.AppendLine($"  被拒原因: {string.Join("；", s.RejectReasons.Take(3))}");
        if (s.SkipReasons.Count > 0) sb.AppendLine($"  跳过原因: {string.Join("；", s.SkipReasons.Take(3))}");
        sb.AppendLine();

        sb.AppendLine("📈 二、回测 vs 实盘对账（按策略）");
        if (r.StrategySnapshots.Count == 0)
        {
            sb.AppendLine("  （本周期无已成交自动执行，暂无可对账策略）");
        }
        else
        {
            foreach (var snap in r.StrategySnapshots)
            {
                sb.AppendLine($"  「{snap.StrategyName}」");
                // The format gives positives a plus sign, negatives a minus and zero plain, e.g.
                // 1.5 prints as +1.50.
                sb.AppendLine($"    实盘: {snap.LiveTrades} 笔 | 胜率 {snap.LiveWinRateText} | 均盈亏 {snap.LiveAvgPnLPercent:+0.00;-0.00;0.00}%");
                sb.AppendLine($"    回测: {snap.BacktestTrades} 笔 | 胜率 {snap.BacktestWinRateText} | 均盈亏 {snap.BacktestAvgPnLPercent:+0.00;-0.00;0.00}% | 偏差 {snap.GapText}");
                if (!string.IsNullOrEmpty(snap.Note)) sb.AppendLine($"    → {snap.Note}");
            }
        }
        sb.AppendLine();

        sb.AppendLine($"💡 三、系统改进建议（{r.Suggestions.Count} 条）");
        if (r.Suggestions.Count == 0)
        {
            sb.AppendLine("  本期运行健康，无改进建议。保持现有参数与节奏即可。");
        }
        else
        {
            foreach (var sug in r.Suggestions)
            {
                sb.AppendLine($"  [{sug.Severity}] {sug.Category} · {sug.Title}");
                sb.AppendLine($"    现象: {sug.Evidence}");
                sb.AppendLine($"    建议: {sug.Suggestion}");
            }
        }
        sb.AppendLine();
        sb.AppendLine("── 结论 ──");
        // SummaryText is read here, which is why GenerateAsync assigns it before calling this
        // method.
        sb.AppendLine(r.SummaryText);
        sb.AppendLine();
        sb.AppendLine("（建议由系统自动生成，是否采纳由人决定；修改后下期报告自动核对是否改善）");

        return sb.ToString();
    }

    // ─── 纯逻辑（internal，便于单元测试） ───

    internal static decimal ComputePnLPercent(decimal entry, decimal exit, string direction)
    {
        // A zero or negative entry price yields 0 instead of dividing by zero or by a negative
        // base.
        if (entry <= 0) return 0;
        var pct = (exit - entry) / entry * 100m;
        // Short trades flip the sign; e.g. entry 100 and exit 95 is -5% raw and becomes +5% for a
        // short.
        return direction == "看空" ? -pct : pct;
    }

    /// <summary>计算盈利因子 = Σ盈利 / |Σ亏损|；无亏损且有盈利为 999；无样本为 0</summary>
    private static decimal ProfitFactor(IEnumerable<decimal> pnls)
    {
        // Materialised once so the sequence is enumerated a single time for both sums.
        var arr = pnls.ToList();
        var gross = arr.Where(p => p > 0).Sum();
        var gross2 = Math.Abs(arr.Where(p => p < 0).Sum());
        // Losses totalling 0.01 or less count as no losses; e.g. gains 3.0 with losses -0.005
        // return the 999 sentinel instead of a ratio of 600.
        if (gross2 > 0.01m) return gross / gross2;
        return gross > 0 ? 999m : 0m;
    }

    /// <summary>
    /// 判定是否到期：超过 <paramref name="dueDays"/> 天或无历史记录
    /// </summary>
    internal static bool IsDue(DateTime? lastGeneratedAt, DateTime now, int dueDays = WeeklyDueDays)
    {
        if (lastGeneratedAt == null) return true;
        // Fractional days are compared, so exactly seven days after the last report is already
        // due.
        return (now - lastGeneratedAt.Value).TotalDays >= dueDays;
    }

    /// <summary>按 ExecutionId 分组聚合日志（纯逻辑，可测）</summary>
    internal static AutoExecutionAnalysis AnalyzeLogs(IReadOnlyList<AutoTradeLogEntry> logs)
    {
        var analysis = new AutoExecutionAnalysis();
        var stats = analysis.Stats;
        // Null or empty input returns all-zero stats and no live trades rather than throwing.
        if (logs == null || logs.Count == 0) return analysis;

        var rejectReasons = new List<string>();
        var skipReasons = new List<string>();
        double totalHoldingHours = 0;
        decimal totalSlippagePct = 0;
        int slippageCount = 0;

        // Rows whose execution id is 0, which ReadLog uses for a null execution_id, are excluded
        // from every count.
        foreach (var group in logs.Where(l => l.ExecutionId > 0).GroupBy(l => l.ExecutionId))
        {
            var entries = group.ToList();

            // A reject takes precedence: such a group counts only as rejects, even if it also
            // holds place or fill rows.
            if (entries.Any(e => e.Action == "reject"))
            {
                // Every reject row is counted, so one execution with two reject rows adds 2 to
                // RejectCount.
                stats.RejectCount += entries.Count(e => e.Action == "reject");
                rejectReasons.AddRange(
                    entries.Where(e => e.Action == "reject" && !string.IsNullOrWhiteSpace(e.Message))
                           .Select(e => e.Message));
                continue;
            }

            if (entries.Any(e => e.Action == "skip"))
            {
                stats.SkipCount += entries.Count(e => e.Action == "skip");
                skipReasons.AddRange(
                    entries.Where(e => e.Action == "skip" && !string.IsNullOrWhiteSpace(e.Message))
                           .Select(e => e.Message));
                // A group that was only skipped ends here, while a skip followed by a place goes
                // on to count as an execution.
                if (!entries.Any(e => e.Action == "place")) continue;
            }

            // 一笔试图执行
            if (entries.Any(e => e.Action == "place")) stats.TotalExecutions++;

            // Logs arrive ordered by action_time, so this is the earliest fill; a placed order
            // with no fill counts only toward TotalExecutions.
            var fill = entries.FirstOrDefault(e => e.Action == "fill");
            if (fill == null) continue; // 挂单未成交（取消/过期）

            stats.FilledCount++;
            // The first non-blank strategy name in the group is used, taken from any action row;
            // an empty name is grouped as unnamed later.
            var strategyName = entries.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.StrategyName))?.StrategyName ?? "";
            // A missing direction is treated as long, which fixes the sign of both slippage and
            // PnL.
            var direction = string.IsNullOrWhiteSpace(fill.Direction) ? "看多" : fill.Direction;
            var planEntry = entries.FirstOrDefault(e => e.Action == "place");
            // Only the first exit row of either kind is used, so a later second exit does not
            // change the result.
            var exit = entries.FirstOrDefault(e => e.Action is "tp_exit" or "sl_exit");

            decimal liveSlippagePct = 0;
            if (planEntry != null && planEntry.Price > 0 && fill.Price > 0)
            {
                // Slippage is signed so positive means a worse entry: a long filled at 101 against
                // a plan of 100 is +1%, and a short filled at 99 is also +1%.
                var slip = (double)(fill.Price - planEntry.Price) / (double)planEntry.Price * 100.0;
                if (direction == "看空") slip = -slip;
                liveSlippagePct = (decimal)slip;
                totalSlippagePct += liveSlippagePct;
                slippageCount++;
            }

            if (exit != null)
            {
                // Each closed trade adds to exactly one of TpCount or SlCount, because exit is
                // only ever tp_exit or sl_exit.
                stats.ClosedCount++;
                if (exit.Action == "tp_exit") stats.TpCount++;
                if (exit.Action == "sl_exit") stats.SlCount++;

                // PnL is measured from the actual fill price, not the planned price, so slippage
                // is already reflected in it.
                var pnl = ComputePnLPercent(fill.Price, exit.Price, direction);
                stats.TotalPnLPercent += pnl;
                if (pnl > 0) stats.WinCount++;
                totalHoldingHours += (exit.ActionTime - fill.ActionTime).TotalHours;
                // IsWin is true only for strictly positive PnL, so a break-even exit counts as a
                // loss in the win rate.
                analysis.LiveTrades.Add(new LiveTrade(strategyName, fill.ProductId, direction, fill.Price, exit.Price, pnl, pnl > 0, false, (exit.ActionTime - fill.ActionTime).TotalHours, liveSlippagePct));
            }
            else
            {
                stats.OpenCount++;
                // Open trades carry zero exit price, PnL and holding time and are flagged open so
                // later averages can exclude them.
                analysis.LiveTrades.Add(new LiveTrade(strategyName, fill.ProductId, direction, fill.Price, 0, 0, false, true, 0, liveSlippagePct));
            }
        }

        // Averages divide by closed trades only; e.g. total +6% over 3 closed trades gives +2%
        // even if others remain open.
        stats.AvgPnLPercent = stats.ClosedCount > 0 ? stats.TotalPnLPercent / stats.ClosedCount : 0;
        stats.AvgHoldingHours = stats.ClosedCount > 0 ? totalHoldingHours / stats.ClosedCount : 0;
        // Slippage is averaged over every fill with valid prices, including positions that are
        // still open.
        stats.AvgSlippagePercent = slippageCount > 0 ? totalSlippagePct / slippageCount : 0;
        stats.ProfitFactor = ProfitFactor(analysis.LiveTrades.Where(t => !t.IsOpen).Select(t => t.PnLPercent));
        // Only the three most frequent reasons are kept for the stored stats and the report text.
        stats.RejectReasons = TopReasons(rejectReasons, 3);
        stats.SkipReasons = TopReasons(skipReasons, 3);
        return analysis;
    }

    /// <summary>
    /// Reasons are ranked by frequency and then by ordinal text, and repeats get a count suffix;
    /// e.g. A, B, A yields "A ×2" then "B".
    /// </summary>
    private static List<string> TopReasons(List<string> reasons, int count) =>
        reasons.GroupBy(r => r).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
               .Take(count)
               .Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key)
               .ToList();

    /// <summary>
    /// 规则化改进建议。纯逻辑（可测）。
    /// </summary>
    internal static List<ImprovementSuggestion> BuildSuggestions(
        AutoExecutionStats? stats, IReadOnlyList<StrategyPerformanceSnapshot> snapshots)
    {
        var list = new List<ImprovementSuggestion>();
        // Null stats yield no suggestions, but an empty snapshot list still allows the
        // execution-level rules to fire.
        if (stats == null) return list;

        // 1. 回测 vs 实盘显著乐观
        foreach (var snap in snapshots.Where(s => s.HasSignificantGap))
        {
            // Rules are applied in a fixed order and that order becomes the saved suggestion
            // order, which GetRecentReportsAsync restores by id.
            Add("高", "策略", $"策略「{snap.StrategyName}」回测明显乐观",
                 $"回测胜率 {snap.BacktestWinRate:F1}%（{snap.BacktestTrades} 笔）vs 实盘 {snap.LiveWinRate:F1}%（{snap.LiveTrades} 笔），偏差 +{snap.WinRateGap:F0}pp",
                 "到「出场规则对比 / 期货回测」页复核该策略参数（止盈是否过早、滑点手续费假设是否过小），用自定义变体试参数，验证有效再改主模板");
        }

        // 2. 实盘胜率低（绝对值）
        foreach (var snap in snapshots.Where(s => s.LiveTrades >= 3 && s.LiveWinRate < 40
                                                  && (s.LiveWinRate > 0 || s.LiveAvgPnLPercent < 0)))
        {
            // The extra condition skips a 0% win rate unless the average is negative, so e.g. 3
            // trades all still open (0% and 0 average) do not trigger it.
            Add("中", "策略", $"策略「{snap.StrategyName}」实盘胜率偏低",
                 $"实盘 {snap.LiveTrades} 笔，胜率 {snap.LiveWinRate:F1}%，平均单笔 {snap.LiveAvgPnLPercent:+0.00;-0.00;0.00}%",
                 "在「策略权重编辑」页下调该策略权重或创建变体小仓位试跑，连续 2 周未改善则停用");
        }

        // 3. 市价滑点偏大
        if (stats.FilledCount >= 3 && stats.AvgSlippagePercent > 1.0m)
        {
            // Requires at least three fills so a single bad fill cannot trigger it; e.g. an
            // average of 1.2% over 4 fills does.
            Add("中", "执行", "市价单滑点偏大",
                 $"平均入场偏离 +{stats.AvgSlippagePercent:F2}%（{stats.FilledCount} 笔成交）",
                 "「优」时机自动执行改为挂计划价限价单（或限价+市价组合），并把滑点假设调大后重新回测");
        }

        // 4. 止损占比过高
        if (stats.SlCount >= 2 && stats.SlCount > stats.TpCount)
        {
            // Fires only when stop losses outnumber take profits and there are at least two; e.g.
            // 2 stops against 2 profits does not fire.
            Add("中", "执行", "止损出场频繁",
                 $"本期止损 {stats.SlCount} 笔 vs 止盈 {stats.TpCount} 笔（共出场 {stats.ClosedCount} 笔）",
                 "检查止损宽度是否过窄（相对 ATR）与入场是否追价；到「出场规则对比」页试更宽的止损/移动止损");
        }

        // 5. 跳过过多
        var attempts = stats.TotalExecutions + stats.SkipCount;
        // Skips are counted per row while executions are counted per group; e.g. 3 skips and 2
        // executions give 60% and trigger the rule.
        if (stats.SkipCount >= 3 && attempts > 0 && (double)stats.SkipCount / attempts >= 0.5)
        {
            Add("中", "时机", "等待/跳过机会过多",
                 $"本期跳过 {stats.SkipCount} 次（占尝试的 {(double)stats.SkipCount / attempts * 100:F0}%）",
                 "复核时机评估阈值是否过严（优/良只在信号共振时给出）；检查计划快照完整性（缺止损/止盈导致跳过）");
        }

        // 6. 被拒过多
        if (stats.RejectCount >= 2)
        {
            // The evidence lists at most three of the stored top reasons beside the total reject
            // count.
            Add("高", "风控", "多次下单被拒",
                 $"本期被拒 {stats.RejectCount} 次：{string.Join("；", stats.RejectReasons.Take(3))}",
                 "检查账户资金/风控限额（MaxPosition/保证金）/交易权限与行情连接状态，修复前暂停自动执行");
        }

        // 7. 有实盘但无回测
        foreach (var snap in snapshots
                 .Where(s => s.LiveTrades > 0 && s.BacktestTrades == 0))
        {
            // This also fires for strategies with no template or cut off by the backtest budget,
            // because backtest figures are only filled in when trades were found.
            Add("低", "数据", $"策略「{snap.StrategyName}」缺回测行情",
                 $"实盘 {snap.LiveTrades} 笔但同周期回测无数据",
                 "补充该品种历史行情后重新生成报告，再评估回测 vs 实盘差异");
        }

        // 8. 无成交
        if (stats.FilledCount == 0 && (stats.TotalExecutions > 0 || stats.SkipCount > 0 || stats.RejectCount > 0))
        {
            // Fires only when there was some activity, so a period with no logs at all produces no
            // suggestion.
            Add("低", "执行", "本期无自动成交",
                 $"挂单 {stats.TotalExecutions} 笔 / 被拒 {stats.RejectCount} / 跳过 {stats.SkipCount}，无一成交",
                 "确认自动执行开关开启、机会时机为优/良且计划快照完整；限价单持续不成交时考虑提高评分门槛减少无效挂单");
        }

        // 9. 净亏损
        if (stats.ClosedCount >= 3 && stats.AvgPnLPercent < -2.0m)
        {
            // Needs at least three closed trades and an average loss worse than -2%, e.g. -2.5%
            // over 4 exits.
            Add("高", "风控", "本期自动执行平均亏损",
                 $"已出场 {stats.ClosedCount} 笔，平均单笔 {stats.AvgPnLPercent:F2}%，累计 {stats.TotalPnLPercent:F2}%",
                 "暂停自动执行并复盘（入场时机/止损宽度/信号源一致性），修复后重开；下期报告自动核对是否改善");
        }

        return list;

        // The local helper appends to the list captured from the enclosing method, so the rules
        // above only describe their suggestions.
        void Add(string severity, string category, string title, string evidence, string suggestion)
        {
            list.Add(new ImprovementSuggestion { Severity = severity, Category = category, Title = title, Evidence = evidence, Suggestion = suggestion });
        }
    }

    // ─── 持久化 ───

    private async Task<List<AutoTradeLogEntry>> LoadLogsAsync(DateTime start, DateTime end)
    {
        var list = new List<AutoTradeLogEntry>();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // EnsureTableAsync creates only the review tables, so auto_trade_log must already exist
        // for this query to succeed.
        await EnsureTableAsync(conn);
        await using var cmd = new NpgsqlCommand(@"
            SELECT * FROM auto_trade_log
            WHERE action_time >= @start AND action_time < @end
            ORDER BY action_time", conn);
        // The lower bound is inclusive and the upper bound exclusive, and since end is the day's
        // last tick the whole end day is covered.
        cmd.Parameters.AddWithValue("@start", start);
        cmd.Parameters.AddWithValue("@end", end);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(ReadLog(reader));
        return list;
    }

    private async Task<long> SaveAsync(TradeReviewReport r)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The parent row is inserted first because both child tables reference its id.
        await EnsureTableAsync(conn);

        var s = r.AutoStats;
        await using var cmd = new NpgsqlCommand(@"
            INSERT INTO review_report
                (period_start, period_end, generated_at,
                 auto_total_executions, auto_filled, auto_tp, auto_sl, auto_open,
                 auto_reject, auto_skip, auto_closed, auto_win, auto_win_rate,
                 auto_total_pnl, auto_avg_pnl, auto_avg_slippage, auto_avg_holding_hours, auto_profit_factor,
                 summary_text, report_text)
            VALUES
                (@pstart, @pend, CURRENT_TIMESTAMP,
                 @tot, @filled, @tp, @sl, @open,
                 @reject, @skip, @closed, @win, @winrate,
                 @totalpnl, @avgpnl, @slippage, @holding, @pf,
                 @summary, @text)
            RETURNING id", conn);
        // Both columns are DATE, so time parts are dropped and the last-tick end is stored simply
        // as the end date.
        cmd.Parameters.AddWithValue("@pstart", r.PeriodStart.Date);
        cmd.Parameters.AddWithValue("@pend", r.PeriodEnd.Date);
        cmd.Parameters.AddWithValue("@tot", s.TotalExecutions);
        cmd.Parameters.AddWithValue("@filled", s.FilledCount);
        cmd.Parameters.AddWithValue("@tp", s.TpCount);
        cmd.Parameters.AddWithValue("@sl", s.SlCount);
        cmd.Parameters.AddWithValue("@open", s.OpenCount);
        cmd.Parameters.AddWithValue("@reject", s.RejectCount);
        cmd.Parameters.AddWithValue("@skip", s.SkipCount);
        cmd.Parameters.AddWithValue("@closed", s.ClosedCount);
        cmd.Parameters.AddWithValue("@win", s.WinCount);
        // Values are rounded to the scale of their target columns, three decimals for rates and
        // gaps and four for the rest.
        cmd.Parameters.AddWithValue("@winrate", Math.Round(s.WinRate, 3));
        cmd.Parameters.AddWithValue("@totalpnl", Math.Round(s.TotalPnLPercent, 4));
        cmd.Parameters.AddWithValue("@avgpnl", Math.Round(s.AvgPnLPercent, 4));
        cmd.Parameters.AddWithValue("@slippage", Math.Round(s.AvgSlippagePercent, 4));
        // Average holding hours is a double in memory and a decimal column, hence the cast before
        // rounding.
        cmd.Parameters.AddWithValue("@holding", Math.Round((decimal)s.AvgHoldingHours, 4));
        cmd.Parameters.AddWithValue("@pf", Math.Round(s.ProfitFactor, 4));
        cmd.Parameters.AddWithValue("@summary", r.SummaryText);
        cmd.Parameters.AddWithValue("@text", r.ReportText);
        // RETURNING id hands back the BIGSERIAL key as a long, which the child inserts then use as
        // report_id.
        var id = (long)await cmd.ExecuteScalarAsync()!;

        foreach (var snap in r.StrategySnapshots)
        {
            await using var sCmd = new NpgsqlCommand(@"
                INSERT INTO review_report_strategy
                    (report_id, strategy_name,
                     live_trades, live_win_rate, live_avg_pnl, live_profit_factor,
                     backtest_trades, backtest_win_rate, backtest_avg_pnl, backtest_profit_factor,
                     win_rate_gap, avg_pnl_gap, note)
                VALUES
                    (@rid, @sname,
                     @lt, @lwr, @lap, @lpf,
                     @bt, @bwr, @bap, @bpf,
                     @wgap, @pgap, @note)", conn);
            sCmd.Parameters.AddWithValue("@rid", id);
            sCmd.Parameters.AddWithValue("@sname", snap.StrategyName);
            sCmd.Parameters.AddWithValue("@lt", snap.LiveTrades);
            sCmd.Parameters.AddWithValue("@lwr", Math.Round(snap.LiveWinRate, 3));
            sCmd.Parameters.AddWithValue("@lap", Math.Round(snap.LiveAvgPnLPercent, 4));
            sCmd.Parameters.AddWithValue("@lpf", Math.Round(snap.LiveProfitFactor, 4));
            sCmd.Parameters.AddWithValue("@bt", snap.BacktestTrades);
            sCmd.Parameters.AddWithValue("@bwr", Math.Round(snap.BacktestWinRate, 3));
            sCmd.Parameters.AddWithValue("@bap", Math.Round(snap.BacktestAvgPnLPercent, 4));
            sCmd.Parameters.AddWithValue("@bpf", Math.Round(snap.BacktestProfitFactor, 4));
            sCmd.Parameters.AddWithValue("@wgap", Math.Round(snap.WinRateGap, 3));
            sCmd.Parameters.AddWithValue("@pgap", Math.Round(snap.AvgPnLGap, 4));
            // The note goes to a VARCHAR(500) column; the notes produced in this class are short
            // fixed texts.
            sCmd.Parameters.AddWithValue("@note", snap.Note);
            await sCmd.ExecuteNonQueryAsync();
        }

        foreach (var sug in r.Suggestions)
        {
            await using var gCmd = new NpgsqlCommand(@"
                INSERT INTO review_report_suggestion (report_id, severity, category, title, evidence, suggestion)
                VALUES (@rid, @sev, @cat, @title, @ev, @sug)", conn);
            gCmd.Parameters.AddWithValue("@rid", id);
            gCmd.Parameters.AddWithValue("@sev", sug.Severity);
            gCmd.Parameters.AddWithValue("@cat", sug.Category);
            gCmd.Parameters.AddWithValue("@title", sug.Title);
            gCmd.Parameters.AddWithValue("@ev", sug.Evidence);
            gCmd.Parameters.AddWithValue("@sug", sug.Suggestion);
            await gCmd.ExecuteNonQueryAsync();
        }
        return id;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running it on each call is harmless; deleting a
    /// report cascades to its strategy and suggestion rows.
    /// </summary>
    private static async Task EnsureTableAsync(NpgsqlConnection conn)
    {
        await using var cmd = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS review_report (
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
            )", conn);
        await cmd.ExecuteNonQueryAsync();

        // The descending generated_at index serves both the MAX lookup and the newest-first
        // listing.
        await using var idx = new NpgsqlCommand(@"
            CREATE INDEX IF NOT EXISTS ix_review_report_generated ON review_report (generated_at DESC)", conn);
        await idx.ExecuteNonQueryAsync();

        await using var sCmd = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS review_report_strategy (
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
            )", conn);
        await sCmd.ExecuteNonQueryAsync();

        await using var gCmd = new NpgsqlCommand(@"
            CREATE TABLE IF NOT EXISTS review_report_suggestion (
                id BIGSERIAL PRIMARY KEY,
                report_id BIGINT NOT NULL REFERENCES review_report(id) ON DELETE CASCADE,
                severity VARCHAR(10) NOT NULL,
                category VARCHAR(20) NOT NULL,
                title VARCHAR(200) NOT NULL,
                evidence TEXT DEFAULT '',
                suggestion TEXT DEFAULT ''
            )", conn);
        await gCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Numeric columns fall back to 0 when NULL, while the count and text columns are read directly
    /// and rely on their defaults.
    /// </summary>
    private static TradeReviewReport ReadReport(NpgsqlDataReader reader) => new()
    {
        Id = reader.GetInt64(reader.GetOrdinal("id")),
        PeriodStart = reader.GetDateTime(reader.GetOrdinal("period_start")),
        PeriodEnd = reader.GetDateTime(reader.GetOrdinal("period_end")),
        GeneratedAt = reader.GetDateTime(reader.GetOrdinal("generated_at")),
        AutoStats = new AutoExecutionStats
        {
            TotalExecutions = reader.GetInt32(reader.GetOrdinal("auto_total_executions")),
            FilledCount = reader.GetInt32(reader.GetOrdinal("auto_filled")),
            TpCount = reader.GetInt32(reader.GetOrdinal("auto_tp")),
            SlCount = reader.GetInt32(reader.GetOrdinal("auto_sl")),
            OpenCount = reader.GetInt32(reader.GetOrdinal("auto_open")),
            RejectCount = reader.GetInt32(reader.GetOrdinal("auto_reject")),
            SkipCount = reader.GetInt32(reader.GetOrdinal("auto_skip")),
            ClosedCount = reader.GetInt32(reader.GetOrdinal("auto_closed")),
            WinCount = reader.GetInt32(reader.GetOrdinal("auto_win")),
            TotalPnLPercent = reader.IsDBNull(reader.GetOrdinal("auto_total_pnl")) ? 0 : reader.GetDecimal(reader.GetOrdinal("auto_total_pnl")),
            AvgPnLPercent = reader.IsDBNull(reader.GetOrdinal("auto_avg_pnl")) ? 0 : reader.GetDecimal(reader.GetOrdinal("auto_avg_pnl")),
            AvgSlippagePercent = reader.IsDBNull(reader.GetOrdinal("auto_avg_slippage")) ? 0 : reader.GetDecimal(reader.GetOrdinal("auto_avg_slippage")),
            AvgHoldingHours = reader.IsDBNull(reader.GetOrdinal("auto_avg_holding_hours")) ? 0 : (double)reader.GetDecimal(reader.GetOrdinal("auto_avg_holding_hours")),
            ProfitFactor = reader.IsDBNull(reader.GetOrdinal("auto_profit_factor")) ? 0 : reader.GetDecimal(reader.GetOrdinal("auto_profit_factor")),
        },
        SummaryText = reader.GetString(reader.GetOrdinal("summary_text")),
        ReportText = reader.GetString(reader.GetOrdinal("report_text")),
    };

    /// <summary>
    /// Suggestions and snapshot rows come back without their own ids; only the data needed to
    /// rebuild the report is mapped.
    /// </summary>
    private static StrategyPerformanceSnapshot ReadSnapshot(NpgsqlDataReader reader) => new()
    {
        StrategyName = reader.GetString(reader.GetOrdinal("strategy_name")),
        LiveTrades = reader.GetInt32(reader.GetOrdinal("live_trades")),
        LiveWinRate = reader.IsDBNull(reader.GetOrdinal("live_win_rate")) ? 0 : (double)reader.GetDecimal(reader.GetOrdinal("live_win_rate")),
        LiveAvgPnLPercent = reader.IsDBNull(reader.GetOrdinal("live_avg_pnl")) ? 0 : reader.GetDecimal(reader.GetOrdinal("live_avg_pnl")),
        LiveProfitFactor = reader.IsDBNull(reader.GetOrdinal("live_profit_factor")) ? 0 : reader.GetDecimal(reader.GetOrdinal("live_profit_factor")),
        BacktestTrades = reader.GetInt32(reader.GetOrdinal("backtest_trades")),
        BacktestWinRate = reader.IsDBNull(reader.GetOrdinal("backtest_win_rate")) ? 0 : (double)reader.GetDecimal(reader.GetOrdinal("backtest_win_rate")),
        BacktestAvgPnLPercent = reader.IsDBNull(reader.GetOrdinal("backtest_avg_pnl")) ? 0 : reader.GetDecimal(reader.GetOrdinal("backtest_avg_pnl")),
        BacktestProfitFactor = reader.IsDBNull(reader.GetOrdinal("backtest_profit_factor")) ? 0 : reader.GetDecimal(reader.GetOrdinal("backtest_profit_factor")),
        WinRateGap = reader.IsDBNull(reader.GetOrdinal("win_rate_gap")) ? 0 : (double)reader.GetDecimal(reader.GetOrdinal("win_rate_gap")),
        AvgPnLGap = reader.IsDBNull(reader.GetOrdinal("avg_pnl_gap")) ? 0 : reader.GetDecimal(reader.GetOrdinal("avg_pnl_gap")),
        Note = HasColumn(reader, "note") && !reader.IsDBNull(reader.GetOrdinal("note")) ? reader.GetString(reader.GetOrdinal("note")) : "",
    };

    private static ImprovementSuggestion ReadSuggestion(NpgsqlDataReader reader) => new()
    {
        Severity = reader.GetString(reader.GetOrdinal("severity")),
        Category = reader.GetString(reader.GetOrdinal("category")),
        Title = reader.GetString(reader.GetOrdinal("title")),
        Evidence = reader.GetString(reader.GetOrdinal("evidence")),
        Suggestion = reader.GetString(reader.GetOrdinal("suggestion")),
    };

    /// <summary>
    /// Optional columns are probed with HasColumn, and a NULL execution_id becomes 0 so AnalyzeLogs
    /// drops that row.
    /// </summary>
    private static AutoTradeLogEntry ReadLog(NpgsqlDataReader reader) => new()
    {
        Id = reader.GetInt64(reader.GetOrdinal("id")),
        ExecutionId = reader.IsDBNull(reader.GetOrdinal("execution_id")) ? 0 : reader.GetInt64(reader.GetOrdinal("execution_id")),
        DedupKey = HasColumn(reader, "dedup_key") && !reader.IsDBNull(reader.GetOrdinal("dedup_key"))
            ? reader.GetString(reader.GetOrdinal("dedup_key")) : "",
        ProductId = reader.GetString(reader.GetOrdinal("product_id")),
        ProductName = HasColumn(reader, "product_name") && !reader.IsDBNull(reader.GetOrdinal("product_name")) ? reader.GetString(reader.GetOrdinal("product_name")) : "",
        StrategyName = HasColumn(reader, "strategy_name") && !reader.IsDBNull(reader.GetOrdinal("strategy_name")) ? reader.GetString(reader.GetOrdinal("strategy_name")) : "",
        Direction = reader.IsDBNull(reader.GetOrdinal("direction")) ? "" : reader.GetString(reader.GetOrdinal("direction")),
        Action = reader.GetString(reader.GetOrdinal("action")),
        ActionTime = reader.GetDateTime(reader.GetOrdinal("action_time")),
        Price = reader.IsDBNull(reader.GetOrdinal("price")) ? 0 : reader.GetDecimal(reader.GetOrdinal("price")),
        Volume = reader.IsDBNull(reader.GetOrdinal("volume")) ? 0 : reader.GetInt32(reader.GetOrdinal("volume")),
        Status = reader.IsDBNull(reader.GetOrdinal("status")) ? "" : reader.GetString(reader.GetOrdinal("status")),
        Message = reader.IsDBNull(reader.GetOrdinal("message")) ? "" : reader.GetString(reader.GetOrdinal("message")),
        OrderId = reader.IsDBNull(reader.GetOrdinal("order_id")) ? 0 : reader.GetInt64(reader.GetOrdinal("order_id")),
        PositionId = reader.IsDBNull(reader.GetOrdinal("position_id")) ? 0 : reader.GetInt32(reader.GetOrdinal("position_id")),
        CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at")),
    };

    /// <summary>
    /// Column names are compared case-insensitively with a linear scan, which is called once per
    /// optional field per row.
    /// </summary>
    private static bool HasColumn(NpgsqlDataReader reader, string name)
    {
        for (int i = 0; i < reader.FieldCount; i++)
            if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}

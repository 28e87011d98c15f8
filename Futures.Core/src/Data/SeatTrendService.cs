/*
 * Turns daily broker position rankings in fut_holding_records into a bullish, bearish or neutral
 * seat-trend signal for one futures product. The product is first mapped to an exchange. One open
 * connection is then shared by the query helpers: latest trading dates, the largest net-position
 * rows on the newest date, and each broker's summed net per date. Per broker, nets are sorted by
 * date, turned into day-to-day changes, and tested for a recent same-direction run and a large
 * total. Qualifying brokers vote and each adds a note line. Empty data and caught exceptions come
 * back as Signal 0 with a note rather than as an exception.
 */
using Futures.Core.Logging;
using Futures.Core.Models;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 主力席位趋势分析服务
/// 从库中读取持仓排名数据，分析前5名主要席位的增持/减持趋势
/// </summary>
public class SeatTrendService : ISeatTrendService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SeatTrend");
    private readonly IDbConnectionFactory _db;

    public SeatTrendService(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns only the note text, with a fallback text if the signal is null.
    /// </summary>
    public async Task<string> GetTrendNoteAsync(string productId, int days = 5)
    {
        var signal = await GetTrendSignalAsync(productId, days);
        return signal?.Note ?? $"品种 {productId} 主力席位趋势分析失败";
    }

    /// <summary>
    /// Signal is 1 when more qualifying brokers grew net long than net short, -1 for the reverse,
    /// and 0 on a tie, when no broker qualifies, or on failure.
    /// </summary>
    public async Task<SeatTrendSignal> GetTrendSignalAsync(string productId, int days = 5)
    {
        // An unknown product yields an empty string and returns before any database work.
        var exchangeId = MapExchange(productId);
        if (string.IsNullOrEmpty(exchangeId))
        {
            return new SeatTrendSignal { Signal = 0, Note = $"品种 {productId} 无法确定交易所" };
        }

        try
        {
            // The product is upper-cased because stored symbols are matched with a regular expression,
            // which is case-sensitive in PostgreSQL.
            var pid = productId.ToUpperInvariant();
            // This connection serves every query of the call, including one lookup per broker per
            // date, so the default days 5 means up to 5 × 8 = 40 sequential lookups.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // 1. 查询最近的交易日（倒序取 days+3 个）
            var tradingDates = await GetLatestTradingDatesAsync(conn, exchangeId, pid, days + 3);
            // Dates come back newest first, so index 0 below is the latest date that has ranking
            // rows.
            if (tradingDates.Count == 0)
            {
                return new SeatTrendSignal { Signal = 0, Note = $"{pid} 无持仓排名数据，请先在「系统 → 交易所数据采集」中采集该品种" };
            }

            var latestDate = tradingDates[0];

            // 2. 读取前5名主要净持仓席位（按净持仓绝对值排序）
            var topBrokers = await GetTopBrokersByNetAsync(conn, exchangeId, pid, latestDate, 5);
            // Brokers are chosen from the latest date alone, so a broker absent that day is not
            // tracked even if it held positions earlier.
            if (topBrokers.Count == 0)
            {
                return new SeatTrendSignal { Signal = 0, Note = $"{pid} 最新交易日 {latestDate:yyyy-MM-dd} 无排名数据" };
            }

            // 3. 分析每个席位的趋势
            var notes = new List<string>();
            int bullishCount = 0, bearishCount = 0;
            long netChange = 0;
            int maxConsecutive = 0;

            foreach (var broker in topBrokers)
            {
                // 查询该席位最近N个交易日的净持仓变化
                var dailyNets = new List<(DateTime date, long net)>();
                foreach (var dt in tradingDates)
                {
                    // The net here is summed over every matching contract for the broker, unlike
                    // the per-row ranking above.
                    var net = await GetBrokerNetAsync(conn, exchangeId, pid, dt, broker);
                    if (net.HasValue) dailyNets.Add((dt, net.Value));
                }

                // With a single ranked date there are no changes to measure, so the seat is
                // skipped.
                if (dailyNets.Count < 2) continue; // 至少需要2天数据才能判断趋势

                // 计算变化量
                dailyNets = dailyNets.OrderBy(x => x.date).ToList();
                var changes = new List<(DateTime date, long delta)>();
                // Each change is dated by the later day; nets 1000, 1200, 1500, 1900 give changes
                // +200, +300, +400.
                for (int i = 1; i < dailyNets.Count; i++)
                {
                    var delta = dailyNets[i].net - dailyNets[i - 1].net;
                    changes.Add((dailyNets[i].date, delta));
                }

                // A sum of consecutive differences equals last net minus first net (1900 − 1000 =
                // 900), so skipped dates don't distort it.
                var totalDelta = changes.Sum(c => c.delta);
                // The example gives a run of 3, while changes +300, −100, +400 give a run of 1 and
                // fail the test below despite a total of 600.
                var consecutive = CountConsecutiveDirection(changes);
                var direction = totalDelta > 0 ? "增净多" : totalDelta < 0 ? "增净空" : "持平";

                // 只显著趋势才计入（连续≥2天且累计变化量>500手）
                if (consecutive >= 2 && Math.Abs(totalDelta) > 500)
                {
                    // The example passes (run 3, total 900 > 500) and adds one line to the joined
                    // note.
                    notes.Add($"{broker}: 连续{consecutive}日{direction} ({totalDelta:N0})");

                    // The vote follows the sign of the total, not of the recent run; changes
                    // +2000, −100, −100 count as bullish.
                    if (totalDelta > 0) bullishCount++;
                    else if (totalDelta < 0) bearishCount++;

                    // Signed totals are added, so brokers moving in opposite directions offset
                    // each other in NetChange.
                    netChange += totalDelta;
                    if (consecutive > maxConsecutive) maxConsecutive = consecutive;
                }
            }

            if (notes.Count == 0)
            {
                return new SeatTrendSignal { Signal = 0, HasData = true, Note = $"{pid} 主力席位近{days}日无显著趋势" };
            }

            // 综合判断
            var signal = bullishCount > bearishCount ? 1 : bearishCount > bullishCount ? -1 : 0;

            return new SeatTrendSignal
            {
                Signal = signal,
                HasData = true,
                BullishCount = bullishCount,
                BearishCount = bearishCount,
                NetChange = netChange,
                MaxConsecutive = maxConsecutive,
                Note = string.Join(" | ", notes),
            };
        }
        catch (Exception ex)
        {
            // Query and date-parse errors land here and are reported as a neutral signal.
            _logger.LogError(ex, $"Error: {ex.Message}");
            return new SeatTrendSignal { Signal = 0, Note = $"主力席位趋势分析失败: {ex.Message}" };
        }
    }

    /// <summary>获取最近 N 个交易日（按倒序）</summary>
    private static async Task<List<DateTime>> GetLatestTradingDatesAsync(NpgsqlConnection conn, string exchangeId, string productId, int count)
    {
        // The pattern needs a digit right after the product code, so "A" matches "A2405" but not
        // "AP2405". LIMIT runs before the length filter, so fewer than count dates can come back.
        var dates = (await conn.QueryAsync<string>(
            "SELECT DISTINCT trade_date FROM fut_holding_records WHERE exchange = @eid AND symbol ~ @pat ORDER BY trade_date DESC LIMIT @cnt",
            new { eid = exchangeId, pat = "^" + productId + "[0-9]", cnt = count })).Where(s => !string.IsNullOrWhiteSpace(s) && s.Length == 8).ToList();
        // An 8-character value that isn't a valid yyyyMMdd date makes ParseExact throw, and the
        // caller's catch turns that into a failure note.
        return dates.Select(s => DateOnly.ParseExact(s, "yyyyMMdd").ToDateTime(TimeOnly.MinValue)).ToList();
    }

    /// <summary>获取某个交易日的前 N 名席位（按净持仓绝对值排序）</summary>
    private static async Task<List<string>> GetTopBrokersByNetAsync(NpgsqlConnection conn, string exchangeId, string productId, DateTime date, int topN)
    {
        // Rows are ordered individually, one per contract and broker, and ties in net have no
        // defined order.
        var rows = await conn.QueryAsync<string>(@"
            SELECT broker
            FROM fut_holding_records
            WHERE exchange = @eid AND symbol ~ @pat AND trade_date = @dateStr
            ORDER BY ABS(COALESCE(long_hld, 0) - COALESCE(short_hld, 0)) DESC
            LIMIT @topN",
            new { eid = exchangeId, pat = "^" + productId + "[0-9]", dateStr = date.ToString("yyyyMMdd"), topN });
        return rows.AsList();
    }

    /// <summary>获取某个席位在某个交易日的净持仓</summary>
    private static async Task<long?> GetBrokerNetAsync(NpgsqlConnection conn, string exchangeId, string productId, DateTime date, string broker)
    {
        // A broker with no row on a given date yields null here, so a gap is not read as a swing
        // to 0 and back.
        return await conn.ExecuteScalarAsync<long?>(@"
            SELECT SUM(COALESCE(long_hld, 0) - COALESCE(short_hld, 0))::bigint AS net_long
            FROM fut_holding_records
            WHERE exchange = @eid AND symbol ~ @pat AND trade_date = @dateStr AND broker = @broker",
            new { eid = exchangeId, pat = "^" + productId + "[0-9]", dateStr = date.ToString("yyyyMMdd"), broker });
    }

    /// <summary>计算连续同方向变化的天数（从最近往前数）</summary>
    private static int CountConsecutiveDirection(List<(DateTime date, long delta)> changes)
    {
        if (changes.Count == 0) return 0;
        int count = 0;
        // Counting runs backward from the newest change while the sign matches it; changes +100,
        // −50, +200, +300 give 2.
        var lastDirection = Math.Sign(changes[^1].delta);
        for (int i = changes.Count - 1; i >= 0; i--)
        {
            // If the newest change is 0, the first pass breaks and the run is 0, which keeps flat
            // brokers out.
            if (Math.Sign(changes[i].delta) != lastDirection || changes[i].delta == 0)
                break;
            count++;
        }
        return count;
    }

    /// <summary>品种 → 交易所 映射</summary>
    private static string MapExchange(string productId)
    {
        var shfe = new[] { "au", "ag", "cu", "al", "zn", "pb", "ni", "sn", "rb", "hc", "ss", "wr", "ru", "bu", "fu", "sp", "ao", "br" };
        var ine = new[] { "sc", "lu", "nr", "bc", "ec" };
        var dce = new[] { "a", "b", "m", "y", "p", "c", "cs", "jd", "lh", "i", "j", "jm", "l", "pp", "v", "eg", "eb", "pg", "rr", "fb", "bb" };
        var czce = new[] { "sr", "cf", "cy", "ta", "ma", "fg", "sa", "rm", "oi", "rs", "wh", "pm", "jr", "lr", "ri", "sf", "sm", "zc", "ur", "ap", "cj", "pf", "pk", "px", "sh" };
        var gfex = new[] { "si", "lc", "gf" };
        var cffex = new[] { "if", "ih", "ic", "im", "t", "tf", "ts", "tl" };

        // Matching ignores case, and the first list holding the code decides the exchange.
        if (shfe.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "SHFE";
        if (ine.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "INE";
        if (dce.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "DCE";
        if (czce.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "CZCE";
        if (gfex.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "GFEX";
        if (cffex.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "CFFEX";
        return "";
    }
}

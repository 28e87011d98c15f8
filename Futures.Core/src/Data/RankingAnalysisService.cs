/*
 * Builds a positioning snapshot for one futures product from broker holding-ranking rows in
 * fut_holding_records. AnalyzeAsync resolves the exchange from a fixed product table, finds the
 * latest trade date with data, loads that day's rows and the rows of the nearest earlier date, and
 * derives from them a sentiment score, long and short concentration, the day-over-day change in
 * net position, a volume trend and a one-line summary. The two query helpers share one open
 * connection and the same symbol pattern. Failures never escape: they are written into
 * SummaryNote.
 */
using System.Data.Common;
using System.Linq;
using System.Text;
using Futures.Core.Logging;
using Futures.Core.Models;
using Npgsql;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 期货持仓排名分析服务。
/// 基于 fut_holding_records 表计算席位排名、多空情绪、集中度和净多变化。
/// </summary>
public class RankingAnalysisService : IRankingAnalysisService
{
    /// <summary>
    /// One static logger is shared by every instance of the service.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("RankingAnalysis");
    /// <summary>
    /// Supplies the Npgsql connections; each AnalyzeAsync call opens its own and disposes it at the
    /// end of the call.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public RankingAnalysisService(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// 分析指定品种的持仓排名数据。
    /// </summary>
    /// <param name="productId">期货品种代码（如 rb, cu, IF）</param>
    /// <param name="topN">取前 N 名（默认 5）</param>
    /// <returns>排名分析结果</returns>
    public async Task<RankingAnalysisData> AnalyzeAsync(string productId, int topN = 5)
    {
        // Created before the try block so the catch can still return it. Fields set before an
        // exception are kept.
        var result = new RankingAnalysisData();

        try
        {
            // ── 映射交易所 ──
            var exchangeId = MapExchange(productId);
            if (string.IsNullOrEmpty(exchangeId))
            {
                result.SummaryNote = "无法确定品种所属交易所";
                return result;
            }

            result.ExchangeId = exchangeId;
            // Stored upper-case and used for the symbol pattern, so symbols in the table are
            // expected in upper case.
            result.ProductId = productId.ToUpperInvariant();

            // The await using disposes the connection when the method exits, after both query
            // helpers have used it.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // ── 获取最新数据日期 ──
            var latestDate = await GetLatestDateAsync(conn, exchangeId, result.ProductId);
            if (latestDate == null)
            {
                result.SummaryNote = $"无 {productId} 的持仓排名数据";
                return result;
            }

            result.TradingDate = latestDate.Value;

            // ── 取当前数据 ──
            var todayRows = await GetTushareRowsAsync(conn, exchangeId, result.ProductId, latestDate.Value);

            // Top N 多头席位
            var topLong = todayRows
                .Where(r => r.LongHld.HasValue)
                .OrderByDescending(r => r.LongHld)
                .Take(topN)
                .Select((r, i) => new
                {
                    Broker = r.Broker,
                    Volume = r.LongHld!.Value,
                    Chg = r.LongChg ?? 0,
                    Rank = i + 1
                })
                .ToList();

            // Top N 空头席位
            var topShort = todayRows
                .Where(r => r.ShortHld.HasValue)
                .OrderByDescending(r => r.ShortHld)
                .Take(topN)
                .Select((r, i) => new
                {
                    Broker = r.Broker,
                    Volume = r.ShortHld!.Value,
                    Chg = r.ShortChg ?? 0,
                    Rank = i + 1
                })
                .ToList();

            // Top N 成交量席位
            var topVol = todayRows
                .Where(r => r.Vol.HasValue)
                .OrderByDescending(r => r.Vol)
                .Take(topN)
                .Select((r, i) => new
                {
                    Broker = r.Broker,
                    Volume = r.Vol!.Value,
                    Chg = r.VolChg ?? 0,
                    Rank = i + 1
                })
                .ToList();

            // 全榜持仓总量
            long totalLong = todayRows.Sum(r => r.LongHld ?? 0);
            // Totals cover every ranked row for the day, with a null holding counted as zero. They
            // are the denominators for concentration.
            long totalShort = todayRows.Sum(r => r.ShortHld ?? 0);

            // ── 计算持仓集中度 (TopN 净多空 vs 全榜) ──
            // TopN 多空加总 vs 前一交易日 TopN 多空加总，计算持仓增减
            var prevDate = await GetLatestDateAsync(conn, exchangeId, result.ProductId, latestDate.Value);
            // A null previous date becomes default(DateOnly). The row query treats that as "no
            // date" and returns an empty list, so both previous sums below are 0.
            var prevTodayRows = await GetTushareRowsAsync(conn, exchangeId, result.ProductId, prevDate ?? default);

            // The previous day's top N is ranked on its own, so the brokers may differ from
            // today's top N.
            var prevTopLong = prevTodayRows
                .Where(r => r.LongHld.HasValue)
                .OrderByDescending(r => r.LongHld)
                .Take(topN)
                .Sum(r => r.LongHld!.Value);

            var prevTopShort = prevTodayRows
                .Where(r => r.ShortHld.HasValue)
                .OrderByDescending(r => r.ShortHld)
                .Take(topN)
                .Sum(r => r.ShortHld!.Value);

            // These sums cover the top N lists only, so with topN = 5 they add at most five
            // brokers per side.
            long topN_long = topLong.Sum(e => e.Volume);
            long topN_short = topShort.Sum(e => e.Volume);
            long netCurrent = topN_long - topN_short;
            long netAbsTotal = topN_long + topN_short;

            // ── 计算情绪指数 ──
            // 净多 = TopN 多头持仓 - TopN 空头持仓
            // 比例 = 净多 / (多头 + 空头) ∈ [-1, 1]，放大 10 倍后限制在 -5..+5
            if (netAbsTotal > 0)
            {
                // Example: top N long 600 and short 400 give net 200 over 1000, a ratio of 0.2,
                // which scales to a score of 2 and the label 偏多. Any ratio beyond ±0.5 scales past
                // ±5 and is clamped. Math.Round uses banker's rounding, so 0.25 scales to 2.5 and
                // rounds to 2.
                double ratio = (double)netCurrent / netAbsTotal; // [-1, +1]
                result.NetSentimentScore = (int)Math.Round(ratio * 10);
                result.NetSentimentScore = Math.Clamp(result.NetSentimentScore, -5, 5);

                // 情绪标签
                if (result.NetSentimentScore >= 2)
                    result.SentimentLabel = "偏多";
                else if (result.NetSentimentScore <= -2)
                    result.SentimentLabel = "偏空";
                else
                    result.SentimentLabel = "中性";
            }

            // ── 计算集中度 ──
            if (totalLong > 0)
            {
                // The share of all long holdings held by the top N, in percent with one decimal.
                // For example, 600 of 1500 gives 40.0.
                result.LongConcentration = Math.Round((decimal)topN_long / totalLong * 100, 1);
            }
            if (totalShort > 0)
            {
                result.ShortConcentration = Math.Round((decimal)topN_short / totalShort * 100, 1);
            }

            // ── 计算净多净空变化 ──
            long prevNet = prevTopLong - prevTopShort;
            // With no previous rows, prevNet is 0 and the change equals today's top N net.
            result.NetPositionChange = netCurrent - prevNet;

            // ── 计算成交量趋势 ──
            if (topVol.Count > 0)
            {
                // Only the broker with the highest volume is used. Its change is measured against
                // its implied previous volume, current minus change. For example, volume 1200 with
                // change +200 gives 200 / 1000, shown as +20.0%.
                var currentVol = topVol[0].Volume;
                var chg = topVol[0].Chg;
                result.VolumeTrend = chg > 0 ? $"成交量增加 (+{(double)chg / (currentVol - chg) * 100:F1}%)" :
                                    chg < 0 ? $"成交量减少 ({(double)chg / (currentVol - chg) * 100:F1}%)" :
                                    "成交量持平";
            }

            // ── 构造结果摘要 ──
            var note = new StringBuilder();
            // SentimentLabel is only assigned when netAbsTotal > 0. Otherwise this line shows
            // whatever value the result already holds.
            note.Append($"Top{topN} 净多信号: {result.SentimentLabel}");
            if (netAbsTotal > 0)
            {
                double scorePct = (double)netCurrent / netAbsTotal; // [-1, +1] 归一化比例
                // The two-section format prints a sign on both sides. For example, 0.2 prints as
                // +20.0%, and zero falls into the first section as +0.0%.
                note.Append($" (净 {netCurrent:N0}, 比例 {scorePct:+0.0%;-0.0%})");
            }
            // A concentration of 0 is treated as "not computed" and left out of the note.
            if (result.LongConcentration > 0 || result.ShortConcentration > 0)
            {
                note.Append($" | 集中度 多={result.LongConcentration:F1}% 空={result.ShortConcentration:F1}%");
            }
            if (result.NetPositionChange != 0)
            {
                note.Append(
                    $" | 净多变化 {(result.NetPositionChange > 0 ? "+" : "")}{result.NetPositionChange:N0}");
            }
            if (!string.IsNullOrEmpty(result.VolumeTrend))
            {
                note.Append($" | {result.VolumeTrend}");
            }
            if (topLong.Count > 0)
            {
                // Up to three brokers are taken in top-long order, which ranks by long holding.
                var leaders = string.Join(", ", topLong.Select(e => e.Broker).Take(3));
                note.Append($" | 多头龙头: {leaders}");
            }

            result.SummaryNote = note.ToString();
            _logger.LogInformation($"{productId}@{exchangeId}: {result.SummaryNote}");
        }
        catch (Exception ex)
        {
            // Any failure, including connection or cast errors, is reported in the summary rather
            // than thrown to the caller.
            result.SummaryNote = $"排名分析失败: {ex.Message}";
            _logger.LogError(ex, $"Error: {ex}");
        }

        return result;
    }

    // ── 数据库查询 ──

    private static async Task<DateOnly?> GetLatestDateAsync(
        NpgsqlConnection conn, string exchangeId, string productId, DateOnly? before = null)
    {
        // MAX returns a single NULL row when nothing matches. That arrives as DBNull and is turned
        // into null below. trade_date is cast to DATE here, but the row query compares it with a
        // yyyyMMdd string.
        var sql = @"
            SELECT MAX(trade_date::DATE) FROM fut_holding_records
            WHERE exchange = @eid AND symbol SIMILAR TO @pat";
        // The optional bound is strict, so the date passed in is itself excluded.
        if (before.HasValue)
            sql += " AND trade_date::DATE < @before";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@eid", exchangeId);
        // The symbol is matched as the product code alone or followed by a contract number, so
        // contract rows for the product are all included and other products sharing a prefix are not.
        cmd.Parameters.AddWithValue("@pat", productId + "([0-9]%)?");
        if (before.HasValue)
            cmd.Parameters.AddWithValue("@before", before.Value);

        var result = await cmd.ExecuteScalarAsync();
        // ExecuteScalarAsync gives null when no row is returned and DBNull.Value when MAX finds
        // nothing.
        if (result == null || result == DBNull.Value)
            return null;
        if (result is DateOnly d) return d;
        // PostgreSQL date 类型可能映射为 DateTime
        return DateOnly.FromDateTime((DateTime)result);
    }

    private static async Task<List<FutHoldingRecord>> GetTushareRowsAsync(
        NpgsqlConnection conn, string exchangeId, string productId, DateOnly date)
    {
        var rows = new List<FutHoldingRecord>();
        // default(DateOnly) is the "no previous date" marker from AnalyzeAsync. No query is run
        // for it.
        if (date == default) return rows;

        // SIMILAR TO must match the whole symbol. Rows come back ordered by long holding, with
        // null treated as 0, although AnalyzeAsync re-sorts each list it needs.
        await using var cmd = new NpgsqlCommand(@"
            SELECT trade_date, symbol, broker, exchange,
                   vol, vol_chg, long_hld, long_chg, short_hld, short_chg
            FROM fut_holding_records
            WHERE exchange = @eid AND symbol SIMILAR TO @pat
              AND trade_date = @dateStr
            ORDER BY COALESCE(long_hld, 0) DESC", conn);
        cmd.Parameters.AddWithValue("@eid", exchangeId);
        cmd.Parameters.AddWithValue("@pat", productId + "([0-9]%)?");
        // The date is bound as a yyyyMMdd string, for example 20240105, so trade_date values must
        // use that textual form to match.
        cmd.Parameters.AddWithValue("@dateStr", date.ToString("yyyyMMdd"));

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The four text columns are read directly. Each numeric column becomes null when the
            // database value is NULL, and the ranking code skips nulls.
            rows.Add(new FutHoldingRecord
            {
                TradeDate = reader.GetString(0),
                Symbol = reader.GetString(1),
                Broker = reader.GetString(2),
                Exchange = reader.GetString(3),
                Vol = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                VolChg = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                LongHld = reader.IsDBNull(6) ? null : reader.GetInt64(6),
                LongChg = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                ShortHld = reader.IsDBNull(8) ? null : reader.GetInt64(8),
                ShortChg = reader.IsDBNull(9) ? null : reader.GetInt64(9)
            });
        }

        return rows;
    }

    /// <summary>
    /// Lookups ignore case, so IF and if both map to CFFEX. Lists are checked in the order shown
    /// and the first match wins.
    /// </summary>
    private static string MapExchange(string productId)
    {
        var shfe = new[] { "au", "ag", "cu", "al", "zn", "pb", "ni", "sn", "rb", "hc", "ss", "wr", "ru", "bu", "fu", "sp", "ao", "br" };
        var ine = new[] { "sc", "lu", "nr", "bc", "ec" };
        var dce = new[] { "a", "b", "m", "y", "p", "c", "cs", "jd", "lh", "i", "j", "jm", "l", "pp", "v", "eg", "eb", "pg", "rr", "fb", "bb" };
        var czce = new[] { "sr", "cf", "cy", "ta", "ma", "fg", "sa", "rm", "oi", "rs", "wh", "pm", "jr", "lr", "ri", "sf", "sm", "zc", "ur", "ap", "cj", "pf", "pk", "px", "sh" };
        var gfex = new[] { "si", "lc", "gf" };
        var cffex = new[] { "if", "ih", "ic", "im", "t", "tf", "ts", "tl", "io", "ho", "mo" };

        if (shfe.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "SHFE";
        if (ine.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "INE";
        if (dce.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "DCE";
        if (czce.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "CZCE";
        if (gfex.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "GFEX";
        if (cffex.Contains(productId, StringComparer.OrdinalIgnoreCase)) return "CFFEX";

        // An empty string means the product is unknown. AnalyzeAsync checks for it and stops
        // before opening a connection.
        return "";
    }

}

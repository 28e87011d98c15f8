/*
 * Computes portfolio-level Greek and directional exposure from all open positions, rolls it up by
 * product and by saved strategy, and writes Chinese narrative notes onto the result.
 * GetPortfolioGreeksAsync drives everything. It splits positions into plain futures and option
 * positions with a saved strategy, then fetches the newest Greeks per option symbol in one query.
 * It then turns each strategy leg into a signed exposure row and sums those rows. The product and
 * strategy aggregations and both note builders read what earlier steps wrote into the summary, so
 * the steps must run in the order shown. Database failures are logged and lead to missing Greeks
 * or a fallback multiplier rather than a failed call.
 */
using Npgsql;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 组合级希腊字母与方向敞口服务。
///
/// 期货腿：Delta = （做多+1/做空-1）× 手数 × 合约乘数
/// 期权腿：读取 quotes_option_realtime 最新行情中的 Greeks（gamma/delta/theta/vega/rho），
///         结合腿方向（买入+1/卖出-1）× 手数 × 合约乘数累加得到组合级敞口。
///
/// 产品层级：在结构化策略层级之上，聚合所有保存策略里的期权腿，得到产品级 Γ/Θ/Vega。
/// </summary>
public class PortfolioGreekService : IPortfolioGreekService
{
    /// <summary>
    /// Shared by all instances and used only to log database failures that are caught and swallowed
    /// below.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("PortfolioGreek");
    private readonly IPortfolioService _portfolioService;
    private readonly IDbConnectionFactory _db;

    public PortfolioGreekService(IPortfolioService portfolioService, IDbConnectionFactory db)
    {
        _portfolioService = portfolioService;
        _db = db;
    }

    /// <summary>
    /// 计算当前组合的组合级希腊字母敞口。
    /// </summary>
    public async Task<PortfolioGreekSummary> GetPortfolioGreeksAsync()
    {
        // Local clock time, not UTC.
        var summary = new PortfolioGreekSummary { Timestamp = DateTime.Now };

        // ── 1. 拉取全部持仓 ──────────────────────────────────────────
        var allPositions = await _portfolioService.GetAllPositionsAsync();

        // Plain futures positions carry their delta directly. Option positions without a
        // SavedStrategy are dropped here, so they add nothing to any total.
        var futures = allPositions.Where(p => p.AssetType == AssetType.Futures).ToList();
        var options = allPositions.Where(p => p.AssetType == AssetType.Option && p.SavedStrategy != null).ToList();

        // StrategyCount counts option positions that have a saved strategy, not distinct strategy
        // ids.
        summary.FuturesCount = futures.Count;
        summary.StrategyCount = options.Count;

        // ── 2. 期货腿方向敞口：+1/-1 × Quantity × Multiplier ──────────
        foreach (var f in futures)
        {
            // Only the exact text "看空" flips the sign to short. Any other direction text,
            // including null, counts as long. Example: a short of 3 lots with multiplier 10 adds
            // -30.
            int sign = string.Equals(f.Direction, "看空", StringComparison.OrdinalIgnoreCase) ? -1 : +1;
            summary.FuturesDelta += sign * (decimal)f.Volume * f.Multiplier;
        }

        // ── 3. 期权腿 Greeks：读取实时行情，累加 方向 × 手数 × 乘数 × Greek ──
        if (options.Count > 0)
        {
            // Legs typed 'F' are futures legs inside a strategy and need no quote, so only option
            // symbols are looked up, each once.
            var allLegs = options.SelectMany(o => o.SavedStrategy!.Legs).ToList();
            var greekMap = await FetchLatestGreeksAsync(
                allLegs.Where(l => l.OptionType != 'F').Select(l => l.Symbol).Distinct().ToList());

            foreach (var opos in options)
            {
                var saved = opos.SavedStrategy!;
                foreach (var leg in saved.Legs)
                {
                    // Legs are built one at a time. A futures leg with a stored multiplier of 1 or
                    // less may make its own database call inside this loop.
                    var row = await BuildLegRowAsync(saved, leg, greekMap);
                    // DeltaExposure / GammaExposure / ThetaExposure / VegaExposure already include
                    // direction × quantity × multiplier (see BuildLegRowAsync).
                    // 不要在这里再 × direction 或 × multiplier，否则会双重计算！
                    summary.Legs.Add(row);
                }
            }
        }

        // LegCount covers every leg, including futures legs within strategies. FuturesCount above
        // counts only standalone futures positions.
        summary.LegCount = summary.Legs.Count;
        foreach (var row in summary.Legs)
        {
            // OptionDelta also collects the delta of 'F' legs inside strategies, because
            // BuildLegRowAsync gives those a delta exposure. Standalone futures are kept apart in
            // FuturesDelta.
            summary.OptionDelta += row.DeltaExposure;
            summary.TotalGamma += row.GammaExposure;
            summary.TotalTheta += row.ThetaExposure;
            summary.TotalVega += row.VegaExposure;
            summary.TotalRho += row.RhoExposure;
        }
        // Every product's Delta is built from the same futures and leg rows, so TotalDelta equals
        // the sum of product deltas. BuildRemedyNotes relies on this for its concentration ratio.
        summary.TotalDelta = summary.FuturesDelta + summary.OptionDelta;

        // ── 4. 产品级聚合 ─────────────────────────────────────────────
        summary.Products = AggregateByProduct(summary, futures);

        // ── 5. 策略级聚合 ─────────────────────────────────────────────
        summary.Strategies = AggregateByStrategy(summary, options);

        // ── 6. 文字解读 ─────────────────────────────────────────────
        BuildNotes(summary);
        BuildRemedyNotes(summary);

        return summary;
    }

    /// <summary>
    /// 拉取每个期权 symbol 最新一条行情中的 Greeks（Gamma/Delta/Theta/Vega/Rho）。
    /// </summary>
    private async Task<Dictionary<string, (decimal Gamma, decimal Delta, decimal Theta, decimal Vega, decimal Rho)>> FetchLatestGreeksAsync(List<string> symbols)
    {
        // Keys are case-insensitive, so a leg symbol in a different letter case still matches the
        // quote row.
        var map = new Dictionary<string, (decimal, decimal, decimal, decimal, decimal)>(StringComparer.OrdinalIgnoreCase);
        // Skips the round trip when there are no option legs. Every option leg then has no Greeks.
        if (symbols.Count == 0) return map;

        // DISTINCT ON with ORDER BY symbol, datetime DESC keeps only the newest row per symbol.
        // Rows older than one day, or with both gamma and delta null, are filtered out first, so a
        // symbol whose quotes are all stale gets no entry.
        var sql = @"
            SELECT DISTINCT ON (qr.symbol)
                qr.symbol,
                qr.greeks_gamma,
                qr.greeks_delta,
                qr.greeks_theta,
                qr.greeks_vega,
                qr.greeks_rho
            FROM quotes_option_realtime qr
            WHERE qr.symbol = ANY(@symbols)
              AND (qr.greeks_gamma IS NOT NULL OR qr.greeks_delta IS NOT NULL)
              AND qr.datetime > NOW() - INTERVAL '1 day'
            ORDER BY qr.symbol, qr.datetime DESC";

        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.CommandTimeout = 30;
            // The whole list is sent as one array parameter, which ANY(@symbols) matches against.
            cmd.Parameters.AddWithValue("@symbols", symbols.ToArray());
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var sym = reader.GetString(0);
                // A null Greek column becomes 0, so a row with gamma but no theta reports zero
                // theta rather than missing. GetDouble means these columns are read as double
                // precision before conversion.
                decimal gamma = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetDouble(1));
                decimal delta = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetDouble(2));
                decimal theta = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetDouble(3));
                decimal vega = reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetDouble(4));
                decimal rho = reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetDouble(5));
                map[sym] = (gamma, delta, theta, vega, rho);
            }
        }
        catch (Exception ex)
        {
            // On any error the method still returns whatever rows were read before the failure,
            // possibly none, so the caller carries on with partial Greeks.
            _logger.LogWarning(ex, "拉取实时 Greeks 失败: " + ex.Message);
        }
        return map;
    }

    /// <summary>
    /// 单条腿的敞口计算：方向 × 手数 × 合约乘数 × Greek。
    /// </summary>
    private async Task<PortfolioGreekLeg> BuildLegRowAsync(
        SavedStrategy strategy,
        SavedStrategyLeg leg,
        Dictionary<string, (decimal Gamma, decimal Delta, decimal Theta, decimal Vega, decimal Rho)> greekMap)
    {
        // Identity fields are copied for every leg, so a leg without Greeks still appears in the
        // summary and in the product and strategy leg counts.
        var row = new PortfolioGreekLeg
        {
            ProductId = strategy.ProductId,
            ProductName = strategy.ProductName,
            StrategyId = strategy.Id,
            StrategyName = strategy.Name,
            Symbol = leg.Symbol,
            OptionType = leg.OptionType,
            StrikePrice = leg.StrikePrice,
            Direction = leg.Direction,
            Quantity = leg.Quantity,
            Multiplier = (decimal)leg.Multiplier
        };

        // ── 期货腿：direct delta 敞口 ────────────────────────────────
        if (leg.OptionType == 'F')
        {
            decimal futuresMultiplier = (decimal)leg.Multiplier;
            // A stored multiplier of 1 or less is treated as unset and resolved from product
            // parameters. Only this local value changes; row.Multiplier keeps the stored figure.
            if (futuresMultiplier <= 1m)
                futuresMultiplier = await ResolveMultiplierAsync(strategy.ProductId, futuresMultiplier);

            int sign = row.DirectionSign;
            // A futures leg moves one-for-one with its underlying, so its delta is fixed at 1. Its
            // Gamma, Theta, Vega and Rho exposures are left unset.
            const decimal futuresDelta = 1m;
            row.LiveDelta = futuresDelta;
            // Example: stored multiplier 1, product parameter 10, quantity 2 and sign -1 give 1 ×
            // 10 × 2 × -1 = -20.
            row.DeltaExposure = futuresDelta * futuresMultiplier * leg.Quantity * sign;
            return row;
        }

        // ── 期权腿：读取实时 Greeks ──────────────────────────────────
        if (greekMap.TryGetValue(leg.Symbol, out var greeks))
        {
            row.LiveDelta = greeks.Delta;
            row.LiveGamma = greeks.Gamma;
            row.LiveTheta = greeks.Theta;
            row.LiveVega = greeks.Vega;
            row.LiveRho = greeks.Rho;

            int sign = row.DirectionSign;
            // One signed scale factor applied to every Greek. Example: selling 3 lots (sign -1)
            // with multiplier 10 and delta 0.45 gives netMultiplier -30 and DeltaExposure -13.5.
            decimal netMultiplier = row.Multiplier * leg.Quantity * sign;

            row.DeltaExposure = greeks.Delta * netMultiplier;
            row.GammaExposure = greeks.Gamma * netMultiplier;
            row.ThetaExposure = greeks.Theta * netMultiplier;
            row.VegaExposure = greeks.Vega * netMultiplier;
            row.RhoExposure = greeks.Rho * netMultiplier;
        }
        // 若无 Greeks 数据，行情暂无希腊字母（非交易时段），敞口留 null

        return row;
    }

    /// <summary>
    /// 期货腿乘数兜底：读取数据库 product_params.multiplier（大于 1 才采用），否则返回传入的 fallback。
    /// </summary>
    private async Task<decimal> ResolveMultiplierAsync(string productId, decimal fallback)
    {
        // Without a product id there is nothing to look up, so the caller's value is kept.
        if (string.IsNullOrEmpty(productId)) return fallback;
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(
                "SELECT multiplier FROM product_params WHERE product_id = @pid LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@pid", productId);
            var result = await cmd.ExecuteScalarAsync();
            // Only decimal or int results above 1 are accepted. No row (null), any other numeric
            // type, or a value of 1 or less falls back to the caller's multiplier.
            if (result is decimal dv && dv > 1) return dv;
            if (result is int iv && iv > 1) return iv;
        }
        catch (Exception ex)
        {
            // The error is logged and the fallback is returned, so a failed lookup never stops the
            // leg from being built.
            _logger.LogWarning(ex, $"解析期货腿乘数失败({productId}): {ex.Message}");
        }
        return fallback;
    }

    /// <summary>
    /// 按产品聚合 Greeks + 主导方向 + Gamma 风险标签。
    /// </summary>
    private static List<PortfolioGreekProduct> AggregateByProduct(
        PortfolioGreekSummary summary,
        List<PortfolioPosition> futures)
    {
        // Keys are case-insensitive product ids, so futures and option legs of the same product
        // merge into one entry.
        var map = new Dictionary<string, PortfolioGreekProduct>(StringComparer.OrdinalIgnoreCase);
        var strategySetsByProduct = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // 期货 Delta 归并到对应产品
        foreach (var f in futures)
        {
            // Same sign and size rule as the FuturesDelta loop in GetPortfolioGreeksAsync. Keep
            // the two in step, or product deltas will stop summing to TotalDelta.
            int sign = string.Equals(f.Direction, "看空", StringComparison.OrdinalIgnoreCase) ? -1 : +1;
            decimal d = sign * (decimal)f.Volume * f.Multiplier;
            if (!map.TryGetValue(f.ProductId, out var p))
            {
                p = new PortfolioGreekProduct { ProductId = f.ProductId, ProductName = f.ProductName };
                map[f.ProductId] = p;
            }
            p.Delta += d;
        }

        // 期权腿 Greeks 归并到产品
        foreach (var row in summary.Legs)
        {
            // A product seen only through strategy legs gets its entry here. A product seen only
            // through futures keeps zero Gamma, Theta, Vega, Rho and LegCount.
            if (!map.TryGetValue(row.ProductId, out var p))
            {
                p = new PortfolioGreekProduct { ProductId = row.ProductId, ProductName = row.ProductName };
                map[row.ProductId] = p;
            }
            p.Delta += row.DeltaExposure;
            p.Gamma += row.GammaExposure;
            p.Theta += row.ThetaExposure;
            p.Vega += row.VegaExposure;
            p.Rho += row.RhoExposure;
            p.LegCount++;

            // Counts distinct strategy names per product, case-insensitively, so two strategies
            // that share a name count once.
            if (!strategySetsByProduct.TryGetValue(row.ProductId, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                strategySetsByProduct[row.ProductId] = set;
            }
            set.Add(row.StrategyName);
        }

        var list = map.Values.ToList();
        foreach (var p in list)
        {
            // Products with only futures have no name set and keep their default StrategyCount.
            if (strategySetsByProduct.TryGetValue(p.ProductId, out var set))
                p.StrategyCount = set.Count;
        }

        // 派生：主导方向 + Gamma 风险标签
        foreach (var p in list)
        {
            // Direction has no dead band: any nonzero delta, however small, is labelled long or
            // short.
            p.DirectionHint = p.Delta > 0 ? "偏多"
                            : p.Delta < 0 ? "偏空"
                            : "中性";
            // |Gamma| < 0.5 视为对应产品近 0（无期权或对冲中性）
            if (Math.Abs(p.Gamma) < 0.5m) p.GammaRisk = "中性";
            else p.GammaRisk = p.Gamma > 0 ? "正Gamma" : "负Gamma";
        }

        // Largest absolute delta first, regardless of sign.
        return list.OrderByDescending(p => Math.Abs(p.Delta)).ToList();
    }

    /// <summary>
    /// 按策略聚合 Greeks（从腿级数据向上汇总）
    /// </summary>
    private static List<PortfolioGreekStrategy> AggregateByStrategy(
        PortfolioGreekSummary summary,
        List<PortfolioPosition> options)
    {
        // Keyed by strategy id, so two strategies with the same name stay separate here, although
        // AggregateByProduct counts them once.
        var map = new Dictionary<int, PortfolioGreekStrategy>();
        foreach (var leg in summary.Legs)
        {
            if (!map.TryGetValue(leg.StrategyId, out var s))
            {
                s = new PortfolioGreekStrategy
                {
                    StrategyId = leg.StrategyId,
                    StrategyName = leg.StrategyName,
                    ProductId = leg.ProductId,
                    ProductName = leg.ProductName
                };
                map[leg.StrategyId] = s;
            }
            s.Delta += leg.DeltaExposure;
            s.Gamma += leg.GammaExposure;
            s.Theta += leg.ThetaExposure;
            s.Vega += leg.VegaExposure;
            s.Rho += leg.RhoExposure;
            s.LegCount++;
        }
        // 附上保存策略中的盈亏 + 理论依据 + 驱动/风险字段
        var savedMap = options
            .Where(o => o.SavedStrategy != null)
            .ToDictionary(o => o.SavedStrategy!.Id, o => o.SavedStrategy!);
        foreach (var s in map.Values)
        {
            // Each leg came from an option position's saved strategy, so a match is expected.
            // Without one, PnL and the text fields keep their defaults.
            if (savedMap.TryGetValue(s.StrategyId, out var saved))
            {
                s.PnL = saved.PnLAbsolute;
                s.PnLPercent = saved.PnLPercent;
                s.MonetizedGreek = saved.MonetizedGreek ?? "";
                s.EntryDescription = saved.EntryDescription ?? "";
                s.ExitCondition = saved.ExitCondition ?? "";
            }
            // 派生盈亏驱动 & 风险 —— 基于敞口符号 + 理论依据关键词
            s.PnLDriverText = BuildStrategyDriver(s);
            s.RiskHint = BuildStrategyRisk(s);
        }
        // Biggest absolute PnL first, with ties broken by absolute delta.
        return map.Values.OrderByDescending(s => Math.Abs(s.PnL))
                        .ThenByDescending(s => Math.Abs(s.Delta))
                        .ToList();
    }

    /// <summary>派生策略盈亏驱动文案（基于敞口符号 + MonetizedGreek）。</summary>
    private static string BuildStrategyDriver(PortfolioGreekStrategy s)
    {
        // Each Greek uses a dead band of ±0.5, so small residual exposures add no tag.
        var tags = new List<string>();
        if (s.Theta > 0.5m) tags.Add("时间价值(Θ+)");
        if (s.Delta > 0.5m) tags.Add("标的上涨(Δ+)");
        if (s.Delta < -0.5m) tags.Add("标的下跌(Δ−)");
        if (s.Vega > 0.5m) tags.Add("波动率上升(ν+)");
        if (s.Vega < -0.5m) tags.Add("波动率回落(ν−)");

        var mg = s.MonetizedGreek ?? "";
        string mgNote = "";
        // Flags a strategy meant to earn Theta whose Theta is now 0.5 or less. This note is
        // appended only in the profit branch.
        if (mg.Contains("Theta", StringComparison.OrdinalIgnoreCase) && s.Theta <= 0.5m)
            mgNote = "（与设计意图Θ不符，可能已临近到期或腿结构被对冲）";

        if (s.PnL > 0)
        {
            return tags.Count > 0 ? $"盈利与{string.Join("/", tags)}相关{mgNote}" : "盈利来源暂无法从敞口直接归因";
        }
        // On a loss the tags describe what hurt: long delta is read as hurt by a pullback, long
        // vega by falling volatility. Example: PnL -500, Delta 2 and Vega -1 give
        // 亏损与标的回调(Δ+被套)/波动率上升(ν−被套)相关.
        if (s.PnL < 0)
        {
            var pain = new List<string>();
            if (s.Theta < -0.5m) pain.Add("时间价值损耗(Θ−)");
            if (s.Delta > 0.5m) pain.Add("标的回调(Δ+被套)");
            if (s.Delta < -0.5m) pain.Add("标的反弹(Δ−被套)");
            if (s.Vega > 0.5m) pain.Add("波动率回落(ν+被套)");
            if (s.Vega < -0.5m) pain.Add("波动率上升(ν−被套)");
            return pain.Count > 0 ? $"亏损与{string.Join("/", pain)}相关" : "亏损来源暂无法从敞口直接归因";
        }
        // Reached only when PnL is exactly zero.
        return "当前盈亏持平";
    }

    /// <summary>派生策略风险（基于 Gamma/Vega/Theta 符号）。</summary>
    private static string BuildStrategyRisk(PortfolioGreekStrategy s)
    {
        // Unlike the driver text, the risk text ignores PnL and positive Gamma. Example: Gamma -1
        // and Theta 3 yield only the negative Gamma entry.
        var risks = new List<string>();
        if (s.Gamma < -0.5m) risks.Add("急涨急跌放大亏损(负Γ)");
        if (s.Theta < -0.5m) risks.Add("时间价值持续损耗(Θ−)");
        if (s.Delta > 0.5m) risks.Add("标的回调风险(Δ+)");
        if (s.Delta < -0.5m) risks.Add("标的反弹风险(Δ−)");
        if (s.Vega > 0.5m) risks.Add("波动率回落侵蚀(ν+)");
        if (s.Vega < -0.5m) risks.Add("波动率飙升风险(ν−)");
        return risks.Count > 0 ? string.Join("；", risks) : "敞口接近中性，风险可控";
    }

    /// <summary>
    /// 针对组合盈亏与主要险种生成可操作的补救建议（结合盈亏因素、方向、Greeks）。
    /// </summary>
    private static void BuildRemedyNotes(PortfolioGreekSummary s)
    {
        var notes = new List<string>();
        // Same empty test as BuildNotes. An empty portfolio gets one fixed note and skips the
        // rest.
        if (s.LegCount == 0 && s.FuturesCount == 0)
        {
            notes.Add("当前无未平仓持仓，无需补救。");
            s.RemedyNotes = notes;
            return;
        }

        // ── 1. 按策略盈亏给出补救（最大亏损策略优先） ────────
        if (s.Strategies.Count > 0)
        {
            // With a single strategy, worst and best are the same object, so at most one of the
            // two notes below appears, chosen by the PnL sign. A PnL of exactly zero yields
            // neither.
            var worst = s.Strategies.OrderBy(x => x.PnL).First();
            var best = s.Strategies.OrderByDescending(x => x.PnL).First();

            if (best.PnL > 0)
            {
                notes.Add($"当前盈利主力：策略「{best.StrategyName}」+{best.PnL:N0}，{best.PnLDriverText}。" +
                          $"建议维持结构，按退出条件({best.ExitCondition})有序兑现。");
            }
            if (worst.PnL < 0)
            {
                notes.Add($"当前主要亏损源：策略「{worst.StrategyName}」{worst.PnL:N0}，{worst.PnLDriverText}。" +
                          $"风险：{worst.RiskHint}。建议按止损规则离场或调结构降低该敞口。");
            }
        }

        // ── 2. 方向敞口补救 ────────————————————————— 
        var totalAbsDelta = s.Products.Sum(p => Math.Abs(p.Delta));
        // A zero gross, which happens when the only legs held are option legs without Greeks,
        // skips the ratio and avoids dividing by zero.
        if (totalAbsDelta > 0)
        {
            // Example: product deltas of +30 and -10 give a gross of 40 and a net of 20. netFrac
            // is then 0.5, and the long-concentration note is added. Ratios strictly between 0.2
            // and 0.5 add no direction note.
            decimal netFrac = Math.Abs(s.TotalDelta) / totalAbsDelta;
            if (netFrac >= 0.5m)
            {
                notes.Add(s.TotalDelta > 0
                    ? $"净方向敞口集中（Δ {s.TotalDelta:N0}，占粗敞口 {netFrac:P0}）：组合明显偏多。" +
                      "若预期回调，可卖出期货对冲或加入看跌腿（买入Put/卖出Call）降低 Δ。"
                    : $"净方向敞口集中（Δ {s.TotalDelta:N0}，占粗敞口 {netFrac:P0}）：组合明显偏空。" +
                      "若预期反弹，可买入期货对冲或加入看涨腿（买入Call/卖出Put）降低 Δ。");
            }
            else if (netFrac <= 0.2m)
            {
                notes.Add("组合 Delta 基本对冲中性，方向风险可控，盈亏主要来自时间价值/波动率等非方向维度。");
            }
        }

        // ── 3. Gamma：加速与方向放大 ────────────────────────────
        if (s.TotalGamma < -0.5m)
        {
            // Gamma uses the same ±0.5 dead band as the other checks. Values inside it add no
            // Gamma note.
            notes.Add($"组合负 Gamma {s.TotalGamma:N0}：波动放大时亏损加速。" +
                      "建议降低卖方仓位，或买入跨式/宽跨式期权对冲 Gamma。");
        }
        else if (s.TotalGamma > 0.5m)
        {
            notes.Add($"组合正 Gamma {s.TotalGamma:N0}：波动活跃时组合受益。" +
                      "保持当前结构，但注意波动率回落（Vega 下行）会侵蚀期权价值。");
        }

        // ── 4. Theta：时间价值 ──────────────────────────────────
        if (s.TotalTheta < -0.5m)
        {
            notes.Add($"组合每日时间损耗 {s.TotalTheta:N0}（买方持仓偏多）：不宜长期持有，行情兑现后及时平仓，" +
                      "或增加卖方结构收取时间价值。");
        }
        else if (s.TotalTheta > 0.5m && s.TotalGamma < -0.5m)
        {
            // The positive-Theta note is given only together with negative Gamma. Positive Theta
            // with Gamma of -0.5 or more adds no Theta note.
            notes.Add($"组合收时间价值 {s.TotalTheta:N0} 但为负 Gamma（典型卖方/做空波动结构）：" +
                      "收益确定但尾部风险大，警惕急涨急跌时亏损与保证金放大。");
        }

        // ── 5. Vega：波动率 ──────────────────────────────────────
        if (s.TotalVega < -0.5m)
        {
            notes.Add($"组合负 Vega {s.TotalVega:N0}：降波盈利、升波亏损。" +
                      "若预期波动率抬升（如临近宏观事件），建议买入跨式或减少卖方腿。");
        }
        else if (s.TotalVega > 0.5m)
        {
            notes.Add($"组合正 Vega {s.TotalVega:N0}：升波盈利。若波动率已处高位且开始回落，" +
                      "持仓将受损，注意择机兑现。");
        }

        // Always assigned. The list can be empty when no strategy, direction or Greek check
        // produced a note.
        s.RemedyNotes = notes;
    }

    /// <summary>
    /// 构建组合层级的文字解读。
    /// </summary>
    private static void BuildNotes(PortfolioGreekSummary s)
    {
        // An empty portfolio gets fixed texts for every field and skips the rest.
        if (s.LegCount == 0 && s.FuturesCount == 0)
        {
            s.DirectionNote = "当前无未平仓持仓，组合无希腊敞口。";
            s.GammaNote = "暂无期权持仓，无 Gamma 风险。";
            s.ThetaNote = "暂无期权持仓，无时间价值损耗。";
            s.VegaNote = "暂无期权持仓，无波动率敏感度。";
            s.SummaryText = "持仓为空：建议先通过「交易机会」扫描入场机会。";
            return;
        }

        // ── 方向 ──
        string dirLabel = s.TotalDelta > 0 ? "偏多"
                        : s.TotalDelta < 0 ? "偏空"
                        : "中性";
        string deltaExplain = s.TotalDelta > 0 ? "标的上涨时组合盈利（多头暴露）"
                            : s.TotalDelta < 0 ? "标的下跌时组合盈利（空头暴露）"
                            : "组合 Delta 对冲中性";
        // N0 rounds to whole numbers, so a delta of 0.4 prints as 0 while the label still says
        // long.
        s.DirectionNote = $"方向{dirLabel}：净 Delta {s.TotalDelta:N0}（{deltaExplain}）。"
                        + $"其中期货贡献 {s.FuturesDelta:N0}，期权贡献 {s.OptionDelta:N0}。";

        // ── Gamma ──
        string gammaExplain;
        // Gamma, Theta and Vega use a ±0.5 dead band, matching the product and strategy labels.
        if (Math.Abs(s.TotalGamma) < 0.5m)
            gammaExplain = "Gamma 中性：组合对冲对行情波动不敏感。";
        else if (s.TotalGamma > 0)
            gammaExplain = $"正 Gamma {s.TotalGamma:N0}：波动放大时组合 Delta 朝有利方向变化，"
                         + "日内行情越活跃越有利；但需注意隐含波动率回落会侵蚀期权价值（与 Vega 联动）。";
        else
            gammaExplain = $"负 Gamma {s.TotalGamma:N0}：波动放大时组合 Delta 朝不利方向变化，"
                         + "极端行情下可能加剧亏损，需严格止损或降波动敞口。";
        s.GammaNote = gammaExplain;

        // ── Theta ──
        string thetaExplain;
        if (Math.Abs(s.TotalTheta) < 0.5m)
            thetaExplain = "Theta 中性：时间价值损耗可忽略。";
        else if (s.TotalTheta > 0)
            thetaExplain = $"正 Theta {s.TotalTheta:N0}：组合每日收取时间价值（卖方策略为主），持有越久越有利，注意方向风险。";
        else
            thetaExplain = $"负 Theta {s.TotalTheta:N0}：组合每日损耗时间价值（买方策略为主），不宜长期持有，需把握行情节奏。";
        s.ThetaNote = thetaExplain;

        // ── Vega ──
        string vegaExplain;
        if (Math.Abs(s.TotalVega) < 0.5m)
            vegaExplain = "Vega 中性：组合对隐含波动率变化不敏感。";
        else if (s.TotalVega > 0)
            vegaExplain = $"正 Vega {s.TotalVega:N0}：隐含波动率上升时组合盈利（买方/做多波动率），适合低波环境布局。";
        else
            vegaExplain = $"负 Vega {s.TotalVega:N0}：隐含波动率下降时组合盈利（卖方/做空波动率），适合高波环境收割。";
        s.VegaNote = vegaExplain;

        // ── 综合一句话 ──
        string gammaTag = Math.Abs(s.TotalGamma) < 0.5m ? ""
                        : s.TotalGamma > 0 && s.TotalVega > 0 ? "正Gamma+正Vega=做多波动"
                        : s.TotalGamma < 0 && s.TotalVega < 0 ? "负Gamma+负Vega=做空波动"
                        : s.TotalGamma > 0 ? "正Gamma(波动放大有利)" : "负Gamma(波动放大不利)";
        // The Theta and Vega tags have no dead band. Exactly zero reads as paying time value and
        // as favouring falling volatility.
        string thetaTag = s.TotalTheta > 0 ? "收时间价值" : "付时间价值";
        string vegaTag = s.TotalVega > 0 ? "升波有利" : "降波有利";

        // When Gamma is inside the dead band, gammaTag is empty and the sentence leaves an empty
        // slot between two semicolons.
        s.SummaryText = $"组合共 {s.FuturesCount} 笔期货 + {s.StrategyCount} 个期权策略、{s.LegCount} 条腿。"
                      + $"方向{dirLabel}（Δ {s.TotalDelta:N0}）；{gammaTag}；Theta {thetaTag}；Vega {vegaTag}。"
                      + $"Gamma {s.TotalGamma:N0} / Theta {s.TotalTheta:N0} / Vega {s.TotalVega:N0}。";
    }
}

/*
 * Turns user-entered macroeconomic data for one product into a weighted directional score and a
 * one-line summary. EvaluateAsync reads entries in a window around the current time, merges the
 * product's own entries with those tied to no product, and scores only released entries as
 * surprise × direction × weight. Direction and weight come from the weight service, or from title
 * keywords when no weight matches. Upcoming unreleased entries are only counted.
 * GetSummaryTextAsync reruns the evaluation for its text, and GetPendingDataSourceTipsAsync builds
 * prompts asking the user to enter missing values.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>宏观数据评分引擎实现 — 将用户录入的宏观数据转化为量化方向信号</summary>
public class MacroScoreEngine : IMacroScoreEngine
{
    private readonly IUserMacroEntryService _entryService;
    private readonly IProductMacroWeightService _weightService;

    public MacroScoreEngine(IUserMacroEntryService entryService, IProductMacroWeightService weightService)
    {
        _entryService = entryService;
        _weightService = weightService;
    }

    public async Task<MacroScoreResult> EvaluateAsync(string productId, int lookbackDays = 7, int lookaheadDays = 7)
    {
        var result = new MacroScoreResult { ProductId = productId };
        // Local time; the window runs from lookbackDays before now to lookaheadDays after, so the
        // defaults give 14 days.
        var now = DateTime.Now;

        var start = now.AddDays(-lookbackDays);
        var end = now.AddDays(lookaheadDays);

        // 1. 获取该品种相关的宏观录入数据
        var entries = await _entryService.GetByProductAndDateAsync(productId, start, end);

        // 非品种特定的宏观数据也纳入（如美联储利率）
        var universal = await _entryService.GetByDateRangeAsync(start, end);
        // Only entries whose product list is null or empty are treated as universal; entries
        // tagged for other products are dropped.
        var universalFiltered = universal.Where(e => e.RelevantProductIds == null || e.RelevantProductIds.Count == 0).ToList();

        // An entry returned by both queries is kept once, and the copy from the product query wins
        // because it comes first.
        var allEntries = entries.Concat(universalFiltered).DistinctBy(e => e.Id).ToList();

        if (allEntries.Count == 0)
        {
            result.Summary = "暂无已录入的宏观数据";
            return result;
        }

        // 2. 获取权重配置
        var weights = await _weightService.GetByProductAsync(productId);
        var universalWeights = await _weightService.GetByEventAsync("*");
        // Matching below filters the full weight list per entry rather than using the two narrower
        // lists above.
        var allWeights = (await _weightService.GetAllAsync()).ToList();

        double totalWeightedScore = 0;
        int bullish = 0, bearish = 0;

        foreach (var entry in allEntries)
        {
            // A past entry with no actual value falls through to the continue without being
            // counted anywhere.
            if (!entry.HasActual)
            {
                // 未发布事件 → 位置分析（不计评分）
                if (entry.EventTime >= now && entry.EventTime <= end)
                {
                    if (entry.HasForecast)
                    {
                        // TotalEvents therefore also counts upcoming entries with a forecast, not
                        // only scored ones, while high-importance entries are counted whether or
                        // not they have a forecast.
                        result.TotalEvents++;
                        result.UpcomingForecastCount++;
                    }
                    if (entry.Importance == "高")
                    {
                        result.HighImpactUpcomingCount++;
                    }
                }
                continue;
            }

            // 已发布 → 计算评分
            var matchedWeights = allWeights
                .Where(w => w.IsActive)
                .Where(w =>
                    w.EventTitle.Equals(entry.Title, StringComparison.OrdinalIgnoreCase) &&
                    (w.ProductId == "*" || w.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            double eventScore = 0;
            int eventDirection = 0;
            double eventWeight = 0.5;

            if (matchedWeights.Count > 0)
            {
                // 优先匹配品种特定权重
                var best = matchedWeights.FirstOrDefault(w => !w.ProductId.Equals("*", StringComparison.OrdinalIgnoreCase))
                         ?? matchedWeights[0];

                eventDirection = best.Direction;
                eventWeight = best.Weight;
            }
            else
            {
                // 兜底：按标题关键词推断方向
                eventDirection = GuessDirection(entry.Title, entry.Remark);
                // Only "利空" or "利多" keywords give a direction here. Otherwise GuessDirection
                // returns 0, which zeroes the score.
                eventWeight = 0.3; // 未知事件给低权重
            }

            // 计算加权得分
            double surprise = entry.SurpriseScore ?? 0;
            eventScore = surprise * eventDirection * eventWeight;

            totalWeightedScore += eventScore;

            // The thresholds are strict: surprise 1.0 × direction 1 × weight 0.3 gives exactly
            // 0.3, which counts as neither bullish nor bearish.
            if (eventScore > 0.3) bullish++;
            else if (eventScore < -0.3) bearish++;

            result.TotalEvents++;

            result.Items.Add(new MacroEventScoreItem
            {
                Title = entry.Title,
                EventTime = entry.EventTime,
                PreviousValue = entry.PreviousValue,
                ForecastValue = entry.ForecastValue,
                ActualValue = entry.ActualValue,
                SurpriseScore = entry.SurpriseScore,
                Direction = eventDirection,
                Weight = eventWeight,
                ScoreContribution = Math.Round(eventScore, 2),
                DataSource = entry.SourceNote
            });
        }

        // The total is rounded to one decimal here, while each item keeps two.
        result.TotalScore = Math.Round(totalWeightedScore, 1);
        result.BullishCount = bullish;
        result.BearishCount = bearish;
        result.Summary = BuildSummaryText(result);

        return result;
    }

    public async Task<string> GetSummaryTextAsync(string productId, int lookbackDays = 7, int lookaheadDays = 7)
    {
        // Runs the full evaluation, including all service calls, just to return the text.
        var result = await EvaluateAsync(productId, lookbackDays, lookaheadDays);
        return result.Summary;
    }

    public async Task<List<string>> GetPendingDataSourceTipsAsync(string productId, int daysAhead = 7)
    {
        var tips = new List<string>();
        var now = DateTime.Now;
        var end = now.AddDays(daysAhead);

        // 已录入的待发布预测
        var pendingForecast = await _entryService.GetPendingForecastAsync(daysAhead);
        // The product ID is lowercased before the membership tests below, so tags are compared
        // against the lowercase form.
        var productKey = productId.ToLowerInvariant();
        var productSpecific = pendingForecast.Where(e =>
            e.RelevantProductIds == null || e.RelevantProductIds.Count == 0 ||
            e.RelevantProductIds.Contains(productKey)).ToList();

        foreach (var entry in productSpecific)
        {
            tips.Add($"📊 {entry.Title} ({entry.EventTime:MM-dd HH:mm}) 预测={entry.ForecastValue}, 待发布实际值 → 请录入");
        }

        // 内置宏观数据 — 未来3天内会发布的，提示用户录入
        var builtInPending = await _entryService.GeneratePendingFromBuiltInAsync(now);
        // Built-in events are generated for today and the next two days, a fixed three-day span
        // regardless of daysAhead.
        builtInPending.AddRange(await _entryService.GeneratePendingFromBuiltInAsync(now.AddDays(1)));
        builtInPending.AddRange(await _entryService.GeneratePendingFromBuiltInAsync(now.AddDays(2)));

        // Only the built-in tips are capped at five; forecast tips above are not limited.
        foreach (var entry in builtInPending.Where(e =>
            e.RelevantProductIds == null || e.RelevantProductIds.Count == 0 ||
            e.RelevantProductIds.Contains(productKey)).Take(5).ToList())
        {
            tips.Add($"📅 {entry.Title} ({entry.EventTime:MM-dd}) 即将发布 → 请录入前值/预测/实际");
        }

        return tips;
    }

    // ━━━ 私有方法 ━━━

    private static string BuildSummaryText(MacroScoreResult result)
    {
        // Zero events can also occur when every entry is a past unreleased one, giving the same
        // text as the no-data case.
        if (result.TotalEvents == 0)
            return "暂无已录入的宏观数据";

        var sb = new System.Text.StringBuilder();

        var emoji = result.TotalScore > 0 ? "📈" : result.TotalScore < 0 ? "📉" : "➖";
        // The three-section format prints 1.2 as "+1.2", −0.5 as "-0.5" and zero as "0.0".
        sb.Append($"{emoji} 宏观信号={result.TotalScore:+0.0;-0.0;0.0} ");
        sb.Append($"| 看多事件={result.BullishCount} 看空事件={result.BearishCount} ");

        // 仅列出评分最高的 3 个事件
        if (result.Items.Count > 0)
        {
            sb.Append("| ");
            // Items are ranked by absolute contribution, so a strong bearish event can outrank a
            // bullish one.
            var top = result.Items.OrderByDescending(i => Math.Abs(i.ScoreContribution)).Take(3);
            sb.Append(string.Join(" | ", top.Select(i =>
            {
                // A contribution of exactly 0 gets the down arrow.
                var dir = i.ScoreContribution > 0 ? "↑" : "↓";
                return $"{i.Title}({i.ActualValue} vs 预测{i.ForecastValue}){dir}{Math.Abs(i.ScoreContribution):F2}";
            })));
        }

        return sb.ToString();
    }

    private static int GuessDirection(string title, string remark)
    {
        var combined = (title + " " + remark).ToLowerInvariant();
        // Bearish terms are checked first, so text that contains both bearish and bullish terms
        // returns −1.
        if (combined.Contains("利空") || combined.Contains("利空") ||
            combined.Contains("超预期→利空") || combined.Contains("加息预期"))
            return -1;
        if (combined.Contains("利多") || combined.Contains("利多") ||
            combined.Contains("超预期→利多"))
            return 1;
        return 0;
    }
}

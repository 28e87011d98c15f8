/*
 * Turns a per-day series of dominant-contract prices into a back-adjusted continuous line, and
 * describes recent contract changes. BuildSplicedSeries walks the series from newest to oldest,
 * building up a running ratio at each contract change from quotes looked up in byDate, then
 * restores ascending order. BuildRolloverNote counts contract changes among the most recent
 * points. Both take the same tuple shape and return new values without modifying the input list.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 换月前复权（back-adjusted continuous series）拼接。
/// 把主力从"近月→次近月"切换（roll）时产生的结构性价差清除，得到一条平滑连续的合成价格序列，
/// 使动量/均线/BIAS/趋势状态可以照常工作而不被换月缺口污染。
/// </summary>
/// <remarks>
/// 仅用于分析 / 平滑，<b>不修改任何交易信号的决策逻辑</b>（成交价始终是当下真实价格）。
/// 无/不完整数据时优雅回退（不拼接），绝不凭空编造价格。
/// </remarks>
public static class RolloverSplicer
{
    /// <summary>构建换月前复权的连续价格序列（按 <paramref name="series"/> 升序，<paramref name="byDate"/> 为 日期→主力→当日客观行情）。</summary>
    /// <remarks>从最新往前回溯：在换月边界比值 = 新主力的「结算价/收盘」÷ 当前主力收盘，
    /// 把之前所有历史价格乘上该比值，使后续值都在"当下主力"为标尺的合成线上；
    /// 最新价（动量计算的终点）始终保留为真实成交价（结果为历史副本）。</remarks>
    public static List<(DateTime Date, decimal Close, decimal OI, string MainSym)> BuildSplicedSeries(
        List<(DateTime Date, decimal Close, decimal Paper, string Contract)> series,
        Dictionary<DateTime, Dictionary<string, FuturesDailyQuote>> byDate)
    {
        var result = new List<(DateTime Date, decimal Close, decimal Paper, string Contract)>(series.Count);
        decimal ratio = 1.0m;
        // The series must be non-empty. The newest contract is the base, so its prices keep ratio
        // 1 and stay as real prices.
        string cur = series[^1].Contract; // 当下主力（滚动基准）
        for (int i = series.Count - 1; i >= 0; i--)
        {
            // The newest point is never a boundary. A roll is detected when entry i's contract
            // differs from the one seen on the newer side.
            if (i < series.Count - 1 && series[i].Contract != cur)
            {
                // 边界：position i（历史）的主力 != 当下主力。
                // 取"历史主力 i 在 i 日的收盘"与"新主力（position i+1 的合约）在 i 日的结算/收盘"之比，
                // 用结算价优先（结算价比收盘更稳定，减少成交异常噪声）。
                if (byDate.TryGetValue(series[i].Date, out var atI) &&
                    atI.TryGetValue(series[i + 1].Contract, out var curToday))
                {
                    // If neither settlement nor close is positive, tRef is 0 and this boundary is
                    // left unadjusted.
                    var tRef = curToday.Settlement is > 0 ? curToday.Settlement!.Value
                             : curToday.Close is > 0 ? curToday.Close!.Value : 0m;
                    if (tRef > 0 && series[i].Close > 0)
                    {
                        // Ratios compound across rolls. If the newer contract settles at 5100
                        // while the older one closes at 5000, ratio gains a factor of 1.02, and
                        // point i and every older close are scaled up by 2%.
                        ratio *= tRef / series[i].Close; // 把 position i 的历史价格提到当下标尺
                    }
                }
                // This is updated even when no quote was found, so a missing quote skips that
                // splice instead of retrying at an older point.
                cur = series[i].Contract;
            }

            // Only Close is scaled. Paper passes through unchanged.
            result.Add((series[i].Date, series[i].Close * ratio, series[i].Paper, series[i].Contract));
        }

        result.Reverse(); // 恢复升序
        return result;
    }

    /// <summary>基于最近 22 个数据点内的合约变更次数，生成换月拼接说明备注；未发生换月则返回 null。</summary>
    public static string? BuildRolloverNote(List<(DateTime Date, decimal Close, decimal Paper, string Contract)> series)
    {
        // Up to 22 points give at most 21 comparisons. Fewer than two points give zero rolls and a
        // null note.
        var window = series.TakeLast(22).ToList();
        int rolls = 0;
        for (int i = 1; i < window.Count; i++)
        {
            if (window[i].Contract != window[i - 1].Contract) rolls++;
        }
        if (rolls <= 0) return null;
        return $" | 近20日主力换月{rolls}次（现主力 {window[^1].Contract}）";
    }
}

/*
 * Turns analysis signals (term structure, basis, seat positioning, options metrics, market regime
 * and entry timing) into short plain-language Chinese text for non-traders.
 * BuildOpportunitySummary and BuildBriefLine each produce one line, and BuildAnalysisPlainText
 * produces a multi-line explanation. Each checks its inputs for null or missing data and adds a
 * phrase only when a signal leans one way. A static glossary backs LookupGlossary, GlossaryEntries
 * and BuildGlossaryNote, which lists definitions for terms found in other text. The glossary
 * dictionary is the only shared state, and no method here changes it.
 */
using System.Text.RegularExpressions;

namespace Futures.Core.Data;

/// <summary>
/// 将原始分析信号转化为普通人能听懂的白话描述。
/// 不需要任何交易知识，直接说更偏多还是偏空。
/// </summary>
public static class PlainLanguageSummarizer
{
    /// <summary>
    /// Builds one line of up to four segments joined by " → ": a header of name, direction and
    /// confidence; the signal phrases joined by " | ", which are left out when none apply; an
    /// optional strategy name; and the timing text with any entry and stop prices appended. A
    /// possible result is "X 看多 高 → 近月比远月贵2.3%（现货紧，偏多） → 当前价位合适，可分批入场（计划入场位 3,500），跌破3,450止损".
    /// </summary>
    public static string BuildOpportunitySummary(
        string productName, string direction, string confidence,
        Futures.Core.Models.TermStructureData? termStructure,
        Futures.Core.Models.BasisSignal? basis,
        Futures.Core.Models.SeatTrendSignal? seats,
        string? entryTiming, string? strategyName = null,
        string? stopLoss = null, string? takeProfit = null, string? entryZone = null)
    {
        var parts = new List<string>();

        // Term structure is described only when a main contract is set, and a curve with neither
        // flag adds nothing. SpreadPercent is shown with one decimal, so 2.34 appears as 2.3.
        if (termStructure != null && !string.IsNullOrEmpty(termStructure.MainContract))
        {
            if (termStructure.IsBackwardation)
                parts.Add($"近月比远月贵{termStructure.SpreadPercent:F1}%（现货紧，偏多）");
            else if (termStructure.IsContango)
                parts.Add($"远月比近月贵{Math.Abs(termStructure.SpreadPercent):F1}%（库存足，偏空）");
        }

        // A zero BasisPct is skipped even if Signal is set. The sign of Signal, not of BasisPct,
        // picks the wording, and the magnitude is always shown as an absolute value.
        if (basis != null && basis.HasData && basis.BasisPct != 0)
        {
            if (basis.Signal > 0)
                parts.Add($"现货比期货贵{Math.Abs(basis.BasisPct):F1}%（有支撑）");
            else if (basis.Signal < 0)
                parts.Add($"现货比期货便宜{Math.Abs(basis.BasisPct):F1}%（有压力）");
        }

        // A seat phrase needs both the signal direction and a matching non-zero count, and
        // MaxConsecutive supplies the day count shown.
        if (seats != null && seats.HasData)
        {
            if (seats.Signal > 0 && seats.BullishCount > 0)
                parts.Add($"大资金席位连续{seats.MaxConsecutive}日加多");
            else if (seats.Signal < 0 && seats.BearishCount > 0)
                parts.Add($"大资金席位连续{seats.MaxConsecutive}日加空");
        }

        // Any grade outside the four known ones, including null, falls back to a neutral wait
        // message.
        var timingText = entryTiming switch
        {
            "优" => "当前价位合适，可分批入场",
            "良" => "别追高，等回调至支撑位再进",
            "慎" => "已偏离支撑位，追高危险，耐心等回调",
            "等" => "方向不明，先观望",
            _ => "等待信号明朗"
        };

        // At most one price is appended. The planned entry price is used when the grade is 优 and a
        // positive number after 计划入场位 parses. Otherwise the first price after 回调至 or 反弹至 is used,
        // and it must be preceded by whitespace. Commas are stripped before parsing, so "3,512.5"
        // parses as 3512.5.
        if (!string.IsNullOrWhiteSpace(entryZone))
        {
            var prefMatch = Regex.Match(entryZone, @"计划入场位\s*([\d,]+\.?\d*)");
            if (entryTiming == "优" && prefMatch.Success && decimal.TryParse(
                    prefMatch.Groups[1].Value.Replace(",", ""), out var prefPrice) && prefPrice > 0)
            {
                timingText += $"（计划入场位 {prefPrice:N0}）";
            }
            else
            {
                var confirmMatch = Regex.Match(entryZone, @"(?:回调至|反弹至)\s+([\d,]+\.?\d*)");
                if (confirmMatch.Success && decimal.TryParse(
                        confirmMatch.Groups[1].Value.Replace(",", ""), out var confirmPrice) && confirmPrice > 0)
                {
                    timingText += $"（{confirmPrice:N0}确认）";
                }
            }
        }

        // The first run of digits and commas in stopLoss is taken as the price, so "止损
        // 3,450（-1.5%）" yields 3450 and ignores the later percentage. Non-positive or unparsable
        // values add nothing.
        if (!string.IsNullOrWhiteSpace(stopLoss))
        {
            var numMatch = Regex.Match(stopLoss, @"[\d,]+\.?\d*");
            if (numMatch.Success && decimal.TryParse(
                    numMatch.Value.Replace(",", ""), out var slPrice) && slPrice > 0)
            {
                // N0 rounds to whole units, so 3512.5 is shown as 3,513. "涨破" is used for 看空 and
                // "跌破" for any other direction.
                var slVerb = direction == "看空" ? "涨破" : "跌破";
                timingText += $"，{slVerb}{slPrice:N0}止损";
            }
        }

        var lines = new List<string> { $"{productName} {direction} {confidence}" };
        if (parts.Count > 0)
            lines.Add(string.Join(" | ", parts));
        if (!string.IsNullOrEmpty(strategyName))
            lines.Add("策略:" + strategyName);
        lines.Add(timingText);
        return string.Join(" → ", lines);
    }

    /// <summary>
    /// Produces a compact line such as "X 看多高（多3/空1） [📈强趋势] 近月贵1.2%（货紧） | 可入场". Direction and
    /// confidence are joined without a space, and the vote counts appear only when at least one is
    /// positive.
    /// </summary>
    public static string BuildBriefLine(string productName, string direction, string confidence,
        int bullish, int bearish,
        Futures.Core.Models.TermStructureData? termStructure,
        Futures.Core.Models.BasisSignal? basis,
        Futures.Core.Models.SeatTrendSignal? seats,
        string marketRegime,
        string entryTiming)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"{productName} {direction}{confidence}");
        if (bullish > 0 || bearish > 0) sb.Append($"（多{bullish}/空{bearish}）");

        // Unknown regime strings, including empty ones, are shown as range-bound.
        var regimeName = marketRegime switch
        {
            "StrongTrend" => "📈强趋势",
            "WeakTrend" => "🌱弱趋势",
            "EventMode" => "📅事件",
            _ => "📊震荡"
        };
        sb.Append($" [{regimeName}]");

        // At most one key fact is shown, in priority order: term structure, then basis, then
        // seats. If a main contract is set but the curve is in neither backwardation nor contango,
        // keyInfo stays null. Basis and seats are not consulted in that case, because the first
        // branch of the chain was already taken.
        string? keyInfo = null;
        if (termStructure != null && termStructure.MainContract?.Length > 0)
            keyInfo = termStructure.IsBackwardation ? $"近月贵{termStructure.SpreadPercent:F1}%（货紧）" :
                     termStructure.IsContango ? $"远月贵{Math.Abs(termStructure.SpreadPercent):F1}%（货松）" : null;
        else if (basis != null && basis.HasData && basis.Signal != 0)
            keyInfo = basis.Signal > 0 ? $"现货贵{Math.Abs(basis.BasisPct):F1}%（支撑）" : $"现货贱{Math.Abs(basis.BasisPct):F1}%（压制）";
        else if (seats != null && seats.HasData && seats.Signal != 0)
            keyInfo = seats.Signal > 0 ? "大资金加多" : "大资金加空";

        if (keyInfo != null) sb.Append($" {keyInfo}");

        // Unlike BuildOpportunitySummary, 等 and unknown grades share the 观望 text here.
        var timing = entryTiming switch { "优" => "可入场", "良" => "等回调", "慎" => "防追高", _ => "观望" };
        sb.Append($" | {timing}");

        return sb.ToString();
    }

    // ── 术语速查 ──
    private static readonly Dictionary<string, string> Glossary = new()
    {
        ["backwardation"] = "近月比远月贵=现货紧缺，多头逻辑偏强",
        ["contango"] = "远月比近月贵=供应充足，空头逻辑偏强",
        ["升水"] = "现货价高于期货价，现货端有支撑",
        ["贴水"] = "现货价低于期货价，现货端有压力",
        ["基差"] = "现货与期货的价格差，反映现货端强弱",
        ["仓单"] = "交易所交割仓库库存凭证；减少=现货偏紧，增加=交割压力",
        ["席位"] = "期货公司席位，代表其背后的主力资金动向",
        ["净多/净空"] = "多头持仓减空头持仓后的净方向",
        ["GEX"] = "Gamma暴露：>0做市商倾向于稳定价格（区间），&lt;0可能放大波动",
        ["DEX"] = "Delta暴露：>0期权整体偏多，&lt;0期权整体偏空",
        ["PCR"] = "看跌/看涨成交量比：>1 Put更活跃（避险情绪），&lt;1 Call更活跃",
        ["Skew"] = "虚值Put与虚值Call隐含波动率差：偏大=市场避险买Put",
        ["ATM IV"] = "平值期权隐含波动率：市场对后市波动的预期",
        ["IV升波/降波"] = "隐含波动率上升/下降，反映市场对不确定性的预期",
        ["正Gamma"] = "期权卖方对冲会平抑价格波动，价格易被「磁吸」回该区域",
        ["负Gamma"] = "期权卖方对冲会加剧价格波动，突破后容易加速",
        ["期权资金流向"] = "看涨与看跌期权成交金额之差，反映期权资金多空偏好",
        ["止盈"] = "涨到目标价后落袋为安的卖出价",
        ["止损"] = "跌破支撑价后认赔离场，防止更大亏损的价位",
        ["回调"] = "价格上涨途中的暂时回落，是更好的买入机会",
        ["追高/追涨"] = "在价格已经涨了一段后追着买入，容易买在高点",
        ["强趋势"] = "方向明确且波动放大，趋势大概率延续",
        ["弱趋势"] = "方向初现但未获确认，需谨慎对待",
        ["事件模式"] = "未来几天有重磅宏观数据，价格可能大幅波动",
    };

    /// <summary>
    /// Uses the dictionary's default ordinal, case-sensitive comparison, so only an exact key
    /// matches; unknown terms return null.
    /// </summary>
    public static string? LookupGlossary(string term)
    {
        Glossary.TryGetValue(term, out var v);
        return v;
    }

    /// <summary>
    /// Creates a new list copy on every access, so callers cannot change the dictionary through it.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> GlossaryEntries => Glossary.ToList();

    /// <summary>
    /// Keys are matched as case-insensitive substrings of contextText, so "contango" and "Contango"
    /// both hit. Hits are listed in dictionary enumeration order, joined by " | ". Composite keys
    /// such as "净多/净空" match only when that exact slash form appears. The method returns an empty
    /// string, not null, when there is nothing to add.
    /// </summary>
    public static string BuildGlossaryNote(string contextText)
    {
        if (string.IsNullOrWhiteSpace(contextText)) return "";
        var hits = Glossary.Where(kv => contextText.Contains(kv.Key, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key + "=" + kv.Value).ToList();
        if (hits.Count == 0) return "";
        return "💡 术语速查: " + string.Join(" | ", hits);
    }

    /// <summary>
    /// Returns newline-separated sentences. The conclusion line and the regime line are always
    /// present, plus one line for each other input that carries a usable signal. Unlike the
    /// one-line builders, basis arrives as free text and is classified by keyword.
    /// </summary>
    public static string BuildAnalysisPlainText(
        string direction, string confidence,
        int bullishSignals, int bearishSignals,
        Futures.Core.Models.TermStructureData? termStructure,
        string? basisNote,
        Futures.Core.Models.SeatTrendSignal? seats,
        Futures.Core.Models.VolatilityCloudProduct? volCloud,
        Futures.Core.Models.PcrData? pcr,
        Futures.Core.Models.CapitalFlowData? capitalFlow,
        decimal totalGex, decimal totalDex,
        string marketRegime,
        string? entryTimingScore = null,
        string? entryTimingNote = null)
    {
        var lines = new List<string>();

        var dirSummary = direction switch
        {
            "看多" => "整体偏多",
            "看空" => "整体偏空",
            "震荡" => "多空拉锯",
            _ => "信号不明"
        };
        lines.Add($"结论：{dirSummary}（{confidence}），多{bullishSignals}比空{bearishSignals}。");

        if (termStructure != null && termStructure.MainContract?.Length > 0)
        {
            if (termStructure.IsBackwardation)
                lines.Add($"期限结构：近月比远月贵{termStructure.SpreadPercent:F1}%，说明现货偏紧、货源紧张，是支持做多的信号。");
            else if (termStructure.IsContango)
                lines.Add($"期限结构：远月比近月贵{Math.Abs(termStructure.SpreadPercent):F1}%，说明供应充足、库存有压力，是支持做空的信号。");
        }

        if (!string.IsNullOrWhiteSpace(basisNote))
        {
            // Pulls a parenthesised percentage such as "(1.23%)" from the note and reformats it as
            // "1.2%". If none is found, the sentence is written without a number.
            var pctMatch = Regex.Match(basisNote, @"\(([\d.]+)%\)");
            var pctStr = pctMatch.Success && decimal.TryParse(pctMatch.Groups[1].Value, out var pv) ? $"{pv:F1}%" : "";
            // 升水 is checked before 贴水 and 平水, so a note containing several keywords takes the
            // first in that order.
            if (basisNote.Contains("升水"))
                lines.Add("现货基差：现货比期货贵" + pctStr + "，现货端在托底，偏多。");
            else if (basisNote.Contains("贴水"))
                lines.Add("现货基差：现货比期货便宜" + pctStr + "，现货端有压制，偏空。");
            else if (basisNote.Contains("平水"))
                lines.Add("现货基差：现货与期货基本同价，方向意义不大。");
        }

        if (seats != null && seats.HasData)
        {
            if (seats.Signal > 0)
                lines.Add($"席位资金：{seats.BullishCount}家主力席位连续增净多（最多{seats.MaxConsecutive}日），大资金在买。");
            else if (seats.Signal < 0)
                lines.Add($"席位资金：{seats.BearishCount}家主力席位连续增净空（最多{seats.MaxConsecutive}日），大资金在卖。");
        }

        if (volCloud != null && volCloud.Months is { Count: > 0 })
        {
            // Only the nearest expiry, the first entry in Months, is used, and the cell labelled
            // "50" is treated as at-the-money. Without that cell or its IV for today, neither a
            // volatility line nor a skew line is written.
            var nearMonth = volCloud.Months[0];
            var atmCell = nearMonth.Cells.FirstOrDefault(c => c.Label == "50");
            if (atmCell != null && atmCell.IvToday.HasValue)
            {
                // Averages the daily IV change over the cells that have one, or uses 0 when none
                // do. For example, changes of 0.8 and 0.4 average 0.6, which is above 0.5, so IV
                // is described as rising; an average between -0.5 and 0.5 is called stable.
                var avgDeltaIv = nearMonth.Cells.Where(c => c.DeltaIv.HasValue).Select(c => c.DeltaIv!.Value).DefaultIfEmpty(0).Average();
                lines.Add(avgDeltaIv > 0.5m
                    ? $"波动率：ATM IV={atmCell.IvToday.Value:F1}% 且正在上升，市场预期波动加大，趋势行情可能加速。"
                    : avgDeltaIv < -0.5m
                        ? $"波动率：ATM IV={atmCell.IvToday.Value:F1}% 且正在回落，市场趋于平静。"
                        : $"波动率：ATM IV={atmCell.IvToday.Value:F1}%，处于平稳状态。");

                // Skew is mentioned only beyond ±4; a positive value means puts are dearer.
                if (nearMonth.Skew.HasValue && Math.Abs(nearMonth.Skew.Value) > 4)
                    lines.Add(nearMonth.Skew.Value > 0
                        ? $"Skew偏大：看跌期权比看涨期权贵，市场在买保险对冲下跌，避险情绪浓。"
                        : $"Skew偏负：看涨期权相对更贵，市场情绪偏乐观。");
            }
        }

        // A PCR of zero or less is ignored, and values from 0.7 to 1.3 inclusive add no line.
        if (pcr != null && pcr.PcrVolume > 0)
        {
            if (pcr.PcrVolume > 1.3m)
                lines.Add("期权情绪：看跌期权成交更活跃（PCR高），散户在买Put保护，避险情绪浓。");
            else if (pcr.PcrVolume < 0.7m)
                lines.Add("期权情绪：看涨期权成交更活跃（PCR低），市场情绪偏乐观。");
        }

        if (capitalFlow != null)
        {
            var net = capitalFlow.NetFlow;
            if (net != 0)
            {
                var side = net > 0 ? "看涨" : "看跌";
                // N0 shows the net flow with group separators and no decimals.
                lines.Add($"期权资金：期权资金整体流向{side}（净{net:N0}）。");
            }
        }

        // The GEX and DEX lines depend only on sign, and a zero adds nothing.
        if (totalGex != 0)
            lines.Add(totalGex > 0
                ? "GEX为正：做市商在关键价位托底，价格倾向区间内震荡，支撑位更可靠。"
                : "GEX为负：做市商可能放大波动，一旦跌破关键位会加速下行，追高/追空都要小心。");

        if (totalDex > 0)
            lines.Add("DEX为正：期权整体持仓偏多。");
        else if (totalDex < 0)
            lines.Add("DEX为负：期权整体持仓偏空。");

        var regimeNote = marketRegime switch
        {
            "StrongTrend" => "强趋势：方向明确且波动放大，顺势为主，但别追在尖上，回调再进更稳。",
            "WeakTrend" => "弱趋势：方向初现但没确认，宁可等回调确认支撑，也别急着追。",
            "EventMode" => "事件模式：最近有重磅宏观数据要发布，价格可能大起大落，仓位轻一点。",
            _ => "震荡市：价格在区间里来回，别追单边，高抛低吸或观望。"
        };
        lines.Add(regimeNote);

        // The timing line needs both a non-empty score and a non-empty note. The score alone picks
        // the sentence, and an unknown score adds nothing.
        if (!string.IsNullOrEmpty(entryTimingScore) && !string.IsNullOrEmpty(entryTimingNote))
        {
            var timingPlain = entryTimingScore switch
            {
                "优" => "入场时机：当前就在关键位附近，可以入场。",
                "良" => "入场时机：方向虽明确，但建议等回调到支撑位附近再进，别追高。",
                "慎" => "入场时机：价格已经离开支撑位较远，现在追入风险高，耐心等回调。",
                "等" => "入场时机：方向不明，先观望等信号。",
                _ => ""
            };
            if (!string.IsNullOrEmpty(timingPlain))
                lines.Add(timingPlain);
        }

        return string.Join("\n", lines);
    }
}

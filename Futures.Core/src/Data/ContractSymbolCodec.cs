/*
 * Converts futures and option symbols between the internal EXCHANGE.productmonth form, TuShare
 * codes and CTP codes, and checks whether a string has the internal shape. Every builder funnels
 * through BuildFutures, which uppercases the exchange and applies per-exchange product casing.
 * BuildOption appends the option part as hyphenated "-C-strike" for most exchanges and as
 * concatenated "Cstrike" for CZCE. Parsers match with regexes, resolve TuShare suffixes through
 * SuffixToExchange, and return an empty string or null on bad input rather than throwing.
 */
using System.Text.RegularExpressions;

namespace Futures.Core.Data;

/// <summary>
/// 合约 symbol 编码规范（唯一真相）。
///
/// 统一内部格式（与 tqsdk 一致）：
///   期货：{EXCHANGE}.{product}{month}
///   期权：{EXCHANGE}.{product}{month}-{C|P}-{strike整数}
///         郑商所：CZCE.{product}{month}{C|P}{strike}
///
/// 本模块提供三方互转（内部 / TuShare / CTP 等数据源）+ 合法性校验，
/// 任何新代码不应再自行拼接或 Replace 字符串。
/// </summary>
public static class ContractSymbolCodec
{
    /// <summary>
    /// Keys have no dot because callers strip it with TrimStart('.'). Lookup is case-insensitive,
    /// and several aliases point to one exchange, so ".CZC", ".ZCE" and ".CZCE" all resolve to
    /// CZCE.
    /// </summary>
    private static readonly Dictionary<string, string> SuffixToExchange = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SHF"] = "SHFE",
        ["DCE"] = "DCE",
        ["CZC"] = "CZCE",
        ["ZCE"] = "CZCE",
        ["CFF"] = "CFFEX",
        ["CFFEX"] = "CFFEX",
        ["INE"] = "INE",
        ["GFE"] = "GFEX",
        ["SHFE"] = "SHFE",
        ["CZCE"] = "CZCE",
    };

    // ══════════════════════════════════════════════════════════
    // 构建内部 symbol
    // ══════════════════════════════════════════════════════════

    /// <summary>构建内部格式期货合约：CZCE.CF911</summary>
    public static string BuildFutures(string exchange, string productCode, string monthCode)
    {
        var ex = exchange.Trim().ToUpperInvariant();
        var prod = productCode.Trim();
        var month = monthCode.Trim();
        // Any blank part yields an empty string, which BuildOption and the parsers pass on as
        // failure.
        if (string.IsNullOrEmpty(ex) || string.IsNullOrEmpty(prod) || string.IsNullOrEmpty(month))
            return "";

        // 品种代码大小写：郑商所/中金所用大写，其余交易所用小写
        var productOut = IsUpperProduct(ex) ? prod.ToUpperInvariant() : prod.ToLowerInvariant();

        // The month is copied verbatim: ("czce", "cf", "911") gives CZCE.CF911, and ("SHFE", "RB",
        // "2604") gives SHFE.rb2604.
        return $"{ex}.{productOut}{month}";
    }

    private static bool IsUpperProduct(string exchange)
    {
        return exchange == "CZCE" || exchange == "CFFEX";
    }

    /// <summary>构建内部格式期权合约：CZCE.CF2801P14000</summary>
    public static string BuildOption(string exchange, string productCode, string monthCode,
        char optionType, decimal strike)
    {
        var futBase = BuildFutures(exchange, productCode, monthCode);
        if (string.IsNullOrEmpty(futBase)) return "";

        // The "0" format prints the strike with no decimal places, so a fractional strike is
        // rounded. The option letter is uppercased: ("SHFE", "cu", "2605", 'c', 86500) gives
        // SHFE.cu2605-C-86500, while CZCE gives CZCE.CF2801P14000.
        var strikeStr = strike.ToString("0"); // 整数形式
        var ex = exchange.Trim().ToUpperInvariant();
        return ex == "CZCE"
            ? $"{futBase}{char.ToUpperInvariant(optionType)}{strikeStr}"
            : $"{futBase}-{char.ToUpperInvariant(optionType)}-{strikeStr}";
    }

    // ══════════════════════════════════════════════════════════
    // TuShare 格式 → 内部
    // ══════════════════════════════════════════════════════════

    /// <summary>CF001.ZCE → CZCE.CF001（期货合约）</summary>
    public static string TsFuturesToInternal(string tsCode)
    {
        if (string.IsNullOrWhiteSpace(tsCode)) return "";

        var m = Regex.Match(tsCode.Trim(),
            @"^([A-Za-z]+)(\d+)([A-Za-z]*)(\.[A-Za-z]+)?$");
        if (!m.Success) return "";

        var productId = m.Groups[1].Value;
        var period = m.Groups[2].Value;
        // Trailing letters after the digits (group 3) are dropped. A code without a suffix cannot
        // be resolved and returns empty.
        var suffix = m.Groups[4].Value;

        var exchange = suffix.Length > 0 && SuffixToExchange.TryGetValue(suffix.TrimStart('.'), out var ex)
            ? ex : "";
        if (string.IsNullOrEmpty(exchange)) return "";

        return BuildFutures(exchange, productId, period);
    }

    /// <summary>CF001C14000.ZCE → CZCE.CF001C14000（期权合约）strikeOverride 可覆盖 ts_code 中的行权价。</summary>
    public static string TsOptionToInternal(string tsCode, decimal? strikeOverride = null)
    {
        if (string.IsNullOrWhiteSpace(tsCode)) return "";
        var normalized = tsCode.Trim();

        // 标准格式：AU2603C998000.SHF
        var m = Regex.Match(normalized,
            @"^([A-Za-z]+)(\d+)([A-Za-z])(\d+)(\.[A-Za-z]+)?$");
        if (m.Success)
        {
            var productId = m.Groups[1].Value;
            var period = m.Groups[2].Value;
            var optType = m.Groups[3].Value[0];
            var strikeStr = m.Groups[4].Value;
            var suffix = m.Groups[5].Value;

            var exchange = suffix.Length > 0 && SuffixToExchange.TryGetValue(suffix.TrimStart('.'), out var ex)
                ? ex : "";
            if (string.IsNullOrEmpty(exchange)) return "";

            // A supplied strikeOverride replaces the parsed strike even when parsing succeeded; a
            // zero or negative result, or a digit string too large for decimal, yields an empty
            // string.
            var strike = strikeOverride ?? (decimal.TryParse(strikeStr, out var s) ? s : 0m);
            if (strike <= 0) return "";

            return BuildOption(exchange, productId, period, optType, strike);
        }

        // 连字符格式：AP2603-P-7600.CZC
        var hyphenMatch = Regex.Match(normalized,
            @"^([A-Za-z]+)(\d+)-([A-Za-z])-(\d+)(\.[A-Za-z]+)?$");
        if (hyphenMatch.Success)
        {
            var productId = hyphenMatch.Groups[1].Value;
            var period = hyphenMatch.Groups[2].Value;
            var optType = hyphenMatch.Groups[3].Value[0];
            var strikeStr = hyphenMatch.Groups[4].Value;
            var suffix = hyphenMatch.Groups[5].Value;

            var exchange = suffix.Length > 0 && SuffixToExchange.TryGetValue(suffix.TrimStart('.'), out var ex)
                ? ex : "";
            if (string.IsNullOrEmpty(exchange)) return "";

            var strike = strikeOverride ?? (decimal.TryParse(strikeStr, out var s) ? s : 0m);
            if (strike <= 0) return "";

            return BuildOption(exchange, productId, period, optType, strike);
        }

        return "";
    }

    /// <summary>
    /// 从 ts_code 解析出完整合约 symbol，从 exchange 字段提取正确交易所。
    /// 用于解决 Tushare API 的 exchange 字段与 ts_code 后缀不一致的问题（如 BY2604C12250 被标记为 DCE 但实际是 SHF）。
    /// </summary>
    public static string TsOptionToInternalWithExchange(string tsCode, string exchange)
    {
        if (string.IsNullOrWhiteSpace(tsCode)) return "";

        // The pattern allows no suffix, so the exchange comes only from the argument, and a
        // ts_code that still carries ".SHF" or similar fails to match.
        var m = Regex.Match(tsCode.Trim(),
            @"^([A-Za-z]+)(\d+)([A-Za-z])(\d+)$");
        if (!m.Success) return "";

        var productId = m.Groups[1].Value;
        var period = m.Groups[2].Value;
        var optType = m.Groups[3].Value[0];
        var strikeDollar = decimal.TryParse(m.Groups[4].Value, out var sd) ? sd : 0m;

        if (strikeDollar <= 0) return "";

        return BuildOption(exchange, productId, period, optType, strikeDollar);
    }

    // ══════════════════════════════════════════════════════════
    // CTP / CThostFtdcInstrumentField -> internal
    // ══════════════════════════════════════════════════════════

    /// <summary>CTP 期货 symbol（如 RB2604）+ 交易所码 → 内部格式（如 SHFE.rb2604）。</summary>
    public static string CtpFuturesToInternal(string ctpSymbol, string exchange)
    {
        if (string.IsNullOrWhiteSpace(ctpSymbol)) return "";

        var m = Regex.Match(ctpSymbol.Trim(), @"^([A-Za-z]+)(\d+)$");
        if (!m.Success) return "";

        // For example, ("RB2604", "SHFE") gives SHFE.rb2604; the exchange casing is normalized
        // inside BuildFutures.
        return BuildFutures(exchange, m.Groups[1].Value, m.Groups[2].Value);
    }

    /// <summary>
    /// CTP 期权 symbol（如 cu2605C86500 或 CF2604-C-13000）+ 交易所码 → 内部格式。
    /// 统一输出为 ContractSymbolCodec 的内部格式。
    /// </summary>
    public static string CtpOptionToInternal(string ctpSymbol, string exchange)
    {
        if (string.IsNullOrWhiteSpace(ctpSymbol)) return "";
        var normalized = ctpSymbol.Trim();

        // 标准格式：cu2605C86500
        var m = Regex.Match(normalized, @"^([A-Za-z]+)(\d+)([A-Za-z])(\d+)$");
        if (m.Success)
        {
            var productId = m.Groups[1].Value;
            var period = m.Groups[2].Value;
            var optType = m.Groups[3].Value[0];
            decimal.TryParse(m.Groups[4].Value, out var strike);
            return BuildOption(exchange, productId, period, optType, strike);
        }

        // 郑州格式：CF2604-C-13000
        var hyphenMatch = Regex.Match(normalized, @"^([A-Za-z]+)(\d+)-([A-Za-z])-(\d+)$");
        if (hyphenMatch.Success)
        {
            var productId = hyphenMatch.Groups[1].Value;
            var period = hyphenMatch.Groups[2].Value;
            var optType = hyphenMatch.Groups[3].Value[0];
            decimal.TryParse(hyphenMatch.Groups[4].Value, out var strike);
            return BuildOption(exchange, productId, period, optType, strike);
        }

        return "";
    }

    // ══════════════════════════════════════════════════════════
    // 内部 symbol → 各数据源格式
    // ══════════════════════════════════════════════════════════
    /// <summary>CZCE.CF001 → CF001（CTP 格式，期货）</summary>
    public static string InternalToCtpFutures(string internalSymbol)
    {
        var split = SplitFutures(internalSymbol);
        if (split == null) return "";
        // The product code keeps its stored casing: SHFE.rb2604 gives rb2604, and CZCE.CF001 gives
        // CF001.
        return split.Value.code + split.Value.month;
    }

    /// <summary>CZCE.CF001 → CF001.ZCE（TuShare 格式，期货）</summary>
    public static string InternalToTsFutures(string internalSymbol)
    {
        var split = SplitFutures(internalSymbol);
        if (split == null) return "";

        // Known exchanges map to TuShare's short suffixes, which SuffixToExchange reads back, so
        // TsFuturesToInternal can reverse them. Unknown exchanges reuse their own name after the
        // dot.
        var tsExchange = split.Value.exchange switch
        {
            "SHFE" => ".SHF",
            "CZCE" => ".ZCE",
            "CFFEX" => ".CFF",
            "INE" => ".INE",
            "DCE" => ".DCE",
            "GFEX" => ".GFE",
            _ => "." + split.Value.exchange,
        };
        // The product is always uppercased here, so SHFE.rb2604 becomes RB2604.SHF.
        return split.Value.code.ToUpperInvariant() + split.Value.month + tsExchange;
    }

    // ══════════════════════════════════════════════════════════
    // 解析辅助
    // ══════════════════════════════════════════════════════════

    /// <summary>
    /// 从内部期货 symbol（EXCH.CF001）解析 (exchange, productCode, monthCode)。
    /// 返回 null 表示格式非法。
    /// </summary>
    public static (string exchange, string code, string month)? SplitFutures(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return null;

        // Digits must end the string, so option symbols such as CZCE.CF001C14000 or
        // SHFE.cu2605-C-86500 fail to match; that is what keeps IsFuturesSymbol false for options.
        var m = Regex.Match(symbol.Trim(),
            @"^([A-Za-z]+)\.([A-Za-z]+)(\d+)$");
        if (!m.Success) return null;

        // Only the exchange is uppercased; code and month are returned as written.
        return (m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value, m.Groups[3].Value);
    }

    /// <summary>返回 true 如果 symbol 是合法期货内部格式。</summary>
    public static bool IsFuturesSymbol(string symbol) =>
        SplitFutures(symbol) != null;

    /// <summary>返回 true 如果 symbol 是合法期权内部格式（含 -C- 或 -P- 标识，或郑商所格式）。</summary>
    public static bool IsOptionSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return false;
        var s = symbol.Trim();
        // The hyphenated form is accepted for any exchange name. The concatenated form is accepted
        // only with a CZCE prefix, matching what BuildOption produces.
        if (Regex.IsMatch(s, @"^[A-Za-z]+\.[A-Za-z]+\d+-(C|P)-\d+$", RegexOptions.IgnoreCase))
            return true;
        if (Regex.IsMatch(s, @"^CZCE\.[A-Za-z]+\d+(C|P)\d+$", RegexOptions.IgnoreCase))
            return true;
        return false;
    }
}

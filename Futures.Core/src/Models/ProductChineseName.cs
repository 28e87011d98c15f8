/*
 * Maps futures and option product codes to exchange codes and to Chinese full and short names, and
 * builds display labels and option symbols from them. Every lookup goes through static
 * dictionaries that ignore case. A changeable override table, filled by ApplyOverride, is shared
 * by every caller in the process and wins over the built-in names in GetChineseName and
 * GetShortChineseName. The option helpers parse a symbol with a regex into product, maturity,
 * call/put letter and strike, then rebuild a shorter label from the resolved short name.
 */
namespace Futures.Core.Models;

using System.Text.RegularExpressions;

public static class ProductChineseName
{
    /// <summary>
    /// Product code to exchange code; keys ignore case, so "CU" and "cu" both give SHFE.
    /// </summary>
    private static readonly Dictionary<string, string> ProductExchange = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ad"] = "SHFE",  ["au"] = "SHFE",  ["ag"] = "SHFE",  ["cu"] = "SHFE",  ["al"] = "SHFE",
        ["zn"] = "SHFE",  ["pb"] = "SHFE",  ["ni"] = "SHFE",  ["sn"] = "SHFE",  ["rb"] = "SHFE",
        ["hc"] = "SHFE",  ["ss"] = "SHFE",  ["wr"] = "SHFE",  ["ru"] = "SHFE",  ["bu"] = "SHFE",
        ["fu"] = "SHFE",  ["sp"] = "SHFE",  ["ao"] = "SHFE",  ["br"] = "SHFE",  ["op"] = "SHFE",
        ["sc"] = "INE",   ["lu"] = "INE",   ["nr"] = "INE",   ["bc"] = "INE",   ["ec"] = "INE",
        ["a"] = "DCE",    ["b"] = "DCE",    ["m"] = "DCE",    ["y"] = "DCE",    ["p"] = "DCE",
        ["c"] = "DCE",    ["cs"] = "DCE",   ["jd"] = "DCE",   ["lh"] = "DCE",   ["i"] = "DCE",
        ["j"] = "DCE",    ["jm"] = "DCE",   ["l"] = "DCE",    ["pp"] = "DCE",   ["v"] = "DCE",
        ["eg"] = "DCE",   ["eb"] = "DCE",   ["pg"] = "DCE",   ["rr"] = "DCE",   ["fb"] = "DCE",
        ["bb"] = "DCE",   ["bz"] = "DCE",
        ["lf"] = "DCE",   ["lg"] = "DCE",   ["vf"] = "DCE",   ["ppf"] = "DCE",
        ["sr"] = "CZCE",  ["cf"] = "CZCE",  ["cy"] = "CZCE",  ["ta"] = "CZCE",  ["ma"] = "CZCE",
        ["fg"] = "CZCE",  ["sa"] = "CZCE",  ["rm"] = "CZCE",  ["oi"] = "CZCE",  ["rs"] = "CZCE",
        ["wh"] = "CZCE",  ["pm"] = "CZCE",  ["jr"] = "CZCE",  ["lr"] = "CZCE",  ["ri"] = "CZCE",
        ["sf"] = "CZCE",  ["sm"] = "CZCE",  ["zc"] = "CZCE",  ["ur"] = "CZCE",  ["ap"] = "CZCE",
        ["cj"] = "CZCE",  ["pf"] = "CZCE",  ["pk"] = "CZCE",  ["px"] = "CZCE",  ["sh"] = "CZCE",
        ["pl"] = "CZCE",  ["pr"] = "CZCE",
        ["if"] = "CFFEX", ["ih"] = "CFFEX", ["ic"] = "CFFEX", ["im"] = "CFFEX", ["t"] = "CFFEX",
        ["tf"] = "CFFEX", ["ts"] = "CFFEX", ["tl"] = "CFFEX", ["io"] = "CFFEX", ["ho"] = "CFFEX",
        ["mo"] = "CFFEX",
        ["si"] = "GFEX",  ["lc"] = "GFEX",  ["pd"] = "GFEX",  ["ps"] = "GFEX",  ["pt"] = "GFEX",
    };

    /// <summary>
    /// Exchange code to the Chinese prefix used by GetExchangeDisplayName; an exchange missing here
    /// falls back to its code.
    /// </summary>
    private static readonly Dictionary<string, string> ExchangeDisplayName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SHFE"]  = "沪",
        ["DCE"]   = "连",
        ["CZCE"]  = "郑",
        ["CFFEX"] = "中金",
        ["INE"]   = "能源",
        ["GFEX"]  = "广期",
    };

    /// <summary>
    /// Built-in Chinese full names; GetChineseName checks overrides before this map, while
    /// GetBuiltInDisplayName reads it directly.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ad"] = "铝合金",
        ["au"] = "黄金", ["ag"] = "白银", ["cu"] = "铜", ["al"] = "铝", ["zn"] = "锌",
        ["pb"] = "铅", ["ni"] = "镍", ["sn"] = "锡", ["rb"] = "螺纹钢", ["hc"] = "热轧卷板",
        ["ss"] = "不锈钢", ["wr"] = "线材", ["ru"] = "天然橡胶", ["bu"] = "石油沥青", ["fu"] = "燃料油",
        ["sp"] = "纸浆", ["ao"] = "氧化铝", ["br"] = "合成橡胶",
        ["op"] = "双胶纸",
        ["sc"] = "原油", ["lu"] = "低硫燃料油", ["nr"] = "20号胶",
        ["bc"] = "国际铜", ["ec"] = "集运指数(欧线)",
        ["a"] = "豆一", ["b"] = "豆二", ["m"] = "豆粕", ["y"] = "豆油", ["p"] = "棕榈油",
        ["c"] = "玉米", ["cs"] = "玉米淀粉", ["jd"] = "鸡蛋", ["lh"] = "生猪", ["i"] = "铁矿石",
        ["j"] = "焦炭", ["jm"] = "焦煤", ["l"] = "聚乙烯", ["pp"] = "聚丙烯", ["v"] = "聚氯乙烯",
        ["eg"] = "乙二醇", ["eb"] = "苯乙烯", ["pg"] = "液化石油气", ["rr"] = "粳米",
        ["fb"] = "纤维板", ["bb"] = "胶合板",
        ["bz"] = "纯苯",
        ["lf"] = "塑料",
        ["lg"] = "原木",
        ["vf"] = "月均PVC",
        ["ppf"] = "月均PP",
        ["sr"] = "白糖", ["cf"] = "棉花", ["cy"] = "棉纱", ["ta"] = "PTA", ["ma"] = "甲醇",
        ["fg"] = "玻璃", ["sa"] = "纯碱", ["rm"] = "菜籽粕", ["oi"] = "菜籽油", ["rs"] = "油菜籽",
        ["wh"] = "强麦", ["pm"] = "普麦", ["jr"] = "粳稻", ["lr"] = "晚籼稻", ["ri"] = "早籼稻",
        ["sf"] = "硅铁", ["sm"] = "锰硅", ["zc"] = "动力煤", ["ur"] = "尿素", ["ap"] = "苹果",
        ["cj"] = "红枣", ["pf"] = "短纤", ["pk"] = "花生", ["px"] = "对二甲苯", ["sh"] = "烧碱",
        ["pl"] = "丙烯", ["pr"] = "瓶片",
        ["if"] = "沪深300", ["ih"] = "上证50", ["ic"] = "中证500",
        ["im"] = "中证1000", ["t"] = "10年期国债", ["tf"] = "5年期国债",
        ["ts"] = "2年期国债", ["tl"] = "30年期国债",
        ["io"] = "沪深300", ["ho"] = "上证50", ["mo"] = "中证1000",
        ["si"] = "工业硅", ["lc"] = "碳酸锂", ["pd"] = "钯", ["ps"] = "多晶硅", ["pt"] = "铂",
    };

    /// <summary>
    /// Per-product user names; an empty part means no override for that part, so lookups fall
    /// through to the built-in maps.
    /// </summary>
    private static readonly Dictionary<string, (string FullName, string ShortName)> ProductNameOverrides =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stores a trimmed override, or removes the entry when both names trim to empty, e.g.
    /// ApplyOverride(" cu ", "  ", null) deletes any override for "cu".
    /// </summary>
    public static void ApplyOverride(string productId, string? displayName, string? shortName)
    {
        if (string.IsNullOrWhiteSpace(productId)) return;
        var key = productId.Trim();
        var fullName = displayName?.Trim() ?? "";
        var shortNameTrimmed = shortName?.Trim() ?? "";
        if (string.IsNullOrEmpty(fullName) && string.IsNullOrEmpty(shortNameTrimmed))
        {
            ProductNameOverrides.Remove(key);
            return;
        }
        ProductNameOverrides[key] = (fullName, shortNameTrimmed);
    }

    public static void RemoveOverride(string productId)
    {
        if (string.IsNullOrWhiteSpace(productId)) return;
        ProductNameOverrides.Remove(productId.Trim());
    }

    public static void ClearOverrides()
    {
        ProductNameOverrides.Clear();
    }

    /// <summary>
    /// True only for a non-blank id whose trimmed form has an entry.
    /// </summary>
    public static bool HasOverride(string? productId)
    {
        return !string.IsNullOrWhiteSpace(productId) && ProductNameOverrides.ContainsKey(productId.Trim());
    }

    public static (string FullName, string ShortName)? GetOverride(string? productId)
    {
        if (string.IsNullOrWhiteSpace(productId)) return null;
        return ProductNameOverrides.TryGetValue(productId.Trim(), out var v) ? v : null;
    }

    /// <summary>
    /// Returns a non-blank override full name, else the built-in name, else null; the code is used
    /// as given here, not trimmed.
    /// </summary>
    public static string? GetChineseName(string? productCode)
    {
        if (productCode is null) return null;
        // 用户覆盖优先
        if (ProductNameOverrides.TryGetValue(productCode, out var ov)
            && !string.IsNullOrWhiteSpace(ov.FullName))
            return ov.FullName;
        return Map.TryGetValue(productCode, out var name) ? name : null;
    }

    public static string GetDisplayLabel(string productCode)
    {
        var chinese = GetChineseName(productCode);
        // Unknown codes come back upper-cased, e.g. "xx" gives "XX"; known ones keep the caller's
        // casing, e.g. "cu" gives "cu(铜)".
        return chinese is null ? productCode.ToUpper() : $"{productCode}({chinese})";
    }

    public static string? GetExchangeCode(string? productCode)
    {
        if (productCode is null) return null;
        return ProductExchange.TryGetValue(productCode, out var v) ? v : null;
    }

    public static string? GetExchangeDisplayName(string? productCode)
    {
        var exch = GetExchangeCode(productCode);
        if (exch is null) return null;
        // A known exchange gives its Chinese prefix; a product with no exchange entry gives null,
        // so callers can drop the prefix.
        return ExchangeDisplayName.TryGetValue(exch, out var d) ? d : exch;
    }

    /// <summary>
    /// Puts the Chinese exchange name and a space in front when known, e.g. "rb" gives "沪 rb(螺纹钢)";
    /// otherwise returns just the display label.
    /// </summary>
    public static string GetFullDisplayLabel(string productCode)
    {
        var exchangeName = GetExchangeDisplayName(productCode) ?? "";
        var label = GetDisplayLabel(productCode);
        return exchangeName.Length > 0 ? $"{exchangeName} {label}" : label;
    }

    /// <summary>
    /// Same shape as GetFullDisplayLabel but with the exchange code, e.g. "m" gives "DCE m(豆粕)".
    /// </summary>
    public static string GetExchangeShortLabel(string productCode)
    {
        var exchangeCode = GetExchangeCode(productCode) ?? "";
        var label = GetDisplayLabel(productCode);
        return exchangeCode.Length > 0 ? $"{exchangeCode} {label}" : label;
    }

    /// <summary>
    /// Sort key that groups products by exchange in a fixed order; products without a mapped
    /// exchange sort last with 99.
    /// </summary>
    public static int GetExchangeSortOrder(string productCode) => GetExchangeCode(productCode) switch
    {
        "SHFE"  => 1,
        "DCE"   => 2,
        "CZCE"  => 3,
        "CFFEX" => 4,
        "INE"   => 5,
        "GFEX"  => 6,
        _       => 99,
    };

    /// <summary>
    /// Abbreviated names; products missing here, such as "ad", "op" or "ts", fall back to the full
    /// name in GetShortChineseName.
    /// </summary>
    private static readonly Dictionary<string, string> ShortNameMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ag"] = "银", ["au"] = "金", ["cu"] = "铜", ["al"] = "铝", ["zn"] = "锌",
        ["pb"] = "铅", ["ni"] = "镍", ["sn"] = "锡", ["rb"] = "螺", ["hc"] = "卷",
        ["ss"] = "不锈钢", ["ru"] = "胶", ["bu"] = "沥", ["fu"] = "油", ["sp"] = "浆",
        ["ao"] = "氧", ["br"] = "合胶", ["sc"] = "原油", ["lu"] = "低硫", ["nr"] = "20胶",
        ["bc"] = "国际铜", ["ec"] = "集运",
        ["a"] = "豆一", ["b"] = "豆二", ["m"] = "豆粕", ["y"] = "豆油", ["p"] = "棕油",
        ["c"] = "玉米", ["cs"] = "淀", ["jd"] = "蛋", ["lh"] = "猪", ["i"] = "矿",
        ["j"] = "炭", ["jm"] = "焦煤", ["l"] = "PE", ["pp"] = "PP", ["v"] = "PVC",
        ["eg"] = "EG", ["eb"] = "EB", ["pg"] = "LPG",
        ["sr"] = "糖", ["cf"] = "棉", ["cy"] = "纱", ["ta"] = "PTA", ["ma"] = "醇",
        ["fg"] = "玻", ["sa"] = "碱", ["rm"] = "粕", ["oi"] = "油", ["rs"] = "籽",
        ["sf"] = "硅", ["sm"] = "锰", ["ur"] = "素", ["zc"] = "煤", ["ap"] = "苹",
        ["cj"] = "枣", ["pf"] = "短", ["pk"] = "花", ["px"] = "PX", ["sh"] = "碱",
        ["if"] = "沪深", ["ih"] = "上证", ["ic"] = "中证",
        ["io"] = "沪深", ["ho"] = "上证", ["mo"] = "中证",
        ["t"] = "10债", ["tf"] = "5债",
        ["si"] = "硅", ["lc"] = "锂",
    };

    private static readonly Dictionary<string, string> ExchangePrefix = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SHFE"]  = "沪",
        ["DCE"]   = "连",
        ["CZCE"]  = "郑",
        ["CFFEX"] = "中金",
        ["INE"]   = "能源",
        ["GFEX"]  = "广期",
    };

    /// <summary>
    /// Resolution order: non-blank override short name, then ShortNameMap, then GetChineseName
    /// (which itself prefers an override full name), then the upper-cased code; a non-empty code
    /// therefore always yields a non-empty result.
    /// </summary>
    public static string GetShortChineseName(string? productCode)
    {
        if (string.IsNullOrEmpty(productCode))
            return "";

        // 用户覆盖优先
        if (ProductNameOverrides.TryGetValue(productCode, out var ov) && !string.IsNullOrWhiteSpace(ov.ShortName))
            return ov.ShortName;

        if (ShortNameMap.TryGetValue(productCode, out var shortName))
            return shortName;

        var chinese = GetChineseName(productCode);
        return chinese is null ? productCode.ToUpper() : chinese;
    }

    public static string GetShortDisplayLabel(string productCode)
    {
        var shortName = GetShortChineseName(productCode);
        // Unknown codes still get a non-empty short name, so e.g. "xx" gives "xx(XX)".
        return shortName.Length > 0 ? $"{productCode}({shortName})" : productCode.ToUpper();
    }

    /// <summary>
    /// Reads only the built-in map, bypassing overrides.
    /// </summary>
    public static string? GetBuiltInDisplayName(string? productCode)
    {
        if (productCode is null) return null;
        return Map.TryGetValue(productCode, out var n) ? n : null;
    }

    /// <summary>
    /// Reads only ShortNameMap, bypassing overrides and the full-name fallback.
    /// </summary>
    public static string? GetBuiltInShortName(string? productCode)
    {
        if (productCode is null) return null;
        return ShortNameMap.TryGetValue(productCode, out var s) ? s : null;
    }

    /// <summary>
    /// Splits an option symbol into upper-cased product, maturity digits, C or P, and strike text,
    /// e.g. "DCE.m2509-C-3000" gives ("M", "2509", 'C', "3000"); only the text after the first dot
    /// is parsed, hyphens around C/P are optional and the strike may carry decimals.
    /// </summary>
    private static (string Product, string Maturity, char OptionType, string StrikeStr) ParseOptionLocal(string symbol)
    {
        if (string.IsNullOrEmpty(symbol))
            return ("", "", '\0', "");

        var instrument = symbol.Contains('.') ? symbol.Split('.')[1] : symbol;
        var match = Regex.Match(instrument,
            @"^([A-Za-z]+)(\d+)(?:-)?([CP])(?:-)?(\d+(?:\.\d+)?)$",
            RegexOptions.IgnoreCase);
        // With no match, only the leading letters are kept as the product; empty maturity and
        // strike and a '\0' type tell callers the symbol did not parse.
        if (!match.Success)
        {
            // 无法用期权正则解析时，
            // 只能退回到从字符串头部抓字母前缀当品种代码用（仅用于映射品种中文名）。
            var headMatch = Regex.Match(instrument, @"^([A-Za-z]+)");
            var product = headMatch.Success ? headMatch.Groups[1].Value.ToUpperInvariant() : "";
            return (product, "", '\0', "");
        }
        return (
            match.Groups[1].Value.ToUpperInvariant(),
            match.Groups[2].Value,
            char.ToUpperInvariant(match.Groups[3].Value[0]),
            match.Groups[4].Value
        );
    }

    /// <summary>
    /// Uses the product id's part before the first underscore; with no product id it falls back to
    /// the letters parsed from the symbol, or empty when there are none.
    /// </summary>
    private static string ResolveOptionShortName(string? symbol, string? productId)
    {
        if (string.IsNullOrEmpty(productId))
        {
            var (product, _, _, _) = ParseOptionLocal(symbol!);
            return product.Length > 0 ? GetShortChineseName(product) : "";
        }

        var productCode = productId.Split('_')[0];
        return GetShortChineseName(productCode);
    }

    /// <summary>
    /// Builds short name + maturity + 购 or 沽 + strike when the symbol parses; the parsed C/P
    /// replaces the optionType argument and the strike text comes from strikePrice, so
    /// "m2509-C-3000" with strikePrice 3000 gives "豆粕2509购3000"; an unparsed symbol is returned
    /// with the short name in front.
    /// </summary>
    public static string GetOptionChineseSymbol(
        string symbol, char optionType, decimal strikePrice,
        string? productId, string? exchangeId)
    {
        var product = ResolveOptionShortName(symbol, productId);
        var (_, maturity, parsedType, strikeStr) = ParseOptionLocal(symbol);

        if (parsedType != '\0')
            optionType = parsedType;

        if (maturity.Length > 0 && strikeStr.Length > 0)
        {
            var typeLabel = optionType == 'C' ? "购" : "沽";
            // Whole strikes print with no decimals and others with two: 3000 gives "3000", 2.5
            // gives "2.50".
            var priceText = strikePrice == Math.Floor(strikePrice)
                ? strikePrice.ToString("F0")
                : strikePrice.ToString("F2");
            return $"{product}{maturity}{typeLabel}{priceText}";
        }

        return $"{product}{symbol}";
    }

    /// <summary>
    /// Same parsing as GetOptionChineseSymbol but keeps the C/P letter, and returns the symbol
    /// unchanged when it does not parse.
    /// </summary>
    public static string GetOptionShortSymbol(
        string symbol, char optionType, decimal strikePrice,
        string? productId, string? exchangeId)
    {
        var product = ResolveOptionShortName(symbol, productId);
        var (_, maturity, parsedType, strikeStr) = ParseOptionLocal(symbol);

        if (parsedType != '\0')
            optionType = parsedType;

        if (maturity.Length > 0 && strikeStr.Length > 0)
        {
            var priceText = strikePrice == Math.Floor(strikePrice)
                ? strikePrice.ToString("F0")
                : strikePrice.ToString("F2");
            return $"{product}{maturity}{optionType}{priceText}";
        }

        return symbol;
    }

    /// <summary>
    /// Takes every part from the symbol, the strike as written, e.g. "cu2508C72000" gives
    /// "铜2508C72000"; if any part is missing the symbol comes back unchanged.
    /// </summary>
    public static string GetOptionShortSymbol(string symbol)
    {
        var (product, maturity, optionType, strikeStr) = ParseOptionLocal(symbol);
        if (product.Length == 0 || maturity.Length == 0 || optionType == '\0' || strikeStr.Length == 0)
            return symbol;

        var shortProduct = GetShortChineseName(product);
        return $"{shortProduct}{maturity}{optionType}{strikeStr}";
    }

    /// <summary>
    /// Anything other than 'C', including '\0', is labelled as a put.
    /// </summary>
    public static string GetOptionTypeLabel(char optionType) => optionType == 'C' ? "看涨" : "看跌";

    public static List<string> GetAllProductIds()
    {
        // Built-in ids plus ids that exist only as overrides; Union compares with the default
        // string comparer, which is case-sensitive.
        return Map.Keys.Union(ProductNameOverrides.Keys).ToList();
    }

    public static List<(string ProductId, string ChineseName)> GetAllProductsWithName()
    {
        // Built-in products show the effective name (override first); override-only products are
        // added when they have a full name, and the list is sorted by id.
        var builtIn = Map.Select(kv => (kv.Key, GetChineseName(kv.Key) ?? kv.Value));
        var extra = ProductNameOverrides
            .Where(kv => !Map.ContainsKey(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value.FullName))
            .Select(kv => (kv.Key, kv.Value.FullName));
        return builtIn.Concat(extra).OrderBy(x => x.Key).ToList();
    }
}

/*
 * Maps option product codes to their underlying futures product and to the value used to match
 * rows in the options table. Lookups go through the static IndexOptions table, ignoring case and
 * after trimming. Codes not in that table are treated as commodity products whose option and
 * futures codes coincide.
 */
namespace Futures.Core.Data;

/// <summary>
/// 期权品种 ↔ 标的期货品种映射（品种代码统一小写）。
/// 商品期权与其标的期货同代码（如 cu 期权 → cu 期货），无需映射；
/// 中金所股指期权代码与期货不同：io ↔ if（沪深300）、ho ↔ ih（上证50）、mo ↔ im（中证1000）。
/// 股指期权的 options.underlying_symbol 是标的指数代码（不含月份），商品期权是标的期货合约（如 rb2609）。
/// </summary>
public static class FuturesOptionProductMapper
{
    /// <summary>股指期权品种 → (标的期货品种, 标的指数代码)</summary>
    private static readonly Dictionary<string, (string FuturesId, string IndexCode)> IndexOptions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["io"] = ("if", "000300"),
            ["ho"] = ("ih", "000016"),
            ["mo"] = ("im", "000852"),
        };

    /// <summary>股指期货品种（含无期权的 ic）</summary>
    private static readonly HashSet<string> IndexFutures = new(StringComparer.OrdinalIgnoreCase) { "if", "ih", "ic", "im" };

    /// <summary>期权品种 → 标的期货品种；仅对代码不同的品种（股指期权）返回 true。</summary>
    public static bool TryGetFuturesProductId(string optionProductId, out string? futuresProductId)
    {
        // A false result with a null output tells the caller to keep the option code as the
        // futures code, e.g. "cu". An input of " IO " yields "if".
        if (!string.IsNullOrWhiteSpace(optionProductId) && IndexOptions.TryGetValue(optionProductId.Trim(), out var m))
        {
            futuresProductId = m.FuturesId;
            return true;
        }
        futuresProductId = null;
        return false;
    }

    /// <summary>股指期货或股指期权品种（IF/IH/IC/IM、IO/HO/MO）。</summary>
    public static bool IsIndexFutures(string productId)
    {
        if (string.IsNullOrWhiteSpace(productId)) return false;
        var p = productId.Trim();
        return IndexFutures.Contains(p) || IndexOptions.ContainsKey(p);
    }

    /// <summary>
    /// 查询 options 表时用的标的参数：股指（期权或期货品种）返回标的指数代码，与 underlying_symbol 精确匹配；
    /// 商品品种返回小写品种代码，与 underlying_symbol 去掉数字后的字母部分匹配。
    /// </summary>
    public static string GetOptionQueryParam(string productId)
    {
        var p = (productId ?? "").Trim().ToLowerInvariant();
        foreach (var (optionId, m) in IndexOptions)
        {
            if (p == optionId || p == m.FuturesId)
                return m.IndexCode;
        }
        // Example: "IF" and "io" both return the index code of their pair, "RB" returns "rb", and
        // null returns an empty string.
        return p;
    }
}

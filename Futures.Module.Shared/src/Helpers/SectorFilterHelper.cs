using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Module.Shared.Models;

namespace Futures.Module.Shared.Helpers;

/// <summary>
/// 板块过滤工具：把数据库中自定义板块映射到与具体合约月份无关的 BaseCode，
/// 并负责加载板块供 UI 使用。
/// </summary>
public static class SectorFilterHelper
{
    /// <summary>"全部板块"虚拟筛选项（Id = 0、BaseCodes 为空 = 不做板块过滤）。</summary>
    public static SectorFilterItem CreateAllItem() =>
        new SectorFilterItem { Id = 0, Name = "全部板块" };

    /// <summary>
    /// 加载某资产类型的板块列表（前置"全部板块"项），并把数据库的 ProductId
    /// 换算为与月份无关的 BaseCode（用于与行情 baseCode 匹配）。
    /// </summary>
    public static async Task<List<SectorFilterItem>> LoadAsync(ISectorService sectorService, string assetType)
    {
        // The all-sectors item always comes first, even when the service returns no sectors.
        var items = new List<SectorFilterItem> { CreateAllItem() };
        foreach (var s in await sectorService.GetSectorsByAssetTypeAsync(assetType))
        {
            var item = new SectorFilterItem { Id = s.Id, Name = s.Name };
            foreach (var m in s.Products)
            {
                var baseCode = ToBaseCode(m.ProductId, m.ExchangeId);
                // Products whose ProductId is blank yield an empty code and are left out of the
                // sector.
                if (!string.IsNullOrEmpty(baseCode))
                    item.BaseCodes.Add(baseCode);
            }
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// 把数据库 ProductId 统一换算为与月份无关的基准 BaseCode。
    /// 郑商所：去掉末尾 C/P；其他交易所：去掉末尾 _o 后取最后一个下划线分段。结果均大写。
    /// </summary>
    public static string ToBaseCode(string dbProductId, string exchangeId)
    {
        if (string.IsNullOrWhiteSpace(dbProductId)) return "";
        // For CZCE only a single trailing C or P is removed from IDs longer than two characters
        // (option products), compared case-insensitively, and no underscore splitting is done.
        if (string.Equals(exchangeId, "CZCE", StringComparison.OrdinalIgnoreCase))
            return (dbProductId.Length > 2
                ? Regex.Replace(dbProductId, @"[CP]$", "", RegexOptions.IgnoreCase)
                : dbProductId).ToUpperInvariant();
        // Any other exchange drops a trailing _o, then keeps the text after the last underscore;
        // an ID with no underscore is returned whole, uppercased.
        var stripped = Regex.Replace(dbProductId, @"_o$", "", RegexOptions.IgnoreCase);
        var parts = stripped.Split('_');
        return parts[parts.Length - 1].ToUpperInvariant();
    }

    /// <summary>
    /// 把期权标的（UnderlyingSymbol，如 y2609 / sr2609 / IF2509）换算为无月份的
    /// 基准代码（Y / SR / IF），用于匹配板块的 BaseCode。
    /// 去掉所有数字，保留字母部分后大写。
    /// </summary>
    public static string ToBaseCodeFromUnderlying(string underlyingSymbol)
    {
        if (string.IsNullOrWhiteSpace(underlyingSymbol)) return "";
        // Every digit run is removed, not only a trailing month, so digits anywhere in the symbol
        // disappear.
        return Regex.Replace(underlyingSymbol, "\\d+", "").ToUpperInvariant();
    }
}

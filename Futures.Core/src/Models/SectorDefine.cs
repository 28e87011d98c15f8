/*
 * Maps futures product codes to sector names using a fixed table built in code. GetSector looks up
 * one code with a fallback, and GetAllProductIds lists every code in the table. No shown member
 * changes the table after its static initialization.
 */
namespace Futures.Core.Models;

/// <summary>
/// 内置期货板块映射表 — 从 sector_mapping 表转为硬编码
/// 保持与 DB 数据一致可维护
/// </summary>
public static class SectorDefine
{
    /// <summary>
    /// 产品ID → 板块名映射
    /// </summary>
    private static readonly Dictionary<string, string> ProductToSector = new()
    {
        // 股指
        { "IF", "股指" }, { "IH", "股指" }, { "IC", "股指" }, { "IM", "股指" },
        // 金属
        { "CU", "金属" }, { "AL", "金属" }, { "ZN", "金属" }, { "PB", "金属" },
        { "NI", "金属" }, { "SN", "金属" }, { "AU", "金属" }, { "AG", "金属" },
        { "SS", "金属" }, { "AO", "金属" }, { "BR", "金属" }, { "BC", "金属" },
        // 黑色
        { "RB", "黑色" }, { "HC", "黑色" }, { "I", "黑色" }, { "J", "黑色" },
        { "JM", "黑色" }, { "SM", "黑色" }, { "SF", "黑色" },
        // 能化
        { "SC", "能化" }, { "FU", "能化" }, { "RU", "能化" }, { "L", "能化" },
        { "PP", "能化" }, { "V", "能化" }, { "TA", "能化" }, { "MA", "能化" },
        { "EG", "能化" }, { "EB", "能化" }, { "PG", "能化" }, { "UR", "能化" },
        { "SA", "能化" }, { "PF", "能化" }, { "PX", "能化" }, { "SH", "能化" },
        { "BU", "能化" }, { "LU", "能化" }, { "NR", "能化" }, { "FG", "能化" },
        { "SP", "能化" }, { "EC", "能化" },
        // 农副
        { "M", "农副" }, { "RM", "农副" }, { "CF", "农副" }, { "SR", "农副" },
        { "AP", "农副" }, { "CJ", "农副" }, { "CS", "农副" }, { "RR", "农副" },
        { "FB", "农副" }, { "BB", "农副" }, { "RI", "农副" }, { "WH", "农副" },
        { "PM", "农副" }, { "JR", "农副" }, { "LR", "农副" }, { "CY", "农副" },
        // 油脂
        { "Y", "油脂" }, { "P", "油脂" }, { "OI", "油脂" }, { "RS", "油脂" },
        // 其他
        { "GF", "其他" }, { "SI", "其他" }, { "LC", "其他" },
        { "PK", "其他" }, { "LH", "其他" }, { "JD", "其他" },
    };

    /// <summary>
    /// 获取品种所属板块
    /// </summary>
    public static string GetSector(string productId)
    {
        // The input is upper-cased before lookup, so "rb" and "RB" both give "黑色". Unknown codes
        // fall back to "其他", the same name some listed codes map to, so the result cannot tell an
        // unmapped code from one mapped to "其他". A null productId throws at ToUpper.
        return ProductToSector.GetValueOrDefault(productId.ToUpper(), "其他");
    }

    /// <summary>
    /// 获取所有已定义的品种代码列表
    /// </summary>
    public static List<string> GetAllProductIds()
    {
        // Each call returns a new list, so changes to it do not reach the table. The order follows
        // Dictionary enumeration, which is not guaranteed to match the order the entries are
        // written in.
        return ProductToSector.Keys.ToList();
    }
}

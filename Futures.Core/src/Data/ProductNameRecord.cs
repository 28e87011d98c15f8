/*
 * Holds a product's exchange, display name and short name, with a flag marking whether the names
 * are overridden.
 */
namespace Futures.Core.Data;

/// <summary>
/// 品种名称（内置名 + product_chinese_names 中的用户覆盖）
/// </summary>
public class ProductNameRecord
{
    public string ProductId { get; set; } = "";
    public string ExchangeId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ShortName { get; set; } = "";
    public bool IsOverridden { get; set; }
}

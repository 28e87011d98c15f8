/*
 * A user-defined sector row with its sort order, asset type and the product mappings it contains.
 */
namespace Futures.Core.Models;

/// <summary>
/// 自定义板块（custom_sectors）及其品种映射
/// </summary>
public class CustomSector
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int SortOrder { get; set; }
    /// <summary>Futures / Option / Stock</summary>
    public string AssetType { get; set; } = "Futures";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Starts as an empty list until a caller fills it.
    /// </summary>
    public List<SectorProductMapping> Products { get; set; } = new();
}

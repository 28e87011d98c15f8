/*
 * Declares management of sectors: listing them, optionally by asset type, creating, updating and
 * deleting them, adding and removing product memberships, and mapping products to sector names.
 * Sectors are keyed by an int sectorId, memberships are removed by a separate int mappingId, and
 * products are given as a productId with an exchangeId.
 */
using Futures.Core.Models;
namespace Futures.Core.Data;
/// <summary>
/// Both GetSectorNameForProductAsync overloads return a nullable name, so a caller must check for
/// null before using it.
/// </summary>
public interface ISectorService
{
    /// <summary>获取所有品类（含关联的品种 ID 列表）</summary>
    Task<List<CustomSector>> GetAllSectorsAsync();

    /// <summary>根据资产类型获取品类（"Spot"=现货/现期, "Futures"=期货/现期）</summary>
    Task<List<CustomSector>> GetSectorsByAssetTypeAsync(string assetType);

    /// <summary>根据 ID 获取品类及其关联品种</summary>
    Task<CustomSector?> GetSectorByIdAsync(int sectorId);

    /// <summary>获取品种所属的品类名称（不区分资产类型）</summary>
    Task<string?> GetSectorNameForProductAsync(string productId);

    /// <summary>批量获取所有品种 → 品类映射 (productId → sectorName)</summary>
    Task<Dictionary<string, string>> GetAllProductSectorMappingAsync();

    /// <summary>创建新品类（指定资产类型）</summary>
    Task<int> CreateSectorAsync(string name, string description = "", int sortOrder = 0, string assetType = "Futures");

    /// <summary>更新品类信息</summary>
    Task UpdateSectorAsync(int sectorId, string name, string description, int sortOrder);

    /// <summary>删除品类（同时删除关联关系）</summary>
    Task DeleteSectorAsync(int sectorId);

    /// <summary>添加品种到品类</summary>
    Task AddProductToSectorAsync(int sectorId, string productId, string exchangeId);

    /// <summary>从品类中移除品种</summary>
    Task RemoveProductFromSectorAsync(int mappingId);

    /// <summary>获取未归类的品种列表（根据资产类型）</summary>
    Task<List<(string productId, string exchangeId, string productName)>> GetUnassignedProductsAsync(string assetType = "Futures");

    /// <summary>获取品种所属的品类名称（按资产类型）</summary>
    Task<string?> GetSectorNameForProductAsync(string productId, string assetType);
}

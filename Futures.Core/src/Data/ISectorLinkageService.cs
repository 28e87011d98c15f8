using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// Linkage over a window; assetType is a plain string, "Spot" or "Futures".
/// </summary>
public interface ISectorLinkageService
{
    /// <summary>
    /// 获取品种联动数据
    /// </summary>
    /// <param name="windowDays">统计窗口天数</param>
    /// <param name="assetType">资产类型："Spot"（现货/现期）或 "Futures"（期货/现期），默认期货</param>
    Task<SectorLinkageResult?> GetLinkageAsync(int windowDays, string assetType = "Futures");
}

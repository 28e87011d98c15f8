using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// Same assetType strings as the linkage service; any other value is not described here.
/// </summary>
public interface ISectorPerformanceService
{
    /// <summary>
    /// 获取行业业绩表现
    /// </summary>
    /// <param name="windowDays">统计窗口天数</param>
    /// <param name="assetType">资产类型："Spot"（现货/现期）或 "Futures"（期货/现期），默认期货</param>
    Task<SectorPerformanceResult?> GetPerformanceAsync(int windowDays, string assetType = "Futures");
}

/*
 * Declares one call that returns every volatility heatmap item.
 */
namespace Futures.Core.Data;

using Futures.Core.Models;

public interface IVolatilityHeatmapService
{
    Task<List<HeatmapItem>> GetHeatmapDataAsync();
}

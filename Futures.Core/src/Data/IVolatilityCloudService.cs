/*
 * Declares volatility cloud data grouped by sector, or one product's entry, which may be null.
 */
namespace Futures.Core.Data;

using Futures.Core.Models;

public interface IVolatilityCloudService
{
    Task<List<VolatilityCloudSector>> GetCloudDataAsync();
    Task<VolatilityCloudProduct?> GetCloudForProductAsync(string productId);
}

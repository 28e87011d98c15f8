/*
 * Declares a synchronous overseas-link check and an async list of overnight items for one product.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IOvernightOverseasService
{
    bool HasOverseasLinks(string productId);
    Task<List<OvernightOverseasItem>> GetOvernightForProductAsync(string productId);
}

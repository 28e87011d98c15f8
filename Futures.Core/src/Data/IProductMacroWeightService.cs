/*
 * Declares storage of product-to-macro-event weights, queried by product, by event title or by
 * both, with single and batch saves, deletion by string id and default initialization.
 */
using Futures.Core.Models;
namespace Futures.Core.Data;
public interface IProductMacroWeightService
{
    Task<List<ProductMacroWeight>> GetAllAsync();
    Task<List<ProductMacroWeight>> GetByProductAsync(string productId);
    Task<List<ProductMacroWeight>> GetByEventAsync(string eventTitle);
    Task<ProductMacroWeight?> GetWeightAsync(string productId, string eventTitle);
    Task SaveAsync(ProductMacroWeight weight);
    Task SaveBatchAsync(IEnumerable<ProductMacroWeight> weights);
    Task DeleteAsync(string id);
    Task InitializeDefaultsAsync();
    /// <summary>
    /// This is a synchronous property, so callers can read it without awaiting.
    /// </summary>
    bool IsInitialized { get; }
}

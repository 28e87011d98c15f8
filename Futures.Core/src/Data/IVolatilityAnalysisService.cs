/*
 * Declares volatility analysis lookups: product ids, analysis rows per product, and IV curves for
 * one underlying and exchange or for every underlying of a product.
 */
namespace Futures.Core.Data;

using Futures.Core.Models;

public interface IVolatilityAnalysisService
{
    Task<List<string>> GetProductIdsAsync();
    Task<List<VolatilityAnalysisRow>> GetAnalysisAsync(string productId);
    Task<IvCurveData?> GetIvCurveAsync(string underlyingSymbol, string exchangeId);
    Task<List<IvCurveData>> GetAllIvCurvesAsync(string productId);
}

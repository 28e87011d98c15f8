/*
 * Declares ranking analysis for one product, with topN defaulting to 5; the result is nullable.
 */
using Futures.Core.Models;
namespace Futures.Core.Data;
public interface IRankingAnalysisService
{
    Task<RankingAnalysisData?> AnalyzeAsync(string productId, int topN = 5);
}

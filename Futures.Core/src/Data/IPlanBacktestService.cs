/*
 * Declares plan backtests from a request and per-product daily-quote retrieval; both results are
 * nullable.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IPlanBacktestService
{
    Task<PlanBacktestResult?> RunPlanBacktestAsync(PlanBacktestRequest request);
    Task<List<FuturesDailyQuote>?> GetCachedDailyQuotesAsync(string productId);
}

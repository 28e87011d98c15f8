/*
 * Declares resolving a strategy execution plan into option legs for one product and contract
 * month; direction is optional and the result nullable.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IOptionsLegResolver
{
    Task<ResolvedOptionsPlan?> ResolveAsync(
        string productId,
        string exchangeId,
        int strategyId,
        string strategyName,
        StrategyExecutionPlan plan,
        decimal underlyingPrice,
        string primaryContractMonth,
        string? direction);
}

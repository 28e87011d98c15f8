/*
 * Declares the scan operation that returns scored trading opportunities and the two notifications
 * it raises for hot opportunities and mid-term reversals.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 交易机会接口
/// </summary>
public interface ITradingOpportunityService
{
    Task<List<TradingOpportunity>> ScanAsync();

    event EventHandler<IReadOnlyList<TradingOpportunity>>? HotOpportunitiesDetected;
    event EventHandler<IReadOnlyList<MidTermReversalInfo>>? MidTermReversalsDetected;
}

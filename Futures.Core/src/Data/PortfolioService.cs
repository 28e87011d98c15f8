/*
 * Builds one list of open positions from two sources: trading positions become futures entries and
 * saved strategies become bond entries. Each source is loaded, has its prices refreshed, and is
 * converted to PortfolioPosition. Trading positions are handled before strategies, and the
 * combined list is sorted at the end.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 统一持仓视图服务 — 聚合 TradingPosition 与 SavedStrategy
/// </summary>
public class PortfolioService : IPortfolioService
{
    private readonly ITradingPositionService _tradingPositionService;
    private readonly ISavedStrategyService _savedStrategyService;

    public PortfolioService(
        ITradingPositionService tradingPositionService,
        ISavedStrategyService savedStrategyService)
    {
        _tradingPositionService = tradingPositionService;
        _savedStrategyService = savedStrategyService;
    }

    /// <summary>
    /// 获取所有统一持仓（Futures + Bond）
    /// </summary>
    public async Task<List<PortfolioPosition>> GetAllPositionsAsync()
    {
        // Both kinds go into this one list before a single sort, so the order they are added in
        // does not affect the result.
        var result = new List<PortfolioPosition>();

        // 1. TradingPosition → Futures
        var futuresPositions = await _tradingPositionService.GetOpenPositionsAsync();
        // The price refresh is skipped when nothing is open, so an empty source costs only the
        // query.
        if (futuresPositions.Count > 0)
        {
            await _tradingPositionService.RefreshPricesAsync(futuresPositions);
        }

        foreach (var pos in futuresPositions)
        {
            result.Add(PortfolioPosition.FromTradingPosition(pos));
        }

        // 2. SavedStrategy → Bond（only if any exist)
        var strategies = await _savedStrategyService.GetOpenStrategiesAsync();
        // Same rule as the futures branch: no refresh call for an empty strategy list.
        if (strategies.Count > 0)
        {
            await _savedStrategyService.RefreshPricesAsync(strategies);
        }

        foreach (var strategy in strategies)
        {
            result.Add(PortfolioPosition.FromSavedStrategy(strategy));
        }

        // Sort: Futures first, then Bond; within group by date desc
        return result.OrderBy(p => p.AssetType).ThenByDescending(p => p.EntryTime).ToList();
    }
}

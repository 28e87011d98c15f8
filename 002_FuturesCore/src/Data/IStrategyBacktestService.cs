using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// Backtest entry points: a single config, a saved strategy by id, cross-variety spreads, grid
    /// optimization and walk-forward.
    /// </summary>
    public interface IStrategyBacktestService
    {
        Task<BacktestResult> RunBacktestAsync(BacktestConfig config);
        Task<List<BacktestStrategyTemplate>> GetStrategyTemplatesAsync();
        Task<BacktestResult> RunSavedStrategyBacktestAsync(int strategyId, BacktestConfig config);
        Task<CrossVarietySpreadResult> RunSpreadBacktestAsync(BacktestConfig config);
        /// <summary>
        /// Each pair names a lead and a follow symbol for spread backtests.
        /// </summary>
        Task<List<(string Name, string LeadSymbol, string FollowSymbol)>> GetSupportedSpreadPairsAsync();
        Task<GridOptimizationResult> RunGridOptimizationAsync(BacktestConfig config);
        Task<WalkForwardResult> RunWalkForwardAsync(BacktestConfig config);
    }
}

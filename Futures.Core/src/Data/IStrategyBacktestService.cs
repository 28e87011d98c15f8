/*
 * Declares backtest runs, each driven by a BacktestConfig: a plain run, a saved strategy run, a
 * spread run, grid optimization and walk-forward. Templates and spread pairs are lookups with no
 * arguments.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
    public interface IStrategyBacktestService
    {
        Task<BacktestResult> RunBacktestAsync(BacktestConfig config);
        Task<List<BacktestStrategyTemplate>> GetStrategyTemplatesAsync();
        /// <summary>
        /// strategyId picks the stored strategy, while config still supplies the run settings.
        /// </summary>
        Task<BacktestResult> RunSavedStrategyBacktestAsync(int strategyId, BacktestConfig config);
        Task<CrossVarietySpreadResult> RunSpreadBacktestAsync(BacktestConfig config);
        /// <summary>
        /// Each pair names two products and a label for spread backtests.
        /// </summary>
        Task<List<(string ProductA, string ProductB, string Label)>> GetSupportedSpreadPairsAsync();
        Task<GridOptimizationResult> RunGridOptimizationAsync(BacktestConfig config);
        Task<WalkForwardResult> RunWalkForwardAsync(BacktestConfig config);
    }
}

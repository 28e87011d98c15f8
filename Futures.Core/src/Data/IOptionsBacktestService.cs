/*
 * Declares running an options backtest from a config and listing the strategy templates.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IOptionsBacktestService
{
    Task<OptionsBacktestResult> RunBacktestAsync(OptionsBacktestConfig config);
    Task<List<BacktestStrategyTemplate>> GetStrategyTemplatesAsync();
}

/*
 * Declares a per-product mid-term backtest whose result may be null.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 中线信号回测服务
/// </summary>
public interface IMidTermBacktestService
{
    Task<MidTermBacktestResult?> RunBacktestAsync(string productId);
}

/*
 * Declares a per-product signal lookup given the underlying price; the result is nullable.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 中线信号分析服务
/// </summary>
public interface IMidTermSignalService
{
    Task<MidTermSignal?> GetSignalAsync(string productId, decimal underlyingPrice);
}

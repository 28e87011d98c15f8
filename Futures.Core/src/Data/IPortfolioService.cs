/*
 * Declares a single async query that returns a list of portfolio positions.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IPortfolioService
{
    /// <summary>
    /// 获取所有有效持仓
    /// </summary>
    Task<List<PortfolioPosition>> GetAllPositionsAsync();
}

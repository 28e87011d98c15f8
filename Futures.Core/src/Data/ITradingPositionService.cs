/*
 * Declares the position lifecycle: open from an execution plan, list open or closed positions,
 * refresh their prices, look up a symbol's latest price, close with a reason, or delete.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// 交易持仓服务
    /// </summary>
    public interface ITradingPositionService
    {
        /// <summary>
        /// The result is nullable, so opening may yield no position. Null multiplier and margin
        /// overrides leave those unset, fees and underlying price default to 0, and
        /// capitalDirection defaults to BUY.
        /// </summary>
        Task<TradingPosition?> OpenPositionAsync(string productId, string productName, string symbol,
            string direction, decimal entryPrice, int volume, string strategyName, int strategyId,
            string entryDescription, StrategyExecutionPlan plan, string capitalDirection = "BUY",
            decimal underlyingPrice = 0, decimal? multiplierOverride = null,
            decimal? marginRateOverride = null, decimal openFee = 0);

        Task<List<TradingPosition>> GetOpenPositionsAsync();
        Task<List<TradingPosition>> GetClosedPositionsAsync();
        /// <summary>
        /// closePrice is optional, and the result is an int rather than the updated position.
        /// </summary>
        Task<int> ClosePositionAsync(int positionId, string reason, decimal? closePrice = null, decimal closeFee = 0);
        Task<List<TradingPosition>> RefreshPricesAsync(List<TradingPosition> positions);
        Task DeletePositionAsync(int positionId);
        Task<decimal?> GetLatestPriceAsync(string symbol);
    }
}

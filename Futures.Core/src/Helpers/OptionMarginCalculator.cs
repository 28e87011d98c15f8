/*
 * Works out how much capital an option strategy ties up. StrategyFund either returns the fund
 * locked when the strategy was placed, or prices each leg with LegFundPerUnit and multiplies by
 * its quantity. The margin rate, index flag and underlying price are settled once per strategy and
 * passed into every leg. IsIndexOption only forwards to FuturesOptionProductMapper.IsIndexFutures.
 */
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Core.Helpers;

/// <summary>
/// 期权策略资金占用（交易所标准口径，按每手计）：
///   买方（BUY）：权利金 = 期权价 × 乘数；
///   卖方（SELL）：权利金 + 保证金，
///     商品期权：max(标的期货保证金 − ½ 虚值额, ½ 标的期货保证金)，
///     股指期权：max(标的 × 乘数 × 保证金比例 − 虚值额, ½ × (看涨取标的、看跌取行权价) × 乘数 × 保证金比例)；
///   期货腿（OptionType 非 C/P）：价格 × 乘数 × 保证金比例，多空相同。
/// 虚值额：看涨 max(行权价 − 标的, 0) × 乘数；看跌 max(标的 − 行权价, 0) × 乘数。
/// </summary>
public static class OptionMarginCalculator
{
    /// <summary>股指期权统一使用的保证金比例（与下单、结算时一致）。</summary>
    private const decimal IndexMarginRate = 0.12m;

    /// <summary>股指期权品种（IO/HO/MO，或其标的 IF/IH/IC/IM）。</summary>
    public static bool IsIndexOption(string productId) => FuturesOptionProductMapper.IsIndexFutures(productId);

    /// <summary>
    /// 单腿每手占用资金。underlyingPrice 为标的价（未知时由调用方以期权价代替）。
    /// </summary>
    public static decimal LegFundPerUnit(string direction, char optionType, decimal price, decimal underlyingPrice,
        decimal strike, decimal multiplier, decimal marginRate, bool isIndex)
    {
        // The type letter is case-insensitive. Any letter other than C or P is priced as a futures
        // leg, and that branch ignores direction.
        var type = char.ToUpperInvariant(optionType);
        if (type is not ('C' or 'P'))
            return price * multiplier * marginRate;

        var premium = price * multiplier;
        // Only the exact string "SELL" is treated as a seller, so "sell", "BUY" or null all pay
        // the premium alone.
        if (direction != "SELL")
            return premium;

        var underlyingMargin = underlyingPrice * multiplier * marginRate;
        // Commodity example: call, underlying 5000, strike 5200, multiplier 10, rate 0.1, price 50
        // gives premium 500, underlying margin 5000 and out-of-money 2000. The margin is max(5000
        // − 1000, 2500) = 4000, so the total is 4500.
        var outOfMoney = (type == 'C'
            ? Math.Max(strike - underlyingPrice, 0m)
            : Math.Max(underlyingPrice - strike, 0m)) * multiplier;

        if (isIndex)
        {
            // Index example: put, underlying 4000, strike 3800, multiplier 100, rate 0.12, price
            // 30 gives premium 3000, underlying margin 48000 and out-of-money 20000. The minimum
            // is 0.5 × 3800 × 100 × 0.12 = 22800, so the total is 3000 + max(28000, 22800) =
            // 31000.
            var minimum = 0.5m * (type == 'C' ? underlyingPrice : strike) * multiplier * marginRate;
            return premium + Math.Max(underlyingMargin - outOfMoney, minimum);
        }
        return premium + Math.Max(underlyingMargin - 0.5m * outOfMoney, 0.5m * underlyingMargin);
    }

    /// <summary>
    /// 整个策略的占用资金。已下单的策略返回下单时锁定的 HeldFund；
    /// 否则按各腿入场价、策略标的价与保证金比例逐腿累加（股指期权固定 12%）。
    /// </summary>
    public static decimal StrategyFund(SavedStrategy strategy)
    {
        // A placed strategy whose HeldFund is zero or negative is recomputed from its legs.
        if (strategy.IsPlaced && strategy.HeldFund > 0)
            return strategy.HeldFund;

        var isIndex = IsIndexOption(strategy.ProductId);
        // Index products always use 0.12, even when the strategy carries its own rate. Other
        // products fall back to 0.12 when their rate is zero or negative.
        var marginRate = isIndex || strategy.MarginRate <= 0 ? IndexMarginRate : strategy.MarginRate;
        decimal total = 0m;
        foreach (var leg in strategy.Legs)
        {
            var price = (decimal)leg.EntryPrice;
            // A leg with no positive entry price adds nothing to the total.
            if (price <= 0) continue;
            var underlying = strategy.UnderlyingPrice > 0 ? strategy.UnderlyingPrice : price;
            total += LegFundPerUnit(leg.Direction, leg.OptionType, price, underlying,
                leg.StrikePrice, (decimal)leg.Multiplier, marginRate, isIndex) * leg.Quantity;
        }
        return total;
    }
}

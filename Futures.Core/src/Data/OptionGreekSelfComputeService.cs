/*
 * Computes one option's implied volatility and Greeks by passing the underlying price, strike,
 * calendar-day time to expiry in years and a fixed 2% rate to OptionPricingService. It returns all
 * nulls when inputs are unusable, the volatility solve gives nothing, or an exception occurs.
 */
using Futures.Core.Logging;
using Futures.Core.Services;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 期权 Greeks 自算服务
/// <para>
///  - <see cref="Compute"/>：Black-Scholes 算单合约 Greeks 与 IV
///  - 默认无风险利率 r=2%、T 按日历日折算年
/// </para>
/// </summary>
public class OptionGreekSelfComputeService : IOptionGreekSelfComputeService
{
    static readonly ILogger _logger = LogManager.CreateLogger("OptionGreekSelfCompute");

    /// <summary>单合约 Black-Scholes Greeks 计算</summary>
    public (decimal? Iv, decimal? Delta, decimal? Gamma, decimal? Theta, decimal? Vega) Compute(
        string symbol, decimal strike, char optionType, DateTime expiry,
        decimal premium, decimal underlyingPrice, decimal multiplier = 1)
    {
        try
        {
            // An expiry of today or earlier, or any non-positive price or strike, returns all
            // nulls before pricing; an expiry 30 days out gives T = 30/365 ≈ 0.0822 years.
            var days = (expiry.Date - DateTime.Today).TotalDays;
            if (days <= 0 || premium <= 0 || underlyingPrice <= 0 || strike <= 0)
                return (null, null, null, null, null);

            var tYears = days / 365.0;
            // Any type other than 'c' or 'C' is priced as a put.
            var type = char.ToLowerInvariant(optionType) == 'c' ? "c" : "p";
            var S = (double)underlyingPrice;
            var K = (double)strike;
            var r = 0.02; // 默认 2% 无风险利率

            // The underlying price goes in as F, and the volatility search is bounded to
            // 0.001–5.0; a null from the solver ends the call with all nulls and no Greeks.
            var iv = OptionPricingService.ImpliedVolatility(
                price: (double)premium, F: S, K: K, T: tYears,
                r: r, flag: type, sigmaMin: 0.001, sigmaMax: 5.0);
            if (iv == null) return (null, null, null, null, null);

            var greeks = OptionPricingService.BlackGreeks(
                flag: type, F: S, K: K, T: tYears, r: r, sigma: iv.Value);

            // The Greeks use the same T, rate and solved sigma as the IV and are converted from
            // double to decimal.
            return ((decimal)iv.Value, (decimal)greeks.delta, (decimal)greeks.gamma, (decimal)greeks.theta, (decimal)greeks.vega);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Greeks 自算失败 {symbol}: {ex.Message}");
            return (null, null, null, null, null);
        }
    }

    /// <summary>批量自算入口；当前仅返回输入报价条数</summary>
    public async Task<int> ComputeAndWriteAsync(IReadOnlyList<OptionQuoteForCompute> quotes, decimal riskFreeRate = 0.02m)
    {
        if (quotes.Count == 0) return 0;
        return quotes.Count;
    }
}

/// <summary>自算 Greeks 的输入数据</summary>
public sealed class OptionQuoteForCompute
{
    public string Symbol { get; set; } = "";       // 合约名（如 IO2607-C-5800）
    public decimal StrikePrice { get; set; }
    public char OptionType { get; set; }           // 'C' or 'P'
    public DateTime ExpiryDate { get; set; }
    public decimal LastPrice { get; set; }
    public decimal UnderlyingPrice { get; set; }
    public long Volume { get; set; }
    public long OpenInterest { get; set; }
    public decimal Multiplier { get; set; } = 1;   // 合约乘数
}

/*
 * Prices options on futures with the Black-76 formula, inverts that formula numerically for
 * implied volatility, and turns lists of StrategyLeg into profit-and-loss curves, grids,
 * break-even prices, portfolio Greeks and summary metrics. Model values flow from NormCdf into
 * BlackPrice and then CalculateTheoreticalPnL, which GeneratePnLDataModel and GeneratePnLMatrix
 * sample across a price range. CalculatePnL instead values option legs at intrinsic value and
 * feeds GeneratePnLData and CalculateMetrics. CalculatePortfolioGreeks backs a volatility out of
 * each leg's quoted price with ImpliedVolatility before calling BlackGreeks. Every method is
 * static, and the only shared state is the constant rate; GetAllPresets returns fixed leg
 * templates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Futures.Core.Models;

namespace Futures.Core.Services;

/// <summary>
/// 期权定价服务 — Black-76 模型，Brent 法求隐含波动率
/// </summary>
public class OptionPricingService
{
    /// <summary>
    /// Annual rate as a decimal fraction (0.02 means 2%); used as the default rate in
    /// CalculateTheoreticalPnL and passed directly by GeneratePnLDataModel and
    /// CalculatePortfolioGreeks.
    /// </summary>
    private const double RISK_FREE_RATE = 0.02;

    // ========== 标准正态分布 ==========

    /// <summary>标准正态分布 CDF（Abramowitz-Stegun）</summary>
    internal static double NormCdf(double x)
    {
        // Inputs beyond ±8 are clamped to exactly 0 or 1, so the polynomial below and the
        // recursion on the next check only ever see moderate values.
        if (x < -8) return 0;
        if (x > 8) return 1;
        // Symmetry N(x) = 1 - N(-x) means the approximation only runs for x >= 0, where t stays in
        // (0, 1]; for example NormCdf(-1) is computed as 1 - NormCdf(1).
        if (x < 0) return 1 - NormCdf(-x);

        // Fixed polynomial coefficients; together with the density they give the upper-tail area,
        // which is subtracted from 1.
        double a = 0.31938153, b = -0.356563782, c = 1.781477937, d = -1.821255978, h = 1.330274429;
        double t = 1.0 / (1.0 + 0.2316419 * x);
        // Horner form of a fifth-degree polynomial in t. At x = 0, t = 1, poly = 1.2533141 and pdf
        // = 0.3989423, so the result is 1 - 0.5000000 ≈ 0.5.
        double poly = (((h * t + d) * t + c) * t + b) * t + a;
        double pdf = System.Math.Exp(-x * x / 2) / System.Math.Sqrt(2 * System.Math.PI);
        return 1 - pdf * t * poly;
    }

    /// <summary>标准正态分布 PDF</summary>
    private static double NormPdf(double x)
    {
        return System.Math.Exp(-x * x / 2) / System.Math.Sqrt(2 * System.Math.PI);
    }

    // ========== Black-76 定价 ==========

    /// <summary>Black-76 期权价格（F=前向价, r=无风险利率, sigma=波动率, T=到期时间年）</summary>
    public static double BlackPrice(string flag, double F, double K, double T, double r, double sigma)
    {
        // Non-positive time, volatility, forward or strike returns 0 before Log(F / K) or the
        // division by sigma·√T can run on invalid values. ImpliedVolatility relies on this when it
        // evaluates the price at its bracket ends.
        if (T <= 0 || sigma <= 0 || F <= 0 || K <= 0) return 0;
        double sqrtT = System.Math.Sqrt(T);
        // Example with F = K = 100, sigma = 0.2 and T = 1: Log term is 0, so d1 = 0.02 / 0.2 = 0.1
        // and d2 = -0.1.
        double d1 = (System.Math.Log(F / K) + sigma * sigma / 2 * T) / (sigma * sqrtT);
        double d2 = d1 - sigma * sqrtT;
        // The whole payoff is discounted with e^(-rT); with r = 0.02 and T = 1, df ≈ 0.9802.
        double df = System.Math.Exp(-r * T);
        // Only the exact string "c" prices a call; any other flag, including null, prices a put.
        // Continuing the example: call = 0.9802 × 100 × (N(0.1) - N(-0.1)) = 0.9802 × 100 × 0.0797
        // ≈ 7.81.
        if (flag == "c")
            return df * (F * NormCdf(d1) - K * NormCdf(d2));
        else
            return df * (K * NormCdf(-d2) - F * NormCdf(-d1));
    }

    // ========== Black-76 Greeks ==========

    /// <summary>Black-76 模型 Greeks（Delta, Gamma, Theta(per day), Vega, Rho）</summary>
    public static (double delta, double gamma, double theta, double vega, double rho) BlackGreeks(
        string flag, double F, double K, double T, double r, double sigma)
    {
        // Only time and volatility are guarded here, so callers must pass positive F and K for
        // Log(F / K) to be finite.
        if (T <= 0 || sigma <= 0)
            return (0, 0, 0, 0, 0);

        double sqrtT = System.Math.Sqrt(T);
        double d1 = (System.Math.Log(F / K) + sigma * sigma / 2 * T) / (sigma * sqrtT);
        double d2 = d1 - sigma * sqrtT;
        double df = System.Math.Exp(-r * T);
        // The density at d1 is shared by gamma, vega and both theta formulas.
        double pdfD1 = NormPdf(d1);

        double delta, gamma, theta, vega, rho;

        // Gamma and vega are the same for calls and puts, so they are set before the branch. With
        // F = K = 100, sigma = 0.2, T = 1 and r = 0.02: pdf(0.1) = 0.3970, gamma ≈ 0.0195 and vega
        // ≈ 38.91 per 1.00 of volatility.
        gamma = df * pdfD1 / (F * sigma * sqrtT);
        vega = F * df * pdfD1 * sqrtT;

        if (flag == "c")
        {
            // Call delta is df·N(d1) and put delta is df·(N(d1) - 1), so for the same inputs the
            // two always differ by exactly df.
            delta = df * NormCdf(d1);
            // The annual theta is divided by 365, giving a value per calendar day.
            theta = (-F * df * pdfD1 * sigma / (2 * sqrtT) + r * F * df * NormCdf(d1) - r * K * df * NormCdf(d2)) / 365.0;
            // This equals -T times the call price from BlackPrice, and the put branch likewise
            // equals -T times the put price; in the example above rho ≈ -7.81.
            rho = -T * df * (F * NormCdf(d1) - K * NormCdf(d2));
        }
        else
        {
            delta = df * (NormCdf(d1) - 1);
            theta = (-F * df * pdfD1 * sigma / (2 * sqrtT) + r * K * df * (1 - NormCdf(d2)) - r * F * df * (1 - NormCdf(d1))) / 365.0;
            rho = -T * df * (K * (1 - NormCdf(d2)) - F * (1 - NormCdf(d1)));
        }

        return (delta, gamma, theta, vega, rho);
    }

    // ========== 隐含波动率 ==========

    /// <summary>Brent 法求解隐含波动率</summary>
    public static double? ImpliedVolatility(double price, double F, double K, double T, double r,
        string flag, double sigmaMin = 0.001, double sigmaMax = 5.0)
    {
        // Null signals that no volatility could be produced; callers fall back to their own
        // default.
        if (price <= 0 || T <= 0 || F <= 0 || K <= 0) return null;

        // 检查边界
        double intrinsic = flag == "c" ? System.Math.Max(F - K, 0) : System.Math.Max(K - F, 0);
        // A price below intrinsic value plus 0.001 returns sigmaMin without searching. Example: F
        // = 110, K = 100, call price 10.0005 gives intrinsic 10, and 10.0005 < 10.001, so the
        // result is 0.001.
        if (price < intrinsic + 1e-3)
            return sigmaMin;

        // Any exception raised during the search is turned into a null result by the catch below.
        try
        {
            // Brent 法求根（f(sigma) = BlackPrice - price = 0）
            double a = sigmaMin, b = sigmaMax;
            // fa and fb are the pricing errors (model price minus target) at the bracket ends; a
            // root lies between them only when their signs differ.
            double fa = BlackPrice(flag, F, K, T, r, a) - price;
            double fb = BlackPrice(flag, F, K, T, r, b) - price;

            // With no sign change, the upper end is doubled once (10.0 with the defaults) and
            // rechecked; if the signs still match, null is returned.
            if (fa * fb > 0)
            {
                // 无实解，扩大边界
                b = sigmaMax * 2;
                fb = BlackPrice(flag, F, K, T, r, b) - price;
                if (fa * fb > 0) return null;
            }

            // c = 上一次的 b
            double c = b, fc = fb, eps = 1e-8;
            // c and fc hold the previous upper end and its error for interpolation; eps is both
            // the convergence tolerance on the price error and the threshold for choosing the
            // interpolation. The search stops after 100 iterations.
            for (int iter = 0; iter < 100; iter++)
            {
                // Converges once the price error at b is below 1e-8.
                if (System.Math.Abs(fb) < eps) return b;

                double s;
                // Uses inverse quadratic interpolation through a, b and c when fc differs from
                // both fa and fb by more than eps; otherwise takes a secant step through a and b.
                // On the first pass c equals b, so the secant step is used.
                if (System.Math.Abs(fa - fc) > eps && System.Math.Abs(fb - fc) > eps)
                    s = a * fb * fc / ((fa - fb) * (fa - fc)) + b * fa * fc / ((fb - fa) * (fb - fc)) + c * fa * fb / ((fc - fa) * (fc - fb));
                else
                    s = b - fb * (b - a) / (fb - fa);

                // The candidate is kept only if it lies between (3a + b) / 4 and b; otherwise it
                // is replaced by bisection. Example: a = 0.1, b = 0.5 gives the window [0.2, 0.5],
                // so s = 0.15 becomes 0.3. Because s always ends up inside [a, b], the bracket
                // keeps a <= b.
                double tmpLow = (3 * a + b) / 4;
                if (s < tmpLow || s > b) s = (a + b) / 2;

                double fs = BlackPrice(flag, F, K, T, r, s) - price;
                // The old b and its error are saved into c before an endpoint is replaced, so the
                // next interpolation uses three distinct iterates.
                c = b;
                fc = fb;

                // The endpoint is replaced so that a and b keep opposite-signed errors. If fa and
                // fs differ in sign, the root lies in [a, s] and s becomes b; otherwise s becomes
                // a.
                if (fa * fs < 0) { b = s; fb = fs; }
                else { a = s; fa = fs; }
            }

            // If 100 iterations pass without convergence, the last upper end is returned instead
            // of null.
            return b; // return best estimate
        }
        catch
        {
            return null;
        }
    }

    // ========== PnL 计算 ==========

    /// <summary>计算目标日期的理论损益</summary>
    public static double CalculateTheoreticalPnL(List<StrategyLeg> legs, double underlyingPrice,
        DateTime currentDate, DateTime targetDate, double sigma = 0.2, double riskFreeRate = RISK_FREE_RATE)
    {
        // Each leg adds direction × (value - entry price) × multiplier × quantity, where value
        // comes from the model at the sampled price and the time left after targetDate.
        double pnl = 0;
        foreach (var leg in legs)
        {
            double F = underlyingPrice;
            double K = (double)leg.StrikePrice;
            double P = (double)leg.EntryPrice;
            double multiplier = (double)leg.Multiplier;
            double qty = leg.Quantity;
            // Only the exact string "BUY" counts as long (+1); any other value, including null,
            // counts as short (-1).
            double dir = leg.Direction == "BUY" ? 1 : -1;

            // 'F' legs are linear in the underlying; every other OptionType character is priced as
            // an option.
            if (leg.OptionType == 'F')
            {
                // 期货：PnL = (现价 - 成本) * 乘数 * 数量 * 方向
                pnl += dir * (F - P) * multiplier * qty;
            }
            else
            {
                // Time left is measured in years from targetDate to expiry and floored at 0.01, so
                // BlackPrice never sees T <= 0 and return 0. Legs without an expiry also get 0.01.
                // Example: expiry 73 days after targetDate gives 0.2.
                double remainingTime = 0.01; // 默认即将到期
                if (leg.ExpiryDate.HasValue)
                    remainingTime = System.Math.Max((leg.ExpiryDate.Value - targetDate).TotalDays / 365.0, 0.01);

                // 'C' prices a call; any other non-'F' character is priced as a put.
                string flag = leg.OptionType == 'C' ? "c" : "p";
                // All legs share the same sigma and rate, and F is the sampled underlying price,
                // not the leg's own quote.
                double theoPrice = BlackPrice(flag, F, K, remainingTime, riskFreeRate, sigma);
                // 理论盈亏 = (理论价 - 成本价) × 合约乘数 × 合约数量 × 方向
                pnl += dir * (theoPrice - P) * multiplier * qty;
            }
        }
        return pnl;
    }

    /// <summary>生成PnL数据点（返回强类型模型，直接序列化为JSON）</summary>
    public static List<Models.StrategyPnLPoint> GeneratePnLDataModel(List<StrategyLeg> legs,
        double underlyingPrice, DateTime currentDate, DateTime targetDate,
        double sigma = 0.2, int points = 60, double rangePct = 50.0)
    {
        // rangePct is clamped to [1, 100] and sets the half-width as a percentage of the current
        // price. Example: price 4000 and rangePct 50 give 2000 to 6000 in 60 steps of about 66.67.
        double halfRangePct = System.Math.Min(System.Math.Max(rangePct, 1), 100);
        double halfRange = underlyingPrice * halfRangePct / 100.0;
        // The lower end is floored at 1.0, so a 100% range starts at 1 rather than 0 and keeps
        // every sampled price positive for BlackPrice.
        double startPrice = System.Math.Max(underlyingPrice - halfRange, 1.0);
        double endPrice = underlyingPrice + halfRange;
        double step = (endPrice - startPrice) / points;

        var result = new List<Models.StrategyPnLPoint>();
        // The 0.001 tolerance keeps endPrice from being dropped by rounding in repeated additions,
        // so the result normally has points + 1 samples.
        for (double price = startPrice; price <= endPrice + 0.001; price += step)
        {
            double pnl = CalculateTheoreticalPnL(legs, price, currentDate, targetDate, sigma, RISK_FREE_RATE);
            result.Add(new Models.StrategyPnLPoint
            {
                UnderlyingPrice = System.Math.Round(price, 2),
                PnL = System.Math.Round(pnl, 2),
                ChangePercent = System.Math.Round((price - underlyingPrice) / underlyingPrice * 100, 2)
            });
        }
        return result;
    }

    /// <summary>查找盈亏平衡点</summary>
    public static List<double> FindBreakEvens(List<Models.StrategyPnLPoint> points)
    {
        var breakEvens = new List<double>();
        // Adjacent samples are scanned; a list with fewer than two points returns an empty list.
        for (int i = 1; i < points.Count; i++)
        {
            var p1 = points[i - 1];
            var p2 = points[i];
            // A pair qualifies when its PnL values straddle or touch zero and are not equal.
            // Linear interpolation follows: (100, -50) and (110, 30) give 100 + 50 × 10 / 80 =
            // 106.25.
            if (p1.PnL * p2.PnL <= 0 && System.Math.Abs(p2.PnL - p1.PnL) > 1e-9)
            {
                // 零插值
                double breakEven = p1.UnderlyingPrice - p1.PnL * (p2.UnderlyingPrice - p1.UnderlyingPrice) / (p2.PnL - p1.PnL);
                // A sample with PnL exactly 0 is reported by both pairs that touch it; this check
                // keeps only one of them by ignoring prices within 0.01 of an already stored,
                // rounded value.
                if (breakEvens.All(b => System.Math.Abs(b - breakEven) > 0.01))
                    breakEvens.Add(System.Math.Round(breakEven, 2));
            }
        }
        return breakEvens;
    }

    /// <summary>计算到期时的总盈亏（按内在价值，兼容旧调用）</summary>
    public static double CalculatePnL(List<StrategyLeg> legs, double underlyingPrice,
        DateTime currentDate, DateTime? targetDate = null)
    {
        // The payoff at expiry: option legs are valued at intrinsic value, so neither volatility
        // nor time affects the result.
        double pnl = 0;
        foreach (var leg in legs)
        {
            double F = underlyingPrice;
            double K = (double)leg.StrikePrice;
            double P = (double)leg.EntryPrice;
            double multiplier = (double)leg.Multiplier;
            double qty = leg.Quantity;
            double dir = leg.Direction == "BUY" ? 1 : -1;

            if (leg.OptionType == 'F')
            {
                pnl += dir * (F - P) * multiplier * qty;
            }
            else
            {
                // Example: a bought call with K = 100 at F = 110, entry 4, multiplier 10 and
                // quantity 2 adds (10 - 4) × 10 × 2 = 120.
                double intrinsic = leg.OptionType == 'C'
                    ? System.Math.Max(F - K, 0)
                    : System.Math.Max(K - F, 0);
                pnl += dir * (intrinsic - P) * multiplier * qty;
            }
        }
        return pnl;
    }

    /// <summary>计算组合整体 Greeks</summary>
    public static (double delta, double gamma, double theta, double vega, double rho) CalculatePortfolioGreeks(
        List<StrategyLeg> legs, double underlyingPrice, DateTime currentDate)
    {
        // Sums each leg's Greeks scaled by multiplier and signed quantity, valued at the current
        // price and date.
        double totalDelta = 0, totalGamma = 0, totalTheta = 0, totalVega = 0, totalRho = 0;
        double r = RISK_FREE_RATE; // 无风险利率

        foreach (var leg in legs)
        {
            // Futures legs add their full linear delta and carry no other Greeks.
            if (leg.OptionType == 'F') { totalDelta += (double)leg.Multiplier * leg.Quantity * (leg.Direction == "BUY" ? 1 : -1); continue; }

            double F = underlyingPrice;
            double K = (double)leg.StrikePrice;
            double mul = (double)leg.Multiplier;
            // The sign of the quantity carries direction, so short legs subtract their Greeks.
            double qty = leg.Quantity * (leg.Direction == "BUY" ? 1 : -1);

            string flag = leg.OptionType == 'C' ? "c" : "p";
            // Measured from currentDate and floored at 0.01 years; legs without an expiry are
            // assumed to have 0.25 years left, unlike the 0.01 default in CalculateTheoreticalPnL.
            double remainingTime = leg.ExpiryDate.HasValue
                ? System.Math.Max((leg.ExpiryDate.Value - currentDate).TotalDays / 365.0, 0.01)
                : 0.25;

            // 简化：优先从Leg获取隐含波动率，否则默认0.2
            double sigma = 0.2;
            // CurrentPrice is compared directly with BlackPrice, so it must be a per-unit option
            // price on the same scale as F and K. A quote at or just above intrinsic value makes
            // the solver return 0.001.
            if (leg.CurrentPrice > 0)
            {
                if (leg.ExpiryDate.HasValue)
                {
                    var iv = ImpliedVolatility(leg.CurrentPrice, F, K, remainingTime, r, flag);
                    if (iv.HasValue) sigma = iv.Value;
                }
            }

            // A leg whose volatility came from the solver uses that volatility for all five
            // Greeks.
            var (delta, gamma, theta, vega, rho) = BlackGreeks(flag, F, K, remainingTime, r, sigma);
            totalDelta += delta * mul * qty;
            totalGamma += gamma * mul * qty;
            totalTheta += theta * mul * qty;
            // Vega and rho are divided by 100 to give change per one percentage point of
            // volatility or rate. Example: vega 38.91, multiplier 10 and quantity 1 contribute
            // 3.89.
            totalVega += vega * mul * qty / 100;
            totalRho += rho * mul * qty / 100;
        }

        return (totalDelta, totalGamma, totalTheta, totalVega, totalRho);
    }

    /// <summary>计算策略结果指标</summary>
    public static StrategyMetrics CalculateMetrics(List<StrategyLeg> legs, double underlyingPrice, DateTime currentDate)
    {
        var m = new StrategyMetrics();

        // 净成本/收入
        double netCost = 0;
        // Futures and option legs are treated alike: entry price × multiplier × quantity is added
        // for "BUY" and subtracted otherwise, so a positive total means a net outlay.
        foreach (var leg in legs)
        {
            double p = (double)leg.EntryPrice;
            double mul = (double)leg.Multiplier;
            double qty = leg.Quantity;
            if (leg.OptionType == 'F')
            {
                // 期货持仓：多头计为净支出，空头计为净收入
                if (leg.Direction == "BUY") netCost += p * mul * qty;
                else netCost -= p * mul * qty;
            }
            else
            {
                if (leg.Direction == "BUY") netCost += p * mul * qty;
                else netCost -= p * mul * qty;
            }
        }
        m.NetCost = netCost;
        // Example: netCost = -350 produces the net-income text with 350.00; exactly 0 produces the
        // zero-cost label.
        m.NetCostDisplay = netCost > 0 ? $"净支出 ￥{netCost:F2}" : netCost < 0 ? $"净收入 ￥{System.Math.Abs(netCost):F2}" : "零成本";

        // PnL 范围
        double minP = underlyingPrice * 0.5, maxP = underlyingPrice * 1.5;
        // Samples the expiry payoff from 50% to 150% of the current price in 200 steps; 4000 gives
        // 2000 to 6000 in steps of 20. Rounding in the repeated additions decides whether the last
        // price is included.
        double step = (maxP - minP) / 200;
        // Starting from the opposite extremes lets the first sample set both maxProfit and
        // maxLoss.
        double maxProfit = double.MinValue, maxLoss = double.MaxValue;
        double breakEven1 = double.NaN, breakEven2 = double.NaN;
        var pnlPoints = new List<(double price, double pnl)>();

        for (double p = minP; p <= maxP; p += step)
        {
            double pnl = CalculatePnL(legs, p, currentDate, currentDate);
            pnlPoints.Add((p, pnl));
            if (pnl > maxProfit) maxProfit = pnl;
            if (pnl < maxLoss) maxLoss = pnl;
        }

        m.MaxProfit = maxProfit;
        m.MaxLoss = maxLoss;
        // The label for an unlimited result appears only when the sampled extreme reaches ±1e8
        // within this ±50% window; otherwise the largest sampled value is shown.
        m.MaxProfitDisplay = maxProfit >= 1e8 ? "无限大" : $"￥{maxProfit:F2}";
        m.MaxLossDisplay = maxLoss <= -1e8 ? "无限大" : $"￥{maxLoss:F2}";

        // 盈亏平衡点
        for (int i = 1; i < pnlPoints.Count; i++)
        {
            // Requires a strict sign change, so a sample with PnL exactly 0 yields no break-even
            // here. breakEven1 keeps the first crossing, and breakEven2 is overwritten by every
            // later one, so it ends as the last crossing. With no crossing, both stay NaN.
            if (pnlPoints[i - 1].pnl * pnlPoints[i].pnl < 0)
            {
                double x1 = pnlPoints[i - 1].price, x2 = pnlPoints[i].price;
                double y1 = pnlPoints[i - 1].pnl, y2 = pnlPoints[i].pnl;
                // Interpolates the zero between the two samples; the midpoint is used only when
                // their PnL values are nearly equal.
                double be = System.Math.Abs(y2 - y1) < 1e-9 ? (x1 + x2) / 2 : x1 - y1 * (x2 - x1) / (y2 - y1);
                if (double.IsNaN(breakEven1)) breakEven1 = be; else breakEven2 = be;
            }
        }
        m.BreakEven1 = breakEven1;
        m.BreakEven2 = breakEven2;
        m.BreakEvenDisplay = double.IsNaN(breakEven2) ? $"{breakEven1:F2}" : $"{breakEven1:F2} / {breakEven2:F2}";

        // 胜率
        int profitPoints = pnlPoints.Count(p => p.pnl >= 0);
        // The share of sampled prices with PnL >= 0, weighted evenly over price and rounded to
        // 0.1; for example, 120 of 201 points gives 59.7.
        m.WinRate = System.Math.Round((double)profitPoints / pnlPoints.Count * 100, 1);

        // Greeks
        var (delta, gamma, theta, vega, rho) = CalculatePortfolioGreeks(legs, underlyingPrice, currentDate);
        // The Greeks reflect the current price and date, not the expiry payoff used above, and are
        // rounded to two decimals.
        m.PortfolioDelta = System.Math.Round(delta, 2);
        m.PortfolioGamma = System.Math.Round(gamma, 2);
        m.PortfolioTheta = System.Math.Round(theta, 2);
        m.PortfolioVega = System.Math.Round(vega, 2);
        m.PortfolioRho = System.Math.Round(rho, 2);

        return m;
    }

    /// <summary>生成PnL数据点（兼容旧调用）</summary>
    public static List<Models.StrategyPnLPoint> GeneratePnLData(List<StrategyLeg> legs,
        double underlyingPrice, DateTime currentDate, int points = 50, double rangePct = 50.0)
    {
        // Uses the same range rules as GeneratePnLDataModel but values legs at expiry payoff. The
        // loop has no end tolerance, so whether endPrice itself is sampled depends on rounding.
        double halfRangePct = System.Math.Min(System.Math.Max(rangePct, 1), 100);
        double halfRange = underlyingPrice * halfRangePct / 100.0;
        double startPrice = System.Math.Max(underlyingPrice - halfRange, 1.0);
        double endPrice = underlyingPrice + halfRange;
        double step = (endPrice - startPrice) / points;

        var result = new List<Models.StrategyPnLPoint>();
        for (double price = startPrice; price <= endPrice; price += step)
        {
            double pnl = CalculatePnL(legs, price, currentDate, currentDate);
            result.Add(new Models.StrategyPnLPoint
            {
                UnderlyingPrice = System.Math.Round(price, 2),
                PnL = System.Math.Round(pnl, 2),
                ChangePercent = System.Math.Round((price - underlyingPrice) / underlyingPrice * 100, 2)
            });
        }
        return result;
    }

    /// <summary>生成多时间点 PnL 矩阵</summary>
    public static List<List<Models.StrategyPnLPoint>> GeneratePnLMatrix(List<StrategyLeg> legs,
        double underlyingPrice, DateTime currentDate,
        int pricePoints = 10, int timePoints = 10)
    {
        // Rows are time steps and columns are prices across a fixed ±30% band, with pricePoints
        // intervals per row.
        var matrix = new List<List<Models.StrategyPnLPoint>>();
        double halfRange = underlyingPrice * 0.3;
        double startPrice = System.Math.Max(underlyingPrice - halfRange, 1.0);
        double endPrice = underlyingPrice + halfRange;
        double priceStep = (endPrice - startPrice) / pricePoints;

        // 找到最早到期日
        var earliestExpiry = legs.Where(l => l.ExpiryDate.HasValue).MinBy(l => l.ExpiryDate)?.ExpiryDate;
        // The horizon is the days to the earliest leg expiry, raised to at least 30, or 90 when no
        // leg has an expiry. Example: earliest expiry 20 days away gives 30 days, and timePoints =
        // 10 gives a 3-day step.
        double daysToExpiry = earliestExpiry.HasValue
            ? System.Math.Max((earliestExpiry.Value - currentDate).TotalDays, 30)
            : 90;
        double timeStep = daysToExpiry / timePoints;

        // The inclusive bound yields timePoints + 1 rows, from currentDate to the end of the
        // horizon. Past a leg's expiry, its remaining time floors at 0.01 years.
        for (int t = 0; t <= timePoints; t++)
        {
            DateTime targetDate = currentDate.AddDays(t * timeStep);
            var row = new List<Models.StrategyPnLPoint>();

            // The 0.01 tolerance keeps endPrice in each row despite rounding; every cell uses the
            // default volatility of 0.2 and the constant rate.
            for (double price = startPrice; price <= endPrice + 0.01; price += priceStep)
            {
                // Each row is computed with theoretical PnL at its targetDate, so the rows show
                // the effect of time decay.
                double pnl = CalculateTheoreticalPnL(legs, price, currentDate, targetDate);
                row.Add(new Models.StrategyPnLPoint
                {
                    UnderlyingPrice = System.Math.Round(price, 2),
                    PnL = System.Math.Round(pnl, 2),
                    ChangePercent = System.Math.Round((price - underlyingPrice) / underlyingPrice * 100, 2)
                });
            }
            matrix.Add(row);
        }
        return matrix;
    }

    /// <summary>获取所有内置策略预设</summary>
    public static List<Models.StrategyPreset> GetAllPresets()
    {
        // Each call builds a new list. Legs carry only a relative StrikeOffset, an option type
        // ('F' marks an underlying futures leg), a direction and a Ratio of contracts, such as 2
        // bought per 1 sold in the backspreads. The descriptions treat a larger offset as a higher
        // strike.
        return new List<Models.StrategyPreset>
        {
            // 看涨策略
            new() { Name = "Long Call", ChineseName = "买入看涨期权",   Category = "看涨", Outlook = "预期标的将上涨",
                Description = "支付权利金买入看涨期权，风险有限收益无限",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "BUY", Ratio = 1 } } },
            new() { Name = "Long Put", ChineseName = "买入看跌期权",   Category = "看跌", Outlook = "预期标的将下跌",
                Description = "支付权利金买入看跌期权，风险有限收益有限",
                Legs = { new() { StrikeOffset = 0, OptionType = 'P', Direction = "BUY", Ratio = 1 } } },
            new() { Name = "Short Call", ChineseName = "卖出看涨期权",  Category = "看跌", Outlook = "预期标的不会大涨",
                Description = "收取权利金卖出看涨期权，收益有限风险无限",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "SELL", Ratio = 1 } } },
            new() { Name = "Short Put", ChineseName = "卖出看跌期权",  Category = "看涨", Outlook = "预期标的不会大跌",
                Description = "收取权利金卖出看跌期权，收益有限风险无限",
                Legs = { new() { StrikeOffset = 0, OptionType = 'P', Direction = "SELL", Ratio = 1 } } },

            // 价差策略
            new() { Name = "Bull Call Spread", ChineseName = "看涨牛市价差",   Category = "看涨", Outlook = "预期温和上涨",
                Description = "买入较低行权价看涨 + 卖出较高行权价看涨",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'C', Direction = "SELL", Ratio = 1 } } },
            new() { Name = "Bear Put Spread", ChineseName = "看跌熊市价差",   Category = "看跌", Outlook = "预期温和下跌",
                Description = "买入较高行权价看跌 + 卖出较低行权价看跌",
                Legs = { new() { StrikeOffset = 0, OptionType = 'P', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = -1, OptionType = 'P', Direction = "SELL", Ratio = 1 } } },
            new() { Name = "Bear Call Spread", ChineseName = "看涨熊市价差",   Category = "看跌", Outlook = "预期温和下跌",
                Description = "卖出较低行权价看涨 + 买入较高行权价看涨",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'C', Direction = "BUY", Ratio = 1 } } },
            new() { Name = "Bull Put Spread", ChineseName = "看跌牛市价差",   Category = "看涨", Outlook = "预期温和上涨",
                Description = "买入较低行权价看跌 + 卖出较高行权价看跌",
                Legs = { new() { StrikeOffset = 0, OptionType = 'P', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'P', Direction = "SELL", Ratio = 1 } } },

            // 波动策略
            new() { Name = "Long Straddle", ChineseName = "买入跨式期权",   Category = "趋势", Outlook = "预期大幅波动",
                Description = "同时买入相同行权价看涨和看跌",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = 0, OptionType = 'P', Direction = "BUY", Ratio = 1 } } },
            new() { Name = "Short Straddle", ChineseName = "卖出跨式期权",  Category = "震荡", Outlook = "预期窄幅震荡",
                Description = "同时卖出相同行权价看涨和看跌",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = 0, OptionType = 'P', Direction = "SELL", Ratio = 1 } } },
            new() { Name = "Long Strangle", ChineseName = "买入宽跨式期权",  Category = "趋势", Outlook = "预期大幅波动",
                Description = "买入较低行权价看跌 + 买入较高行权价看涨",
                Legs = { new() { StrikeOffset = -1, OptionType = 'P', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'C', Direction = "BUY", Ratio = 1 } } },
            new() { Name = "Short Strangle", ChineseName = "卖出宽跨式期权",  Category = "震荡", Outlook = "预期宽幅震荡",
                Description = "卖出较低行权价看跌 + 卖出较高行权价看涨",
                Legs = { new() { StrikeOffset = -1, OptionType = 'P', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'C', Direction = "SELL", Ratio = 1 } } },

            // 复合策略
            new() { Name = "Iron Condor", ChineseName = "铁鹰式期权", Category = "震荡", Outlook = "预期在较宽区间内波动",
                Description = "卖出较低看跌 + 买入更低看跌 + 卖出较高看涨 + 买入更高看涨",
                Legs = { new() { StrikeOffset = 1, OptionType = 'C', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = 2, OptionType = 'C', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = -1, OptionType = 'P', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = -2, OptionType = 'P', Direction = "BUY", Ratio = 1 } } },
            new() { Name = "Iron Butterfly", ChineseName = "铁蝶式期权", Category = "震荡", Outlook = "预期在狭窄区间波动",
                Description = "卖出平值看涨+看跌 + 买入两侧",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = 0, OptionType = 'P', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'C', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = -1, OptionType = 'P', Direction = "BUY", Ratio = 1 } } },

            // 对冲策略
            new() { Name = "Covered Call", ChineseName = "备兑看涨", Category = "看涨", Outlook = "温和上涨或盘整",
                Description = "持有标的 + 卖出看涨期权收取权利金",
                Legs = { new() { StrikeOffset = 0, OptionType = 'F', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'C', Direction = "SELL", Ratio = 1 } } },
            new() { Name = "Collar", ChineseName = "领口策略", Category = "看涨", Outlook = "低成本保护",
                Description = "持有标的 + 买入看跌保护 + 卖出看涨降低成本",
                Legs = { new() { StrikeOffset = 0, OptionType = 'F', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = -1, OptionType = 'P', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'C', Direction = "SELL", Ratio = 1 } } },
            new() { Name = "Synthetic Long", ChineseName = "合成做多期货", Category = "看涨", Outlook = "看好标的",
                Description = "买入看涨 + 卖出看跌（相同行权价）",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "BUY", Ratio = 1 },
                         new() { StrikeOffset = 0, OptionType = 'P', Direction = "SELL", Ratio = 1 } } },
            new() { Name = "Synthetic Short", ChineseName = "合成做空期货", Category = "看跌", Outlook = "看空标的",
                Description = "卖出看涨 + 买入看跌（相同行权价）",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = 0, OptionType = 'P', Direction = "BUY", Ratio = 1 } } },

            // 比率策略
            new() { Name = "Call Ratio Backspread", ChineseName = "看涨比率反向价差", Category = "看涨", Outlook = "预期大幅上涨",
                Description = "卖出1份较低行权价看涨 + 买入2份较高行权价看涨",
                Legs = { new() { StrikeOffset = 0, OptionType = 'C', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = 1, OptionType = 'C', Direction = "BUY", Ratio = 2 } } },
            new() { Name = "Put Ratio Backspread", ChineseName = "看跌比率反向价差", Category = "看跌", Outlook = "预期大幅下跌",
                Description = "卖出1份较高行权价看跌 + 买入2份较低行权价看跌",
                Legs = { new() { StrikeOffset = 0, OptionType = 'P', Direction = "SELL", Ratio = 1 },
                         new() { StrikeOffset = -1, OptionType = 'P', Direction = "BUY", Ratio = 2 } } },
        };
    }
}

/// <summary>策略计算结果</summary>
public class StrategyMetrics
{
    /// <summary>
    /// Positive for a net outlay and negative for net income, as computed in CalculateMetrics.
    /// </summary>
    public double NetCost { get; set; }
    public string NetCostDisplay { get; set; } = "";
    /// <summary>
    /// MaxProfit and MaxLoss are the extremes of the sampled expiry payoff, not analytic limits.
    /// </summary>
    public double MaxProfit { get; set; }
    public string MaxProfitDisplay { get; set; } = "";
    public double MaxLoss { get; set; }
    public string MaxLossDisplay { get; set; } = "";
    /// <summary>
    /// NaN when the sampled curve never changes sign; BreakEven2 holds the last crossing when there
    /// is more than one.
    /// </summary>
    public double BreakEven1 { get; set; }
    public double BreakEven2 { get; set; }
    public string BreakEvenDisplay { get; set; } = "";
    /// <summary>
    /// Percentage from 0 to 100 of sampled prices with non-negative PnL.
    /// </summary>
    public double WinRate { get; set; }
    public double PortfolioDelta { get; set; }
    public double PortfolioGamma { get; set; }
    public double PortfolioTheta { get; set; }
    /// <summary>
    /// Vega and rho are expressed per one percentage point change.
    /// </summary>
    public double PortfolioVega { get; set; }
    public double PortfolioRho { get; set; }
}

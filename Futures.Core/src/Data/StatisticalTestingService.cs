using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data
{
    /// <summary>
    /// 统计检验服务实现
    /// </summary>
    public class StatisticalTestingService : IStatisticalTestingService
    {
        /// <summary>
        /// Shared by all instances. Its only use is the warning written when a main-contract series
        /// cannot be built, after which that method returns null instead of throwing.
        /// </summary>
        private static readonly ILogger _logger = LogManager.CreateLogger("StatisticalTesting");
        /// <summary>
        /// Source of daily quotes. GetMainContractSeriesAsync queries it once per collected
        /// contract symbol, and FetchAlignedQuotesAsync once per product id.
        /// </summary>
        private readonly IFuturesDataService _dataService;
        /// <summary>
        /// Supplies the per-day main-contract mapping history that GetMainContractSeriesAsync reads
        /// before it fetches any quotes.
        /// </summary>
        private readonly IFuturesMappingPersistenceService _mappingService;

        /// <summary>
        /// product_id → 主力映射查询符号（交易所.品种）。
        /// </summary>
        private static readonly Dictionary<string, string> MainContractMap = new(StringComparer.OrdinalIgnoreCase)
        {
            // 上期所 (SHFE / INE)
            { "au", "SHFE.au" }, { "ag", "SHFE.ag" }, { "cu", "SHFE.cu" },
            { "al", "SHFE.al" }, { "zn", "SHFE.zn" }, { "pb", "SHFE.pb" },
            { "ni", "SHFE.ni" }, { "sn", "SHFE.sn" }, { "rb", "SHFE.rb" },
            { "hc", "SHFE.hc" }, { "ss", "SHFE.ss" }, { "ru", "SHFE.ru" },
            { "bu", "SHFE.bu" }, { "fu", "SHFE.fu" }, { "sp", "SHFE.sp" },
            { "ao", "SHFE.ao" }, { "br", "SHFE.br" }, { "sc", "INE.sc" },
            { "lu", "INE.lu" }, { "nr", "INE.nr" }, { "bc", "INE.bc" },
            { "ec", "INE.ec" },
            // 大商所 (DCE) — 小写
            { "a", "DCE.a" }, { "b", "DCE.b" }, { "m", "DCE.m" },
            { "y", "DCE.y" }, { "p", "DCE.p" }, { "c", "DCE.c" },
            { "cs", "DCE.cs" }, { "jd", "DCE.jd" }, { "lh", "DCE.lh" },
            { "i", "DCE.i" }, { "j", "DCE.j" }, { "jm", "DCE.jm" },
            { "l", "DCE.l" }, { "pp", "DCE.pp" }, { "v", "DCE.v" },
            { "eg", "DCE.eg" }, { "eb", "DCE.eb" }, { "pg", "DCE.pg" },
            { "rr", "DCE.rr" }, { "fb", "DCE.fb" }, { "bb", "DCE.bb" },
            // 郑商所 (CZCE)
            { "sr", "CZCE.SR" }, { "cf", "CZCE.CF" }, { "cy", "CZCE.CY" },
            { "ta", "CZCE.TA" }, { "ma", "CZCE.MA" }, { "fg", "CZCE.FG" },
            { "sa", "CZCE.SA" }, { "rm", "CZCE.RM" }, { "oi", "CZCE.OI" },
            { "rs", "CZCE.RS" }, { "wh", "CZCE.WH" }, { "pm", "CZCE.PM" },
            { "jr", "CZCE.JR" }, { "lr", "CZCE.LR" }, { "ri", "CZCE.RI" },
            { "sf", "CZCE.SF" }, { "sm", "CZCE.SM" }, { "zc", "CZCE.ZC" },
            { "ur", "CZCE.UR" }, { "ap", "CZCE.AP" }, { "cj", "CZCE.CJ" },
            { "pf", "CZCE.PF" }, { "pk", "CZCE.PK" }, { "px", "CZCE.PX" },
            { "sh", "CZCE.SH" },
            // 广期所 (GFEX) — 小写
            { "si", "GFEX.si" }, { "lc", "GFEX.lc" }, { "gf", "GFEX.gf" },
            // 中金所 (CFFEX)
            { "if", "CFFEX.IF" }, { "ih", "CFFEX.IH" }, { "ic", "CFFEX.IC" },
            { "im", "CFFEX.IM" }, { "t", "CFFEX.T" }, { "tf", "CFFEX.TF" },
            { "ts", "CFFEX.TS" }, { "tl", "CFFEX.TL" },
        };

        /// <summary>
        /// Only GetMainContractSeriesAsync and FetchAlignedQuotesAsync use these two services;
        /// every statistical method works only on the quote lists it is handed.
        /// </summary>
        public StatisticalTestingService(
            IFuturesDataService dataService,
            IFuturesMappingPersistenceService mappingService)
        {
            _dataService = dataService;
            _mappingService = mappingService;
        }

        /// <inheritdoc />
        public Task<AdfTestResult> RunAdfTestAsync(List<FuturesDailyQuote> quotes)
        {
            // Sorting by TradeDate makes the caller's list order irrelevant. Because of .Value, a
            // quote whose Close is null throws here, so every quote passed in needs a close.
            var orderedPrices = quotes.OrderBy(q => q.TradeDate).Select(q => (double)q.Close!.Value).ToList();
            // Below 30 points no regression is run. The result reports a statistic of 0 and a
            // p-value of 1, with the same fixed critical values as a full run.
            if (orderedPrices.Count < 30)
            {
                return Task.FromResult(new AdfTestResult
                {
                    TestStatistic = 0.0,
                    PValue = 1.0,
                    CriticalValues = new Dictionary<string, double>
                    {
                        ["1%"] = -3.43,
                        ["5%"] = -2.86,
                        ["10%"] = -2.57
                    }
                });
            }

            int n = orderedPrices.Count;
            // The lag order is the integer part of the fourth root of the sample size, capped at
            // n/4 and raised to at least 1. For example, n = 30 gives 2.34 → 2 lags, n = 100 gives
            // 3.16 → 3, and n = 500 gives 4.73 → 4.
            int lags = (int)Math.Pow(n, 1.0 / 4.0);
            lags = Math.Max(1, Math.Min(lags, n / 4));

            // Δyt
            var dy = new double[n - 1];
            // yLag[i] is the level just before the step dy[i], so each regression row pairs Δy_t
            // with y_{t−1}.
            var yLag = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                dy[i] = orderedPrices[i + 1] - orderedPrices[i];
                yLag[i] = orderedPrices[i];
            }

            // Build regression rows after ADF lag cutoff
            int rows = n - 1 - lags;
            // The first lags differences are used only as regressors, which leaves n − 1 − lags
            // rows; for example, n = 100 with 3 lags leaves 96. Fewer than 10 rows return a result
            // object with default values.
            if (rows < 10)
                return Task.FromResult(new AdfTestResult());

            var x = new double[rows][];
            var y = new double[rows];
            for (int i = 0; i < rows; i++)
            {
                // Starting at lags guarantees idx − 1 − l ≥ i ≥ 0 even for the deepest lag l =
                // lags − 1, so every lagged difference it reads exists.
                int idx = i + lags;
                y[i] = dy[idx];
                x[i] = new double[2 + lags];
                // Column 0 holds the lagged level, whose coefficient gamma is tested, columns
                // 1..lags hold the lagged differences and the last column the intercept, as the
                // constant-included critical values below assume.
                x[i][0] = yLag[idx];
                for (int l = 0; l < lags; l++)
                    x[i][1 + l] = dy[idx - 1 - l];
                x[i][1 + lags] = 1.0;
            }

            // OLS: β = (X'X)^{-1} X'y
            int k = 2 + lags;
            // The normal equations are accumulated row by row into a k×k X'X and a length-k X'y,
            // where k = 2 + lags (5 for 3 lags).
            var xtx = new double[k, k];
            var xty = new double[k];
            for (int i = 0; i < rows; i++)
            {
                for (int r = 0; r < k; r++)
                {
                    for (int c = 0; c < k; c++)
                        xtx[r, c] += x[i][r] * x[i][c];
                    xty[r] += x[i][r] * y[i];
                }
            }
            // SolveLinear works on a copy, so xtx is still intact for InvertElement below. A
            // near-singular column yields a zero coefficient rather than an exception; constant
            // prices, for instance, make the level column collinear with the intercept.
            var beta = SolveLinear(xtx, xty, k);

            // residuals
            double gamma = beta[0];
            var residuals = new double[rows];
            // The sum of squared residuals, divided by rows − k, becomes the residual variance
            // used in gamma's standard error.
            double ssr = 0;
            for (int i = 0; i < rows; i++)
            {
                double pred = 0;
                for (int c = 0; c < k; c++)
                    pred += beta[c] * x[i][c];
                residuals[i] = y[i] - pred;
                ssr += residuals[i] * residuals[i];
            }

            // The standard error takes the (0,0) entry of the inverse of X'X from InvertElement.
            // rows-k stays positive because rows is at least 10 and lags is at most n/4.
            double sigma = Math.Sqrt(ssr / (rows - k) * InvertElement(xtx, k, 0, 0));
            // A near-zero standard error gives a statistic of 0, which maps to a p-value of 0.96.
            double tStat = sigma > 1e-12 ? gamma / sigma : 0.0;

            // ComputeAdfPValue turns the t-statistic of gamma into a p-value. The more negative
            // the statistic, the smaller the p-value.
            double pValue = ComputeAdfPValue(tStat, n);

            // The critical values are constants, identical to those of the short-sample branch,
            // and do not vary with n.
            return Task.FromResult(new AdfTestResult
            {
                TestStatistic = tStat,
                PValue = pValue,
                CriticalValues = new Dictionary<string, double>
                {
                    ["1%"] = -3.43,
                    ["5%"] = -2.86,
                    ["10%"] = -2.57
                }
            });
        }

        /// <inheritdoc />
        public async Task<CointegrationTestResult> RunCointegrationTestAsync(
            List<FuturesDailyQuote> quotesA, string productIdA,
            List<FuturesDailyQuote> quotesB, string productIdB)
        {
            // Align by trade_date
            var aligned = AlignByDate(quotesA, quotesB);
            // Thirty shared dates ensure the ADF run on the residuals below takes its
            // full-regression path, since it receives exactly as many points. Fewer dates throw
            // here, and RunCointegrationScanAsync catches that to skip the pair.
            if (aligned.Count < 30)
                throw new InvalidOperationException("数据不足: 协整检验需要至少30个对齐的交易日");

            // A date whose close was null reaches this point as 0, because of AlignByDate.
            double[] pricesA = aligned.Select(x => (double)x.a).ToArray();
            double[] pricesB = aligned.Select(x => (double)x.b).ToArray();
            int n = pricesA.Length;

            // Engle-Granger OLS: A = α + β·B + residual
            double sumB = pricesB.Sum();
            double sumA = pricesA.Sum();
            double sumB2 = pricesB.Sum(b => b * b);
            double sumAB = pricesA.Zip(pricesB, (a, b) => a * b).Sum();

            double meanB = sumB / n;
            double meanA = sumA / n;

            // This is the least-squares slope of A on B computed from raw sums. For example, B =
            // 1, 2, 3 and A = 2, 4, 6 give sumAB 28, sumA 12, sumB 6 and sumB2 14, so β = (84 −
            // 72) / (42 − 36) = 2.
            double beta = (n * sumAB - sumA * sumB) / (n * sumB2 - sumB * sumB);
            // The intercept makes the fitted line pass through both means; in the example above, α
            // = 4 − 2·2 = 0.
            double alpha = meanA - beta * meanB;

            // The residuals form the spread A − α − β·B in date order, and their mean is 0 up to
            // rounding because the fit includes an intercept. Wrapping them as quotes with the
            // aligned dates keeps RunAdfTestAsync's date sort from reordering them.
            var residuals = pricesA.Select((a, i) => a - alpha - beta * pricesB[i]).ToList();

            // ADF on residuals
            var adfResult = await RunAdfTestAsync(
                residuals.Select((r, i) => new FuturesDailyQuote { Close = (decimal)r, TradeDate = aligned[i].d }).ToList());

            // Pearson correlation
            double sumAA = pricesA.Sum(a => (a - meanA) * (a - meanA));
            double sumBB = pricesB.Sum(b => (b - meanB) * (b - meanB));
            double sumAB2 = pricesA.Zip(pricesB, (a, b) => (a - meanA) * (b - meanB)).Sum();
            // Correlation is measured on price levels, not returns. When either series is
            // constant, the product of deviation sums is 0 and the correlation is reported as 0.
            double correlation = Math.Sqrt(sumAA * sumBB) > 1e-12
                ? sumAB2 / Math.Sqrt(sumAA * sumBB) : 0.0;

            // Spread Z-Score
            double spreadMean = residuals.Average();
            // This is the sample standard deviation of the spread, using an n − 1 divisor.
            double spreadStd = Math.Sqrt(residuals.Sum(r => (r - spreadMean) * (r - spreadMean)) / (n - 1));
            double lastResidual = residuals.LastOrDefault();
            // The z-score places the latest spread within its own history. For example, a last
            // residual of 3 with mean 0 and std 1.5 gives 2.0, and a flat spread gives 0.
            double zScore = spreadStd > 1e-12 ? (lastResidual - spreadMean) / spreadStd : 0.0;

            // These values are returned alongside a TestStatistic and PValue that both come from
            // the single-series ADF run on the residuals. RunCointegrationScanAsync reads the 1%
            // entry from this dictionary.
            var criticalValues = new Dictionary<string, double>
            {
                ["1%"] = -3.90,
                ["5%"] = -3.34,
                ["10%"] = -3.04
            };

            // HedgeRatio and Intercept define the spread used above: A minus HedgeRatio·B minus
            // Intercept.
            return new CointegrationTestResult
            {
                ProductIdA = productIdA,
                ProductIdB = productIdB,
                TestStatistic = adfResult.TestStatistic,
                PValue = adfResult.PValue,
                CriticalValues = criticalValues,
                HedgeRatio = beta,
                Intercept = alpha,
                Correlation = correlation,
                CurrentZScore = zScore,
                SpreadStd = spreadStd
            };
        }

        /// <inheritdoc />
        public Task<HurstExponentResult> ComputeHurstExponentAsync(List<FuturesDailyQuote> quotes)
        {
            // The same non-null Close requirement holds here. Fewer than 20 prices report H = 0.5
            // without any computation.
            var orderedPrices = quotes.OrderBy(q => q.TradeDate).Select(q => (double)q.Close!.Value).ToList();
            if (orderedPrices.Count < 20)
                return Task.FromResult(new HurstExponentResult { H = 0.5 });

            // Log returns
            var returns = new List<double>();
            for (int i = 1; i < orderedPrices.Count; i++)
            {
                // A pair whose earlier price is not positive contributes no return, so returns can
                // hold fewer than prices − 1 entries.
                if (orderedPrices[i - 1] > 0)
                    returns.Add(Math.Log(orderedPrices[i] / orderedPrices[i - 1]));
            }

            int n = returns.Count;
            // Segments hold at least 10 returns, and for longer samples at least a tenth of them.
            // For example, 249 returns give a minimum size of 24.
            int minChunk = Math.Max(10, n / 10);

            var logN = new List<double>();
            var logRS = new List<double>();

            // Sizes double while at least two segments still fit, so 249 returns try sizes 24, 48
            // and 96. Under 80 returns at most two sizes fit, which leaves H at 0.5 below.
            for (int chunk = minChunk; chunk <= n / 2; chunk *= 2)
            {
                // Integer division drops the trailing returns that do not fill a whole segment.
                int numChunks = n / chunk;
                var rsValues = new List<double>();

                for (int c = 0; c < numChunks; c++)
                {
                    var segment = returns.Skip(c * chunk).Take(chunk).ToList();
                    double mean = segment.Average();
                    var deviations = segment.Select(x => x - mean).ToList();

                    // Cumulative sum
                    var cumDev = new List<double> { 0 };
                    // The cumulative path starts at 0, and because deviations sum to zero it also
                    // ends near 0. Its max minus min is the range R of the rescaled-range
                    // statistic.
                    foreach (var d in deviations)
                        cumDev.Add(cumDev.Last() + d);

                    double range = cumDev.Max() - cumDev.Min();
                    // This is the sample standard deviation S of the segment. Every segment has at
                    // least 10 values, so the n − 1 divisor is positive.
                    double std = Math.Sqrt(segment.Sum(x => (x - mean) * (x - mean)) / (segment.Count - 1));

                    // A flat segment contributes 0, which pulls down the average for its size.
                    rsValues.Add(std > 1e-12 ? range / std : 0.0);
                }

                // A size is logged only when its average R/S is positive, because the logarithm of
                // 0 is undefined.
                if (rsValues.Count > 0 && rsValues.Average() > 0)
                {
                    logN.Add(Math.Log(chunk));
                    logRS.Add(Math.Log(rsValues.Average()));
                }
            }

            // Linear regression: slope = H
            double hurst = 0.5;
            // The least-squares slope of log(R/S) against log(size) is the estimate of H. It needs
            // at least three sizes; otherwise H stays 0.5.
            if (logN.Count >= 3)
            {
                int nPoints = logN.Count;
                double sumX = logN.Sum();
                double sumY = logRS.Sum();
                double sumXY = logN.Zip(logRS, (x, y) => x * y).Sum();
                double sumX2 = logN.Sum(x => x * x);
                double denom = nPoints * sumX2 - sumX * sumX;
                hurst = denom > 1e-12 ? (nPoints * sumXY - sumX * sumY) / denom : 0.5;
            }

            // The estimate is clamped to [0, 1], so a fitted slope of 1.08 is reported as 1.
            hurst = Math.Max(0.0, Math.Min(1.0, hurst));
            return Task.FromResult(new HurstExponentResult { H = hurst });
        }

        /// <inheritdoc />
        public Task<SeasonalDecompositionResult> DecomposeSeasonalAsync(List<FuturesDailyQuote> quotes, int period = 5)
        {
            var orderedPrices = quotes.OrderBy(q => q.TradeDate).Select(q => (double)q.Close!.Value).ToList();
            // With fewer than three full periods, only DominantPeriod and zero strengths are set,
            // and the series lists keep their defaults.
            if (orderedPrices.Count < period * 3)
                return Task.FromResult(new SeasonalDecompositionResult
                {
                    DominantPeriod = period,
                    TrendStrength = 0,
                    SeasonalityStrength = 0
                });

            int n = orderedPrices.Count;
            // OrderBy is a stable sort applied with the same key as orderedPrices, so index i of
            // dates and of prices refers to the same quote.
            var dates = quotes.OrderBy(q => q.TradeDate).Select(q => q.TradeDate.ToString("yyyy-MM-dd")).ToList();

            // Trend: centered moving average
            var trend = new List<double>();
            for (int i = 0; i < n; i++)
            {
                // Each side of the window takes period/2 points. Period 5 (and also period 4)
                // gives a 5-point window, which is cut at the ends, so i = 0 averages only indexes
                // 0 to 2.
                int hw = period / 2;
                int start = Math.Max(0, i - hw);
                int end = Math.Min(n - 1, i + hw);
                int window = end - start + 1;
                double sum = 0;
                for (int j = start; j <= end; j++)
                    sum += orderedPrices[j];
                trend.Add(sum / window);
            }

            // Detrended
            var detrended = orderedPrices.Select((p, i) => p - trend[i]).ToList();

            // Seasonal: mean detrended per cycle position
            var seasonalAccum = new double[period];
            var seasonalCount = new int[period];
            for (int i = 0; i < n; i++)
            {
                // Cycle positions are counted from the first sorted quote, not from any calendar
                // day. With period 5, indexes 0, 5, 10 and so on share position 0.
                int pos = i % period;
                seasonalAccum[pos] += detrended[i];
                seasonalCount[pos]++;
            }
            // Each position averages its detrended values. Because n is at least 3·period, every
            // position holds at least three of them.
            for (int p = 0; p < period; p++)
                seasonalAccum[p] = seasonalCount[p] > 0 ? seasonalAccum[p] / seasonalCount[p] : 0;

            // Center seasonal component (subtract mean to ensure zero mean)
            double seasonalMean = seasonalAccum.Average();
            var seasonal = new List<double>();
            for (int i = 0; i < n; i++)
            {
                // Subtracting the mean of the position averages makes the seasonal values of one
                // full cycle sum to 0.
                seasonal.Add(seasonalAccum[i % period] - seasonalMean);
            }

            // Residual
            var residual = orderedPrices.Select((p, i) => p - trend[i] - seasonal[i]).ToList();

            // Trend strength: 1 - Var(residual) / Var(trend + residual)
            double varResidual = residual.Sum(r => r * r) / (n - 1);
            // Trend plus residual is the series with the seasonal part removed. For example,
            // Var(residual) = 2 and Var(trend + residual) = 10 give a trend strength of 0.8; the
            // residual variance above is a mean square around 0.
            var trendPlusResidual = trend.Zip(residual, (t, r) => t + r).ToList();
            double meanTrendResidual = trendPlusResidual.Average();
            double varTrendResidual = trendPlusResidual.Sum(x => (x - meanTrendResidual) * (x - meanTrendResidual)) / (n - 1);
            // The strength is clamped to [0, 1], and a series with no variance reports 0.
            double trendStrength = varTrendResidual > 1e-12
                ? Math.Max(0, Math.Min(1, 1 - varResidual / varTrendResidual)) : 0;

            // Seasonality strength: 1 - Var(residual) / Var(seasonal + residual)
            var seasonalPlusResidual = seasonal.Zip(residual, (s, r) => s + r).ToList();
            // Seasonal plus residual equals price minus trend, which is the detrended series. Its
            // variance is also taken as a mean square around 0 rather than around its own mean.
            double varSeasonalResidual = seasonalPlusResidual.Sum(x => x * x) / (n - 1);
            double seasonalityStrength = varSeasonalResidual > 1e-12
                ? Math.Max(0, Math.Min(1, 1 - varResidual / varSeasonalResidual)) : 0;

            // Original is the sorted price list itself; the other series line up with it index by
            // index.
            return Task.FromResult(new SeasonalDecompositionResult
            {
                Dates = dates,
                Original = orderedPrices,
                Trend = trend,
                Seasonal = seasonal,
                Residual = residual,
                DominantPeriod = period,
                TrendStrength = trendStrength,
                SeasonalityStrength = seasonalityStrength
            });
        }

        /// <inheritdoc />
        public Task<List<CorrelationCell>> ComputeCorrelationMatrixAsync(
            Dictionary<string, List<FuturesDailyQuote>> productQuotes)
        {
            var cells = new List<CorrelationCell>();
            // The key order of the dictionary fixes the order of the cells.
            var products = productQuotes.Keys.ToList();

            // Build common date set
            var allDates = productQuotes.Values
                .SelectMany(q => q.Select(x => x.TradeDate))
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            // Pre-compute date-aligned price arrays per product
            var productPrices = new Dictionary<string, double[]>();
            // Each product gets an array as long as the union of all dates, with NaN where it has
            // no quote, so arrays line up by index across products. A TradeDate repeated within
            // one product makes ToDictionary throw.
            foreach (var kv in productQuotes)
            {
                var dateMap = kv.Value.ToDictionary(q => q.TradeDate, q => (double)q.Close!.Value);
                var prices = allDates.Select(d => dateMap.GetValueOrDefault(d, double.NaN)).ToArray();
                productPrices[kv.Key] = prices;
            }

            for (int i = 0; i < products.Count; i++)
            {
                // Starting j at i emits the upper triangle including the diagonal. Four products
                // give 10 cells, and the pair (B, A) is not emitted separately from (A, B).
                for (int j = i; j < products.Count; j++)
                {
                    var pricesA = productPrices[products[i]];
                    var pricesB = productPrices[products[j]];

                    // Filter NaN pairs
                    var validPairs = pricesA.Zip(pricesB, (a, b) => new { a, b })
                        .Where(x => !double.IsNaN(x.a) && !double.IsNaN(x.b)).ToList();

                    double corr = 0;
                    // Correlation uses only the dates both products share and requires at least 10
                    // of them; otherwise it stays 0. A diagonal cell gives 1 when the product has
                    // at least 10 prices and is not constant.
                    if (validPairs.Count >= 10)
                    {
                        double meanA = validPairs.Average(x => x.a);
                        double meanB = validPairs.Average(x => x.b);
                        double sumAB = validPairs.Sum(x => (x.a - meanA) * (x.b - meanB));
                        double sumAA = validPairs.Sum(x => (x.a - meanA) * (x.a - meanA));
                        double sumBB = validPairs.Sum(x => (x.b - meanB) * (x.b - meanB));
                        corr = Math.Sqrt(sumAA * sumBB) > 1e-12 ? sumAB / Math.Sqrt(sumAA * sumBB) : 0;
                    }

                    cells.Add(new CorrelationCell
                    {
                        ProductIdA = products[i],
                        ProductIdB = products[j],
                        Correlation = corr
                    });
                }
            }

            return Task.FromResult(cells);
        }

        /// <inheritdoc />
        public Task<List<CorrelationHeatmapRow>> ComputeCorrelationHeatmapAsync(
            Dictionary<string, List<FuturesDailyQuote>> productQuotes)
        {
            var result = new List<CorrelationHeatmapRow>();
            var products = productQuotes.Keys.ToList();
            // An empty input returns an empty list.
            if (products.Count == 0)
                return Task.FromResult(result);

            var allDates = productQuotes.Values
                .SelectMany(q => q.Select(x => x.TradeDate))
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            var productPrices = new Dictionary<string, double[]>();
            foreach (var kv in productQuotes)
            {
                var dateMap = kv.Value.ToDictionary(q => q.TradeDate, q => (double)q.Close!.Value);
                productPrices[kv.Key] = allDates.Select(d => dateMap.GetValueOrDefault(d, double.NaN)).ToArray();
            }

            // Pre-compute per-product mean and sum of squared deviations once
            // rather than recomputing them for every pair.
            var meanOf = new Dictionary<string, double>();
            // Means and squared-deviation sums are taken over each product's own dates, not over
            // the dates it shares with a partner.
            var sumMeanSqOf = new Dictionary<string, double>(); // Σ(v - mean)²
            foreach (var p in products)
            {
                var valid = productPrices[p].Where(v => !double.IsNaN(v)).ToList();
                // A product with fewer than 10 prices is marked by a NaN mean, which sets each of
                // its off-diagonal cells to 0.
                if (valid.Count >= 10)
                {
                    double mean = valid.Average();
                    meanOf[p] = mean;
                    sumMeanSqOf[p] = valid.Sum(v => (v - mean) * (v - mean));
                }
                else
                {
                    meanOf[p] = double.NaN;
                    sumMeanSqOf[p] = 0;
                }
            }

            for (int i = 0; i < products.Count; i++)
            {
                var row = new CorrelationHeatmapRow
                {
                    ProductLabel = ProductChineseName.GetDisplayLabel(products[i])
                };
                for (int j = 0; j < products.Count; j++)
                {
                    double corr;
                    // Diagonal cells are 1.0 even for a product that has no data.
                    if (i == j)
                    {
                        corr = 1.0;
                    }
                    else
                    {
                        var validPairs = productPrices[products[i]]
                            .Zip(productPrices[products[j]], (a, b) => new { a, b })
                            .Where(x => !double.IsNaN(x.a) && !double.IsNaN(x.b))
                            .ToList();

                        double meanA = meanOf[products[i]];
                        double meanB = meanOf[products[j]];
                        if (validPairs.Count >= 10 && !double.IsNaN(meanA) && !double.IsNaN(meanB))
                        {
                            double num = validPairs.Sum(x => (x.a - meanA) * (x.b - meanB));
                            // The denominator uses whole-product sums while the numerator covers
                            // only shared dates. With uneven coverage the ratio can therefore
                            // leave [−1, 1], which the clamp below prevents.
                            double denom = Math.Sqrt(sumMeanSqOf[products[i]] * sumMeanSqOf[products[j]]);
                            corr = denom > 1e-12 ? num / denom : 0;
                        }
                        else corr = 0;
                    }

                    // Clamping also keeps the value inside the ranges checked by
                    // GetCorrelationColor.
                    corr = Math.Clamp(corr, -1, 1);

                    // F2 formatting follows the current culture, so 0.876 is shown as "0.88" in a
                    // culture that uses a dot as its decimal separator.
                    row.Cells.Add(new CorrelationHeatmapCell
                    {
                        ProductId = products[j],
                        DisplayValue = $"{corr:F2}",
                        ColorHex = GetCorrelationColor(corr),
                        Tooltip = $"{ProductChineseName.GetDisplayLabel(products[i])} × {ProductChineseName.GetDisplayLabel(products[j])}: {corr:F2}"
                    });
                }
                result.Add(row);
            }

            return Task.FromResult(result);
        }

        /// <inheritdoc />
        public async Task<List<CointegrationPairResult>> RunCointegrationScanAsync(
            Dictionary<string, List<FuturesDailyQuote>> productQuotes)
        {
            var products = productQuotes.Keys.ToList();
            var result = new List<CointegrationPairResult>();

            // Pairs with i < j are tested one after another, so 5 products run 10 tests. Each pair
            // is aligned on its own shared dates.
            for (int i = 0; i < products.Count; i++)
            {
                for (int j = i + 1; j < products.Count; j++)
                {
                    try
                    {
                        var coin = await RunCointegrationTestAsync(
                            productQuotes[products[i]], products[i],
                            productQuotes[products[j]], products[j]);

                        // IsStronglyCointegrated compares the statistic with the 1% value, falling
                        // back to −3.90 if that entry is absent. A statistic of −4.1, for example,
                        // qualifies.
                        result.Add(new CointegrationPairResult
                        {
                            ProductIdA = coin.ProductIdA,
                            ProductIdB = coin.ProductIdB,
                            ProductNameA = ProductChineseName.GetDisplayLabel(coin.ProductIdA),
                            ProductNameB = ProductChineseName.GetDisplayLabel(coin.ProductIdB),
                            TestStatistic = coin.TestStatistic,
                            PValue = coin.PValue,
                            HedgeRatio = coin.HedgeRatio,
                            Correlation = coin.Correlation,
                            CurrentZScore = coin.CurrentZScore,
                            SpreadStd = coin.SpreadStd,
                            IsCointegrated = coin.IsCointegrated,
                            IsStronglyCointegrated = coin.TestStatistic < coin.CriticalValues.GetValueOrDefault("1%", -3.90)
                        });
                    }
                    catch
                    {
                        // Skip pairs where cointegration test fails (insufficient data, etc.)
                    }
                }
            }

            // Only pairs whose test completed appear here; pairs that threw are left out.
            return result;
        }

        private static string GetCorrelationColor(double corr)
        {
            // Branches are checked top down on strict inequalities. For example, 0.65 selects the
            // second color, exactly 0 selects the fifth, and −0.3 or below selects the last.
            return corr switch
            {
                > 0.8 => "#1B5E20",
                > 0.5 => "#2E7D32",
                > 0.3 => "#4CAF50",
                > 0 => "#F9A825",
                > -0.3 => "#E65100",
                _ => "#B71C1C"
            };
        }

        /// <inheritdoc />
        public Task<ProductStatisticalSummary> ComputeSummaryStatsAsync(List<FuturesDailyQuote> quotes)
        {
            var prices = quotes.OrderBy(q => q.TradeDate).Select(q => (double)q.Close!.Value).ToList();
            // An empty list returns a default summary.
            if (prices.Count == 0)
                return Task.FromResult(new ProductStatisticalSummary());

            int n = prices.Count;
            double mean = prices.Average();
            // The variance uses the sample divisor n − 1.
            double variance = prices.Sum(p => (p - mean) * (p - mean)) / (n - 1);
            // When std is near zero, the moment sums below divide by 1 instead. A constant series
            // therefore gives skewness 0 and kurtosis −3 rather than dividing by zero.
            double std = Math.Sqrt(variance);

            // Skewness (Fisher-Pearson moment coefficient)
            double skewness = prices.Sum(p => Math.Pow((p - mean) / (std > 1e-12 ? std : 1), 3)) / n;

            // Excess kurtosis (-3)
            double kurtosis = prices.Sum(p => Math.Pow((p - mean) / (std > 1e-12 ? std : 1), 4)) / n - 3;

            // Percentiles
            var sorted = prices.OrderBy(p => p).ToList();
            double min = sorted.First();
            double max = sorted.Last();
            // The median averages the two middle values when n is even. For n = 10 that is the
            // mean of sorted[4] and sorted[5].
            double median = n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
            // Quartiles are taken by index without interpolation. For n = 10 they are sorted[2]
            // and sorted[7], and for n = 1 every statistic here is sorted[0].
            double q1 = sorted[n / 4];
            double q3 = sorted[3 * n / 4];

            return Task.FromResult(new ProductStatisticalSummary
            {
                SampleSize = n,
                Mean = mean,
                StdDev = std,
                Skewness = skewness,
                Kurtosis = kurtosis,
                Min = min,
                Max = max,
                Q1 = q1,
                Median = median,
                Q3 = q3
            });
        }

        /// <summary>
        /// 构建某品种的主力连续序列：按交易日取主力映射合约的行情（结算价优先，缺失时用收盘价），
        /// 经换月拼接后按交易日升序返回（收盘价 + 持仓量）。
        /// 数据不足或构建失败时返回 null。
        /// </summary>
        public async Task<List<FuturesDailyQuote>> GetMainContractSeriesAsync(string productId, int days)
        {
            // Any exception inside is logged and turned into a null result.
            try
            {
                // The product lookup ignores case, and an unmapped product returns null without
                // logging.
                if (!MainContractMap.TryGetValue(productId, out var firstMain))
                    return null;
                var end = DateTime.Today;
                // The look-back spans days·2 + 45 calendar days before today's local date; for
                // example, days = 120 reaches 285 days back.
                var start = end.AddDays(-(days * 2 + 45));
                var records = await _mappingService.GetHistoryAsync(firstMain, start, end);
                // Fewer than 5 mapping records, or fewer than 5 usable dates below, return null.
                if (records.Count < 5)
                    return null;

                // 按交易日聚合主力映射；以主力映射符号为键，查该日所有交易所的日行情
                var perDateMain = new Dictionary<DateTime, string>();
                // This set of contract symbols to fetch compares entries without regard to case.
                var allSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Records are read in date order, so when two records share a date the later one
                // overwrites the earlier in perDateMain.
                foreach (var r in records.OrderBy(x => x.TradeDate))
                {
                    if (string.IsNullOrEmpty(r.MappingTsCode)) continue;
                    perDateMain[r.TradeDate] = r.MappingTsCode;
                    allSymbols.Add(r.MappingTsCode);
                    allSymbols.Add(SwapCase(r.MappingTsCode));
                }
                if (perDateMain.Count < 5)
                    return null;

                // Task.WhenAll runs all symbol fetches concurrently. If any one of them throws,
                // the whole build falls into the catch and returns null.
                var quotes = (await Task.WhenAll(
                        allSymbols.Select(s => _dataService.GetDailyQuotesAsync(s, start, end))))
                    .SelectMany(x => x).ToList();
                // Quotes are indexed by date and then by symbol, ignoring case; a later quote for
                // the same date and symbol replaces the earlier one.
                var quotesByDate = new Dictionary<DateTime, Dictionary<string, FuturesDailyQuote>>();
                foreach (var q in quotes)
                {
                    if (!quotesByDate.TryGetValue(q.TradeDate, out var perSym))
                    {
                        perSym = new Dictionary<string, FuturesDailyQuote>(StringComparer.OrdinalIgnoreCase);
                        quotesByDate[q.TradeDate] = perSym;
                    }
                    perSym[q.Symbol] = q;
                }

                var daily = new List<(DateTime Date, decimal Close, decimal OI, string MainSym)>();
                foreach (var kv in perDateMain.OrderBy(x => x.Key))
                {
                    if (!quotesByDate.TryGetValue(kv.Key, out var perSym)) continue;
                    var q = GetQuote(perSym, kv.Value);
                    if (q == null) continue;
                    var px = Price(q);
                    // A day counts only if the mapped contract has a positive price (settlement
                    // preferred over close, see Price) and positive open interest.
                    if (!px.HasValue || px.Value <= 0 || q.OpenInterest <= 0) continue;
                    daily.Add((kv.Key, px.Value, q.OpenInterest, kv.Value));
                }
                // At least 30 such days are needed before splicing, and at least 30 spliced days
                // after it.
                if (daily.Count < 30)
                    return null;

                // The splicer receives the per-day main prices together with every quote indexed
                // by date.
                var spliced = RolloverSplicer.BuildSplicedSeries(daily, quotesByDate);
                if (spliced.Count < 30)
                    return null;

                // The output's Close holds the spliced price, which originates from settlement
                // where one existed, and its open interest is cast back to long.
                return spliced.OrderBy(s => s.Date).Select(s => new FuturesDailyQuote
                {
                    Symbol = s.MainSym,
                    TradeDate = s.Date,
                    Close = s.Close,
                    OpenInterest = (long)s.OI
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "主力连续序列构建失败 {ProductId}: {Error}", productId, ex.Message);
                return null;
            }
        }

        public async Task<Dictionary<string, List<FuturesDailyQuote>>> FetchAlignedQuotesAsync(
            List<string> productIds, DateTime start, DateTime end)
        {
            var result = new Dictionary<string, List<FuturesDailyQuote>>();
            // Products are fetched one at a time, and each product id is passed directly as the
            // symbol. A repeated id overwrites its earlier entry.
            foreach (var pid in productIds)
            {
                try
                {
                    var quotes = await _dataService.GetDailyQuotesAsync(pid, start, end);
                    // Each list is sorted by date; no alignment across products is done here.
                    result[pid] = quotes.OrderBy(q => q.TradeDate).ToList();
                }
                catch
                {
                    // 单品种取数失败不应阻断整个扫描；降级为“无数据”。
                    result[pid] = new List<FuturesDailyQuote>();
                }
            }
            return result;
        }

        /// <summary>
        /// 按合约符号取当日行情；未命中时以「.」后部分大小写互换的符号再查一次。
        /// </summary>
        private static FuturesDailyQuote GetQuote(Dictionary<string, FuturesDailyQuote> perSym, string symbol)
        {
            // An exact match, judged by the dictionary's comparer, is tried first. Only on a miss
            // is the case-swapped symbol looked up.
            if (perSym.TryGetValue(symbol, out var direct)) return direct;
            var swapped = SwapCase(symbol);
            return perSym.TryGetValue(swapped, out var alt) ? alt : null;
        }

        /// <summary>
        /// 定价价格：优先结算价，结算缺失才回退收盘价。
        /// Settlement &gt; 0 才视为有效结算，否则使用收盘价（收盘价也须 &gt; 0）。
        /// </summary>
        private static decimal? Price(FuturesDailyQuote q)
        {
            if (q == null) return null;
            if (q.Settlement.HasValue && q.Settlement.Value > 0m)
                return q.Settlement.Value;
            // Settlement 0 with close 3500 returns 3500, and when neither is positive the result
            // is null.
            return q.Close.HasValue && q.Close.Value > 0m ? q.Close.Value : (decimal?)null;
        }

        /// <summary>交换符号中「.」之后部分每个字母的大小写，「.」及其之前部分不变。
        /// 无「.」或「.」位于末尾时原样返回。</summary>
        private static string SwapCase(string symbol)
        {
            var dot = symbol.IndexOf('.');
            // For example, "SHFE.au" becomes "SHFE.AU", "CZCE.SR" becomes "CZCE.sr", and digits
            // pass through unchanged.
            if (dot < 0 || dot >= symbol.Length - 1) return symbol;
            var scold = symbol.Substring(dot + 1);
            var sb = new System.Text.StringBuilder(scold.Length);
            foreach (var c in scold)
                sb.Append(char.IsLower(c) ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            return symbol.Substring(0, dot + 1) + sb;
        }

        private static List<(decimal a, decimal b, DateTime d)> AlignByDate(
            List<FuturesDailyQuote> quotesA, List<FuturesDailyQuote> quotesB)
        {
            // ToDictionary throws if a list repeats a TradeDate. At this point Close is still
            // nullable.
            var dictA = quotesA.ToDictionary(q => q.TradeDate, q => q.Close);
            var dictB = quotesB.ToDictionary(q => q.TradeDate, q => q.Close);

            // This is an inner join on trade dates in ascending order. A null close on a shared
            // date becomes 0 through GetValueOrDefault.
            return dictA.Keys
                .Where(d => dictB.ContainsKey(d))
                .OrderBy(d => d)
                .Select(d => (dictA[d].GetValueOrDefault(), dictB[d].GetValueOrDefault(), d))
                .ToList();
        }

        /// <summary>
        /// 高斯消元求解线性方程组 Ax = b
        /// </summary>
        private static double[] SolveLinear(double[,] a, double[] b, int n)
        {
            // Working on a copy leaves the caller's matrix and vector untouched, which
            // InvertElement and the ADF code rely on when they reuse xtx.
            var aug = new double[n, n + 1];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                    aug[i, j] = a[i, j];
                aug[i, n] = b[i];
            }

            // Forward elimination with partial pivoting
            for (int col = 0; col < n; col++)
            {
                // Partial pivoting picks the row with the largest absolute entry in the current
                // column, which limits rounding error.
                int pivot = col;
                for (int row = col + 1; row < n; row++)
                {
                    if (Math.Abs(aug[row, col]) > Math.Abs(aug[pivot, col]))
                        pivot = row;
                }
                // The swap can start at col because entries left of col are already zero in both
                // rows.
                for (int k = col; k <= n; k++)
                    (aug[col, k], aug[pivot, k]) = (aug[pivot, k], aug[col, k]);

                // A near-zero pivot skips elimination for this column, and back substitution later
                // sets that unknown to 0.
                if (Math.Abs(aug[col, col]) < 1e-12)
                    continue;

                for (int row = col + 1; row < n; row++)
                {
                    // The factor zeroes aug[row, col]; the same multiple is subtracted across the
                    // right-hand side, column n.
                    double factor = aug[row, col] / aug[col, col];
                    for (int k = col; k <= n; k++)
                        aug[row, k] -= factor * aug[col, k];
                }
            }

            // Back substitution
            var x = new double[n];
            // Back substitution runs from the last unknown upward. An unknown with a near-zero
            // pivot becomes 0, so a singular X'X gives a zero coefficient and a zero variance term
            // rather than an exception.
            for (int i = n - 1; i >= 0; i--)
            {
                x[i] = aug[i, n];
                for (int j = i + 1; j < n; j++)
                    x[i] -= aug[i, j] * x[j];
                x[i] = Math.Abs(aug[i, i]) > 1e-12 ? x[i] / aug[i, i] : 0;
            }
            return x;
        }

        /// <summary>
        /// Each call runs one full solve. Here it is called only with (0, 0) to get the variance
        /// factor of gamma.
        /// </summary>
        private static double InvertElement(double[,] a, int n, int row, int col)
        {
            // The inverse's column col solves a·v = e_col; its entry row is the element.
            var e = new double[n];
            // e is the unit vector for column col.
            e[col] = 1.0;
            return SolveLinear(a, e, n)[row];
        }

        /// <summary>
        /// ADF p-value approximation (MacKinnon 1994, constant included, as the critical values)
        /// </summary>
        private static double ComputeAdfPValue(double stat, int n)
        {
            double tau = stat;
            // Above 2.74 the approximation no longer holds and the p-value is 1.
            if (tau > 2.74)
                return 1.0;

            // The normal CDF of a polynomial in tau: one up to tau = -1.61, another above it. At
            // the 5% critical value -2.86 it gives 0.05, and more negative statistics give smaller
            // p-values.
            var coef = tau <= -1.61 ? new[] { 2.1659, 1.4412, 0.038269 } : new[] { 1.7339, 0.93202, -0.12745, -0.010368 };
            // The polynomial is summed as c0 + c1·tau + c2·tau² (+ c3·tau³). For example, tau = −4
            // uses the first set: 2.1659 − 5.7648 + 0.6123 = −2.987, whose normal CDF is about
            // 0.0014.
            double pval = Services.OptionPricingService.NormCdf(coef.Select((c, i) => c * Math.Pow(tau, i)).Sum());
            // The result is kept within [1e-10, 1].
            return Math.Max(0.0000000001, Math.Min(1.0, pval));
        }
    }
}

/*
 * Computes moving averages, Wilder RSI and MACD from an ordered list of closes, returning arrays
 * aligned index for index with the input. Positions with too little history hold NaN.
 * DetectSignals runs all three on the same closes and reads only the last two points to emit text
 * labels. JudgeValuation separately maps optional PE and PB values to bands. No state is kept
 * between calls.
 */
namespace Futures.Core.Services;

/// <summary>
/// 股票技术指标计算器。
/// 基于收盘价列表计算 MA（5/10/20）和 RSI（6/12/14）。
/// </summary>
public static class StockIndicatorCalculator
{
    /// <summary>计算简单移动平均线（SMA）。</summary>
    public static double[] SimpleMovingAverage(IReadOnlyList<double> closes, int period)
    {
        // Starting from all NaN means a too-short series or a non-positive period still returns an
        // array of the input's length, so callers can index it alongside closes.
        var result = Enumerable.Repeat(double.NaN, closes.Count).ToArray();
        if (period <= 0 || closes.Count < period) return result;

        double sum = 0;
        // Running-sum window: each step adds the new close and, once the window is full, drops the
        // one that left it. Example with period 3 and closes 1,2,3,4: at i=2 the sum is 6, giving
        // 2. At i=3 it is 10-1=9, giving 3. Indices 0 and 1 stay NaN.
        for (int i = 0; i < closes.Count; i++)
        {
            sum += closes[i];
            if (i >= period)
                sum -= closes[i - period];
            if (i >= period - 1)
                result[i] = sum / period;
        }

        return result;
    }

    /// <summary>计算 MA5, MA10, MA20。</summary>
    public static (double[] Ma5, double[] Ma10, double[] Ma20) MovingAverages(IReadOnlyList<double> closes)
    {
        return (SimpleMovingAverage(closes, 5),
                SimpleMovingAverage(closes, 10),
                SimpleMovingAverage(closes, 20));
    }

    /// <summary>
    /// 计算 RSI（相对强弱指标）。
    /// 使用标准 Wilder 平滑法。
    /// </summary>
    public static double[] RSI(IReadOnlyList<double> closes, int period = 14)
    {
        var result = Enumerable.Repeat(double.NaN, closes.Count).ToArray();
        // At least period+1 closes are needed to form period price differences.
        if (closes.Count <= period) return result;

        var gains = new double[closes.Count];
        var losses = new double[closes.Count];

        // Index 0 has no previous close, so its gain and loss stay zero and are skipped by the
        // seed below.
        for (int i = 1; i < closes.Count; i++)
        {
            double diff = closes[i] - closes[i - 1];
            gains[i] = diff > 0 ? diff : 0;
            losses[i] = diff < 0 ? -diff : 0;
        }

        // 初始平均值：前 period 天的简单平均
        double avgGain = gains.Skip(1).Take(period).Average();
        // This seed covers differences 1 through period and is never written to result, so indices
        // up to period stay NaN and output starts at period+1.
        double avgLoss = losses.Skip(1).Take(period).Average();

        for (int i = period + 1; i < closes.Count; i++)
        {
            avgGain = (avgGain * (period - 1) + gains[i]) / period;
            avgLoss = (avgLoss * (period - 1) + losses[i]) / period;

            // A zero average loss would divide by zero, so it is reported as 100. Otherwise,
            // avgGain 2 and avgLoss 1 give RS 2 and RSI 100-100/3 ≈ 66.7.
            if (avgLoss == 0)
                result[i] = 100;
            else
                result[i] = 100 - 100 / (1 + avgGain / avgLoss);
        }

        return result;
    }

    /// <summary>
    /// 计算 MACD（指数平滑异同移动平均线）。
    /// 返回 (MACD线, Signal线, Histogram柱)，每条数组与原始序列等长。
    /// 数据不足时，前 (slow - 1) 天为 NaN。
    /// </summary>
    public static (double[] Macd, double[] Signal, double[] Histogram) MACD(
        IReadOnlyList<double> closes, int fast = 12, int slow = 26, int signal = 9)
    {
        int n = closes.Count;
        var macd = Enumerable.Repeat(double.NaN, n).ToArray();
        var sig = Enumerable.Repeat(double.NaN, n).ToArray();
        var hist = Enumerable.Repeat(double.NaN, n).ToArray();

        if (n < slow) return (macd, sig, hist);

        var emaFast = EMA(closes, fast);
        var emaSlow = EMA(closes, slow);

        // MACD = DIF = EMA(fast) - EMA(slow)
        for (int i = 0; i < n; i++)
            macd[i] = emaFast[i] - emaSlow[i];

        // Signal = DEA = EMA(DIF, signal) — 只基于有效 MACD 值计算 EMA
        double signalEma = 0;
        // NaN propagates through the subtraction, so MACD is NaN until the slow EMA warms up.
        // validCount counts only real MACD values, so the signal EMA is seeded from the first of
        // them. With defaults, MACD starts at index 25 and the signal at index 33.
        int validCount = 0;
        for (int i = 0; i < n; i++)
        {
            if (double.IsNaN(macd[i])) continue;
            validCount++;
            // The two weights sum to 1. With signal 9 they are 0.8 and 0.2.
            signalEma = validCount == 1
                ? macd[i]
                : signalEma * (signal - 1) / (signal + 1) + macd[i] * 2 / (signal + 1);
            // 信号线需要 signal 个有效值后才有意义，此前均为 NaN
            if (validCount >= signal)
                sig[i] = signalEma;
        }

        // Histogram = (MACD - Signal) × 2
        for (int i = 0; i < n; i++)
            hist[i] = (!double.IsNaN(macd[i]) && !double.IsNaN(sig[i]))
                ? (macd[i] - sig[i]) * 2
                : double.NaN;

        return (macd, sig, hist);
    }

    /// <summary>
    /// Exponential average with k = 2/(period+1), seeded with the first value. Entries before index
    /// period-1 are reported as NaN, but the average still accumulates through them.
    /// </summary>
    private static double[] EMA(IReadOnlyList<double> values, int period)
    {
        var result = new double[values.Count];
        double k = 2.0 / (period + 1);
        double ema = 0;
        int count = 0;
        for (int i = 0; i < values.Count; i++)
        {
            count++;
            ema = count == 1 ? values[i] : values[i] * k + ema * (1 - k);
            result[i] = count < period ? double.NaN : ema;
        }
        return result;
    }

    /// <summary>
    /// 检测最近的信号组合：均线排列 + RSI 状态 + MACD 状态。
    /// </summary>
    public static List<string> DetectSignals(IReadOnlyList<double> closes)
    {
        var signals = new List<string>();

        // Twenty closes are the minimum for MA20 and keep the [^2] and last-1 reads in range. RSI
        // needs 15 closes and MACD 26, so on shorter data their NaN checks add nothing.
        if (closes.Count < 20) return signals;

        var (ma5, ma10, ma20) = MovingAverages(closes);
        var rsi = RSI(closes);
        var (macdLine, signalLine, histogram) = MACD(closes);

        double lastMa5 = ma5[^1], lastMa10 = ma10[^1], lastMa20 = ma20[^1];
        double prevMa5 = ma5[^2], prevMa10 = ma10[^2];

        // MA 排列
        if (!double.IsNaN(lastMa5) && !double.IsNaN(lastMa10) && !double.IsNaN(lastMa20))
        {
            // Only strict MA5 > MA10 > MA20 or its reverse earns a label. Ties or mixed order add
            // none.
            if (lastMa5 > lastMa10 && lastMa10 > lastMa20)
                signals.Add("均线多头排列");
            else if (lastMa5 < lastMa10 && lastMa10 < lastMa20)
                signals.Add("均线空头排列");

            // 金叉/死叉
            if (!double.IsNaN(prevMa5) && !double.IsNaN(prevMa10)
                && prevMa5 <= prevMa10 && lastMa5 > lastMa10)
                signals.Add("MA5上穿MA10金叉");
            else if (!double.IsNaN(prevMa5) && !double.IsNaN(prevMa10)
                && prevMa5 >= prevMa10 && lastMa5 < lastMa10)
                signals.Add("MA5下穿MA10死叉");
        }

        // RSI 状态
        var lastRsi = rsi[^1];
        if (!double.IsNaN(lastRsi))
        {
            if (lastRsi >= 70)
                signals.Add($"RSI超买({lastRsi:F1})");
            else if (lastRsi <= 30)
                signals.Add($"RSI超卖({lastRsi:F1})");
        }

        // MACD 金叉/死叉
        int last = macdLine.Length - 1;
        double lastMacd = macdLine[last], lastSig = signalLine[last];
        double prevMacd = macdLine[last - 1], prevSig = signalLine[last - 1];
        if (!double.IsNaN(lastMacd) && !double.IsNaN(lastSig) && !double.IsNaN(prevMacd) && !double.IsNaN(prevSig))
        {
            // A cross needs the MACD line on or beyond the signal line at the previous point and
            // strictly across it at the last.
            if (prevMacd <= prevSig && lastMacd > lastSig)
                signals.Add("MACD金叉");
            else if (prevMacd >= prevSig && lastMacd < lastSig)
                signals.Add("MACD死叉");
        }

        return signals;
    }

    /// <summary>
    /// 判断估值信号（基本面：PE/PB）。
    /// </summary>
    public static string JudgeValuation(decimal? pe, decimal? pb)
    {
        // Example: pe 12 and pb 0.8 give "PE低估·PB破净". A non-positive PE counts as a loss, not as
        // cheap.
        if (pe == null && pb == null) return "数据不足";
        var reasons = new List<string>();
        if (pe != null)
        {
            if (pe <= 0) reasons.Add("PE亏损");
            else if (pe < 15) reasons.Add("PE低估");
            else if (pe <= 30) reasons.Add("PE合理");
            else reasons.Add("PE高估");
        }
        if (pb != null)
        {
            if (pb <= 0) reasons.Add("PB异常");
            else if (pb <= 1) reasons.Add("PB破净");
            else if (pb <= 4) reasons.Add("PB合理");
            else reasons.Add("PB高估");
        }
        return reasons.Count > 0 ? string.Join("·", reasons) : "数据不足";
    }
}

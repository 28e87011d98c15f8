/*
 * Holds the data shapes for pair and spread analysis. These cover saved pair configurations and
 * their store, ADF, cointegration and Hurst test results, correlation cells and heatmap rows,
 * seasonal decomposition series, and mid-term direction signals with their dimensions and reversal
 * alerts. Values are filled in elsewhere. Computed members turn them into verdicts, labels and hex
 * colors through threshold comparisons and switches.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Futures.Core.Models;

public class SpreadPairConfig
{
    /// <summary>
    /// Each new instance gets a fresh GUID string, which a deserializer that sets Id will
    /// overwrite.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ProductId { get; set; } = "";
    public string PairProductId { get; set; } = "";
    public string TsCodeA { get; set; } = "";
    public string TsCodeB { get; set; } = "";
    public string DisplayA { get; set; } = "";
    public string DisplayB { get; set; } = "";
    public string Remark { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Left out of JSON so only the source fields are stored; the text is rebuilt on each read.
    /// </summary>
    [JsonIgnore]
    public string DisplayText => $"{DisplayA}({ProductId}) ↔ {DisplayB}({PairProductId})";
}

/// <summary>
/// Root object for the saved pair list; LastUpdated starts at creation time and nothing in this
/// class changes it.
/// </summary>
public class SpreadPairConfigStore
{
    public List<SpreadPairConfig> Pairs { get; set; } = new();
    public DateTime LastUpdated { get; set; } = DateTime.Now;
}

/// <summary>
/// Critical values are looked up under the keys "5%" and "1%". A missing key reads as 0, so a
/// passing verdict then needs a negative statistic.
/// </summary>
public class AdfTestResult
{
    public double TestStatistic { get; set; }
    public double PValue { get; set; }
    public Dictionary<string, double> CriticalValues { get; set; } = new();

    /// <summary>
    /// 平稳标准: 统计量低于 5% 临界值（取自临界值字典）。
    /// </summary>
    public bool IsStationary => TestStatistic < CriticalValues.GetValueOrDefault("5%", 0);

    /// <summary>
    /// 高度平稳标准: 统计量低于 1% 临界值，满足 ADF 平稳性检验最严格要求。
    /// </summary>
    public bool IsStronglyStationary => TestStatistic < CriticalValues.GetValueOrDefault("1%", 0);

    /// <summary>
    /// Arms are tested in order, so a statistic below the 1% value reports the stronger verdict
    /// even though IsStationary also holds.
    /// </summary>
    public string Summary => this switch
    {
        { IsStronglyStationary: true } => $"ADF={TestStatistic:F4} (p={PValue:F4}) — 高度平稳 (99%置信)",
        { IsStationary: true } => $"ADF={TestStatistic:F4} (p={PValue:F4}) — 平稳 (95%置信)",
        _ => $"ADF={TestStatistic:F4} (p={PValue:F4}) — 非平稳 (需差分)",
    };
}

public class CointegrationTestResult
{
    public string ProductIdA { get; set; } = "";
    public string ProductIdB { get; set; } = "";
    public double TestStatistic { get; set; }
    public double PValue { get; set; }
    public Dictionary<string, double> CriticalValues { get; set; } = new();
    public double HedgeRatio { get; set; }
    public double Intercept { get; set; }
    public double Correlation { get; set; }
    /// <summary>
    /// Same rule as AdfTestResult: the statistic must fall below the "5%" critical value, or below
    /// 0 when that key is absent.
    /// </summary>
    public bool IsCointegrated => TestStatistic < CriticalValues.GetValueOrDefault("5%", 0);
    public double? CurrentZScore { get; set; }
    public double SpreadStd { get; set; }

    public string Summary => this switch
    {
        { IsCointegrated: false } => $"协整检验未通过 (ADF={TestStatistic:F4}) — 不适合配对交易",
        _ => $"协整检验通过 (ADF={TestStatistic:F4}) — 适合配对交易",
    };
}

public class HurstExponentResult
{
    public double H { get; set; }

    /// <summary>
    /// Upper bounds are exclusive and checked in order. For example, H 0.42 is weak mean reversion,
    /// 0.55 is weak trend, and 0.6 or more is strong trend.
    /// </summary>
    public string Interpretation => H switch
    {
        < 0.4 => "强均值回复 (强烈反转策略)",
        < 0.45 => "弱均值回复",
        < 0.55 => "随机游走 (无趋势)",
        < 0.6 => "弱趋势性",
        _ => "强趋势性 (趋势跟踪策略)",
    };

    /// <summary>
    /// A coarser three-way split that shares the 0.45 and 0.55 cut points, so H 0.42 is
    /// MeanReverting and 0.57 is Trending.
    /// </summary>
    public string Type => H switch
    {
        < 0.45 => "MeanReverting",
        < 0.55 => "RandomWalk",
        _ => "Trending",
    };

    public string Summary => $"Hurst={H:F4} — {Interpretation}";
}

public class CorrelationCell
{
    public string ProductIdA { get; set; } = "";
    public string ProductIdB { get; set; } = "";
    public double Correlation { get; set; }
    public string DisplayValue => $"{Correlation:F2}";
    /// <summary>
    /// The bounds are strict: exactly 0.8 takes the second shade, exactly 0 takes orange, and -0.3
    /// or lower takes deep red.
    /// </summary>
    public string ColorHex => Correlation switch
    {
        > 0.8 => "#1B5E20",
        > 0.5 => "#2E7D32",
        > 0.3 => "#4CAF50",
        > 0.0 => "#F9A825",
        > -0.3 => "#E65100",
        _ => "#B71C1C",
    };
}

/// <summary>
/// A preformatted cell whose text and color are set by the caller instead of being derived like
/// CorrelationCell; the color defaults to dark gray.
/// </summary>
public class CorrelationHeatmapCell
{
    public string ProductId { get; set; } = "";
    public string DisplayValue { get; set; } = "";
    public string ColorHex { get; set; } = "#333333";
    public string Tooltip { get; set; } = "";
}

public class CorrelationHeatmapRow
{
    public string ProductLabel { get; set; } = "";
    public List<CorrelationHeatmapCell> Cells { get; set; } = new();
}

/// <summary>
/// The cointegration flags are stored values here, not derived from critical values as in
/// CointegrationTestResult.
/// </summary>
public class CointegrationPairResult
{
    public string ProductIdA { get; set; } = "";
    public string ProductIdB { get; set; } = "";
    public string ProductNameA { get; set; } = "";
    public string ProductNameB { get; set; } = "";
    public double TestStatistic { get; set; }
    public double PValue { get; set; }
    public double HedgeRatio { get; set; }
    public double Correlation { get; set; }
    public double? CurrentZScore { get; set; }
    public double SpreadStd { get; set; }
    public bool IsCointegrated { get; set; }
    public bool IsStronglyCointegrated { get; set; }
    /// <summary>
    /// A missing z-score shows "--"; otherwise the value is shown to two decimals.
    /// </summary>
    public string ZScoreText => CurrentZScore.HasValue ? $"{CurrentZScore:F2}" : "--";
    /// <summary>
    /// The strong flag is checked first, so a strongly cointegrated pair shows the 99% badge
    /// whatever IsCointegrated holds.
    /// </summary>
    public string BadgeText => IsStronglyCointegrated ? "✅ 强协整 (99%)"
        : IsCointegrated ? "✅ 协整 (95%)" : "❌ 未通过";
    public string BadgeColor => IsStronglyCointegrated ? "#2E7D32" : IsCointegrated ? "#4CAF50" : "#9E9E9E";
}

public class SeasonalDecompositionResult
{
    public List<string> Dates { get; set; } = new();
    public List<double> Original { get; set; } = new();
    public List<double> Trend { get; set; } = new();
    public List<double> Seasonal { get; set; } = new();
    public List<double> Residual { get; set; } = new();
    public int DominantPeriod { get; set; }
    public double TrendStrength { get; set; }
    public double SeasonalityStrength { get; set; }
}

/// <summary>
/// IT-15 中线信号 — 从现有评分系统提取中线方向过滤器
/// 综合趋势技术 + 基差 + 席位长跟踪，生成中线方向标记
/// 用于在日内波动中提供方向上下文
/// </summary>
public class SeatTrendSignal
{
    public int Signal { get; set; } // 1=bullish, -1=bearish, 0=neutral (long-term seat trend)
    public bool HasData { get; set; }
    public int BullishCount { get; set; }
    public int BearishCount { get; set; }
    public long NetChange { get; set; }
    public int MaxConsecutive { get; set; }
    public string Note { get; set; } = "";
}

public class BasisHistoryPoint
{
    public DateTime Date { get; set; }
    public decimal BasisPct { get; set; } // 基差百分比
}

/// <summary>
/// Aggregated mid-term view; DirectionText depends only on the sign of Signal.
/// </summary>
public class MidTermSignal
{
    public int Signal { get; set; } // 1 = 偏多, -1 = 偏空, 0 = 中性
    public decimal Score { get; set; } // 归一化中线评分 (-10 ~ +10)
    public int BullishCount { get; set; }
    public int BearishCount { get; set; }
    public int ActiveDimensions { get; set; }
    public string Confidence { get; set; } = "中"; // "高" / "中" / "低"
    public string Horizon { get; set; } = "1-4周"; // 建议持有周期
    public string Note { get; set; } = "";
    public List<MidTermDimension> Dimensions { get; set; } = new();

    public string DirectionText => Signal switch
    {
        > 0 => "中线偏多",
        < 0 => "中线偏空",
        _ => "中线中性"
    };
}

public class MidTermDimension
{
    public string Name { get; set; } = "";
    public int Signal { get; set; } // 1 = 偏多, -1 = 偏空, 0 = 中性
    public string Detail { get; set; } = "";
    public bool HasData { get; set; }

    public string SignalText => Signal switch
    {
        > 0 => "偏多",
        < 0 => "偏空",
        _ => "中性"
    };

    /// <summary>
    /// Bullish is red and bearish is green, the same convention as DirectionColor on signal
    /// records.
    /// </summary>
    public string SignalColor => Signal switch
    {
        > 0 => "#F44336",
        < 0 => "#4CAF50",
        _ => "#9E9E9E"
    };
}

/// <summary>
/// 中线反转预警信息
/// </summary>
public class MidTermReversalInfo
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int FromSignal { get; set; }
    public int ToSignal { get; set; }
    public decimal Score { get; set; }
    public string Note { get; set; } = "";

    public string AlertText
    {
        get
        {
            var fromText = DirectionName(FromSignal);
            var toText = DirectionName(ToSignal);
            // The score is appended only when positive, with one decimal, so 6.5 reads "6.5/10"; a
            // zero or negative score leaves out the bracketed part.
            var scoreText = Score > 0 ? $"（新方向评分 {Score:0.0}/10）" : "";
            return $"{ProductName}({ProductId}) 中线方向反转: {fromText} → {toText}{scoreText} | {Note}";
        }
    }

    /// <summary>
    /// Works on the sign alone, so values beyond ±1 still map to 偏多 or 偏空.
    /// </summary>
    private static string DirectionName(int signal) => signal switch
    {
        > 0 => "偏多",
        < 0 => "偏空",
        _ => "中性"
    };
}

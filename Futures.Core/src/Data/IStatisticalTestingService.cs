using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 统计检验服务 — 用于配对交易候选对筛选
/// </summary>
public interface IStatisticalTestingService
{
    /// <summary>对给定标的序列做 ADF（Augmented Dickey-Fuller）单位根检验</summary>
    Task<AdfTestResult?> RunAdfTestAsync(List<FuturesDailyQuote> quotes);

    /// <summary>
    /// 获取指定品种的横截面 OI 切片作为主力代理（TS0 横截面主力：T0 已跌破 day_30_min_oi）
    /// </summary>
    Task<List<FuturesDailyQuote>> GetMainContractSeriesAsync(string productId, int days);

    /// <summary>对两个标的序列进行独立的协整关系检验（Engle-Granger）</summary>
    Task<CointegrationTestResult?> RunCointegrationTestAsync(List<FuturesDailyQuote> quotesA, string productIdA, List<FuturesDailyQuote> quotesB, string productIdB);

    /// <summary>一站式跨品种配对协整全扫描（仅 EG 检验）</summary>
    Task<List<CointegrationPairResult>> RunCointegrationScanAsync(Dictionary<string, List<FuturesDailyQuote>> productQuotes);

    /// <summary>计算赫斯特指数（Hurst Exponent）</summary>
    Task<HurstExponentResult?> ComputeHurstExponentAsync(List<FuturesDailyQuote> quotes);

    /// <summary>季节性分解（移动平均法）</summary>
    Task<SeasonalDecompositionResult?> DecomposeSeasonalAsync(List<FuturesDailyQuote> quotes, int period = 5);

    /// <summary>计算全品种相关系数矩阵</summary>
    Task<List<CorrelationCell>> ComputeCorrelationMatrixAsync(Dictionary<string, List<FuturesDailyQuote>> productQuotes);

    /// <summary>相关系数热力图（NxN 矩阵）</summary>
    Task<List<CorrelationHeatmapRow>> ComputeCorrelationHeatmapAsync(Dictionary<string, List<FuturesDailyQuote>> productQuotes);

    /// <summary>计算统计摘要指标</summary>
    Task<ProductStatisticalSummary?> ComputeSummaryStatsAsync(List<FuturesDailyQuote> quotes);

    /// <summary>自关联拉取多品种对齐日线数据</summary>
    Task<Dictionary<string, List<FuturesDailyQuote>>?> FetchAlignedQuotesAsync(List<string> productIds, DateTime start, DateTime end);
}

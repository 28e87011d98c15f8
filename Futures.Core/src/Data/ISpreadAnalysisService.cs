using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 跨品种价差分析服务。
/// 名称从 OilSpreadAnalysisService 改为 Spread，同时将 BZ09/WTI-BRENT 的静态配置
/// 提取到 SeedDataLoader 的 spread_pair_config 种子中。
/// </summary>
public interface ISpreadAnalysisService
{
    /// <summary>
    /// Null when no spread signal is returned for the product.
    /// </summary>
    Task<SpreadSignal?> GetSignalAsync(string productId);

    /// <summary>构建 SPREAD 口径分析文本，供行情总览面板直接展示。</summary>
    Task<string?> GetAnalysisNoteAsync(string productId);

    /// <summary>估值复核页专用：返回当前可支持 SPREAD 口径解释的品种 ID 集合。</summary>
    List<string> GetSupportedProductIds();
}

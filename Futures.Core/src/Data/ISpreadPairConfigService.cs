using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 价差配对配置服务
///
/// 管理 SPREAD 口径的静态业务规则：
///   - 哪个品种（BZ09）用 Bloomberg 报价经换算与 WTI 对比
///   - WTI-Brent 价差是常态型还是临界型
///   - 结合增强参考维度（库存变化 / 加工利润 / RSI）一起生成清晰的交易结论
///
/// 这部分配置以前硬编码在 OilSpreadAnalysisService 里，现在提升为数据库可控。
/// 用户可在价差配对设置页面随时调阈值、调 Bloomberg 定错或关闭某对。
/// </summary>
public interface ISpreadPairConfigService
{
    /// <summary>获取全部配对（含已关闭的）</summary>
    Task<List<SpreadPairConfig>> GetAllAsync();

    /// <summary>只查询正在生效的配对</summary>
    Task<List<SpreadPairConfig>> GetActiveAsync();

    /// <summary>按 productId 查询（SPREAD 牵头方是该品种的尽早发现）</summary>
    Task<List<SpreadPairConfig>> GetByProductAsync(string productId);

    /// <summary>根据主键 ID 查询配对</summary>
    Task<SpreadPairConfig?> GetByIdAsync(string id);

    /// <summary>
    /// Writes take the config object; delete and activation take the string id.
    /// </summary>
    Task AddAsync(SpreadPairConfig config);
    Task UpdateAsync(SpreadPairConfig config);
    Task DeleteAsync(string id);
    /// <summary>
    /// Sets the flag explicitly, unlike a toggle, so repeated calls are idempotent.
    /// </summary>
    Task SetActiveAsync(string id, bool isActive);

    /// <summary>估值复核页使用：返回当前可支持 SPREAD 解释的品种 ID 集合。</summary>
    List<string> GetSupportedProductIds();

    /// <summary>批量获取生效的配对，以 productId 为键，跳过 IsActive=0 的。</summary>
    Task<Dictionary<string, SpreadPairConfig>> GetActivePairMapAsync();

    /// <summary>首次启动时初始化默认配对（WTI-Brent、NG-ICE LNG 等）</summary>
    Task InitializeDefaultsAsync();
}

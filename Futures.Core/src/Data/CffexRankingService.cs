using Microsoft.Extensions.Logging;
namespace Futures.Core.Data;

/// <summary>
/// 已迁移到 <see cref="CffexRankingCollector"/>。
/// 这个类保留空壳只为了兼容旧引用，不应该仍被任何代码调用。
/// 新代码请直接用 <c>new CffexRankingCollector(...)</c>。
/// </summary>
[Obsolete("Use CffexRankingCollector (in Collectors/) instead")]
public class CffexRankingService
{
}

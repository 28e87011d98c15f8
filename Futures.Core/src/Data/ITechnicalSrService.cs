using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// 技术性支撑/压力位计算服务
    /// </summary>
    public interface ITechnicalSrService
    {
        /// <summary>
        /// 计算支撑/压力位
        /// </summary>
        /// <param name="productId">品种ID（如 "Au"、"rb"）</param>
        /// <param name="underlyingPrice">标的价格（如黄金现价）</param>
        /// <param name="lookbackDays">回溯天数（默认60）</param>
        Task<SupportResistanceResult> GetSupportResistanceAsync(string productId, decimal underlyingPrice, int lookbackDays = 60);
    }
}

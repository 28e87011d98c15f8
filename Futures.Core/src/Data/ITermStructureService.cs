using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// 期限结构（Term Structure）计算服务
    /// 判断期货市场是正向溢价(Contango)还是反向溢价(Backwardation)
    /// </summary>
    public interface ITermStructureService
    {
        /// <param name="productId">品种ID（大写，如 AU）</param>
        Task<TermStructureData> AnalyzeAsync(string productId);
    }
}

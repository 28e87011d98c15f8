using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>期权 Greeks 自计算服务接口。</summary>
public interface IOptionGreekSelfComputeService
{
    /// <summary>
    /// 单合约 IV + Delta + Gamma + Theta + Vega 自计算。
    /// IV 由期权市价（<paramref name="premium"/>）经 BSM 反解；其余基于反解出的 IV 重新计算。
    /// </summary>
    /// <param name="symbol">合约代码</param>
    /// <param name="strike">行权价</param>
    /// <param name="optionType">C / P</param>
    /// <param name="expiry">到期日</param>
    /// <param name="premium">期权市价</param>
    /// <param name="underlyingPrice">标的市价</param>
    /// <param name="multiplier">交易乘数</param>
    /// <returns>(iv, delta, gamma, theta, vega) 计算结果；失败时返回全 null</returns>
    (decimal? Iv, decimal? Delta, decimal? Gamma, decimal? Theta, decimal? Vega) Compute(
        string symbol, decimal strike, char optionType, DateTime expiry,
        decimal premium, decimal underlyingPrice, decimal multiplier = 1m);

    /// <summary>
    /// 批量计算 IV + Greeks 并写入实时行情表。
    /// 当外部免费源不提供 IV/Greek 时，由本服务自动填充，使后续标记价等策略逻辑
    /// 无需关心数据来源即可获得完整数据。
    /// </summary>
    /// <param name="quotes">待计算报价（需包含 Symbol、Strike、LastPrice、ExpireDate）</param>
    /// <param name="riskFreeRate">无风险利率（年化小数）</param>
    /// <returns>成功写入的合约数量</returns>
    Task<int> ComputeAndWriteAsync(IReadOnlyList<OptionQuoteForCompute> quotes, decimal riskFreeRate = 0.02m);
}

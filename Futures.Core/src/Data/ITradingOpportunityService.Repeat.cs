/*
 * Declares an opportunity scan that returns its results, plus two events carrying read-only lists
 * of hot opportunities and mid-term reversals.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// 交易机会雷达服务。
    /// 聚合技术SR + IV分位 + 中期反转信号 + 交易机会扫描。
    /// 分级展示（热门/中期/一般），中期反转触发主动提醒。
    /// </summary>
    public interface ITradingOpportunityService
    {
        Task<List<TradingOpportunity>> ScanAsync();
        event EventHandler<IReadOnlyList<Models.TradingOpportunity>>? HotOpportunitiesDetected;
        event EventHandler<IReadOnlyList<Models.MidTermReversalInfo>>? MidTermReversalsDetected;
    }
}

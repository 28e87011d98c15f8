using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// 周期复盘报告服务。
    ///
    /// 这是用户在本地(Windows 桌面端)主动触发周期性人工复盘的入口。
    /// </summary>
    public interface ITradeReviewReportService
    {
        /// <summary>报告生成完成后触发。</summary>
        event Action<TradeReviewReport>? OnReportGenerated;

        /// <summary>
        /// 当前是否处于报告触发窗口且距上一份报告已满 7 天。
        /// 纯计算，无副作用、不触发 DB。
        /// </summary>
        bool IsWeeklyDue(DateTime? lastGeneratedAt);

        /// <summary>
        /// 读取最近一份 <see cref="TradeReviewReport"/> 的生成时间(<c>CreatedAt</c>)。
        /// 用于 App 启动/导航时的周报补推判断；查询异常时返回 null。
        /// </summary>
        Task<DateTime?> GetLastGeneratedAtAsync();

        /// <summary>
        /// 自动触发入口：若周报到期，
        /// 则生成并持久化一份周报，否则返回 null。
        /// 供定时器与 App 启动补推共用。
        /// </summary>
        Task<TradeReviewReport?> GenerateWeeklyIfDueAsync();

        /// <summary>
        /// 计算复盘报告。
        /// </summary>
        /// <param name="periodStart">周期开始；为 null 时由实现决定默认值。</param>
        /// <param name="periodEnd">周期结束；为 null 时由实现决定默认值。</param>
        Task<TradeReviewReport> GenerateAsync(DateTime? periodStart = null, DateTime? periodEnd = null);

        /// <summary>历史复盘(最近 N 份)。</summary>
        Task<List<TradeReviewReport>> GetRecentReportsAsync(int limit = 5);
    }
}

namespace Futures.Core.Data
{
using Futures.Core.Models;

/// <summary>
/// 事件雷达服务接口
/// 聚合多个数据源输出异常信号，用于决定哪个品种需要立刻看图
    /// </summary>
    public interface IEventRadarService
    {
        /// <summary>
        /// 获取事件雷达数据
        /// </summary>
        /// <param name="productFilter">品种ID（null 表示全部品种）</param>
        /// <param name="daysAhead">展望天数（默认7天）</param>
        Task<List<EventRadarItem>> GetRadarAsync(string? productFilter, int daysAhead = 7);
    }
}

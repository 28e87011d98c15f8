using System;
using System.Threading.Tasks;

namespace Futures.Core.Data
{
/// <summary>
/// 备忘录服务接口
    /// </summary>
    public interface ICalendarMemoService
    {
        /// <summary>
        /// 获取指定日期的备忘录
        /// </summary>
        Task<Futures.Core.Models.CalendarMemo> GetByDateAsync(DateTime date);

        /// <summary>
        /// 获取指定月份的备忘录
        /// </summary>
        Task<System.Collections.Generic.List<Futures.Core.Models.CalendarMemo>> GetByMonthAsync(int year, int month);

        /// <summary>
        /// 保存备忘录（UPSERT）
        /// </summary>
        Task SaveAsync(Futures.Core.Models.CalendarMemo memo);

        /// <summary>
        /// 删除备忘录
        /// </summary>
        Task DeleteAsync(int id);
    }
}

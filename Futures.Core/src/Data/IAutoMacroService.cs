using System;
using System.Threading.Tasks;

namespace Futures.Core.Data
{
/// <summary>
/// 自动获取宏观数据服务
    /// 拉取宏观数据并保存到数据库
    /// </summary>
    public interface IAutoMacroService
    {
        /// <summary>
        /// 自动拉取指定日期的宏观数据并保存
        /// </summary>
        /// <param name="targetDate">目标日期（null=今天）</param>
        /// <returns>成功保存的记录数</returns>
        Task<int> FetchAndSaveAsync(DateTime? targetDate = null);

        /// <summary>
        /// 循环日期范围拉取并保存
        /// </summary>
        /// <param name="daysAhead">往后展望天数（默认7）</param>
        /// <returns>总保存记录数</returns>
        Task<int> FetchAndSaveRangeAsync(int daysAhead = 7);
    }
}

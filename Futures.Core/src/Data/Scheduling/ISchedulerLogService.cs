/*
 * Declares a scheduler log: entries are written one at a time and read back by calendar date.
 */
namespace Futures.Core.Data.Scheduling
{
    /// <summary>
    /// 调度日志服务接口：职责是写入 / 查询结构化调度日志
    /// </summary>
    public interface ISchedulerLogService
    {
        void Log(SchedulerLogEntry entry);
        List<SchedulerLogEntry> GetLogs(DateOnly date);
        List<DateOnly> GetAvailableDates();
        string GetLogDirectory();
    }
}

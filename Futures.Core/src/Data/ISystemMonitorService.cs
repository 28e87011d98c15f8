/*
 * Declares monitoring of external script processes, their log files and the database.
 * GetScriptStatusAsync yields the list that GetHeartbeatStatusAsync takes and returns updated, so
 * the two calls follow that order. Start, stop and restart each act on one ScriptInfo.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>
    /// Only StartProcessAsync returns a message with its outcome, while stop and restart report
    /// just a bool.
    /// </summary>
    public interface ISystemMonitorService
    {
        /// <summary>获取所有脚本状态（扫描 PID 文件 + 进程检查）</summary>
        Task<List<ScriptInfo>> GetScriptStatusAsync();

        /// <summary>获取所有脚本的心跳状态，检测假活进程（PID 文件存在但心跳停止）</summary>
        /// <param name="scripts">当前脚本状态列表（由 GetScriptStatusAsync 返回）</param>
        /// <returns>更新了心跳状态的脚本列表</returns>
        Task<List<ScriptInfo>> GetHeartbeatStatusAsync(List<ScriptInfo> scripts);

        /// <summary>启动脚本进程</summary>
        Task<(bool success, string message)> StartProcessAsync(ScriptInfo script);

        /// <summary>停止脚本进程（带确认）</summary>
        Task<bool> StopProcessAsync(ScriptInfo script);

        /// <summary>重启脚本进程</summary>
        Task<bool> RestartProcessAsync(ScriptInfo script);

        /// <summary>获取日志文件列表</summary>
        Task<List<LogEntry>> GetLogFilesAsync();

        /// <summary>读取日志尾部</summary>
        Task<string[]> TailLogAsync(string filePath, int lines = 50);

        /// <summary>获取数据库状态</summary>
        Task<DbTableStatus> GetDatabaseStatusAsync();

        /// <summary>获取 quotes 表最新数据时间</summary>
        Task<DateTime?> GetQuotesFreshnessAsync();
    }
}

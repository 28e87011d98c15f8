namespace Futures.Core.Models;

/// <summary>
/// 日志文件条目（系统监控日志列表）
/// </summary>
public class LogEntry
{
    public string FullPath { get; set; } = "";
}

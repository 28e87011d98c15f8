/*
 * Builds one shared logger factory when the class first initializes. It writes Information and
 * above to single-line console output with millisecond timestamps and to a daily file provider
 * rooted at LogDirectory; every CreateLogger call uses that factory.
 */
using Microsoft.Extensions.Logging;

namespace Futures.Core.Logging;

/// <summary>
/// 全局日志入口：一个静态 ILoggerFactory，同时输出到控制台与程序目录下 logs/ 的按日文件。
/// 各类以 <c>static readonly ILogger _logger = LogManager.CreateLogger("分类")</c> 取得日志器。
/// </summary>
public static class LogManager
{
    /// <summary>日志目录：程序所在目录下的 logs/</summary>
    public static string LogDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "logs");

    private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder =>
    {
        builder.SetMinimumLevel(LogLevel.Information);
        builder.AddSimpleConsole(o =>
        {
            o.SingleLine = true;
            o.TimestampFormat = "HH:mm:ss.fff ";
        });
        // LogDirectory is already set when this runs because static initializers run in the order
        // they are declared.
        builder.AddProvider(new DailyFileLoggerProvider(LogDirectory));
    });

    /// <summary>按分类名创建日志器</summary>
    public static ILogger CreateLogger(string category) => Factory.CreateLogger(category);
}

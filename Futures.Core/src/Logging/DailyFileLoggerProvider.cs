/*
 * Provides file loggers that format each entry and hand the text to one shared writer on the
 * provider. The writer takes a lock, creates the directory if needed and appends to the file named
 * after the current date. Each write opens and closes the file, so no handle is held between
 * entries.
 */
using Microsoft.Extensions.Logging;

namespace Futures.Core.Logging;

/// <summary>
/// 按日滚动的文件日志：每条一行追加到 {目录}/yyyy-MM-dd.log，异常堆栈紧随其后。
/// 写文件失败时静默丢弃，日志永远不影响业务流程。
/// </summary>
internal sealed class DailyFileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;
    /// <summary>
    /// This lock is shared by every logger the provider creates, so lines from different threads do
    /// not interleave. It does not coordinate with other providers or processes.
    /// </summary>
    private readonly object _writeLock = new();

    public DailyFileLoggerProvider(string directory) => _directory = directory;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// There is nothing to release, because no file stays open between writes.
    /// </summary>
    public void Dispose() { }

    private void Write(string text)
    {
        lock (_writeLock)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // The file name date is read here, separately from the timestamp written in the
                // line. A line formatted just before midnight can therefore land in the next day's
                // file.
                File.AppendAllText(Path.Combine(_directory, $"{DateTime.Now:yyyy-MM-dd}.log"), text);
            }
            catch
            {
                // 日志目录不可写时放弃本条
            }
        }
    }

    private sealed class FileLogger(DailyFileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None is accepted, so minimum-level filtering has to happen outside
        /// this logger.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{LevelText(logLevel)}] {category}: {formatter(state, exception)}{Environment.NewLine}";
            // The exception's ToString output, including its type, message and stack trace,
            // follows the message line.
            if (exception != null)
                line += exception + Environment.NewLine;
            provider.Write(line);
        }

        /// <summary>
        /// Any level not listed falls back to its enum name in upper case.
        /// </summary>
        private static string LevelText(LogLevel level) => level switch
        {
            LogLevel.Trace => "TRACE",
            LogLevel.Debug => "DEBUG",
            LogLevel.Information => "INFO",
            LogLevel.Warning => "WARNING",
            LogLevel.Error => "ERROR",
            LogLevel.Critical => "CRITICAL",
            _ => level.ToString().ToUpperInvariant()
        };
    }
}

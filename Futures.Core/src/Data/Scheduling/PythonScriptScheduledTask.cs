/*
 * Wraps a Python script run as a scheduled task. ExecuteAsync passes the script name, arguments
 * and timeout to the runner, then turns the text output into a saved-row count. A null result or
 * any exception becomes a zero count with an error string instead of a throw.
 */
using Futures.Core.Data;
using Futures.Core.Models;

namespace Futures.Core.Data.Scheduling;

/// <summary>
/// Python 脚本定时任务代理 - 通过 ScheduledTaskBase 接口包装 Python 脚本执行
/// </summary>
public class PythonScriptScheduledTask : ScheduledTaskBase
{
    private readonly PythonScriptRunner _runner;
    private readonly string _scriptName;
    private readonly string _scriptArguments;
    private readonly int _timeoutSeconds;

    /// <summary>
    /// The base gets no stock service; the timeout defaults to 120 seconds when not given.
    /// </summary>
    public PythonScriptScheduledTask(
        string taskName,
        PythonScriptRunner runner,
        string scriptName,
        string scriptArguments = "",
        int timeoutSeconds = 120)
        : base(taskName, null)
    {
        _runner = runner;
        _scriptName = scriptName;
        _scriptArguments = scriptArguments;
        _timeoutSeconds = timeoutSeconds;
    }

    public override async Task<(int Saved, string? Error)> ExecuteAsync()
    {
        Log($"开始执行 Python 脚本: {_scriptName} {_scriptArguments}");

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = await _runner.ExecuteAsync(_scriptName, _scriptArguments, _timeoutSeconds);
            sw.Stop();

            // The runner returned null, which is reported as a failure with zero rows.
            if (result == null)
            {
                Log($"  ⚠ 脚本 {_scriptName} 返回空结果");
                return (0, "脚本执行无输出或超时");
            }

            // Parse result to determine saved count
            var saved = 0;
            try
            {
                // "saved" takes priority over "count"; for example {"saved":12,"count":40} gives
                // 12. Valid JSON with neither key counts as success with 0 rows. A non-integer
                // value makes GetInt32 throw outside JsonException, and the outer catch turns that
                // into a failure.
                using var doc = System.Text.Json.JsonDocument.Parse(result);
                if (doc.RootElement.TryGetProperty("saved", out var savedElem))
                    saved = savedElem.GetInt32();
                else if (doc.RootElement.TryGetProperty("count", out var countElem))
                    saved = countElem.GetInt32();
            }
            catch (System.Text.Json.JsonException)
            {
                // Non-JSON output (plain text) - count lines
                saved = result.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
            }

            Log($"  ✅ {_scriptName} 完成 (耗时 {sw.Elapsed.TotalSeconds:F1}s, 保存 {saved} 条)");
            return (saved, null);
        }
        catch (Exception ex)
        {
            Log($"  ❌ {_scriptName} 异常: {ex.Message}");
            return (0, ex.Message);
        }
    }
}

/*
 * Runs a named script from py_scripts beside the application and returns its standard output, or
 * null when the script is missing, fails to start, times out or exits non-zero. ExecuteAsync
 * prefers a packaged py_scripts/{name}/{name}.exe, the layout CollectorService installs. Otherwise
 * it runs py_scripts/{scriptName} through the interpreter that FindPython picks by probing
 * candidates with --version.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// Runs Python scripts from py_scripts/ folder.
/// Searches for exe wrapper first (py_scripts/{name}/{name}.exe),
/// then falls back to py_scripts/{name}.py with system Python.
/// </summary>
public class PythonScriptRunner
{
    /// <summary>
    /// Fixed at construction from the application's base directory.
    /// </summary>
    private readonly string _scriptsDir;
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("PythonRunner");

    public PythonScriptRunner()
    {
        _scriptsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "py_scripts");
    }

    public async Task<string?> ExecuteAsync(string scriptName, string arguments, int timeoutSeconds = 60)
    {
        // For "abc.py", the exe check looks at py_scripts/abc/abc.exe and the fallback at
        // py_scripts/abc.py.
        var scriptBaseName = Path.GetFileNameWithoutExtension(scriptName);
        var exePath = Path.Combine(_scriptsDir, scriptBaseName, $"{scriptBaseName}.exe");
        var pyPath = Path.Combine(_scriptsDir, scriptName);

        string fileName;
        string args;

        if (File.Exists(exePath))
        {
            fileName = exePath;
            // The exe receives the arguments unchanged, whereas in the Python branch the script
            // path is quoted and placed first so spaces in it survive.
            args = arguments;
        }
        else if (File.Exists(pyPath))
        {
            // FindPython probes again each time this branch runs, starting a process for every
            // candidate it reaches.
            fileName = FindPython();
            args = $"\"{pyPath}\" {arguments}";
        }
        else
        {
            _logger.LogWarning("Script not found: " + pyPath);
            return null;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            using var process = new Process { StartInfo = psi };
            var sw = Stopwatch.StartNew();

            process.Start();
            // Both pipes are drained in the background before waiting; waiting first could block
            // once the script fills a pipe buffer.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // With timeoutSeconds 60 this waits 60000 ms; on expiry the process is killed and no
            // output is returned.
            var exited = process.WaitForExit(timeoutSeconds * 1000);
            if (!exited)
            {
                process.Kill();
                _logger.LogWarning($"Script {scriptName} timed out after {timeoutSeconds}s");
                return null;
            }
            sw.Stop();

            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // Standard error is only logged, so success depends on the exit code alone.
            if (!string.IsNullOrWhiteSpace(stderr))
                _logger.LogInformation("stderr: " + stderr.Trim());

            _logger.LogInformation($"{scriptName} completed in {sw.Elapsed.TotalSeconds:F1}s, exit={process.ExitCode}, stdout={stdout?.Length ?? 0} chars");

            // A non-zero exit discards standard output even when it has content.
            if (process.ExitCode != 0)
            {
                _logger.LogInformation($"Script {scriptName} exited with code {process.ExitCode}");
                return null;
            }

            return stdout;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing " + scriptName + ": " + ex.Message);
            return null;
        }
    }

    internal static string FindPython()
    {
        var candidates = new[]
        {
            "python",
            "python3",
            "py",
            @"C:\Python39\python.exe",
            @"C:\Python310\python.exe",
            @"C:\Python311\python.exe",
            @"C:\Python312\python.exe",
            @"C:\Users\Administrator\AppData\Local\Programs\Python\Python312\python.exe",
            @"C:\Users\Administrator\AppData\Local\Programs\Python\Python311\python.exe",
        };

        // Bare names are resolved through PATH because UseShellExecute is false, and the first
        // candidate in the listed order that exits with 0 is chosen.
        foreach (var c in candidates)
        {
            try
            {
                using var p = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = c,
                        Arguments = "--version",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    }
                };
                p.Start();
                p.WaitForExit(3000);
                // If the probe is still running after 3 seconds, reading ExitCode throws and the
                // catch moves on to the next candidate, just as it does when a path does not
                // exist.
                if (p.ExitCode == 0)
                {
                    _logger.LogInformation("Found Python: " + c);
                    return c;
                }
            }
            catch { }
        }

        // When no probe succeeds, the bare name is returned anyway, so a missing interpreter
        // surfaces as a start failure inside ExecuteAsync, which then returns null.
        return "python";
    }
}

/*
 * Checks a configured HTTP server for a newer build, downloads the package and verifies its
 * SHA-256, then installs it by extracting the zip and launching a generated batch script that
 * waits for this process to exit. The expected sequence is CheckForUpdateAsync, then
 * DownloadUpdateAsync with the returned DownloadUrl and Sha256, then InstallUpdate with the
 * returned path, after which the application must exit so the script can copy files. All three
 * methods share the per-user update folder under local application data. Failures are logged and
 * returned as a default result, an empty string or a false tuple rather than thrown.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Services
{
    /// <summary>
    /// 企业私有化解决方案的自动更新服务。
    /// 服务器端：在一个可访问的 HTTP/文件服务器上放置：
    ///   - version.json      （版本元数据，见 UpdateInfo）
    ///   - zip 格式的更新包
    /// 客户端：启动时检查 version.json，如 latestVersion 大于当前版本则下载更新包，
    /// 解压后由自更新脚本等待主程序退出、覆盖安装目录（保留 config/pgdata/logs）并重新启动。
    /// </summary>
    public class UpdateService : IUpdateService
    {
        private static readonly ILogger _logger = LogManager.CreateLogger("Update");
        private readonly IConfigService _configService;
        private readonly HttpClient _http;
        private const string VersionFile = "version.json";
        /// <summary>
        /// Downloaded packages, the staging folder and the batch script all live under this single
        /// folder.
        /// </summary>
        private static readonly string DownloadDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Futures", "updates");

        public UpdateService(IConfigService configService)
        {
            _configService = configService;
            // Proxy use is disabled. The 30-second timeout covers the small version.json request,
            // and the running version is sent in the User-Agent.
            var handler = new HttpClientHandler { UseProxy = false };
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("FuturesDesktop", GetCurrentVersion()));
        }

        public static string GetCurrentVersion()
        {
            try
            {
                var version = (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).GetName().Version;
                return version == null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
            }
            catch { return "1.0.0"; }
        }

        public async Task<UpdateCheckResult> CheckForUpdateAsync()
        {
            var cfg = _configService.Load();
            // Trailing slashes are removed so that appending "/version.json" yields exactly one
            // slash. A blank or missing URL returns a default result without any network access.
            var baseUrl = cfg.UpdateServerUrl?.Trim().TrimEnd('/') ?? "";
            if (string.IsNullOrEmpty(baseUrl))
            {
                _logger.LogInformation("更新检查已跳过：未配置 UpdateServerUrl（可在 系统设置→更新服务器地址 填写）");
                return new UpdateCheckResult();
            }
            _logger.LogInformation("更新检查开始: baseUrl={url} 当前版本={ver}", baseUrl, GetCurrentVersion());
            try
            {
                var url = baseUrl + "/" + VersionFile;
                _logger.LogInformation("更新检查: 开始 HTTP 请求 {url}", url);
                // This 10-second token cancels the request sooner than the client's 30-second
                // timeout; the resulting cancellation exception is caught below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var resp = await _http.GetAsync(url, cts.Token);
                _logger.LogInformation("更新检查: HTTP 已返回 {code}", (int)resp.StatusCode);
                if (!resp.IsSuccessStatusCode)
                {
                    _logger.LogWarning("更新检查失败: HTTP {code} ({url})", (int)resp.StatusCode, url);
                    return new UpdateCheckResult();
                }
                var json = await resp.Content.ReadAsStringAsync();
                _logger.LogInformation("更新检查: 响应体长度 {len}", json.Length);
                // Property names match case-insensitively, so latestVersion in the JSON fills
                // LatestVersion.
                var info = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info == null || string.IsNullOrEmpty(info.LatestVersion))
                {
                    _logger.LogWarning("更新检查: 解析失败或 latestVersion 为空, json={json}", TruncateJson(json));
                    return new UpdateCheckResult();
                }
                // Only a strictly newer remote version sets HasUpdate; an equal or older one
                // returns the details with HasUpdate false. Null optional fields become empty
                // strings.
                var cmp = CompareVersions(info.LatestVersion, GetCurrentVersion());
                var hasUpdate = cmp > 0;
                _logger.LogInformation("更新检查: 当前 {cur} 最新 {latest} 有更新={has}", GetCurrentVersion(), info.LatestVersion, hasUpdate);
                return new UpdateCheckResult
                {
                    HasUpdate = hasUpdate,
                    LatestVersion = info.LatestVersion,
                    ReleaseNotes = info.ReleaseNotes ?? "",
                    DownloadUrl = info.DownloadUrl ?? "",
                    Sha256 = info.Sha256 ?? ""
                };
            }
            catch (Exception ex)
            {
                // Timeouts, network errors and malformed JSON all end here with a default result.
                _logger.LogWarning(ex, "更新检查失败: {msg}", ex.Message);
                return new UpdateCheckResult();
            }
        }

        public async Task<string> DownloadUpdateAsync(string downloadUrl, string sha256, IProgress<UpdateProgress>? progress = null)
        {
            try
            {
                // A package with no expected hash is refused before anything is written.
                if (string.IsNullOrEmpty(sha256))
                {
                    _logger.LogWarning("更新包缺少 SHA256，拒绝下载: {url}", downloadUrl);
                    return "";
                }
                Directory.CreateDirectory(DownloadDir);
                // The file name comes from the URL path; a path ending in a slash gives an empty
                // name, which is replaced by a timestamped zip name. File.Create overwrites an
                // existing file with the same name.
                var fileName = Path.GetFileName(new Uri(downloadUrl).LocalPath);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = $"update_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
                }
                var dest = Path.Combine(DownloadDir, fileName);
                _logger.LogInformation("下载更新包: {url} → {dest}", downloadUrl, dest);

                // A separate client with a 60-minute timeout handles the package download and is
                // disposed when the method ends.
                using var dlHandler = new HttpClientHandler { UseProxy = false };
                using var dlHttp = new HttpClient(dlHandler) { Timeout = TimeSpan.FromMinutes(60) };
                dlHttp.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("FuturesDesktop", GetCurrentVersion()));

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered in memory.
                using var resp = await dlHttp.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                {
                    _logger.LogWarning("更新包下载失败: HTTP {code}", (int)resp.StatusCode);
                    return "";
                }

                // Without a Content-Length, total stays -1 and no download progress is reported.
                var total = resp.Content.Headers.ContentLength ?? -1;
                await using (var fs = File.Create(dest))
                await using (var stream = await resp.Content.ReadAsStreamAsync())
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    // Progress example: 40,960,000 of 81,920,000 bytes reports 50 percent;
                    // Math.Min caps the value at 100.
                    while ((read = await stream.ReadAsync(buffer)) > 0)
                    {
                        await fs.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        if (total > 0)
                        {
                            progress?.Report(new UpdateProgress
                            {
                                Stage = "下载中",
                                Percent = Math.Min(100, received * 100.0 / total),
                                DownloadedBytes = received,
                                TotalBytes = total
                            });
                        }
                    }
                }

                // The write streams are disposed at the end of the block above, so the file
                // reopened here is complete before it is hashed.
                if (!string.IsNullOrEmpty(sha256))
                {
                    progress?.Report(new UpdateProgress { Stage = "校验中", Percent = 100 });
                    using var sha = System.Security.Cryptography.SHA256.Create();
                    await using var fs = File.OpenRead(dest);
                    var hash = await sha.ComputeHashAsync(fs);
                    var hex = Convert.ToHexString(hash);
                    // Convert.ToHexString produces uppercase hex; the case-insensitive comparison
                    // accepts lowercase hashes too. On a mismatch the file is deleted and an empty
                    // path is returned.
                    if (!string.Equals(hex, sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("更新包校验失败: 期望 {exp} 实际 {act}", sha256, hex);
                        File.Delete(dest);
                        return "";
                    }
                }

                _logger.LogInformation("更新包下载完成: {dest}", dest);
                return dest;
            }
            catch (Exception ex)
            {
                // Any exception, such as an invalid URL or an IO error, returns an empty string,
                // which callers treat as a failed download.
                _logger.LogWarning(ex, "更新包下载失败: {msg}", ex.Message);
                return "";
            }
        }

        public (bool success, string message) InstallUpdate(string packagePath)
        {
            try
            {
                if (!File.Exists(packagePath))
                    return (false, "更新包不存在");

                var appDir = AppDomain.CurrentDomain.BaseDirectory;
                // The main module path of this process is the executable the script relaunches. If
                // it is unavailable, a fixed file name in the base directory is used.
                var currentExe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(currentExe))
                    currentExe = Path.Combine(appDir, "QuaroVia.exe");

                // Staging is wiped and recreated because ExtractToDirectory throws when a target
                // file already exists, and old files would otherwise mix with the new ones.
                var stagingDir = Path.Combine(DownloadDir, "staging");
                if (Directory.Exists(stagingDir))
                    Directory.Delete(stagingDir, true);
                Directory.CreateDirectory(stagingDir);
                System.IO.Compression.ZipFile.ExtractToDirectory(packagePath, stagingDir);
                _logger.LogInformation("更新包已解压到 {staging}", stagingDir);

                // The script waits on the image name alone, so any running process with the same
                // executable name also keeps it waiting.
                var procName = Path.GetFileName(currentExe);
                var batPath = Path.Combine(DownloadDir, "update_now.bat");
                // Trailing separators are stripped because a backslash just before a closing quote
                // in the cmd line would escape that quote.
                var app = appDir.TrimEnd('\\', '/');
                var exe = currentExe.TrimEnd('\\', '/');
                var staging = stagingDir.TrimEnd('\\', '/');

                // 脚本等待主程序退出后用 robocopy 覆盖安装目录，成功则重新启动主程序，最后清理解压目录和脚本自身。
                var lines = new[]
                {
                    "@echo off",
                    "chcp 65001 >nul",
                    "setlocal enabledelayedexpansion",
                    "set STAGING=" + staging,
                    "set APP=" + app,
                    "set EXE=" + exe,
                    "set PROCNAME=" + procName,
                    "",
                    ":wait",
                    "tasklist /FI \"IMAGENAME eq %PROCNAME%\" 2>nul | find /I \"%PROCNAME%\" >nul",
                    "if not errorlevel 1 (",
                    "  timeout /t 2 /nobreak >nul",
                    "  goto wait",
                    ")",
                    "",
                    "echo Copying update files...",
                    "rem Exclude config/pgdata/logs so customer settings, license and database are kept",
                    "robocopy \"%STAGING%\" \"%APP%\" /E /IS /IT /XD config pgdata logs /NFL /NDL /NJH /NJS /R:1 /W:1",
                    "if not errorlevel 8 (",
                    "  echo Update complete, restarting...",
                    "  start \"\" \"%EXE%\"",
                    ") else (",
                    "  echo Update failed, please reinstall manually",
                    "  pause",
                    ")",
                    "",
                    "rmdir /S /Q \"%STAGING%\" 2>nul",
                    "del /F /Q \"%~f0\" 2>nul"
                };
                // Lines are joined with CRLF for cmd, and UTF-8 is written without a BOM so that
                // "@echo off" is the first thing cmd reads; chcp 65001 then lets non-ASCII paths
                // be read correctly. Robocopy exit codes below 8 count as success and trigger the
                // relaunch, while 8 or above pause the window. The last line deletes the script
                // itself through %~f0.
                var script = string.Join("\r\n", lines);
                File.WriteAllText(batPath, script, new System.Text.UTF8Encoding(false));
                _logger.LogInformation("自更新脚本已生成: {bat}", batPath);

                // UseShellExecute runs the .bat through the shell in a visible window. The method
                // returns right after launch, and the script's wait loop only ends once the caller
                // exits.
                var psi = new ProcessStartInfo
                {
                    FileName = batPath,
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                Process.Start(psi);
                _logger.LogInformation("自更新脚本已启动，应用准备退出");
                return (true, "");
            }
            catch (Exception ex)
            {
                // Extraction or script-writing errors are returned as the message, and no script
                // is started in that case.
                _logger.LogError(ex, "安装更新失败: {msg}", ex.Message);
                return (false, ex.Message);
            }
        }

        /// <summary>返回 正数 表示 a 比 b 新</summary>
        private static int CompareVersions(string a, string b)
        {
            // Non-numeric parts count as 0 and a shorter version is padded with zeros, so "1.2"
            // equals "1.2.0" and "1.10" is newer than "1.9". Comparing "1.3" with "1.2.5", index 1
            // gives 3 > 2, a positive result.
            var av = a.Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
            var bv = b.Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
            for (int i = 0; i < Math.Max(av.Length, bv.Length); i++)
            {
                int x = i < av.Length ? av[i] : 0;
                int y = i < bv.Length ? bv[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// Shape of version.json. A field absent from the JSON keeps its empty-string default.
        /// </summary>
        private class UpdateInfo
        {
            public string LatestVersion { get; set; } = "";
            public string MinVersion { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
            public string Sha256 { get; set; } = "";
            public string ReleaseNotes { get; set; } = "";
        }

        private static string TruncateJson(string? s)
        {
            // Keeps log lines short: a body over 300 characters is cut to its first 300 plus
            // "...", and a null or empty body logs as "(empty)".
            if (string.IsNullOrEmpty(s)) return "(empty)";
            return s.Length > 300 ? s.Substring(0, 300) + "..." : s;
        }

    }
}

/*
 * Fetches a JSON list of collector packages from a server path derived from the configured update
 * server, and installs, detects, versions and removes those packages as subfolders of py_scripts
 * next to the application. GetAvailableCollectorsAsync yields CollectorManifestItem entries, and
 * DownloadCollectorAsync takes one of them to download a zip, extract it and move the folder
 * holding {Id}.exe into py_scripts/{Id}. It then writes the item's Version into a .version file in
 * that folder. IsInstalled, GetLocalVersion and DeleteCollector work from the id alone, and every
 * path built from an id goes through GetCollectorDir, which keeps it a direct child of py_scripts.
 * The download, delete, version and manifest methods catch exceptions and return an empty list,
 * null, false or a message instead.
 */
using Futures.Core.Logging;
using Futures.Core.Services;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Futures.Core.Data;

/// <summary>服务器发布的采集器清单项。</summary>
public class CollectorManifestItem
{
    /// <summary>采集器ID（文件夹名 + exe名），对应 CollectorDefinition.Id。</summary>
    public string Id { get; set; } = "";

    /// <summary>显示名称。</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>简短描述。</summary>
    public string Description { get; set; } = "";

    /// <summary>版本号（与软件解耦，改 collectors.json 即可生效）。</summary>
    public string Version { get; set; } = "";

    /// <summary>zip 包下载地址（完整 URL）。</summary>
    public string Url { get; set; } = "";

    /// <summary>分组名，对应 CollectorDefinition.Group。</summary>
    public string Group { get; set; } = "实时采集";

    /// <summary>检测方式，默认 Heartbeat。</summary>
    public string DetectMethod { get; set; } = "Heartbeat";

    /// <summary>zip 包大小（字节）。</summary>
    public long SizeBytes { get; set; }
}

/// <summary>
/// 服务器采集器下载服务。交易所增删频繁，逻辑完全可配置化。
/// 工作流程：
/// 1. 从服务器读取 collectors/collectors.json 清单
/// 2. 用户选择要下载的采集器
/// 3. 下载 zip → 解压到 py_scripts/&lt;Id&gt;/
/// </summary>
public class CollectorService : ICollectorService
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("Collector");

    /// <summary>
    /// Read on every CollectorsBaseUrl access, so a changed UpdateServerUrl takes effect on the
    /// next call without recreating the service.
    /// </summary>
    private readonly IConfigService _configService;
    /// <summary>
    /// One client serves both manifest and zip downloads; its 60-minute timeout allows for large
    /// packages, while the manifest request applies its own 15-second token.
    /// </summary>
    private readonly System.Net.Http.HttpClient _http;

    /// <summary>本地采集器 py_scripts 目录（与 PythonScriptRunner 一致）。</summary>
    private string ScriptsDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "py_scripts");

    public CollectorService(IConfigService configService)
    {
        _configService = configService;
        // UseProxy = false sends requests directly, ignoring any system proxy settings.
        var handler = new HttpClientHandler { UseProxy = false };
        _http = new System.Net.Http.HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(60),
        };
        // Every request carries a User-Agent of the form FuturesDesktop/<current version>.
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("FuturesDesktop", UpdateService.GetCurrentVersion()));
    }

    /// <summary>采集器服务器根 URL。从 UpdateServerUrl 派生 + collectors/ 后缀。</summary>
    private string? CollectorsBaseUrl
    {
        get
        {
            var cfg = _configService.Load();
            // Trailing slashes are trimmed before appending, so a server value "x/" and "x" both
            // give "x/collectors/"; a null, empty or whitespace-only value gives null.
            var server = cfg.UpdateServerUrl?.Trim().TrimEnd('/');
            return string.IsNullOrEmpty(server) ? null : server + "/collectors/";
        }
    }

    /// <summary>
    /// 从服务器拉取采集器清单 (collectors/collectors.json)。
    /// 网络失败或未配置 UpdateServerUrl 时返回空列表。
    /// </summary>
    public async Task<List<CollectorManifestItem>> GetAvailableCollectorsAsync()
    {
        try
        {
            var url = CollectorsBaseUrl;
            // A missing server setting is logged and treated as an empty manifest, not as an
            // error.
            if (url == null)
            {
                _logger.LogInformation("采集器清单跳过：未配置 UpdateServerUrl");
                return new List<CollectorManifestItem>();
            }

            // Caps the manifest request at 15 seconds; cancellation surfaces as an exception and
            // lands in the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var resp = await _http.GetAsync(url + "collectors.json", cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("采集器清单获取失败: HTTP {code}", (int)resp.StatusCode);
                return new List<CollectorManifestItem>();
            }

            var json = await resp.Content.ReadAsStringAsync();
            // Case-insensitive matching lets the JSON use camelCase keys for these PascalCase
            // properties; fields absent from an item keep their defaults, such as Group and
            // DetectMethod.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var root = JsonSerializer.Deserialize<CollectorManifestRoot>(json, opts);
            // A JSON null document or a null collectors value still yields an empty list.
            var list = root?.Collectors ?? new List<CollectorManifestItem>();
            _logger.LogInformation("采集器清单: 服务器 {count} 个", list.Count);
            return list;
        }
        catch (Exception ex)
        {
            // Any network, timeout or JSON error ends here and gives the same empty list as an
            // empty manifest.
            _logger.LogWarning(ex, "采集器清单获取失败: {msg}", ex.Message);
            return new List<CollectorManifestItem>();
        }
    }

    /// <summary>
    /// 下载并安装/更新一个采集器。
    /// 流程：① 下载 zip 到临时文件 → ② 解压到临时目录 → ③ 删除旧目录 → ④ 移入 py_scripts
    /// </summary>
    public async Task<(bool success, string message)> DownloadCollectorAsync(
        CollectorManifestItem item, IProgress<(long downloaded, long total)>? progress = null)
    {
        try
        {
            if (string.IsNullOrEmpty(item.Url))
                return (false, "采集器下载地址为空");

            // Rejects ids that would resolve outside py_scripts, such as "..", before any file is
            // touched.
            var targetDir = GetCollectorDir(item.Id);
            if (targetDir == null)
                return (false, $"采集器ID无效: {item.Id}");

            Directory.CreateDirectory(ScriptsDir);
            // The file name is fixed per id, so a later download for the same id overwrites any
            // leftover zip through File.Create.
            var tmpZip = Path.Combine(ScriptsDir, $"{item.Id}_download.zip");

            _logger.LogInformation("下载采集器 {id} → {url}", item.Id, item.Url);

            // ① 下载
            using (var resp = await _http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!resp.IsSuccessStatusCode)
                    return (false, $"下载失败: HTTP {(int)resp.StatusCode}");

                // ResponseHeadersRead lets the body stream in 81920-byte chunks instead of being
                // buffered. Progress is reported only when the server sends a positive
                // Content-Length, so reports never carry -1 or 0 as the total.
                var total = resp.Content.Headers.ContentLength ?? -1L;
                // The zip file is closed at the end of this using block, before extraction opens
                // it.
                await using var fs = File.Create(tmpZip);
                await using var stream = await resp.Content.ReadAsStreamAsync();
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    // For a 200000-byte package whose reads fill the buffer, the reports are
                    // (81920, 200000), (163840, 200000) and (200000, 200000).
                    if (total > 0) progress?.Report((received, total));
                }
            }

            // ② 解压到临时目录（不做 md5 校验，让服务器端 collectors.json 的版本号去驱动更新）
            var tmpDir = Path.Combine(ScriptsDir, $"{item.Id}_tmp");
            // A leftover temp folder from an earlier attempt is removed so extraction starts
            // empty, because ExtractToDirectory throws when a file it writes already exists.
            if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            Directory.CreateDirectory(tmpDir);

            ZipFile.ExtractToDirectory(tmpZip, tmpDir);

            // zip 里可能直接就是文件（扁平结构），也可能多一层文件夹。
            // 判定：tmpDir 内存在 {Id}.exe 则采用其所在目录。
            // 不依赖 GetDirectories()[0].Name == Id，因为文件夹名可能和 Id 不完全一致。
            string srcBase;
            // A zip holding abc/abc.exe gives srcBase tmpDir/abc, and one with abc.exe at its root
            // gives tmpDir itself; when several matches exist, the first one returned is used.
            var exeCandidates = Directory.GetFiles(tmpDir, $"{item.Id}.exe", SearchOption.AllDirectories);
            var matchDir = exeCandidates.FirstOrDefault();
            if (matchDir != null)
            {
                srcBase = Path.GetDirectoryName(matchDir)!;
            }
            else
            {
                // 回退：如果正好只有一个子目录，就假定它是采集器目录
                var subDirs = Directory.GetDirectories(tmpDir);
                // When no exe is found, a single top-level folder is taken as the package;
                // otherwise the whole temp folder is installed, and IsInstalled then reports false
                // because {Id}.exe is not at its top.
                srcBase = subDirs.Length == 1 ? subDirs[0] : tmpDir;
            }

            // ③ 替换目标目录
            if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true);
            // Directory.Move fails when the destination exists, hence the delete just above; when
            // srcBase is tmpDir itself, this move renames the temp folder away.
            Directory.Move(srcBase, targetDir);

            // 记录本地安装包版本号
            var versionFile = Path.Combine(targetDir, ".version");
            // GetLocalVersion returns this text, trimmed, for the id.
            File.WriteAllText(versionFile, item.Version, Encoding.UTF8);

            File.Delete(tmpZip);
            // The existence check is needed because the move above may already have renamed tmpDir
            // into the target.
            if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);

            _logger.LogInformation("采集器 {id} 安装完成 → {dir}", item.Id, targetDir);
            return (true, $"✅ 采集器「{item.DisplayName}」安装完成，可在列表启动");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "采集器下载失败 {id}: {msg}", item.Id, ex.Message);
            return (false, $"下载失败: {ex.Message}");
        }
    }

    /// <summary>是否已安装。检测 py_scripts/&lt;Id&gt;/&lt;Id&gt;.exe 是否存在。</summary>
    public bool IsInstalled(string id)
    {
        var dir = GetCollectorDir(id);
        if (dir == null) return false;
        var exe = Path.Combine(dir, $"{id}.exe");
        // Only the presence of the exe counts; the .version file is not consulted.
        return File.Exists(exe);
    }

    /// <summary>删除已安装的采集器（先杀进程再删目录）。</summary>
    public (bool success, string message) DeleteCollector(string id)
    {
        try
        {
            var dir = GetCollectorDir(id);
            if (dir == null)
                return (false, $"采集器ID无效: {id}");
            if (!Directory.Exists(dir))
                return (false, $"未找到已安装的采集器目录: {dir}");

            // 先尝试杀掉正在运行的进程
            try
            {
                // Process names carry no extension, so this matches any running process named
                // {id}, including {id}.exe.
                foreach (var p in Process.GetProcessesByName(id))
                {
                    p.Kill(entireProcessTree: true);
                    // Waits up to 3 seconds per process so its files can be released before the
                    // directory delete below.
                    p.WaitForExit(3000);
                    p.Dispose();
                }
            }
            catch { /* 杀进程失败不影响删除 */ }

            // If a file is still locked, this throws and the outer catch turns it into a failure
            // message.
            Directory.Delete(dir, true);
            _logger.LogInformation("采集器已删除: {id}", id);
            return (true, $"已删除采集器「{id}」");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除采集器失败 {id}: {msg}", id, ex.Message);
            return (false, $"删除失败: {ex.Message}");
        }
    }

    /// <summary>获取本地采集器的版本号（由安装时服务器下发写入）。</summary>
    public string? GetLocalVersion(string id)
    {
        try
        {
            var dir = GetCollectorDir(id);
            if (dir == null) return null;
            var versionFile = Path.Combine(dir, ".version");
            // Returns null when the folder has no .version file.
            return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>返回采集器在 py_scripts 下的直接子目录；ID 不是单个文件夹名时返回 null。</summary>
    private string? GetCollectorDir(string id)
    {
        // Ids containing characters invalid in a file name, such as a slash or a colon, are
        // rejected here.
        if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ScriptsDir));
        var dir = Path.GetFullPath(Path.Combine(baseDir, id));
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir));
        // For id "." the full path is py_scripts itself, and for ".." it is its parent, so their
        // parents differ from baseDir and both give null; "abc" gives py_scripts/abc. The
        // comparison ignores case.
        return string.Equals(parent, baseDir, StringComparison.OrdinalIgnoreCase) ? dir : null;
    }

    private class CollectorManifestRoot
    {
        /// <summary>
        /// Matches the JSON root object, whose collectors array holds the items.
        /// </summary>
        public List<CollectorManifestItem> Collectors { get; set; } = new();
    }
}

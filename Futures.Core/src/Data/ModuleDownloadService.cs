/*
 * Fetches a module manifest from a modules/ folder under the configured update server. To install
 * a module, it downloads the zip, extracts it into a scratch folder, copies that module's dll and
 * a version file into the local modules directory, and removes the scratch files. The server base
 * is reread from configuration on every use. Listing and installing report failure through empty
 * lists or (false, message) tuples rather than exceptions. The installed check, version lookup and
 * removal accept both a flat <id>.dll layout and a per-module folder.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 模块下载服务 — 拉模块清单、下载、安装
/// </summary>
public class ModuleDownloadService : IModuleDownloadService
{
    static readonly ILogger _logger = LogManager.CreateLogger("ModuleDownload");
    private readonly Services.IConfigService _configService;
    private readonly HttpClient _http;

    /// <summary>
    /// Built from the application's base directory, so modules sit beside the executable whatever
    /// the working directory is.
    /// </summary>
    private string ModulesDir =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "modules");

    public ModuleDownloadService(Services.IConfigService configService)
    {
        _configService = configService;
        // The proxy is disabled and the timeout is one hour because this client streams whole
        // module zips; the manifest request narrows the limit with its own 15-second token.
        var handler = new HttpClientHandler { UseProxy = false };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(60) };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("FuturesDesktop", Services.UpdateService.GetCurrentVersion()));
    }

    /// <summary>模块仓库资源路径（软件更新地址下的 modules/ 前缀）</summary>
    private string? ModulesBaseUrl
    {
        get
        {
            var cfg = _configService.Load();
            // The configured value is trimmed of spaces and trailing slashes first, so a base
            // ending in '/update/ ' becomes '.../update/modules/'. A missing or blank setting
            // yields null, which callers treat as not configured.
            var baseUrl = cfg.UpdateServerUrl?.Trim().TrimEnd('/') ?? "";
            if (string.IsNullOrEmpty(baseUrl)) return null;
            return baseUrl + "/modules/";
        }
    }

    /// <summary>从服务器拉模块清单（modules/modules.json）</summary>
    public async Task<List<ModuleManifestItem>> GetAvailableModulesAsync()
    {
        try
        {
            var manifestUrl = ModulesBaseUrl;
            if (manifestUrl == null)
            {
                _logger.LogInformation("模块清单跳过：未配置 UpdateServerUrl");
                return new List<ModuleManifestItem>();
            }
            // Caps the manifest fetch at 15 seconds; a timeout surfaces as an exception handled by
            // the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await _http.GetAsync(manifestUrl + "modules.json", cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("模块清单获取失败: HTTP {code}", (int)response.StatusCode);
                return new List<ModuleManifestItem>();
            }
            var json = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets a lower-case 'modules' key fill the Modules property;
            // a JSON null document leaves root null and falls back to an empty list.
            var root = JsonSerializer.Deserialize<ModuleManifestRoot>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var list = root?.Modules ?? new List<ModuleManifestItem>();
            _logger.LogInformation("模块清单: 服务器 {count} 个", list.Count);
            return list;
        }
        catch (Exception ex)
        {
            // Network, HTTP-parsing and JSON errors all end here as an empty list, so callers get
            // no exception from this method.
            _logger.LogWarning(ex, "模块清单获取失败: {msg}", ex.Message);
            return new List<ModuleManifestItem>();
        }
    }

    private class ModuleManifestRoot
    {
        public List<ModuleManifestItem> Modules { get; set; } = new();
    }

    /// <summary>下载模块 zip 并安装到 modules/ 目录</summary>
    public async Task<(bool Success, string Error)> DownloadModuleAsync(
        ModuleManifestItem item,
        IProgress<(long Received, long Total)>? progress = null)
    {
        try
        {
            if (string.IsNullOrEmpty(item.Url))
                return (false, "模块下载地址为空");
            // The Id is part of every path built below, so it is checked before any directory or
            // file is touched.
            if (!IsValidModuleId(item.Id))
                return (false, $"模块 Id 无效: {item.Id}");

            Directory.CreateDirectory(ModulesDir);
            var targetDir = Path.Combine(ModulesDir, item.Id);
            var tmpZip = Path.Combine(ModulesDir, item.Id + "_download.zip");

            _logger.LogInformation("下载模块 {id} → {url}", item.Id, item.Url);

            // 下载 zip
            using (var resp = await _http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!resp.IsSuccessStatusCode)
                    return (false, $"下载失败: HTTP {(int)resp.StatusCode}");
                // ResponseHeadersRead lets the body stream to disk in 80 KB chunks instead of
                // being buffered. Progress is reported only when the server sends a positive
                // Content-Length, so an unknown length (-1) produces no callbacks.
                var total = resp.Content.Headers.ContentLength ?? -1;
                using var fs = File.Create(tmpZip);
                using var stream = await resp.Content.ReadAsStreamAsync();
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    if (total > 0) progress?.Report((received, total));
                }
            }

            // 解压到临时目录
            var tmpExtractDir = Path.Combine(ModulesDir, item.Id + "_tmp");
            // A leftover extraction folder is deleted first because ExtractToDirectory throws when
            // a file it would write already exists.
            if (Directory.Exists(tmpExtractDir)) Directory.Delete(tmpExtractDir, true);
            Directory.CreateDirectory(tmpExtractDir);
            System.IO.Compression.ZipFile.ExtractToDirectory(tmpZip, tmpExtractDir);

            // 定位包内 <id>.dll 所在目录
            var foundDll = Directory.GetFiles(tmpExtractDir, item.Id + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            string actualRoot;
            if (foundDll != null)
            {
                // The folder holding the first <id>.dll found anywhere in the archive becomes the
                // package root, so zips that wrap everything in an extra top folder still install.
                actualRoot = Path.GetDirectoryName(foundDll)!;
            }
            else
            {
                var subDirs = Directory.GetDirectories(tmpExtractDir);
                // With no matching dll, a single top-level subfolder is taken as the root;
                // otherwise the extraction folder itself is used.
                actualRoot = subDirs.Length == 1 ? subDirs[0] : tmpExtractDir;
            }

            // 复制 dll 到 modules/<id>.dll，并写版本文件 modules/<id>.version
            var targetDll = Path.Combine(ModulesDir, item.Id + ".dll");
            // Only this one dll is copied out of the package; other files in the zip are discarded
            // with the scratch folder.
            var sourceDll = Directory.GetFiles(actualRoot, item.Id + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            if (sourceDll == null)
                return (false, $"模块包内未找到 {item.Id}.dll");
            File.Copy(sourceDll, targetDll, true);
            // Records the manifest's Version beside the dll. The following steps delete any older
            // modules/<id>/ folder, so GetLocalVersion, which checks that folder first, then reads
            // this file.
            File.WriteAllText(Path.Combine(ModulesDir, item.Id + ".version"), item.Version, System.Text.Encoding.UTF8);

            // 移除 modules/<id>/ 目录
            if (Directory.Exists(targetDir))
                Directory.Delete(targetDir, true);

            // 清理 zip + 临时目录
            File.Delete(tmpZip);
            Directory.Delete(tmpExtractDir, true);

            _logger.LogInformation("模块 {id} 安装完成 → {dll}", item.Id, targetDll);
            return (true, $"✅ 模块「{item.DisplayName}」安装完成，重启后生效");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "模块下载失败 {id}: {msg}", item.Id, ex.Message);
            return (false, $"下载失败: {ex.Message}");
        }
    }

    /// <summary>模块 Id 须为单一文件名（不含目录分隔符、非 . / ..）</summary>
    private static bool IsValidModuleId(string? id) =>
        !string.IsNullOrWhiteSpace(id)
        && id != "." && id != ".."
        && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && id.IndexOfAny(new[] { '/', '\\' }) < 0;

    /// <summary>检查模块是否已安装（modules/<id>.dll 或 modules/<id>/<id>.dll）</summary>
    public bool IsInstalled(string id)
        => File.Exists(Path.Combine(ModulesDir, id + ".dll")) || File.Exists(Path.Combine(ModulesDir, id, id + ".dll"));

    /// <summary>获取本地已安装模块版本（读取 modules/<id>/.version 或 modules/<id>.version）</summary>
    public string? GetLocalVersion(string id)
    {
        // Prefers a .version inside a modules/<id>/ folder over the flat <id>.version. Text is
        // trimmed so a trailing newline is ignored, and any read error yields null, the same as a
        // missing file.
        try
        {
            var footnote = Path.Combine(ModulesDir, id, ".version");
            if (File.Exists(footnote))
                return File.ReadAllText(footnote).Trim();
            var versionFile = Path.Combine(ModulesDir, id + ".version");
            return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>删除模块文件与目录</summary>
    public (bool Success, string Error) DeleteModule(string id)
    {
        try
        {
            // An Id that is not a single file name is reported as not found, and no path is built
            // from it.
            if (!IsValidModuleId(id))
                return (false, $"未找到已安装的模块: {id}");
            var dir = Path.Combine(ModulesDir, id);
            var dllFile = Path.Combine(ModulesDir, id + ".dll");
            var verFile = Path.Combine(ModulesDir, id + ".version");
            // Proceeds if any one of the three artifacts exists, then removes whichever are
            // present; for example, a flat install deletes <id>.dll and <id>.version and skips the
            // absent folder.
            if (!Directory.Exists(dir) && !File.Exists(dllFile) && !File.Exists(verFile))
                return (false, $"未找到已安装的模块: {id}");
            if (File.Exists(dllFile)) File.Delete(dllFile);
            if (File.Exists(verFile)) File.Delete(verFile);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            _logger.LogInformation("模块已删除: {id}", id);
            return (true, $"已删除模块「{id}」（重启后生效）");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除模块失败 {id}: {msg}", id, ex.Message);
            return (false, $"删除失败: {ex.Message}");
        }
    }
}

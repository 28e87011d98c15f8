namespace Futures.Core.Data;

/// <summary>功能模块下载与管理服务</summary>
public interface IModuleDownloadService
{
    /// <summary>获取可用模块列表</summary>
    Task<List<ModuleManifestItem>> GetAvailableModulesAsync();

    /// <summary>下载并解压单个模块（增量更新：仅更新比本地新的文件）</summary>
    Task<(bool Success, string Error)> DownloadModuleAsync(ModuleManifestItem item, IProgress<(long Received, long Total)>? progress = null);

    /// <summary>检查模块是否已安装</summary>
    bool IsInstalled(string id);

    /// <summary>获取已安装模块的本地版本号</summary>
    string GetLocalVersion(string id);

    (bool Success, string Error) DeleteModule(string id);
}

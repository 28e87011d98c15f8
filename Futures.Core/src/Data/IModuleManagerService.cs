namespace Futures.Core.Data;

/// <summary>
/// 模块扫描服务 — 管理 modules 目录下的 DLL 插件
/// </summary>
public interface IModuleManagerService
{
    /// <summary>
    /// 扫描 modules 目录，返回所有 .dll 文件的完整路径
    /// </summary>
    List<string> GetInstalledModuleAssemblies();

    /// <summary>
    /// 指定模块的 DLL 是否存在
    /// </summary>
    bool IsModuleInstalled(string assemblyName);

    /// <summary>modules 目录的完整路径</summary>
    string ModulesDir { get; }
}

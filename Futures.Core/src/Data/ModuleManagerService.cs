/*
 * Lists the module assemblies sitting directly in the application's modules folder and checks for
 * one by name; the folder is created on construction.
 */
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 模块管理 — modules/ 目录扫描与状态
/// </summary>
public class ModuleManagerService : IModuleManagerService
{
    static readonly ILogger _logger = LogManager.CreateLogger("ModuleManager");

    /// <summary>modules/ 目录路径 — 程序运行目录下的 modules/ 子目录</summary>
    public string ModulesDir =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "modules");

    /// <summary>
    /// Creating the folder is best effort; a failure is ignored and later scans return nothing.
    /// </summary>
    public ModuleManagerService()
    {
        // 确保 modules/ 目录存在
        try { Directory.CreateDirectory(ModulesDir); }
        catch { }
    }

    /// <summary>
    /// 扫描 modules/ 目录，列出所有已安装的 Futures.Module.*.dll 程序集
    /// </summary>
    public List<string> GetInstalledModuleAssemblies()
    {
        try
        {
            if (!Directory.Exists(ModulesDir)) return new List<string>();
            // Only top-level files matching Futures.Module.*.dll are returned, as full paths
            // sorted so the order is stable; scan errors give an empty list.
            return Directory.GetFiles(ModulesDir, "Futures.Module.*.dll")
                .OrderBy(f => f)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "扫描模块目录失败: {msg}", ex.Message);
            return new List<string>();
        }
    }

    /// <summary>
    /// Checks only the flat modules/&lt;name&gt;.dll layout, so the name is passed without its .dll
    /// extension.
    /// </summary>
    public bool IsModuleInstalled(string assemblyName) =>
        File.Exists(Path.Combine(ModulesDir, assemblyName + ".dll"));
}

namespace Futures.Core.Services;

/// <summary>
/// 应用程序更新服务接口：检查更新、下载更新包、安装更新
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// 检查是否有新版本。
    /// 正常分支返回 null；网络/解析/服务器异常向上抛出，
    /// 调用方（ViewModel）需要用 try/catch 处理并在 ErrorMessage 里提示用户。
    /// </summary>
    Task<UpdateCheckResult?> CheckForUpdateAsync();

    /// <summary>
    /// 下载更新包到临时目录，返回已下载文件的绝对路径。
    /// 下载完成后做 SHA256 校验；sha256 为空时拒绝下载，
    /// 校验失败删除文件，两者均返回空字符串。
    /// </summary>
    /// <param name="downloadUrl">更新包下载 URL</param>
    /// <param name="sha256">更新包 SHA256 哈希值（用于校验完整性）</param>
    /// <param name="progress">下载进度回调（0~100）</param>
    Task<string> DownloadUpdateAsync(string downloadUrl, string? sha256, IProgress<UpdateProgress>? progress = null);

    /// <summary>
    /// 启动外部更新脚本并返回结果。
    /// success=true  → 脚本已启动，调用方应立即退出应用。
    /// success=false → 脚本文件不存在或启动失败，message 包含原因。
    /// </summary>
    /// <param name="packagePath">更新包文件路径</param>
    (bool success, string message) InstallUpdate(string packagePath);
}

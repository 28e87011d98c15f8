namespace Futures.Desktop.ViewModels;

/// <summary>
/// 模块下载列表行（模块管理页）：服务器清单项 + 本机安装状态与下载进度。
/// The row has the collector row's shape; its manifest fields are copied from a ModuleManifestItem.
/// </summary>
public class ModuleDownloadItem : CollectorDownloadItem
{
}

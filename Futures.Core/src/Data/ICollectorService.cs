using Futures.Core.Models;
namespace Futures.Core.Data
{
using System.Threading.Tasks;

/// <summary>
/// 采集器服务接口 — 管理采集器的下载/安装/版本
    /// </summary>
    public interface ICollectorService
    {
        /// <summary>
        /// 获取云端可用采集器列表
        /// </summary>
        Task<List<CollectorManifestItem>> GetAvailableCollectorsAsync();

        /// <summary>
        /// 下载并安装指定采集器（含校验和验证）
        /// 支持进度查询
        /// </summary>
        Task<(bool success, string message)> DownloadCollectorAsync(
            CollectorManifestItem item,
            IProgress<(long downloaded, long total)>? progress = null);

        /// <summary>
        /// 查询本地是否已安装指定采集器
        /// </summary>
        bool IsInstalled(string id);

        /// <summary>
        /// 获取本地已安装采集器的版本号（未安装返回空）
        /// </summary>
        string GetLocalVersion(string id);

        /// <summary>
        /// 删除指定采集器
        /// </summary>
        (bool success, string message) DeleteCollector(string id);
    }
}

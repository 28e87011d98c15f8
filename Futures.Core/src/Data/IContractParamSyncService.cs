using Futures.Core.Models;
namespace Futures.Core.Data
{
using System;
using System.Threading.Tasks;

/// <summary>
/// 合约参数同步服务接口（Tushare 补齐）
    /// </summary>
    public interface IContractParamSyncService
    {
        /// <summary>
        /// 拉取合约参数（从 Tushare）
        /// </summary>
        Task<ContractParamSyncResult> SyncFromTushareAsync(DateOnly tradeDate);
    }
}

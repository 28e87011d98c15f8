using Futures.Core.Models;
namespace Futures.Core.Data
{
using System.Threading.Tasks;

/// <summary>
/// 合约参数服务接口 — 从数据库读取合约参数
    /// </summary>
    public interface IContractParamService
    {
        /// <summary>
        /// 获取全部合约参数
        /// </summary>
        Task<List<ContractParam>> GetAllAsync();

        /// <summary>
        /// 根据合约编码获取单个合约参数
        /// </summary>
        Task<ContractParam?> GetByContractIdAsync(string contractId);

        /// <summary>
        /// 保存或更新合约参数（UPSERT）
        /// </summary>
        Task SaveAsync(ContractParam param);

        /// <summary>
        /// 批量保存或更新合约参数（事务包裹）
        /// </summary>
        Task SaveBatchAsync(IEnumerable<ContractParam> items);

        /// <summary>
        /// 删除合约参数
        /// </summary>
        Task DeleteAsync(string contractId);

        /// <summary>
        /// 获取合约乘数
        /// </summary>
        Task<int> GetMultiplierAsync(string contractId);

        /// <summary>
        /// 获取保证金率
        /// </summary>
        Task<decimal> GetMarginRateAsync(string contractId);

        /// <summary>
        /// 获取费用配置（手续费 + 滑点）
        /// </summary>
        Task<FeeConfig> GetFeeAsync(string contractId);
    }
}

using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// Per product parameters, all keyed by product id.
/// </summary>
public interface IProductParamService
{
    /// <summary>
    /// 获取全部品种参数列表
    /// </summary>
    Task<List<ProductParam>> GetAllAsync();

    /// <summary>
    /// 根据品种代码查询参数
    /// </summary>
    Task<ProductParam?> GetByProductIdAsync(string productId);

    /// <summary>
    /// 获取合约乘数
    /// </summary>
    Task<int?> GetMultiplierAsync(string productId);

    /// <summary>
    /// 获取手续费配置
    /// </summary>
    Task<FeeConfig?> GetFeeAsync(string productId);

    /// <summary>
    /// 获取保证金率
    /// </summary>
    Task<decimal?> GetMarginRateAsync(string productId);

    /// <summary>
    /// 新增或更新品种参数（UPSERT）
    /// </summary>
    Task SaveAsync(ProductParam param);

    /// <summary>
    /// 批量保存品种参数（新增或更新）
    /// </summary>
    Task SaveBatchAsync(List<ProductParam> paramsList);

    /// <summary>
    /// 删除品种参数
    /// </summary>
    Task DeleteAsync(string productId);
}

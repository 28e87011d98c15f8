namespace Futures.Core.Data;

/// <summary>
/// 品种中文名联动映射服务
/// 优先级：app_setting 数据库（ProductNameMappings） > ProductNameMapping.cs 硬编码字典
/// </summary>
public interface IProductNameService
{
    /// <summary>获取所有品种的中文名映射（优先数据库覆盖）</summary>
    Task<List<ProductNameRecord>> GetAllProductsAsync();

    /// <summary>保存品种中文名映射到数据库</summary>
    Task SaveAsync(IReadOnlyList<ProductNameRecord> changedItems);

    /// <summary>删除单个品种的映射覆盖</summary>
    Task DeleteAsync(string productId);

    /// <summary>确保填充全量数据库映射覆盖（首次运行时迁移硬编码字典到数据库）</summary>
    Task LoadOverridesAsync();
}

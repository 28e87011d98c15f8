namespace Futures.Core.Data;

/// <summary>
/// 多数据源架构 - 数据源注册中心
///
/// 管理所有已注册的 IQuoteDataSource 实现：
///   - 按优先级排序
///   - 支持按 IsEnabled 过滤（启用/禁用某些源）
///
/// 由依赖注入容器（ServiceCollectionExtensions.AddDataSource<T> 扩展方法）注册各数据源实例。
/// </summary>
public interface IQuoteDataSourceRegistry
{
    /// <summary>获取所有已注册的数据源（按优先级排序）</summary>
    IReadOnlyList<IQuoteDataSource> GetAllSources();

    /// <summary>获取所有已启用的数据源（按优先级排序）</summary>
    IReadOnlyList<IQuoteDataSource> GetEnabledSources();
}

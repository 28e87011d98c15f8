namespace Futures.Core.Data;

/// <summary>
/// 多数据源架构 - 单个数据源接口（策略模式）
///
/// 每个 IQuoteDataSource 实现 = 一个独立行情来源：
///   - 东方财富（默认，已有）
///   - 新浪财经（计划中）
///   - 腾讯财经（计划中）
///   - 交易所公开API（计划中）
///   - 第三方合作TEST（计划中）
///
/// 使用方式：
///   var source = registry.GetEnabledSources().First(s => s.Id == "eastmoney");
///   var price = await source.GetLastPriceAsync(symbol);
///
/// 新增数据源：继承此接口 → 注册到 IQuoteDataSourceRegistry → 完成
/// </summary>
public interface IQuoteDataSource
{
    /// <summary>数据源唯一标识（如 "eastmoney"、"sina"、"tencent"、"tushare"）</summary>
    string Id { get; }

    /// <summary>数据源显示名称（如 "东方财富"、"新浪财经"）</summary>
    string Name { get; }

    /// <summary>是否启用（可被用户在设置中关闭）</summary>
    bool IsEnabled { get; }

    /// <summary>启动优先级（数值小 = 优先尝试）</summary>
    int Priority { get; }

    /// <summary>获取标的物最新价格（用于价格联动）</summary>
    Task<decimal?> GetLastPriceAsync(string symbol);
}

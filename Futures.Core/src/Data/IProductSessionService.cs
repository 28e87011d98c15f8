namespace Futures.Core.Data;

/// <summary>
/// 品种交易时段判断服务。
/// 根据 product_session 配置表判断某个品种当前是否处于交易时段，
/// 支持跨日交易（如夜盘 21:00 ~ 次日 03:00）。
/// </summary>
public interface IProductSessionService
{
    /// <summary>
    /// 判断指定品种在给定时间是否处于交易时段
    /// </summary>
    /// <param name="time">时间（本地时间）</param>
    /// <param name="productId">品种代码（如 "au"）</param>
    /// <returns>true = 交易时段内（可监控）；false = 非交易时段（跳过检查）</returns>
    Task<bool> IsTradingTimeAsync(DateTime time, string productId);

    /// <summary>
    /// 判断指定品种是否有夜盘交易时段
    /// </summary>
    /// <param name="productId">品种代码</param>
    /// <returns>true = 有夜盘配置</returns>
    Task<bool> HasNightSessionAsync(string productId);

    /// <summary>
    /// 刷新缓存：清除品种交易时段缓存。
    /// 当用户修改交易时段配置后，调用此方法使缓存失效，
    /// 下次查询时从数据库重新加载。
    /// </summary>
    Task RefreshAsync();
}

namespace Futures.Core.Data;

/// <summary>
/// 全局实时价格缓存接口
///
/// 设计目标：
///   1. 一次查询，全程复用：极速决策场景下，所有风控规则检查共享同一份价格数据，
///      避免每条规则独立查库导致的重复 DB 查询。
///   2. 多数据源自动切换：首选东方财富源缺失时，自动尝试备用源（新浪、腾讯等）。
///   3. 内存优先：先读 MemoryCache，miss 时才查 DB，减少数据库压力。
///
/// 使用场景（由上层判断）：
///   - 判断 Target 型：需要知道 currentPrice 是否 &gt;= TargetPrice
///   - 判断 Trailing 型：需要追踪价格峰值/谷值
///   - 判断 PnLPct 型：需要知道浮动盈亏比例
///
/// 典型用法：
///   var price = await _priceCache.GetLastPriceAsync(symbol);
///   if (price == null) { /* 无可用价格 */ }
///   else if (rule.TargetPrice.HasValue &amp;&amp; price &gt;= rule.TargetPrice.Value) { /* 触发止盈 */ }
/// </summary>
public interface IRealtimePriceCache
{
    /// <summary>
    /// 获取标的物最新价格（5 秒内有效缓存 + 多数据源自动切换）
    ///
    /// 查询优先级：
    ///   1. MemoryCache — 命中则直接返回，无 DB 查询（最优）
    ///   2. option_realtime_quote 表 — 取最近 5 分钟内最新一个合约的 LastPrice
    ///   3. future_realtime_quote 表 — 取最近报价的最新 LastPrice（备选）
    ///
    /// 并发安全：短时间内多个线程同时请求同一 symbol 时，只触发一次 DB 查询，
    /// 其余线程等待首次查询结果（SemaphoreSlim 锁）
    /// </summary>
    /// <param name="symbol">标的代码（如 "au2506"、"rb2510"）</param>
    /// <returns>最新价格，null 表示无可用价格</returns>
    Task<decimal?> GetLastPriceAsync(string symbol);

    /// <summary>
    /// 批量获取多个标的物的最新价格（并行 + 缓存）
    ///
    /// 适用于风控规则扫描场景：一次性获取所有监控账户/合约的参考价格，
    /// 比逐个 GetLastPriceAsync 快数倍（并行 + 单次 ToDictionary 构造）
    /// </summary>
    /// <param name="symbols">标的代码集合</param>
    /// <returns>symbol → 价格（无数据返回 null）</returns>
    Task<Dictionary<string, decimal?>> GetLastPricesAsync(IEnumerable<string> symbols);
}

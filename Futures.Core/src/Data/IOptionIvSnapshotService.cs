namespace Futures.Core.Data;

/// <summary>
/// IV 历史快照服务：从实时行情采集每日 IV/Greeks 数据，供 IVR/IVP 计算。
///
/// 由 IvSnapshotCronService 在交易时段内（09:05–15:10）每分钟调用 <see cref="SnapshotFromRealtimeAsync"/>，
/// UPSERT 到 option_iv_snapshot 表。同一(Symbol, TradeDate)多次采集，最后一次覆盖。
/// </summary>
public interface IOptionIvSnapshotService
{
    /// <summary>单条快照保存（编辑/手动补录场景）。</summary>
    Task SaveSnapshotAsync(
        string symbol, DateOnly tradeDate,
        decimal? iv, decimal? delta, decimal? gamma, decimal? theta, decimal? vega,
        decimal? lastPrice, decimal? underlyingPrice,
        string source);

    /// <summary>批量保存快照（Cron 批量场景）。</summary>
    Task SaveSnapshotsAsync(IEnumerable<IvSnapshotRow> rows);

    /// <summary>从option_realtime_quote直接采集所有合约快照到option_iv_snapshot表（Cron调用）。</summary>
    Task<int> SnapshotFromRealtimeAsync(DateOnly tradeDate);

    /// <summary>获取指定合约最近 N 日的 IV 历史（按日期升序）。返回 (Date, IV) 元组列表。</summary>
    Task<List<(DateOnly Date, decimal IV)>> GetIvHistoryAsync(string symbol, int days = 30);
}

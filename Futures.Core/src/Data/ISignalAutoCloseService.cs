using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 信号自动平仓监控服务接口
///
/// 定时扫描 SignalHistoryRecord 表中所有 ExitTime==null 的持仓，
/// 获取实时价格并与止损/止盈位比较，触发时自动平仓：
///   - 做多: 现价 &lt;= StopPrice → 止损（ExitPrice=StopPrice, ExitReason="止损"）
///   - 做多: 现价 &gt;= TargetPrice → 止盈（ExitPrice=TargetPrice, ExitReason="止盈"）
///   - 做空: 现价 &gt;= StopPrice → 止损（ExitPrice=StopPrice, ExitReason="止损"）
///   - 做空: 现价 &lt;= TargetPrice → 止盈（ExitPrice=TargetPrice, ExitReason="止盈"）
///
/// 价格源优先级（复用 IRealtimePriceCache 多级缓存架构）：
///   1. PositionPrice（持仓成本价，手动录入或补查）
///   2. LocalDb（future_realtime_quote / option_realtime_quote）
///   3. Sina 网络行情
///   4. Eastmoney 网络行情
///   5. 跳过本轮（保持 HOLD）
/// </summary>
public interface ISignalAutoCloseService : IDisposable
{
    /// <summary>
    /// 当服务自动平仓一条信号记录后触发。
    /// 参数：触发平仓的信号记录详情。
    /// 使用场景：UI 监听此事件即时刷新页面，或日志记录。
    /// </summary>
    event Action<SignalAutoCloseInfo>? OnSignalAutoClosed;

    /// <summary>
    /// 监控运行中发生错误时触发（价格获取失败、数据库异常等）
    /// </summary>
    event Action<string>? OnMonitorError;

    /// <summary>
    /// 启动监控服务。若已在运行则无操作。
    /// 首次 CheckOnceAsync 立即执行一次，后续按 MonitorIntervalSeconds 间隔循环。
    /// </summary>
    void Start();

    /// <summary>
    /// 停止监控服务。若未运行则无操作。
    /// 会取消 CancellationToken 并等待后台任务结束（最多 500ms）。
    /// </summary>
    void Stop();

    /// <summary>是否正处于监控状态</summary>
    bool IsRunning { get; }

    /// <summary>最近一次检查中发生的错误信息</summary>
    string? LastError { get; }

    /// <summary>最近一次自动平仓的记录详情（UI 状态栏展示用）</summary>
    SignalAutoCloseInfo? LastAutoClose { get; }

    /// <summary>最后一次执行检查的时间</summary>
    DateTime? LastCheckedTime { get; }

    /// <summary>最近一次检查中实际处理的持仓信号数量</summary>
    int CheckedSignalCount { get; }

    /// <summary>立即执行一次检查（不等待定时器）</summary>
    Task CheckOnceAsync();
}

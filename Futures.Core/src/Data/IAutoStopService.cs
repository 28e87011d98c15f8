using System;
using System.Threading.Tasks;

namespace Futures.Core.Data
{
/// <summary>
/// 自动止盈/止损服务
    /// </summary>
    public interface IAutoStopService
    {
        /// <summary>
        /// 触发条件达成时触发（参数：持仓或策略 id, 原因, 是否成功, 是否为期权策略）
        /// </summary>
        event Action<int, string, bool, bool>? OnAutoClose;
        
        /// <summary>
        /// 监控异常时触发（参数：异常信息）
        /// </summary>
        event Action<string>? OnMonitorError;

        /// <summary>
        /// 启动监控（定时检查）
        /// </summary>
        void Start();

        /// <summary>
        /// 停止监控
        /// </summary>
        void Stop();

        /// <summary>
        /// 单次检查持仓并触发条件
        /// </summary>
        Task RefreshAsync();

        /// <summary>
        /// 监控是否正在运行
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// 最近一次错误信息（供 UI 菜单显示气球提示用）
        /// </summary>
        string LastError { get; }
    }
}

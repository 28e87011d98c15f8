using Futures.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Threading.Tasks;

namespace Futures.Core.Data
{
    /// <summary>
    /// 自动交易执行接口
    /// </summary>
    public interface IAutoTradeExecutionService : IDisposable
    {
        /// <summary>
        /// 总开关
        /// </summary>
        bool IsEnabled { get; set; }
        /// <summary>
        /// 期权自动交易开关：开启后同时交易亚式期权标的的期权合约
        /// 期货开关和期权开关是两个完全独立的总开关
        /// </summary>
        bool IsOptionsEnabled { get; set; }

        /// <summary>
        /// 本进程生命周期内已执行订单数（调测用）
        /// </summary>
        int ExecutedCount { get; }

        /// <summary>
        /// 最近一次错误信息
        /// </summary>
        string LastError { get; }

        /// <summary>
        /// 后台服务是否正在运行
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// 执行日志新增事件（供 UI 模块订阅）
        /// </summary>
        event Action<AutoTradeLogEntry> OnExecutionLogAdded;

        /// <summary>
        /// 监控/通知异常事件（供 UI 气球提示）
        /// </summary>
        event Action<string>? OnMonitorError;

        /// <summary>
        /// 评估交易机会并执行符合条件的订单
        /// </summary>
        /// <param name="opportunities">本轮扫描出的交易机会列表</param>
        /// <returns>本轮执行成功的订单数</returns>
        Task<int> EvaluateAsync(IReadOnlyList<TradingOpportunity> opportunities);

        /// <summary>
        /// 启动后台模拟成交检查服务
        /// </summary>
        void Start();

        /// <summary>
        /// 停止后台服务
        /// </summary>
        void Stop();

        /// <summary>
        /// 立即检查一次模拟成交
        /// </summary>
        Task CheckFillsOnceAsync();

        /// <summary>
        /// 查询自动交易日志
        /// </summary>
        Task<List<AutoTradeLogEntry>> GetRecentLogsAsync(int limit = 50);

        /// <summary>
        /// 查询未平仓的执行记录（用于持仓模块显示）
        /// </summary>
        Task<List<AutoTradeLogEntry>> GetOpenExecutionLogsAsync();
        /// <summary>
        /// Looks up the log entries that belong to one execution id.
        /// </summary>
        Task<List<AutoTradeLogEntry>> GetExecutionLogsAsync(long executionId);
    }
}

using System.Collections.Generic;
using System.Threading.Tasks;

namespace Futures.Core.Data.Scheduling
{
    /// <summary>
    /// 数据采集调度服务接口：管理定时任务的生命周期（启动/停止/手动执行）
    /// </summary>
    public interface IDataCollectionSchedulerService
    {
        /// <summary>启动调度服务（幂等，已运行时无操作）</summary>
        void Start();

        /// <summary>停止调度服务（幂等，未运行时无操作）</summary>
        void Stop();

        /// <summary>执行所有已启用的任务（不等待下次定时触发）</summary>
        Task RunOnceAsync();

        /// <summary>执行指定名称的单个任务</summary>
        Task RunTaskAsync(string taskName);

        /// <summary>服务是否正在运行</summary>
        bool IsRunning { get; }

        /// <summary>最近一次采集/执行完成的时间（北京时间）</summary>
        DateTime? LastCollectionTime { get; }

        /// <summary>下次计划执行的时间（北京时间），null 表示未排程或服务未运行</summary>
        DateTime? NextScheduledTime { get; }

        /// <summary>当前所有已注册任务的状态（只读快照）</summary>
        IReadOnlyList<ScheduledTaskStatus> Tasks { get; }
    }
}

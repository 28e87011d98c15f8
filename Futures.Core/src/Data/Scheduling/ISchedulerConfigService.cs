namespace Futures.Core.Data.Scheduling
{
    /// <summary>
    /// 调度配置服务接口：负责读写 <c>data_collection.json</c> 调度配置文件
    /// </summary>
    public interface ISchedulerConfigService
    {
        /// <summary>加载调度配置；文件不存在时返回默认配置</summary>
        SchedulerConfigRoot LoadConfig();

        /// <summary>保存调度配置到文件</summary>
        void SaveConfig(SchedulerConfigRoot config);

        /// <summary>按 ID 获取单个任务配置，不存在返回 null</summary>
        ScheduledTaskConfig? GetTaskConfig(string taskId);

        /// <summary>获取所有已配置的任务</summary>
        List<ScheduledTaskConfig> GetAllTaskConfigs();

        /// <summary>更新单个任务配置并持久化</summary>
        void UpdateTaskConfig(ScheduledTaskConfig updated);

        /// <summary>创建默认调度配置（仅当配置文件不存在时由实现调用）</summary>
        SchedulerConfigRoot CreateDefaultConfig();
    }
}

namespace Futures.Core.Data.Scheduling;

using System.Text.Json.Serialization;

/// <summary>定时任务配置（支持 JSON 序列化）</summary>
public class ScheduledTaskConfig
{
    /// <summary>任务唯一标识（如 "StockDaily"）</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>任务显示名称（用于界面显示）</summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    /// <summary>是否启用</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>执行时间（如 "17:00"），支持多个时间</summary>
    [JsonPropertyName("runTimes")]
    public List<string> RunTimes { get; set; } = new() { "15:30" };

    /// <summary>每周执行日期列表（DayOfWeek 值为 0-6，null 或空表示每天执行）</summary>
    [JsonPropertyName("runDays")]
    public List<int> RunDays { get; set; } = new(); // 空列表表示每天执行

    /// <summary>Python 脚本文件路径（相对于应用目录，或绝对路径）</summary>
    [JsonPropertyName("scriptName")]
    public string? ScriptName { get; set; }

    /// <summary>Python 脚本参数</summary>
    [JsonPropertyName("scriptArguments")]
    public string? ScriptArguments { get; set; }

    /// <summary>任务分组（如"股票"、"期货"、"其他"），用于界面分组显示</summary>
    [JsonPropertyName("group")]
    public string? Group { get; set; }

    /// <summary>任务描述/备注</summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>任务类型：CSharp 或 Python</summary>
    [JsonPropertyName("taskType")]
    public string TaskType { get; set; } = "CSharp";

    /// <summary>超时秒数（默认 120 秒）</summary>
    [JsonPropertyName("timeoutSeconds")]
    public int TimeoutSeconds { get; set; } = 120;
}

/// <summary>定时任务配置文件根结构</summary>
public class SchedulerConfigRoot
{
    /// <summary>任务列表</summary>
    [JsonPropertyName("tasks")]
    public List<ScheduledTaskConfig> Tasks { get; set; } = new();

    /// <summary>调度器总开关</summary>
    [JsonPropertyName("schedulerEnabled")]
    public bool SchedulerEnabled { get; set; } = true;
}

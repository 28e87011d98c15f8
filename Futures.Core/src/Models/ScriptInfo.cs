/*
 * Describes the data-collection scripts the app watches and their live state. RefreshFromProcess
 * fills the process fields from a Process that has already been found; the heartbeat fields are
 * set separately. OverallStatus and OverallColor combine DetectMethod, HasHeartbeat and IsRunning
 * into one label and color. Paths resolve against the static ScriptDirectory shared by every
 * instance. RunPath picks the EXE in a folder named after the script if that file exists, then the
 * .py source, and otherwise returns the EXE path. ThreadHeartbeatInfo holds one thread's heartbeat
 * result within a script.
 */
using System.Diagnostics;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Models;

/// <summary>
/// 线程心跳状态信息
/// </summary>
public class ThreadHeartbeatInfo
{
    public string ExchangeId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool HasHeartbeat { get; set; }
    public long RecentWriteCount { get; set; }
    /// <summary>
    /// Color depends only on HasHeartbeat, not on how recent LastHeartbeat is.
    /// </summary>
    public DateTime? LastHeartbeat { get; set; }

    /// <summary>状态指示色</summary>
    public string Color => HasHeartbeat ? "#4CAF50" : "#F44336";
}

/// <summary>
/// 采集脚本/进程信息
/// </summary>
public class ScriptInfo
{
    /// <summary>
    /// A single static logger serves every instance; it records failures while reading process
    /// details.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("ScriptInfo");

    public string? ExchangeId { get; set; }
    public string DisplayName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Group { get; set; } = "";  // "实时采集" | "历史数据" | "工具脚本" | "发布工具"
    /// <summary>
    /// "OneTime" decides OverallStatus and OverallColor before heartbeat or process state is
    /// checked. "Process" has no branch of its own and falls through to the HasHeartbeat and
    /// IsRunning checks like "Heartbeat".
    /// </summary>
    public string DetectMethod { get; set; } = "Heartbeat"; // Heartbeat | Process | OneTime

    /// <summary>
    /// OneTime 脚本累计 CPU 时间，如 "0:05:32"，未运行则为 ""
    /// </summary>
    public string CpuTimeFormatted { get; set; } = "";

    public bool IsRunning { get; set; }
    public int? ProcessId { get; set; }
    public DateTime? StartTime { get; set; }
    public long? WorkingSetMB { get; set; }  // 内存占用 MB

    /// <summary>
    /// 状态显示（运行状态，不反映数据量）
    /// </summary>
    public string StatusText => IsRunning ? "运行中" : "已停止";

    // 心跳增强
    public bool HasHeartbeat { get; set; }
    public long RecentWriteCount { get; set; }
    public DateTime? LastHeartbeat { get; set; }
    public string? HeartbeatError { get; set; }

    // 每日完成度（解析当天日志算出的 0~1 比例，null=未知/未统计）
    public double? DailyCompletion { get; set; }
    public string? DailyDetail { get; set; }  // 如 "21/22"

    // 多线程心跳（unified_options_main.py 专用）
    public List<ThreadHeartbeatInfo>? ThreadHeartbeats { get; set; }

    /// <summary>
    /// 脚本所在目录
    /// </summary>
    public static string ScriptDirectory { get; set; } = null!;

    /// <summary>
    /// 脚本入口名（去掉 .py 后缀）
    /// </summary>
    public string EntryName => Path.GetFileNameWithoutExtension(FileName);

    /// <summary>
    /// 编译后 EXE 路径：tq_scripts/{name}/{name}.exe
    /// </summary>
    public string? ExecutablePath => ScriptDirectory == null ? null
        : Path.Combine(ScriptDirectory, EntryName, EntryName + ".exe");

    /// <summary>
    /// 源码 PY 路径：tq_scripts/{name}.py
    /// </summary>
    public string? SourcePath => ScriptDirectory == null ? null
        : Path.Combine(ScriptDirectory, FileName);

    /// <summary>
    /// 实际运行路径：优先 EXE，回退 PY（兼容旧源码部署）
    /// </summary>
    public string? RunPath => ExecutablePath != null && File.Exists(ExecutablePath) ? ExecutablePath
        : SourcePath != null && File.Exists(SourcePath) ? SourcePath
        : (ExecutablePath ?? SourcePath); // 都不存在也返回 EXE 路径

    /// <summary>
    /// 获取默认脚本列表
    /// </summary>
    public static List<ScriptInfo> GetDefaultScripts()
    {
        // Each call returns new instances whose ExchangeId and run-state fields keep their
        // defaults until refreshed. The three FileName values match the keys of ScriptKeywords,
        // whose values equal EntryName for each script.
        return new List<ScriptInfo>
        {
            new()
            {
                DisplayName = "期货实时采集",
                FileName = "tq_futures_pg.py",
                Description = "天勤期货实时行情采集，写入 TimescaleDB",
                Group = "实时采集",
                DetectMethod = "Heartbeat",
            },
            new()
            {
                DisplayName = "外盘期货实时采集",
                FileName = "tq_overseas_futures_pg.py",
                Description = "天勤外盘期货实时行情采集（CME/CBOT/NYMEX/COMEX/LME等9所），写入 TimescaleDB",
                Group = "实时采集",
                DetectMethod = "Heartbeat",
            },
            new()
            {
                DisplayName = "期权统一采集",
                FileName = "unified_options_main.py",
                Description = "天勤6所期权统一采集（SHFE/DCE/CZCE/INE/GFEX/CFFEX），线程管理",
                Group = "实时采集",
                DetectMethod = "Heartbeat",
            },
        };
    }

    /// <summary>
    /// 查找脚本名到检测名的映射（用于心跳检测）
    /// Key: 脚本文件名, Value: 心跳文件名前缀
    /// </summary>
    public static readonly Dictionary<string, string> ScriptKeywords = new()
    {
        { "tq_futures_pg.py", "tq_futures_pg" },
        { "tq_overseas_futures_pg.py", "tq_overseas_futures_pg" },
        { "unified_options_main.py", "unified_options_main" },
    };

    /// <summary>
    /// 把真实的 <see cref="Process"/> 快照写进本对象。
    /// </summary>
    /// <param name="proc">已找到的进程；为 null 或已退出时视为未运行。</param>
    public void RefreshFromProcess(Process? proc)
    {
        // The property pattern matches only a non-null process whose HasExited is false. A null
        // process or one that has exited goes to the reset branch.
        if (proc is { HasExited: false })
        {
            // IsRunning and ProcessId are set before the try block. If reading the details below
            // fails, the script still shows as running with its id, while StartTime, WorkingSetMB
            // and CpuTimeFormatted keep whatever values they held before.
            IsRunning = true;
            ProcessId = proc.Id;
            try
            {
                StartTime = proc.StartTime.ToLocalTime();
                // Long division truncates, so 157,286,399 bytes gives 149 MB, not 150.
                WorkingSetMB = proc.WorkingSet64 / (1024 * 1024);
                // This runs for any running process, not only OneTime scripts. The "hh" format
                // shows only the hours component, so 1 day 2 h 3 min 4 s of CPU time displays as
                // "02:03:04".
                CpuTimeFormatted = proc.TotalProcessorTime.ToString(@"hh\:mm\:ss");
            }
            catch (Exception ex)
            {
                // The exception is only logged, and the method returns normally with partly
                // updated fields.
                _logger.LogWarning(ex, "读取进程信息失败: " + ex.Message);
            }
        }
        else
        {
            // Clearing every process field stops a stopped script from showing a stale pid, start
            // time or memory from an earlier refresh. The heartbeat fields are left as they were.
            IsRunning = false;
            ProcessId = null;
            StartTime = null;
            WorkingSetMB = null;
            CpuTimeFormatted = "";
        }
    }

    /// <summary>
    /// 脚本级总体状态。
    /// </summary>
    public string OverallStatus => DetectMethod switch
    {
        "OneTime" => "一次性",
        _ when HasHeartbeat => "活跃",
        _ when IsRunning => "进程运行·无数据",
        _ => "已停止"
    };

    /// <summary>
    /// This uses the same precedence as OverallStatus. HasHeartbeat is tested before IsRunning, so
    /// a script with a heartbeat shows green even when no process was found, and a process without
    /// a heartbeat shows orange.
    /// </summary>
    public string OverallColor => DetectMethod switch
    {
        "OneTime" => "#9E9E9E",
        _ when HasHeartbeat => "#4CAF50",
        _ when IsRunning => "#FF9800",
        _ => "#F44336"
    };
}

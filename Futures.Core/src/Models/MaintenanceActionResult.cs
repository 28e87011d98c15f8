namespace Futures.Core.Models;

/// <summary>
/// 数据库维护操作结果（清理 / VACUUM / REINDEX / TRUNCATE）
/// </summary>
public class MaintenanceActionResult
{
    public bool Success { get; set; }
    public string Detail { get; set; } = "";
    public string Error { get; set; } = "";
}

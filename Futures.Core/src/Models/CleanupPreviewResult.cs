/*
 * Outcome of a cleanup preview: success flag, error text, affected row count and size, and the
 * delete statement text.
 */
namespace Futures.Core.Models;

/// <summary>
/// 历史数据清理预览结果
/// </summary>
public class CleanupPreviewResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public long AffectedRows { get; set; }
    public string AffectedSizeText { get; set; } = "";
    public string DeleteSql { get; set; } = "";
}

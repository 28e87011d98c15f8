/*
 * Summary row for one database table. LatestTimestamp is kept as text and, like TimeColumn, is
 * null when not set.
 */
namespace Futures.Core.Models;

/// <summary>
/// 数据库表概览（数据维护界面列表）
/// </summary>
public class DatabaseTableInfo
{
    public string TableName { get; set; } = "";
    /// <summary>行数；统计失败时为 -1</summary>
    public long RowCount { get; set; }
    public string SizeText { get; set; } = "";
    /// <summary>识别出的时间列；无时间列时为 null</summary>
    public string? TimeColumn { get; set; }
    public bool IsHypertable { get; set; }
    public string? LatestTimestamp { get; set; }
}

namespace Futures.Core.Models;

/// <summary>
/// 数据库表行数（系统监控数据库状态列表）
/// </summary>
public class TableRowCount
{
    public string TableName { get; set; } = "";
    public long RowCount { get; set; }
}

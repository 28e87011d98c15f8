/*
 * Connection flag, error text and per-table row counts in one status object.
 */
namespace Futures.Core.Models;

/// <summary>
/// 数据库连接状态与各表行数（系统监控）
/// </summary>
public class DbTableStatus
{
    public bool IsConnected { get; set; }
    public string ConnectionError { get; set; } = "";
    public List<TableRowCount> Tables { get; set; } = new();
}

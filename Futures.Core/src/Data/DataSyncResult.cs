namespace Futures.Core.Data;

/// <summary>
/// 一类数据的同步导出结果
/// </summary>
public class DataSyncResult
{
    public bool Success { get; set; }
    public int Rows { get; set; }
    public string Message { get; set; } = "";
    public DateTime SyncedAt { get; set; } = DateTime.Now;
}

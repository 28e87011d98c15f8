/*
 * Models for building and importing a data package. Selection items say which tables to pack and
 * whether to limit them to recent days. The manifest lists each exported table file with its row
 * count, size, checksum and optional date range, and each entry carries its own IsSelected flag
 * for the import screen. Separate result objects report the build and import actions.
 */
namespace Futures.Core.Models;

/// <summary>
/// 初始数据包：可打包表的选择项
/// </summary>
public class DataPackageSelectionItem
{
    public string TableName { get; set; } = "";
    public string ChineseName { get; set; } = "";
    public bool IsEssential { get; set; }
    public string? TimeColumn { get; set; }
    public bool IsSelected { get; set; }
    /// <summary>仅打包最近 RecentDays 天（需有时间列）</summary>
    public bool UseRecentDays { get; set; }
    /// <summary>
    /// RecentDays matters only when UseRecentDays is true, and no range check is made here, so 0 or
    /// negative values pass through.
    /// </summary>
    public int RecentDays { get; set; }
}

/// <summary>
/// 数据包清单（manifest.json）
/// </summary>
public class DataPackageManifest
{
    public DateTime CreatedAt { get; set; }
    public string? Notes { get; set; }
    public List<DataPackageTableEntry> Tables { get; set; } = new();
}

/// <summary>
/// 数据包清单中的单表条目
/// </summary>
public class DataPackageTableEntry
{
    public string TableName { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>行数；导出失败时为 -1</summary>
    public long RowCount { get; set; }
    /// <summary>
    /// Size in bytes, stored next to RowCount, where -1 marks a failed export.
    /// </summary>
    public long SizeBytes { get; set; }
    /// <summary>CSV 文件 SHA256</summary>
    public string Checksum { get; set; } = "";
    /// <summary>按最近 N 天导出时的日期范围（yyyy-MM-dd），全量导出为 null</summary>
    public string? DateFrom { get; set; }
    /// <summary>
    /// Pairs with DateFrom and is null for a full export.
    /// </summary>
    public string? DateTo { get; set; }
    /// <summary>导入界面勾选状态（默认全选）</summary>
    public bool IsSelected { get; set; } = true;
}

/// <summary>
/// 制作数据包的结果
/// </summary>
public class DataPackageActionResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public string FilePath { get; set; } = "";
    /// <summary>
    /// Manifest is nullable, so readers must check it before use.
    /// </summary>
    public DataPackageManifest? Manifest { get; set; }
}

/// <summary>
/// 导入数据包的结果
/// </summary>
public class DataPackageImportResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public int TablesImported { get; set; }
    /// <summary>
    /// A long, because summed row counts across tables can exceed the int range.
    /// </summary>
    public long TotalRowsImported { get; set; }
    public List<string> Report { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

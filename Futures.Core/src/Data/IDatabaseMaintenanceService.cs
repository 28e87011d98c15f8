/*
 * Declares the database maintenance operations. They cover table overview, structure backup, table
 * export, time-based cleanup, vacuum, reindex and truncate on a named table, plus building,
 * inspecting and importing data packages. The backup and export calls return a tuple of ok, file
 * path and error, while the other actions return dedicated result models.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
/// <summary>
/// 数据库维护服务
    /// </summary>
    public interface IDatabaseMaintenanceService
    {
        /// <summary>获取全库所有表的统计概览（表大小、行数、维护时间等），用于数据维护界面列表展示</summary>
        Task<List<DatabaseTableInfo>> GetTableOverviewAsync();
        /// <summary>
        /// Each export or backup returns ok, the written file path (empty on failure) and an error
        /// message (empty on success).
        /// </summary>
        Task<(bool Ok, string FilePath, string Error)> BackupStructureAsync(string directory);
        /// <summary>
        /// asCsv defaults to false, so a caller that wants CSV must ask for it explicitly.
        /// </summary>
        Task<(bool Ok, string FilePath, string Error)> ExportTableAsync(string tableName, string directory, bool asCsv = false);
        /// <summary>
        /// Takes the same table, time column and keepDays as ExecuteCleanupAsync, so a preview can
        /// be shown for exactly the arguments that will then be executed.
        /// </summary>
        Task<CleanupPreviewResult> PreviewCleanupAsync(string tableName, string timeColumn, int keepDays);
        Task<MaintenanceActionResult> ExecuteCleanupAsync(string tableName, string timeColumn, int keepDays);
        Task<MaintenanceActionResult> VacuumAsync(string tableName);
        Task<MaintenanceActionResult> ReindexAsync(string tableName);
        Task<MaintenanceActionResult> TruncateAsync(string tableName);
        Task<List<DataPackageSelectionItem>> GetPackableTablesAsync();
        /// <summary>
        /// Packs only the tables named in selections into the given directory; notes is optional.
        /// </summary>
        Task<DataPackageActionResult> CreateDataPackageAsync(string directory, List<DataPackageSelectionItem> selections, string? notes = null);
        Task<DataPackageManifest?> ReadDataPackageManifestAsync(string packageFile);
        /// <summary>
        /// selectedTables null means no subset is given; progress reports a double value.
        /// </summary>
        Task<DataPackageImportResult> ImportDataPackageAsync(string packageFile, List<string>? selectedTables = null, IProgress<double>? progress = null);
    }
}

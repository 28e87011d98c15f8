/*
 * Backs a WPF database maintenance screen: it loads a table overview from
 * IDatabaseMaintenanceService and filters it by search text. It exposes Prism commands for
 * structure backup, single-table export, age-based history cleanup, vacuum/reindex/truncate, and
 * building and importing initial data packages. Each long operation follows one pattern: check
 * IsBusy, set it, write progress into StatusText, await the service, show success or error text,
 * and clear IsBusy in finally. IsBusy is the shared lock, and its setter re-queries the commands'
 * CanExecute so buttons grey out while one operation runs. Destructive actions confirm through a
 * MessageBox before going busy. Cleanup, vacuum and truncate reload the overview afterwards by
 * dropping IsBusy first, so that LoadTablesAsync's own guard lets the reload through.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Desktop.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels
{
    /// <summary>数据库维护/管理 ViewModel</summary>
    public class DatabaseMaintenanceViewModel : BindableBase
    {
        /// <summary>
        /// Static, so all instances share one logger under the category "DatabaseMaintenance". It
        /// records failures and a few successes, while user-facing messages go to StatusText.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("DatabaseMaintenance");
        private readonly IDatabaseMaintenanceService _service;
        private readonly IConfigService _configService;

        // ====== 状态 ======
        private string _statusText = "就绪";
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

        private bool _isBusy;
        /// <summary>
        /// Single in-progress flag for every operation. SetProperty returns true only on an actual
        /// change, so the thirteen commands below are re-queried once per transition and repeated
        /// IsBusy = false assignments cost nothing. OpenSqlConsoleCommand has no predicate and is
        /// not listed.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    RefreshCommand.RaiseCanExecuteChanged();
                    BackupStructureCommand.RaiseCanExecuteChanged();
                    ExportCommand.RaiseCanExecuteChanged();
                    PreviewCleanupCommand.RaiseCanExecuteChanged();
                    ExecuteCleanupCommand.RaiseCanExecuteChanged();
                    VacuumCommand.RaiseCanExecuteChanged();
                    ReindexCommand.RaiseCanExecuteChanged();
                    TruncateCommand.RaiseCanExecuteChanged();
                    LoadPackableTablesCommand.RaiseCanExecuteChanged();
                    CreatePackageCommand.RaiseCanExecuteChanged();
                    SelectImportFileCommand.RaiseCanExecuteChanged();
                    ImportManifestCommand.RaiseCanExecuteChanged();
                    ImportPackageCommand.RaiseCanExecuteChanged();
                }
            }
        }

        // ====== 表概览 ======
        public ObservableCollection<DatabaseTableInfo> Tables { get; } = new();
        /// <summary>
        /// Holds every loaded table name, unaffected by SearchText, so a selector bound here keeps
        /// offering all tables while the overview grid is filtered.
        /// </summary>
        public ObservableCollection<string> TableNames { get; } = new();
        private string _searchText = "";
        /// <summary>
        /// Master list from the last successful load; Tables is rebuilt from it by ApplyFilter. A
        /// failed load leaves it unchanged.
        /// </summary>
        private System.Collections.Generic.List<DatabaseTableInfo> _allTables = new();
        public string SearchText
        {
            get => _searchText;
            set
            {
                // The filter reruns on each text change, so the grid narrows as the user types.
                if (SetProperty(ref _searchText, value))
                {
                    ApplyFilter();
                }
            }
        }

        // ====== 导出 ======
        private string _selectedTable = "";
        /// <summary>
        /// Drives export and the vacuum/reindex/truncate commands. Each change re-evaluates their
        /// CanExecute, so they enable once a table is chosen and stay disabled while it is empty.
        /// </summary>
        public string SelectedTable
        {
            get => _selectedTable;
            set
            {
                if (SetProperty(ref _selectedTable, value))
                {
                    RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// True asks the service for CSV, false for SQL. The same flag labels the format in the
        /// export status message.
        /// </summary>
        private bool _exportAsCsv;
        public bool ExportAsCsv { get => _exportAsCsv; set => SetProperty(ref _exportAsCsv, value); }

        // ====== 结构备份 ======
        private string _backupDir = "";
        public string BackupDir { get => _backupDir; set => SetProperty(ref _backupDir, value); }

        // ====== 历史清理 ======
        private string _cleanupTable = "";
        public string CleanupTable
        {
            get => _cleanupTable;
            set { if (SetProperty(ref _cleanupTable, value)) RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// The "datetime" column and the 90-day default are passed unchanged to both preview and
        /// execution, so the confirmed cleanup uses the same values the preview showed unless the
        /// user edits them in between.
        /// </summary>
        private string _cleanupTimeColumn = "datetime";
        public string CleanupTimeColumn { get => _cleanupTimeColumn; set { if (SetProperty(ref _cleanupTimeColumn, value)) RaiseCanExecuteChanged(); } }

        private int _cleanupKeepDays = 90;
        public int CleanupKeepDays { get => _cleanupKeepDays; set { if (SetProperty(ref _cleanupKeepDays, value)) RaiseCanExecuteChanged(); } }

        private string _previewText = "";
        public string PreviewText { get => _previewText; set => SetProperty(ref _previewText, value); }

        /// <summary>
        /// Shows the delete statement returned by the last successful preview. Only
        /// PreviewCleanupAsync writes it.
        /// </summary>
        private string _cleanupSql = "";
        public string CleanupSql { get => _cleanupSql; set => SetProperty(ref _cleanupSql, value); }

        // ====== 数据迁移（初始数据包） ======
        public ObservableCollection<DataPackageSelectionItem> PackageSelections { get; } = new();

        private string _packageNotes = "";
        public string PackageNotes { get => _packageNotes; set => SetProperty(ref _packageNotes, value); }

        /// <summary>
        /// Entries from the last manifest read, sorted by name. Their IsSelected flags decide which
        /// table names ImportPackageAsync sends to the service.
        /// </summary>
        public ObservableCollection<DataPackageTableEntry> ImportManifestTables { get; } = new();

        private string _importFilePath = "";
        public string ImportFilePath
        {
            get => _importFilePath;
            // Of the command predicates, only ImportManifestCommand's reads the path, so it is the
            // only one refreshed here.
            set { if (SetProperty(ref _importFilePath, value)) ImportManifestCommand.RaiseCanExecuteChanged(); }
        }

        private string _importSummary = "";
        public string ImportSummary { get => _importSummary; set => SetProperty(ref _importSummary, value); }

        /// <summary>
        /// Fraction reported by the service during import. It is reset to 0 when a manifest is read
        /// or an import starts, and set to 1 once the import call returns.
        /// </summary>
        private double _importProgress;
        public double ImportProgress { get => _importProgress; set => SetProperty(ref _importProgress, value); }

        private string _importReport = "";
        public string ImportReport { get => _importReport; set => SetProperty(ref _importReport, value); }

        // ====== 命令 ======
        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand BackupStructureCommand { get; }
        public DelegateCommand ExportCommand { get; }
        public DelegateCommand PreviewCleanupCommand { get; }
        public DelegateCommand ExecuteCleanupCommand { get; }
        public DelegateCommand VacuumCommand { get; }
        public DelegateCommand ReindexCommand { get; }
        public DelegateCommand TruncateCommand { get; }
        public DelegateCommand LoadPackableTablesCommand { get; }
        public DelegateCommand CreatePackageCommand { get; }
        public DelegateCommand SelectImportFileCommand { get; }
        public DelegateCommand ImportManifestCommand { get; }
        public DelegateCommand ImportPackageCommand { get; }
        /// <summary>打开数据查看器（DataBrowserView）</summary>
        public DelegateCommand OpenSqlConsoleCommand { get; }

        /// <summary>
        /// Builds every command, then starts loading.
        /// TaskScheduler.FromCurrentSynchronizationContext needs a synchronization context, so this
        /// view model must be constructed on the UI thread. The continuation runs after
        /// LoadTablesAsync has cleared IsBusy in its finally, whether the load succeeded or failed,
        /// so LoadPackableTablesAsync's busy guard lets it proceed.
        /// </summary>
        public DatabaseMaintenanceViewModel(IDatabaseMaintenanceService service, IConfigService configService)
        {
            _service = service;
            _configService = configService;

            // The async lambdas run as fire-and-forget actions. The operation bodies therefore
            // wrap their service calls in try/catch and report failures through StatusText, rather
            // than letting them reach the command.
            RefreshCommand = new DelegateCommand(async () => await LoadTablesAsync(), () => !IsBusy);
            BackupStructureCommand = new DelegateCommand(async () => await BackupStructureAsync(), () => !IsBusy);
            ExportCommand = new DelegateCommand(async () => await ExportAsync(), () => !IsBusy && !string.IsNullOrEmpty(SelectedTable));
            PreviewCleanupCommand = new DelegateCommand(async () => await PreviewCleanupAsync(), () => !IsBusy && !string.IsNullOrEmpty(CleanupTable));
            ExecuteCleanupCommand = new DelegateCommand(async () => await ExecuteCleanupAsync(), () => !IsBusy && !string.IsNullOrEmpty(CleanupTable));
            // Vacuum, reindex and truncate share RunMaintenanceAsync and differ only in the op
            // string, which selects the service call there.
            VacuumCommand = new DelegateCommand(async () => await RunMaintenanceAsync("vacuum"), () => !IsBusy && !string.IsNullOrEmpty(SelectedTable));
            ReindexCommand = new DelegateCommand(async () => await RunMaintenanceAsync("reindex"), () => !IsBusy && !string.IsNullOrEmpty(SelectedTable));
            TruncateCommand = new DelegateCommand(async () => await RunMaintenanceAsync("truncate"), () => !IsBusy && !string.IsNullOrEmpty(SelectedTable));
            LoadPackableTablesCommand = new DelegateCommand(async () => await LoadPackableTablesAsync(), () => !IsBusy);
            CreatePackageCommand = new DelegateCommand(async () => await CreatePackageAsync(), () => !IsBusy);
            SelectImportFileCommand = new DelegateCommand(SelectImportFile, () => !IsBusy);
            ImportManifestCommand = new DelegateCommand(async () => await ReadManifestAsync(), () => !IsBusy && !string.IsNullOrEmpty(ImportFilePath));
            ImportPackageCommand = new DelegateCommand(async () => await ImportPackageAsync(), () => !IsBusy);
            // No CanExecute predicate, so the data viewer can be opened even while another
            // operation is busy.
            OpenSqlConsoleCommand = new DelegateCommand(OpenSqlConsole);

            // 首次展示时加载可打包表清单（等表概览完成后再取大小数据）
            _ = LoadTablesAsync().ContinueWith(_ => LoadPackableTablesAsync(), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Refreshes only the six commands whose predicates read SelectedTable or CleanupTable.
        /// Changes to IsBusy refresh all thirteen through its setter instead.
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            ExportCommand.RaiseCanExecuteChanged();
            PreviewCleanupCommand.RaiseCanExecuteChanged();
            ExecuteCleanupCommand.RaiseCanExecuteChanged();
            VacuumCommand.RaiseCanExecuteChanged();
            ReindexCommand.RaiseCanExecuteChanged();
            TruncateCommand.RaiseCanExecuteChanged();
        }

        private async Task LoadTablesAsync()
        {
            // Internal callers (the constructor chain and the reloads after cleanup or
            // maintenance) bypass CanExecute, so this guard is what prevents overlapping loads. A
            // call made while busy returns without loading anything.
            if (IsBusy) return;
            IsBusy = true;
            StatusText = "正在加载表概览...";
            try
            {
                var result = await _service.GetTableOverviewAsync();
                _allTables = result;
                TableNames.Clear();
                foreach (var t in result) TableNames.Add(t.TableName);
                // Reapplies the current SearchText, so the user's filter survives a reload.
                ApplyFilter();
                StatusText = $"已加载 {result.Count} 张表（总库约 41GB，含 3 张 TimescaleDB hypertable）";
            }
            catch (Exception ex)
            {
                StatusText = $"加载失败: {ex.Message}";
                _logger.LogError(ex, "表概览加载失败: {msg}", ex.Message);
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Rebuilds Tables from _allTables using a trimmed, case-insensitive substring match. Blank
        /// or whitespace-only text shows everything; a search of " tick " becomes "tick" and
        /// matches a table named "Tick_Data".
        /// </summary>
        private void ApplyFilter()
        {
            Tables.Clear();
            var search = SearchText?.Trim() ?? "";
            foreach (var t in _allTables)
            {
                if (string.IsNullOrEmpty(search) || t.TableName.Contains(search, StringComparison.OrdinalIgnoreCase))
                    Tables.Add(t);
            }
        }

        private async Task BackupStructureAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            StatusText = "正在生成结构备份...";
            try
            {
                // IsBusy is already set before the dialog opens, so every command stays disabled
                // while it is shown. A cancel returns through finally, which clears the flag.
                var dir = await PickDirectoryAsync();
                if (string.IsNullOrEmpty(dir)) { StatusText = "已取消（未选择目录）"; return; }

                var (ok, filePath, error) = await _service.BackupStructureAsync(dir);
                StatusText = ok ? $"✅ 结构备份完成: {filePath}" : $"❌ 结构备份失败: {error}";
                if (ok) _logger.LogInformation("结构备份: {file}", filePath);
            }
            catch (Exception ex)
            {
                StatusText = $"结构备份异常: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        private async Task ExportAsync()
        {
            // Repeats the CanExecute conditions, because the method can be reached without the
            // command re-checking them.
            if (IsBusy || string.IsNullOrEmpty(SelectedTable)) return;
            IsBusy = true;
            StatusText = $"正在导出 {SelectedTable}...";
            try
            {
                var dir = await PickDirectoryAsync();
                if (string.IsNullOrEmpty(dir)) { StatusText = "已取消（未选择目录）"; return; }

                // The service reports outcome as an (ok, filePath, error) tuple rather than by
                // throwing; the catch below handles only exceptions that escape it.
                var (ok, filePath, error) = await _service.ExportTableAsync(SelectedTable, dir, ExportAsCsv);
                StatusText = ok ? $"✅ 导出完成 ({(ExportAsCsv ? "CSV" : "SQL")}): {filePath}" : $"❌ 导出失败: {error}";
            }
            catch (Exception ex)
            {
                StatusText = $"导出异常: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        private async Task PreviewCleanupAsync()
        {
            if (IsBusy || string.IsNullOrEmpty(CleanupTable)) return;
            IsBusy = true;
            StatusText = "正在预览清理影响...";
            try
            {
                var r = await _service.PreviewCleanupAsync(CleanupTable, CleanupTimeColumn, CleanupKeepDays);
                // A failed preview returns early and leaves the previous PreviewText and
                // CleanupSql in place.
                if (!r.Success) { StatusText = $"预览失败: {r.Error}"; return; }
                // N0 formats the count with thousands grouping and no decimals; with an English
                // culture, 1234567 shows as "1,234,567".
                PreviewText = $"将删除 {r.AffectedRows:N0} 行（约 {r.AffectedSizeText}），保留最近 {CleanupKeepDays} 天";
                CleanupSql = r.DeleteSql;
                StatusText = $"预览完成: 待删 {r.AffectedRows:N0} 行";
            }
            catch (Exception ex)
            {
                StatusText = $"预览异常: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        private async Task ExecuteCleanupAsync()
        {
            if (IsBusy || string.IsNullOrEmpty(CleanupTable)) return;
            // Confirmation comes before IsBusy is set, so declining only updates StatusText and
            // leaves busy state untouched.
            var confirm = MessageBox.Show(
                $"确认删除 {CleanupTable} 表中 {CleanupTimeColumn} 早于 {CleanupKeepDays} 天前的数据？\n此操作不可撤销！",
                "确认清理", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) { StatusText = "已取消清理"; return; }

            IsBusy = true;
            StatusText = "正在执行清理...";
            try
            {
                var r = await _service.ExecuteCleanupAsync(CleanupTable, CleanupTimeColumn, CleanupKeepDays);
                StatusText = r.Success ? $"✅ {r.Detail}" : $"❌ 清理失败: {r.Error}";
                // Busy must be dropped first, or LoadTablesAsync would see IsBusy and return
                // without reloading the sizes.
                IsBusy = false;
                // The reload runs whether or not the cleanup succeeded, and it writes its own
                // status messages over StatusText.
                await LoadTablesAsync();
            }
            catch (Exception ex)
            {
                StatusText = $"清理异常: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        private async Task RunMaintenanceAsync(string op)
        {
            if (IsBusy || string.IsNullOrEmpty(SelectedTable)) return;
            // Only truncate asks for confirmation; vacuum and reindex run straight away.
            if (op == "truncate")
            {
                var confirm = MessageBox.Show(
                    $"确认清空表 {SelectedTable} 的全部数据？\n此操作不可撤销！",
                    "危险操作", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) { StatusText = "已取消"; return; }
            }

            IsBusy = true;
            StatusText = $"正在执行 {op}...";
            try
            {
                // The default arm is not reachable from the three commands, but any other op
                // string still yields a failure result rather than an exception.
                MaintenanceActionResult r = op switch
                {
                    "vacuum" => await _service.VacuumAsync(SelectedTable),
                    "reindex" => await _service.ReindexAsync(SelectedTable),
                    "truncate" => await _service.TruncateAsync(SelectedTable),
                    _ => new MaintenanceActionResult { Success = false, Error = "未知操作" }
                };
                StatusText = r.Success ? $"✅ {r.Detail}" : $"❌ 失败: {r.Error}";
                // Vacuum and truncate change table sizes, so the overview is reloaded after them.
                // Reindex leaves the overview as it is.
                if (op is "vacuum" or "truncate")
                {
                    IsBusy = false;
                    await LoadTablesAsync();
                }
            }
            catch (Exception ex)
            {
                StatusText = $"{op} 异常: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        // ========== 数据迁移（初始数据包） ==========

        private async Task LoadPackableTablesAsync()
        {
            // Also reached from the constructor's continuation, which bypasses CanExecute, so this
            // guard stops it overlapping another running load.
            if (IsBusy) return;
            IsBusy = true;
            StatusText = "正在加载可打包表...";
            try
            {
                var items = await _service.GetPackableTablesAsync();
                PackageSelections.Clear();
                foreach (var item in items) PackageSelections.Add(item);
                // The status text describes the service's default selection: static tables in
                // full, daily quotes for the last 730 days, and large real-time tables left
                // unselected.
                StatusText = $"已加载 {items.Count} 张表（默认: 静态表全量 + 行情日线近730天，实时大表不选）";
                _logger.LogInformation("可打包表已加载: {count} 张", items.Count);
            }
            catch (Exception ex)
            {
                StatusText = $"加载可打包表失败: {ex.Message}";
                _logger.LogError(ex, "加载可打包表失败: {msg}", ex.Message);
            }
            finally { IsBusy = false; }
        }

        private async Task CreatePackageAsync()
        {
            if (IsBusy) return;
            // The folder is picked before IsBusy is set, so cancelling needs no busy cleanup.
            var dir = await PickDirectoryAsync();
            if (string.IsNullOrEmpty(dir)) { StatusText = "已取消（未选择保存目录）"; return; }

            IsBusy = true;
            StatusText = "正在制作初始数据包（大表可能需要较长时间）...";
            try
            {
                // Copies each bound item into a new object, so the service receives a snapshot
                // that later checkbox edits in the UI do not affect.
                var selections = PackageSelections.Select(s => new DataPackageSelectionItem
                {
                    TableName = s.TableName, IsSelected = s.IsSelected,
                    UseRecentDays = s.UseRecentDays, RecentDays = s.RecentDays,
                    TimeColumn = s.TimeColumn
                }).ToList();

                var result = await _service.CreateDataPackageAsync(dir, selections, PackageNotes);
                // A successful result with no manifest reports 0 tables rather than failing.
                StatusText = result.Success
                    ? $"✅ 数据包制作完成: {result.FilePath}（{result.Manifest?.Tables.Count ?? 0} 张表）"
                    : $"❌ 制作失败: {result.Error}";
            }
            catch (Exception ex)
            {
                StatusText = $"制作异常: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        private void SelectImportFile()
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择初始数据包 (.backup)",
                Filter = "数据备份包 (*.backup)|*.backup|所有文件 (*.*)|*.*"
            };
            // ShowDialog returns bool?, and only true counts as a choice. ImportManifestTables is
            // not cleared here; only ReadManifestAsync rebuilds it.
            if (dlg.ShowDialog() == true) ImportFilePath = dlg.FileName;
        }

        private async Task ReadManifestAsync()
        {
            if (IsBusy || string.IsNullOrEmpty(ImportFilePath)) return;
            IsBusy = true;
            StatusText = "正在读取数据包清单...";
            try
            {
                // A null manifest means the file could not be read or parsed. The previous table
                // list and summary are left as they were.
                var manifest = await _service.ReadDataPackageManifestAsync(ImportFilePath);
                if (manifest == null)
                {
                    StatusText = "❌ 无法读取数据包清单（文件损坏或格式不符）";
                    return;
                }
                ImportManifestTables.Clear();
                // Sorted by table name so the list order stays stable regardless of the order
                // inside the package.
                foreach (var t in manifest.Tables.OrderBy(t => t.TableName)) ImportManifestTables.Add(t);
                ImportSummary = $"包内容: {manifest.Tables.Count} 张表 | 生成于 {manifest.CreatedAt:yyyy-MM-dd HH:mm} | {Path.GetFileName(ImportFilePath)}";
                // Clears the report and progress from any earlier import, so they are not shown
                // against the newly read package.
                ImportReport = "";
                ImportProgress = 0;
                StatusText = $"已读取清单，共 {manifest.Tables.Count} 张表，勾选需要导入的表后点击「开始导入」";
            }
            catch (Exception ex)
            {
                StatusText = $"读取清单异常: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        private async Task ImportPackageAsync()
        {
            if (IsBusy || string.IsNullOrEmpty(ImportFilePath)) return;
            // Takes the user's checkbox choices from the manifest list. The service receives only
            // their names.
            var selected = ImportManifestTables.Where(t => t.IsSelected).ToList();
            // With nothing selected, an information box explains why and the import does not start
            // or go busy.
            if (selected.Count == 0) { MessageBox.Show("请至少勾选一张要导入的表", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            var confirm = MessageBox.Show(
                $"确认从数据包导入 {selected.Count} 张表？\n已存在的记录将跳过（不覆盖）。",
                "确认导入", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) { StatusText = "已取消导入"; return; }

            IsBusy = true;
            StatusText = "正在导入数据包...";
            ImportProgress = 0;
            try
            {
                // Progress<T> captures the UI synchronization context when it is created here, so
                // the service's reports update ImportProgress on the UI thread.
                var progress = new Progress<double>(p => ImportProgress = p);
                var tableNames = selected.Select(t => t.TableName).ToList();
                var result = await _service.ImportDataPackageAsync(ImportFilePath, tableNames, progress);
                // Forced to full once the call returns, whether or not every table succeeded.
                ImportProgress = 1;
                var sb = new System.Text.StringBuilder();
                // Report entries get a check mark and warnings a warning sign, one per line.
                // TrimEnd drops the final newline.
                foreach (var r in result.Report) sb.AppendLine("✅ " + r);
                foreach (var w in result.Warnings) sb.AppendLine("⚠️ " + w);
                ImportReport = sb.ToString().TrimEnd();
                // A partial failure still shows how many tables were imported, and points the user
                // to the report text.
                StatusText = result.Success
                    ? $"✅ 导入完成: {result.TablesImported} 张表 / {result.TotalRowsImported:N0} 行"
                    : $"⚠️ 导入有部分问题: 成功 {result.TablesImported} 张表，见下方报告";
            }
            catch (Exception ex)
            {
                StatusText = $"导入异常: {ex.Message}";
            }
            finally { IsBusy = false; }
        }

        // ========== 通用 ==========

        private static async Task<string?> PickDirectoryAsync()
        {
            // Returns the chosen folder, or an empty string when the dialog is dismissed. Callers
            // treat null and empty alike as a cancel. The dialog needs the UI (STA) thread.
            return await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dlg = new OpenFolderDialog { Title = "选择备份/导出目录", Multiselect = false };
                return dlg.ShowDialog() == true ? dlg.FolderName : "";
            });
        }

        private void OpenSqlConsole()
        {
            try
            {
                // Builds a fresh view model for each open, resolving the browser service through
                // Prism's static container locator.
                var vm = new DataBrowserViewModel(
                    ContainerLocator.Current.Resolve<Futures.Core.Data.IDataBrowserService>());
                var view = new DataBrowserView(vm) { Owner = System.Windows.Application.Current.MainWindow };
                // Modal with the main window as owner, so the call blocks until the viewer is
                // closed. Failures to resolve or construct the window land in the catch below.
                view.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusText = $"打开数据查看器失败: {ex.Message}";
                _logger.LogError(ex, "OpenDataBrowser 失败: {msg}", ex.Message);
            }
        }
    }
}

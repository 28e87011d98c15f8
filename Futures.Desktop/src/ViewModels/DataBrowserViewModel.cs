/*
 * Loads the table list from the data browser service once at construction and again on
 * LoadTablesCommand, and runs SqlText through QueryAsync with Limit as the row cap, copying the
 * returned columns and string rows into the bound collections. IsBusy and SqlText both feed
 * ExecuteQueryCommand's CanExecute, so each of their setters re-queries it. Errors from either
 * call are logged and shown in StatusText instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Futures.Core.Data;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 数据查看器（SQL 控制台）：列出 public 下的表，执行只读查询（SELECT / WITH），
/// 结果以列头 + 字符串行给出，DataBrowserView 按列序号绑定每行。
/// </summary>
public class DataBrowserViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("DataBrowser");

    private readonly IDataBrowserService _service;

    public ObservableCollection<string> Tables { get; } = new();
    public ObservableCollection<string> ResultColumns { get; } = new();
    public ObservableCollection<string[]> ResultRows { get; } = new();

    private string? _selectedTable;
    /// <summary>Picking a table puts a query of its rows into the editor.</summary>
    public string? SelectedTable
    {
        get => _selectedTable;
        set
        {
            // Only a real change to a non-empty name rewrites the editor, and embedded quotes are
            // doubled, so a"b becomes "a""b".
            if (SetProperty(ref _selectedTable, value) && !string.IsNullOrEmpty(value))
                SqlText = $"SELECT * FROM \"{value.Replace("\"", "\"\"")}\"";
        }
    }

    private string _sqlText = "";
    public string SqlText
    {
        get => _sqlText;
        set
        {
            // Blank or whitespace-only text disables execution, so each edit re-queries the
            // command.
            if (SetProperty(ref _sqlText, value))
                ExecuteQueryCommand.RaiseCanExecuteChanged();
        }
    }

    private int _limit = 500;
    /// <summary>Most rows read from one query.</summary>
    public int Limit
    {
        get => _limit;
        // Passed unchanged to QueryAsync, and no range is enforced here.
        set => SetProperty(ref _limit, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                ExecuteQueryCommand.RaiseCanExecuteChanged();
        }
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public DelegateCommand ExecuteQueryCommand { get; }
    public DelegateCommand LoadTablesCommand { get; }

    public DataBrowserViewModel(IDataBrowserService service)
    {
        _service = service;
        ExecuteQueryCommand = new DelegateCommand(async () => await ExecuteQueryAsync(),
            () => !IsBusy && !string.IsNullOrWhiteSpace(SqlText));
        LoadTablesCommand = new DelegateCommand(async () => await LoadTablesAsync());
        // Not awaited, because LoadTablesAsync catches its own exceptions, so a failed load
        // surfaces only in StatusText.
        _ = LoadTablesAsync();
    }

    private async Task LoadTablesAsync()
    {
        try
        {
            var tables = await _service.GetTablesAsync();
            // Clearing happens only after the service returns, so a failed load keeps the previous
            // list.
            Tables.Clear();
            foreach (var t in tables) Tables.Add(t);
            StatusText = $"共 {tables.Count} 张表";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载表清单失败: {msg}", ex.Message);
            StatusText = $"加载表清单失败: {ex.Message}";
        }
    }

    private async Task ExecuteQueryAsync()
    {
        IsBusy = true;
        StatusText = "正在查询...";
        try
        {
            // A thrown query leaves the previous columns and rows on screen.
            var (columns, rows, elapsedMs) = await _service.QueryAsync(SqlText, Limit);
            // Rows are cleared before the columns change, so the grid never binds old rows to new
            // columns.
            ResultRows.Clear();
            ResultColumns.Clear();
            foreach (var c in columns) ResultColumns.Add(c);
            foreach (var r in rows) ResultRows.Add(r);
            // Reaching the cap is inferred from the count: with Limit 500, exactly 500 rows shows
            // the cap note even if no more rows exist.
            StatusText = rows.Count >= Limit
                ? $"返回 {rows.Count} 行（已达上限 {Limit}），耗时 {elapsedMs} ms"
                : $"返回 {rows.Count} 行，耗时 {elapsedMs} ms";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "查询失败: {msg}", ex.Message);
            StatusText = $"查询失败: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

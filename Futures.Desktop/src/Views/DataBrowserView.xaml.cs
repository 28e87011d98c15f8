/*
 * Shows a window whose result grid gets its columns from the view model's list of column names,
 * rebuilding them whenever that list changes.
 */
using System.Windows;
using System.Windows.Controls;
using Futures.Desktop.ViewModels;

namespace Futures.Desktop.Views;

public partial class DataBrowserView : Window
{
    private readonly DataBrowserViewModel _vm;

    public DataBrowserView(DataBrowserViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = _vm;

        // Columns are built only when the list changes, so names present before this line appear
        // after the next change.
        _vm.ResultColumns.CollectionChanged += OnColumnsChanged;
    }

    private void OnColumnsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (FindName("ResultGrid") is not DataGrid grid) return;

        // Every change rebuilds all columns from scratch.
        grid.Columns.Clear();
        for (int i = 0; i < _vm.ResultColumns.Count; i++)
        {
            // Column i binds to index i of each row item, so header "Price" at index 2 shows
            // row[2].
            var col = new DataGridTextColumn
            {
                Header = _vm.ResultColumns[i],
                Binding = new System.Windows.Data.Binding($"[{i}]") { Mode = System.Windows.Data.BindingMode.OneWay },
                IsReadOnly = true
            };
            grid.Columns.Add(col);
        }
    }
}

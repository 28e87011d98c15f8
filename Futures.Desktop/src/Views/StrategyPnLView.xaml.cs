/*
 * Code-behind for a view whose data grid clears the selection when an already selected row is
 * clicked again.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Futures.Desktop.Views;

public partial class StrategyPnLView : UserControl
{
    public StrategyPnLView()
    {
        InitializeComponent();
    }

    private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var dataGrid = (DataGrid)sender;
        var row = TryFindFromPoint<DataGridRow>(dataGrid, e.GetPosition(dataGrid));
        if (row == null || row.Item == null) return;

        // Marking the event handled stops the grid's default click handling, which would otherwise
        // reselect the row.
        if (row.IsSelected)
        {
            dataGrid.SelectedItem = null;
            e.Handled = true;
        }
    }
}

/*
 * Code-behind that copies the matrix list's multi-selection into the view model whenever it
 * changes, then has the correlation command re-evaluate whether it can run.
 */
using Futures.Desktop.ViewModels;
using Futures.Module.Shared.Models;
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class StatisticalTestingView : UserControl
{
    public StatisticalTestingView()
    {
        InitializeComponent();
    }

    private void OnMatrixProductSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not StatisticalTestingViewModel vm)
        {
            return;
        }

        // Rebuilt from scratch on every change; items that are not ProductDisplayItem are skipped.
        vm.SelectedProductsForMatrix.Clear();
        foreach (object? item in MatrixProductList.SelectedItems)
        {
            if (item is ProductDisplayItem p)
            {
                vm.SelectedProductsForMatrix.Add(p);
            }
        }

        vm.RunCorrelationCommand.RaiseCanExecuteChanged();
    }
}

/*
 * Code-behind for the backtest view; only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class BacktestView : UserControl
{
    public BacktestView()
    {
        InitializeComponent();
    }
}

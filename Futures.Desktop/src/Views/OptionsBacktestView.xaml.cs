/*
 * Code-behind for the options backtest view that only loads its XAML.
 */
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class OptionsBacktestView : UserControl
{
    public OptionsBacktestView()
    {
        InitializeComponent();
    }
}

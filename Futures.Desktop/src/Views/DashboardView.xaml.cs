/*
 * Code-behind for the dashboard view that only loads its XAML.
 */
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for the risk dashboard view that only loads its XAML.
 */
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class RiskDashboardView : UserControl
{
    public RiskDashboardView()
    {
        InitializeComponent();
    }
}

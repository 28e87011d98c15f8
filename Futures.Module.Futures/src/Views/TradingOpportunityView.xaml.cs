/*
 * Code-behind for a WPF user control that only loads the layout declared in XAML.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;
public partial class TradingOpportunityView : UserControl
{
    public TradingOpportunityView()
    {
        InitializeComponent();
    }
}

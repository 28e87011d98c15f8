/*
 * Code-behind that only builds the controls declared in the paired XAML.
 */
using System.Windows.Controls;

namespace Futures.Module.Stock.Views;

public partial class StockAnalysisView : UserControl
{
    public StockAnalysisView()
    {
        InitializeComponent();
    }
}

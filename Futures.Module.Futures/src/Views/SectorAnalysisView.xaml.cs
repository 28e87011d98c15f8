/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;
public partial class SectorAnalysisView : UserControl
{
    public SectorAnalysisView()
    {
        InitializeComponent();
    }
}

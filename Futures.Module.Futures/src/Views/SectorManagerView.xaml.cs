/*
 * Code-behind for a WPF user control; its layout and bindings come from XAML.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;
public partial class SectorManagerView : UserControl
{
    public SectorManagerView()
    {
        InitializeComponent();
    }
}

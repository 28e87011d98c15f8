/*
 * Code-behind that only loads the XAML layout for this view.
 */
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class SystemMonitorView : UserControl
{
    public SystemMonitorView()
    {
        InitializeComponent();
    }
}

/*
 * WPF user control code-behind whose constructor only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class SchedulerConfigView : UserControl
{
    public SchedulerConfigView()
    {
        InitializeComponent();
    }
}

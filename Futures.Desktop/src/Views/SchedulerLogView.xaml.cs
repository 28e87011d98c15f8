/*
 * WPF user control code-behind; its constructor only builds the XAML-defined content.
 */
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class SchedulerLogView : UserControl
{
    public SchedulerLogView()
    {
        InitializeComponent();
    }
}

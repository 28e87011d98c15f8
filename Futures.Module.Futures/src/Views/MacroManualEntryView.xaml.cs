/*
 * Code-behind that only loads this control's XAML layout.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;

public partial class MacroManualEntryView : UserControl
{
    public MacroManualEntryView()
    {
        InitializeComponent();
    }
}

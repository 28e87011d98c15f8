/*
 * Code-behind for a WPF user control whose whole content is declared in its XAML.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;

/// <summary>
/// SpreadPairConfigView.xaml 的交互逻辑
/// </summary>
public partial class SpreadPairConfigView : UserControl
{
    public SpreadPairConfigView()
    {
        InitializeComponent();
    }
}

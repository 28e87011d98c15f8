/*
 * Code-behind whose only logic is loading the control's XAML layout.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;

/// <summary>
/// FuturesListView.xaml 的交互逻辑
/// </summary>
public partial class FuturesListView : UserControl
{
    public FuturesListView()
    {
        InitializeComponent();
    }
}

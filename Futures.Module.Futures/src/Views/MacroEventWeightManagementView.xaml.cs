/*
 * Code-behind for the weight management control; it only loads its XAML layout in the constructor.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;

/// <summary>
/// MacroEventWeightManagementView.xaml 的交互逻辑
/// 宏观事件权重参数管理视图
/// </summary>
public partial class MacroEventWeightManagementView : UserControl
{
    public MacroEventWeightManagementView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for the rule management control; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;

/// <summary>
/// MacroEventRuleManagementView.xaml 的交互逻辑
/// 宏观影响传导规则管理视图
/// </summary>
public partial class MacroEventRuleManagementView : UserControl
{
    public MacroEventRuleManagementView()
    {
        InitializeComponent();
    }
}

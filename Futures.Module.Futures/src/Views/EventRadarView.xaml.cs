using System.Windows.Controls;

namespace Futures.Module.Futures.Views;

/// <summary>
/// EventRadarView.xaml 的交互逻辑
/// M-27 事件扫描雷达视图
/// </summary>
public partial class EventRadarView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the paired XAML; nothing else is set up here.
    /// </summary>
    public EventRadarView()
    {
        InitializeComponent();
    }
}

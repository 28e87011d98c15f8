using System.Windows.Controls;

namespace Futures.Module.Options.Views;

/// <summary>
/// VolatilityCloudView.xaml 的交互逻辑
/// </summary>
public partial class VolatilityCloudView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the paired XAML; all behaviour is bound to the view-model
    /// the shell sets as DataContext.
    /// </summary>
    public VolatilityCloudView()
    {
        InitializeComponent();
    }
}

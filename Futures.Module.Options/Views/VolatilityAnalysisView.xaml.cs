using System.Windows.Controls;

namespace Futures.Module.Options.Views;

/// <summary>
/// VolatilityAnalysisView.xaml 的交互逻辑
/// </summary>
public partial class VolatilityAnalysisView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the paired XAML; all behaviour is bound to the view-model
    /// the shell sets as DataContext.
    /// </summary>
    public VolatilityAnalysisView()
    {
        InitializeComponent();
    }
}

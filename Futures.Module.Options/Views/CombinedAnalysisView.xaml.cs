using System.Windows.Controls;

namespace Futures.Module.Options.Views;

/// <summary>
/// CombinedAnalysisView.xaml 的交互逻辑
/// </summary>
public partial class CombinedAnalysisView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the paired XAML; all behaviour is bound to the view-model
    /// the shell sets as DataContext.
    /// </summary>
    public CombinedAnalysisView()
    {
        InitializeComponent();
    }
}

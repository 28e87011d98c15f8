using System.Windows.Controls;

namespace Futures.Module.Futures.Views;

/// <summary>
/// FuturesRankingQueryView.xaml 的交互逻辑
/// 查询推荐, 展示数据库中已有的历史推荐记录
/// </summary>
public partial class FuturesRankingQueryView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the paired XAML; this view adds no code-behind logic.
    /// </summary>
    public FuturesRankingQueryView()
    {
        InitializeComponent();
    }
}

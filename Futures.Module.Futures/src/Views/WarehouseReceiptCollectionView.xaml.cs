/*
 * Code-behind for a WPF user control defined in markup.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;

/// <summary>
/// WarehouseReceiptCollectionView.xaml 的交互逻辑
/// </summary>
public partial class WarehouseReceiptCollectionView : UserControl
{
    public WarehouseReceiptCollectionView()
    {
        // Builds the control's content from its XAML before anything uses it.
        InitializeComponent();
    }
}

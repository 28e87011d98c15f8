/*
 * Code-behind for the contract parameter view that only loads its XAML.
 */
using System.Windows.Controls;

namespace Futures.Desktop.Views;

public partial class ContractParamView : UserControl
{
    public ContractParamView()
    {
        InitializeComponent();
    }
}

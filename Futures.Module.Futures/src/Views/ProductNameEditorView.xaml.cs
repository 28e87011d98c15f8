/*
 * Code-behind for a WPF user control whose content is declared entirely in XAML.
 */
using System.Windows.Controls;

namespace Futures.Module.Futures.Views;
public partial class ProductNameEditorView : UserControl
{
    public ProductNameEditorView()
    {
        InitializeComponent();
    }
}

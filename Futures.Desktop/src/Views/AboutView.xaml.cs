/*
 * About window code-behind; the view-model constructor chains to the parameterless one, then sets
 * DataContext.
 */
using System.Windows;
using Futures.Desktop.ViewModels;

namespace Futures.Desktop.Views;

public partial class AboutView : Window
{
    public AboutView()
    {
        InitializeComponent();
    }

    public AboutView(AboutViewModel vm) : this()
    {
        DataContext = vm;
    }
}

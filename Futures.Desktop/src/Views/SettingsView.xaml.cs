/*
 * Shows the view model's CTP password in the password box once the view loads, and writes the
 * box's text back into the view model before each save.
 */
using System.Windows.Controls;
using System.Windows;
using Futures.Desktop.ViewModels;

namespace Futures.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        Loaded += (_, __) =>
        {
            if (DataContext is SettingsViewModel vm)
            {
                CtpPasswordBox.Password = vm.CtpPassword;
                vm.BeforeSave += () => vm.CtpPassword = CtpPasswordBox.Password;
            }
        };
    }
}

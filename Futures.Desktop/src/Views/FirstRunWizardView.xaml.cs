/*
 * Code-behind for the first-run setup dialog, which gets its view model after construction.
 * AttachViewModel turns the model's close request into a dialog result and saves configuration
 * only when the wizard was not skipped. The password handlers copy each PasswordBox value into the
 * model by hand, because PasswordBox.Password is not bindable, and write any failure to a log
 * file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Futures.Desktop.ViewModels;

namespace Futures.Desktop.Views;

public partial class FirstRunWizardView : Window
{
    /// <summary>
    /// Null until AttachViewModel runs, so password events raised before that are ignored.
    /// </summary>
    private FirstRunWizardViewModel? _vm;

    public FirstRunWizardView()
    {
        InitializeComponent();
    }

    public void AttachViewModel(FirstRunWizardViewModel vm)
    {
        _vm = vm;
        DataContext = vm;

        vm.CloseRequested += () =>
        {
            if (vm.WasSkipped)
            {
                DialogResult = false;
            }
            else
            {
                vm.SaveConfigOnly();
                DialogResult = true;
            }
            Close();
        };

        // Also saves on any close that ends with a true dialog result, not only on the close
        // request above.
        Closing += (_, _) =>
        {
            if (DialogResult == true)
            {
                vm.SaveConfigOnly();
            }
        };
    }

    private void OnTqPasswordChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            _vm?.SetPassword(TqPasswordBox.Password);
        }
        catch (Exception ex)
        {
            // The file sits under logs in the application base directory, and each entry is
            // stamped with the local time.
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "wizard_errors.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 天勤密码输入异常: {ex}\n");
        }
    }

    private void OnPgPasswordChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            _vm?.SetPgPassword(PgPasswordBox.Password);
        }
        catch (Exception ex)
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "wizard_errors.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 数据库密码输入异常: {ex}\n");
        }
    }
}

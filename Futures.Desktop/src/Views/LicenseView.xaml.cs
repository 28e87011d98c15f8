/*
 * Binds a LicenseViewModel to the window once AttachViewModel is called.
 */
using System.Windows;
using Futures.Desktop.ViewModels;

namespace Futures.Desktop.Views;

/// <summary>
/// 授权对话框的 view-model 注入。
/// 激活成功后自动关闭并以 DialogResult=true 返回。
/// </summary>
public partial class LicenseView : Window
{
    public LicenseView()
    {
        InitializeComponent();
    }

    public void AttachViewModel(LicenseViewModel vm)
    {
        DataContext = vm;
        // The window has no DataContext and no close handler until this runs.
        vm.Activated += () =>
        {
            DialogResult = true;
            Close();
        };
    }
}

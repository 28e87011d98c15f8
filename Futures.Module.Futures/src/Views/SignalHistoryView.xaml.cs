/*
 * Ties the auto-close monitor subscription of a SignalHistoryViewModel DataContext to the view's
 * time on screen: subscribe on Loaded and unsubscribe on Unloaded, ignoring any other DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Futures.Module.Futures.ViewModels;

namespace Futures.Module.Futures.Views;

/// <summary>
/// SignalHistoryView.xaml 的背后代码
/// </summary>
public partial class SignalHistoryView : UserControl
{
    public SignalHistoryView()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            // 订阅自动平仓实时监控
            if (DataContext is SignalHistoryViewModel vm)
                vm.SubscribeAutoCloseMonitor();
        };

        // WPF can raise Loaded and Unloaded again each time the view re-enters or leaves the
        // visual tree, so each pair brackets one visible span.
        Unloaded += (_, _) =>
        {
            // 取消订阅
            if (DataContext is SignalHistoryViewModel vm)
                vm.UnsubscribeAutoCloseMonitor();
        };
    }
}

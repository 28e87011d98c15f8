/*
 * Acts as the main window: on first load it maximizes, sends the view model to "Dashboard",
 * disables sidebar buttons whose tag has no registered view, and starts a background check that
 * shows a reminder bar for today's expiring futures and options and today's memo. Menu clicks move
 * a single highlight between buttons, tracked in _activeSubMenu, and navigate by the button's tag.
 * Group clicks toggle a named StackPanel and swap the arrow prefix in the group button's text. The
 * About button resolves services from the Prism container and opens a modal dialog. Errors in menu
 * setup, reminder loading and the About dialog are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Desktop.ViewModels;
using Microsoft.Extensions.Logging;

namespace Futures.Desktop;

public partial class ShellWindow : Window
{
    private readonly IFuturesDataService _dataService;
    private readonly ICalendarMemoService _memoService;
    /// <summary>
    /// The last highlighted menu button, null until the first click; OnMenuClick resets its colors
    /// before highlighting a new one, so only one button stays blue.
    /// </summary>
    private Button? _activeSubMenu;
    private static readonly ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("Shell");

    public ShellWindow(IFuturesDataService dataService, ICalendarMemoService memoService)
    {
        InitializeComponent();
        _dataService = dataService;
        _memoService = memoService;
        DataContext = new ShellWindowViewModel();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes this setup run once, since WPF can raise Loaded again for the
        // same window.
        Loaded -= OnLoaded;
        // Maximize window so content is fully visible by default
        WindowState = WindowState.Maximized;
        var vm = DataContext as ShellWindowViewModel;
        vm?.NavigateTo("Dashboard");

        // 控制菜单可用性（未安装的模块显示为禁用）
        if (vm != null)
        {
            // Runs inside Loaded so the visual tree already exists; before that, FindMenuButtons
            // would find no children to walk.
            ApplyMenuAvailability(vm);
        }

        // The task is discarded on purpose; the method catches and logs its own exceptions, so
        // nothing goes unobserved.
        _ = CheckTodayRemindersAsync();
    }

    /// <summary>
    /// 遍历侧边栏菜单按钮，对尚未安装的模块将其置为禁用并添加「未安装」提示。
    /// </summary>
    private void ApplyMenuAvailability(ShellWindowViewModel vm)
    {
        try
        {
            foreach (var btn in FindMenuButtons(this))
            {
                var tag = btn.Tag as string;
                // Tag-less buttons and group toggles are skipped, because a "Group_" tag names a
                // panel for OnGroupClick rather than a view.
                if (tag == null || tag.StartsWith("Group_", StringComparison.Ordinal))
                    continue;

                // Buttons are only ever disabled here, never re-enabled, so a view registered
                // later keeps its button greyed until the window is rebuilt.
                var installed = vm.IsViewRegistered(tag);
                if (!installed)
                {
                    btn.IsEnabled = false;
                    btn.Foreground = System.Windows.Media.Brushes.Gray;
                    btn.ToolTip = "该功能模块未安装，可到「系统 → 模块管理」下载安装";
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "菜单可用性应用失败: {msg}", ex.Message);
        }
    }

    /// <summary>
    /// Depth-first, lazy walk that yields every Button under root, including Buttons nested inside
    /// other Buttons; callers filter by Tag.
    /// </summary>
    private static IEnumerable<Button> FindMenuButtons(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is Button b)
                yield return b;
            foreach (var nested in FindMenuButtons(child))
                yield return nested;
        }
    }

    private async Task CheckTodayRemindersAsync()
    {
        try
        {
            // Waits until the database signals it is ready before any query runs.
            await DatabaseReadiness.WaitAsync();
            var today = DateTime.Today;
            var parts = new List<string>();

            var futures = await _dataService.GetTodayExpiringFuturesAsync();
            if (futures.Count > 0)
            {
                var symbols = string.Join(", ", futures.Select(f => f.Symbol));
                parts.Add($"期货到期: {symbols}");
            }

            var options = await _dataService.GetTodayExpiringOptionsAsync();
            if (options.Count > 0)
            {
                // Lists underlying symbols rather than option contracts, dropping empty ones and
                // duplicates; three options on "IF" plus one with no underlying yield just "IF".
                var symbols = string.Join(", ", options.Select(o => o.UnderlyingSymbol).Where(s => !string.IsNullOrEmpty(s)).Distinct());
                parts.Add($"期权到期: {symbols}");
            }

            var memo = await _memoService.GetByDateAsync(today);
            if (memo != null && !string.IsNullOrWhiteSpace(memo.MemoText))
            {
                // A 75-character memo shows its first 60 characters followed by "…"; a memo of 60
                // characters or fewer is shown whole.
                var preview = memo.MemoText.Length > 60 ? memo.MemoText[..60] + "…" : memo.MemoText;
                parts.Add($"备忘录: {preview}");
            }

            // With nothing to report, the bar keeps its default visibility.
            if (parts.Count > 0)
            {
                // Sends the update to the UI dispatcher, so the controls are touched on the UI
                // thread whichever thread the awaits resumed on.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    TodayReminderText.Text = string.Join("  |  ", parts);
                    TodayReminderBar.Visibility = Visibility.Visible;
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reminder check error: {Message}", ex.Message);
        }
    }

    private void OnCloseReminder(object sender, RoutedEventArgs e)
    {
        TodayReminderBar.Visibility = Visibility.Collapsed;
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string viewName)
        {
            _logger.LogInformation("OnMenuClick: {ViewName}", viewName);
            if (_activeSubMenu != null)
            {
                _activeSubMenu.Background = System.Windows.Media.Brushes.Transparent;
                _activeSubMenu.Foreground = System.Windows.Media.Brushes.White;
            }
            // Each click builds a new blue brush; the previous button goes back to a transparent
            // background and white text.
            btn.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(13, 110, 253));
            btn.Foreground = System.Windows.Media.Brushes.White;
            _activeSubMenu = btn;

            var vm = DataContext as ShellWindowViewModel;
            vm?.NavigateTo(viewName);
        }
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Services are resolved on every click; if resolution fails, the error is logged and
            // no dialog opens.
            var container = Prism.Ioc.ContainerLocator.Current;
            var updateService = container.Resolve<Futures.Core.Services.IUpdateService>();
            var licenseManager = container.Resolve<Futures.Core.Services.ILicenseManager>();
            var vm = new AboutViewModel(updateService, licenseManager);
            var dlg = new Views.AboutView(vm) { Owner = this };
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开关于窗口失败: {msg}", ex.Message);
        }
    }

    private void OnGroupClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string groupName)
        {
            // The group button's Tag holds the x:Name of its StackPanel; if no StackPanel has that
            // name, the click does nothing.
            if (FindName(groupName) is StackPanel menu)
            {
                menu.Visibility = menu.Visibility == Visibility.Visible
                    ? Visibility.Collapsed
                    : Visibility.Visible;

                // Add visual indicator for expanded/collapsed state
                var content = btn.Content?.ToString() ?? "";
                var arrow = menu.Visibility == Visibility.Visible ? "  ▼ " : "  ▶ ";
                // Assumes the first four characters are the arrow prefix, so "  ▶ Data" becomes "
                // ▼ Data"; shorter text is left as it is while the panel still toggles.
                if (content.Length >= 4)
                {
                    btn.Content = arrow + content.Substring(4);
                }

                _logger.LogInformation("Group {GroupName}: {State}", groupName,
                    menu.Visibility == Visibility.Visible ? "展开" : "折叠");
            }
        }
    }
}

/*
 * Keeps one tray icon for the process and shows balloon notifications for risk alerts, hot
 * opportunities, mid-term reversals and informational messages. Every Show method funnels into
 * ShowBalloon, which stores the balloon's click action in a single field before showing it. The
 * opportunity balloon opens a detail window on click and the info balloon navigates to a page. The
 * icon is made visible in the constructor and hidden again in Dispose.
 */
using Futures.Core.Models;
using Futures.Desktop.Views;
using Futures.Module.Shared.Navigation;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Futures.Desktop.Services;

/// <summary>
/// 系统托盘通知服务：托盘图标 + 气泡通知（Windows Forms NotifyIcon）。
/// 在 UI 线程上创建和调用；点击气泡执行最近一条通知的动作。
/// </summary>
public class TrayNotificationService : ITrayNotificationService
{
    private const int BalloonTimeoutMs = 5000;

    private readonly INavigationService _navigationService;
    private readonly System.Windows.Forms.NotifyIcon _notifyIcon;
    // The click action of the latest balloon; a balloon without one clears it.
    private Action? _balloonClick;

    public TrayNotificationService(INavigationService navigationService)
    {
        _navigationService = navigationService;
        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Futures Desktop",
            Visible = true
        };
        // The field is read at click time, so the action run is that of the latest balloon shown,
        // whichever balloon was clicked.
        _notifyIcon.BalloonTipClicked += (_, _) => _balloonClick?.Invoke();
    }

    /// <summary>只通知 critical 级别的风控告警。</summary>
    public void ShowAlert(RiskAlert alert)
    {
        // Any level other than the exact lower-case string "critical" is ignored, because the
        // comparison is ordinal and case-sensitive.
        if (alert.AlertLevel != "critical") return;
        ShowBalloon($"{alert.AlertIcon} 风控告警: {alert.RuleName}", alert.Message,
            System.Windows.Forms.ToolTipIcon.Error, null);
    }

    /// <summary>点击打开强烈关注机会详情窗口。</summary>
    public void ShowOpportunityAlert(string title, string message, IReadOnlyList<TradingOpportunity>? hotOpportunities = null)
    {
        // A null list opens the window with an empty list rather than passing null.
        ShowBalloon(title, message, System.Windows.Forms.ToolTipIcon.Info,
            () => HotOpportunityDetailWindow.Show(Application.Current.MainWindow, hotOpportunities ?? Array.Empty<TradingOpportunity>()));
    }

    public void ShowMidTermReversalAlert(string title, string message, IReadOnlyList<MidTermReversalInfo> reversals)
    {
        // No click action: clicking this balloon does nothing, and it also clears an earlier
        // balloon's action.
        ShowBalloon(title, message, System.Windows.Forms.ToolTipIcon.Warning, null);
    }

    /// <summary>点击跳转到 navigateTarget 页面。</summary>
    public void ShowInfoAlert(string title, string message, string navigateTarget = "SignalHistory")
    {
        ShowBalloon(title, message, System.Windows.Forms.ToolTipIcon.Info, () =>
        {
            // Brings the main window forward before navigating; when there is no main window,
            // navigation still runs.
            Application.Current.MainWindow?.Activate();
            _navigationService.NavigateTo(navigateTarget);
        });
    }

    private void ShowBalloon(string title, string message, System.Windows.Forms.ToolTipIcon icon, Action? onClick)
    {
        // Stored before the balloon is shown, so the handler attached in the constructor finds the
        // new action as soon as the balloon can be clicked.
        _balloonClick = onClick;
        _notifyIcon.ShowBalloonTip(BalloonTimeoutMs, title, message, icon);
    }

    public void Dispose()
    {
        // Hidden first, so the icon does not linger in the notification area after exit.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}

/*
 * Shows one execution's auto-trade log steps in a modeless window. The static Show keeps the
 * window in a shared field, creates it on the first call, refills it through Populate on each
 * call, and clears the field when it closes. Populate builds the header from the first entry, so
 * Show returns early on an empty list.
 */
using System.Linq;
using System.Windows;
using Futures.Core.Models;
using Futures.Module.Shared.Models;

namespace Futures.Desktop.Views;

/// <summary>
/// 自动交易「实时链路」打开的非模态明细窗。
/// 把某合约本次执行的全部步骤传进来，在 owner 窗口上弹这个窗口。
/// 只复用一个实例：重复点击只刷新内容，避免堆出一摞链路窗。
/// </summary>
public partial class AutoTradeChainWindow : Window
{
    /// <summary>
    /// Shared across all calls. It is null when no window is open and is reset by the Closed
    /// handler.
    /// </summary>
    private static AutoTradeChainWindow? _activeWindow;

    /// <summary>在 owner 窗口上弹出（或刷新已打开的）该合约本次执行的链路。chain 应按时间升序。</summary>
    public static void Show(Window? owner, System.Collections.Generic.IReadOnlyList<AutoTradeLogEntry> chain)
    {
        if (chain == null || chain.Count == 0)
        {
            return;
        }

        var win = _activeWindow;
        if (win == null)
        {
            win = new AutoTradeChainWindow
            {
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            _activeWindow = win;
            win.Closed += (_, _) =>
            {
                // Clear the field only if it still points at this window, so a newer instance is
                // not dropped.
                if (ReferenceEquals(_activeWindow, win))
                {
                    _activeWindow = null;
                }
            };
        }

        win.Populate(chain);

        // Show only when hidden; Activate then brings an already open window to the front.
        if (!win.IsVisible)
        {
            win.Show();
        }

        win.Activate();
    }

    private AutoTradeChainWindow()
    {
        InitializeComponent();
    }

    private void Populate(System.Collections.Generic.IReadOnlyList<AutoTradeLogEntry> chain)
    {
        var first = chain[0];
        // 标题用合约代码，没有就退回品种。
        var subject = string.IsNullOrEmpty(first.Contract) ? first.ProductId : first.Contract;

        // 关联信号号取链路中第一个大于 0 的信号号；没有则不显示。
        var sourceSignalId = chain.Select(c => c.SignalId).FirstOrDefault(s => s > 0);
        HeaderText.Text = $"🔗 {subject} 完整链路";
        SubtitleText.Text = $"{first.StrategyName}-{first.Direction} · 执行号 #{first.ExecutionId}" +
                            (sourceSignalId > 0 ? $" · 关联信号 #{sourceSignalId}" : "") +
                            $" · 共 {chain.Count} 步";
        ChainList.ItemsSource = chain.Select(AutoTradeExecutionItem.From).ToList();
    }
}

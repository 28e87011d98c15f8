/*
 * Shows one shared window that lists hot trading opportunities. The static Show reuses the open
 * instance through _activeWindow, refills it with Populate and brings it to the front, so repeated
 * calls update one window instead of opening more. Each row's button sends its product id to the
 * navigation service and then opens the FuturesAnalysis view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Futures.Core.Models;
using Futures.Module.Shared.Models;
using Futures.Module.Shared.Navigation;
using Prism.Ioc;

namespace Futures.Desktop.Views;

public partial class HotOpportunityDetailWindow : Window
{
    /// <summary>
    /// The Closed handler clears this, so the next Show after a close builds a new window.
    /// </summary>
    private static HotOpportunityDetailWindow? _activeWindow;

    public static void Show(Window? owner, IReadOnlyList<TradingOpportunity> hot)
    {
        var win = _activeWindow;
        if (win is null)
        {
            // Owner and start position are set only here, so later calls with a different owner
            // keep the first one.
            win = new HotOpportunityDetailWindow
            {
                Owner = owner,
                WindowStartupLocation = owner is null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner
            };
            _activeWindow = win;
            win.Closed += (_, _) =>
            {
                // Clears the field only if it still refers to this window.
                if (ReferenceEquals(_activeWindow, win))
                {
                    _activeWindow = null;
                }
            };
        }

        win.Populate(hot);

        if (!win.IsVisible)
        {
            win.Show();
        }
        win.Activate();
    }

    private HotOpportunityDetailWindow()
    {
        InitializeComponent();
    }

    private void Populate(IReadOnlyList<TradingOpportunity> hot)
    {
        // With three items the title shows a count of 3, and an empty list falls back to the
        // generic title.
        HeaderText.Text = hot.Count > 0
            ? $"🔥 强烈关注机会 ({hot.Count})"
            : "🔥 交易机会详情";
        // The time is taken when the list is populated, not from the opportunities.
        SubtitleText.Text = $"扫描时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        OpportunityList.ItemsSource = hot.Select(OpportunityItem.From).ToList();
    }

    private void OnOpenDetail(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: OpportunityItem item } && !string.IsNullOrWhiteSpace(item.ProductId))
        {
            var nav = ContainerLocator.Current.Resolve<INavigationService>();
            nav.PublishProductSelection(item.ProductId, "FuturesAnalysis");
            nav.NavigateTo("FuturesAnalysis");
        }
    }
}

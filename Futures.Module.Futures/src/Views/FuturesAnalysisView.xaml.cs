/*
 * Keeps at most one strategy card selected: a click clears every strategy's IsSelected flag and
 * resets the previously highlighted border. It then either highlights the clicked card and sets
 * the view model's SelectedStrategy, or, if that card was already selected, clears both.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Futures.Core.Models;
using Futures.Module.Futures.ViewModels;

namespace Futures.Module.Futures.Views;

/// <summary>
/// FuturesAnalysisView.xaml 的交互逻辑
/// </summary>
public partial class FuturesAnalysisView : UserControl
{
    /// <summary>
    /// The last border given the selected look, or null; it is kept so the next click can restore
    /// its normal colours.
    /// </summary>
    private Border? _selectedCardBorder;

    public FuturesAnalysisView()
    {
        InitializeComponent();
    }

    private void OnCardPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The handler does nothing unless the sender is a Border bound to a ScoredFuturesStrategy.
        if (sender is not Border cardBorder)
            return;

        if (cardBorder.DataContext is not ScoredFuturesStrategy strategy)
            return;

        if (DataContext is not FuturesAnalysisViewModel vm)
            return;

        // This is read before the loop clears every flag, so clicking the selected card again
        // toggles it off.
        var wasSelected = strategy.IsSelected;

        // Deselect all strategies
        foreach (var item in vm.FuturesStrategies)
        {
            item.IsSelected = false;
        }

        // Reset previously selected card border visual
        if (_selectedCardBorder != null)
        {
            _selectedCardBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x5E)); // #3A3A5E
            _selectedCardBorder.Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x3E)); // #2A2A3E
            _selectedCardBorder.BorderThickness = new Thickness(1);
        }

        if (!wasSelected)
        {
            // Select this strategy
            strategy.IsSelected = true;

            // Apply selected app style to the clicked card
            cardBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0x0D, 0x6E, 0xFD)); // #0D6EFD
            cardBorder.Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x2A, 0x4E)); // #1A2A4E
            cardBorder.BorderThickness = new Thickness(2);

            _selectedCardBorder = cardBorder;
            vm.SelectedStrategy = strategy;
        }
        else
        {
            // Deselect
            _selectedCardBorder = null;
            vm.SelectedStrategy = null;
        }

        // Stops the routed click from travelling further.
        e.Handled = true;
    }
}

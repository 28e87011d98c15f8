using System.Windows;
using System.Windows.Controls;
using Futures.Desktop.ViewModels;

namespace Futures.Desktop.Views;

public partial class CampSettingsView : UserControl
{
    /// <summary>
    /// View only; all behaviour is bound to its view-model.
    /// </summary>
    public CampSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The delete button sits inside a keyword template nested in a CampSettingItem template, so
    /// both the keyword and its owning item must be recovered from the visual tree.
    /// </summary>
    private void OnRemoveKeyword(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        // The button's DataContext is the keyword string itself
        if (button.DataContext is not string keyword) return;

        // We need the parent item's ViewModel to call RemoveKeyword
        // Walk up the visual tree to find the CampSettingItem DataContext
        var item = FindParentDataContext<CampSettingItem>(button);
        if (item is null) return;

        // Removal is delegated to the view-model so the item's keyword collection changes in one
        // place.
        if (DataContext is CampSettingsViewModel vm)
        {
            vm.RemoveKeyword(item, keyword);
        }
    }

    /// <summary>
    /// Returns the nearest DataContext of type T, starting at the child itself; returns null when
    /// the tree root is reached without a match.
    /// </summary>
    private static T? FindParentDataContext<T>(System.Windows.DependencyObject child) where T : class
    {
        while (child is not null)
        {
            if (child is FrameworkElement fe && fe.DataContext is T vm)
                return vm;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return default;
    }
}

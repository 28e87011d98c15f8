using System.Windows;
using System.Windows.Media;

namespace Futures.Desktop.Views;

public partial class StrategyPnLView
{
    /// <summary>
    /// The element of type T under the point (relative to reference) or the nearest such ancestor
    /// of it, or null when the point hits nothing or nothing of that type. Text runs and other
    /// content elements are climbed through their logical parent.
    /// </summary>
    private static T? TryFindFromPoint<T>(UIElement reference, Point point) where T : DependencyObject
    {
        var current = reference.InputHitTest(point) as DependencyObject;
        while (current != null && current is not T)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as T;
    }
}

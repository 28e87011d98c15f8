/*
 * Immutable navigation entry for INavigationDescriptor. A primary constructor fixes the view name,
 * header, group name and group header, plus the group and view order numbers.
 */
namespace Futures.Module.Shared.Navigation;

public class NavigationDescriptor(string viewName, string header, string groupName, string groupHeader, int groupOrder, int viewOrder) : INavigationDescriptor
{
    public string ViewName { get; } = viewName;

    public string Header { get; } = header;

    public string GroupName { get; } = groupName;

    public string GroupHeader { get; } = groupHeader;

    public int GroupOrder { get; } = groupOrder;

    public int ViewOrder { get; } = viewOrder;
}

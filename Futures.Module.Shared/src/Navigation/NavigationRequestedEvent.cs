/*
 * Prism event whose payload names a view to navigate to, plus an optional parameter object.
 */
using Prism.Events;

namespace Futures.Module.Shared.Navigation;

public class NavigationRequest
{
    public string ViewName { get; set; } = "";

    public object? Parameter { get; set; }
}

public class NavigationRequestedEvent : PubSubEvent<NavigationRequest>;

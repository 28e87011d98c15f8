/*
 * Prism event carrying a view name and view Type pair; ViewType starts as null despite its
 * non-nullable type.
 */
using Prism.Events;

namespace Futures.Module.Shared.Navigation;

public class ViewMapRegistration
{
    public string ViewName { get; set; } = "";

    public Type ViewType { get; set; } = null!;
}

public class ViewMapRegistrationEvent : PubSubEvent<ViewMapRegistration>;

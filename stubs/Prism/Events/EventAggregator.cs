// Stand-in for Prism's event aggregator (the Prism library is not served by the package registry here).
namespace Prism.Events;

/// <summary>Hands out one shared instance of each event type.</summary>
public interface IEventAggregator
{
    TEventType GetEvent<TEventType>() where TEventType : new();
}

public class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, object> _events = new();

    public TEventType GetEvent<TEventType>() where TEventType : new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEventType), out var existing))
            {
                existing = new TEventType()!;
                _events[typeof(TEventType)] = existing;
            }

            return (TEventType)existing;
        }
    }
}

/// <summary>
/// An event with a payload. Subscribers are held by strong references until their token is
/// disposed or unsubscribed, and Publish calls them in order on the publisher's thread. Nothing is
/// replayed to a later subscriber.
/// </summary>
public class PubSubEvent<TPayload>
{
    private readonly List<(SubscriptionToken Token, Action<TPayload> Action)> _subscriptions = new();

    public SubscriptionToken Subscribe(Action<TPayload> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var token = new SubscriptionToken(Unsubscribe);
        lock (_subscriptions)
            _subscriptions.Add((token, action));
        return token;
    }

    public void Unsubscribe(SubscriptionToken token)
    {
        lock (_subscriptions)
            _subscriptions.RemoveAll(s => s.Token == token);
    }

    public void Publish(TPayload payload)
    {
        // A copy, so a subscriber may subscribe or unsubscribe while the event is being published.
        Action<TPayload>[] actions;
        lock (_subscriptions)
            actions = _subscriptions.Select(s => s.Action).ToArray();

        foreach (var action in actions)
            action(payload);
    }
}

/// <summary>Returned by Subscribe; disposing it removes that subscription.</summary>
public sealed class SubscriptionToken : IDisposable
{
    private Action<SubscriptionToken>? _unsubscribe;

    internal SubscriptionToken(Action<SubscriptionToken> unsubscribe)
    {
        _unsubscribe = unsubscribe;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _unsubscribe, null)?.Invoke(this);
    }
}

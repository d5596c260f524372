/*
 * In-process publish/subscribe keyed by message type. A subscriber to a base type also receives
 * messages published as a derived type. Publish copies the matching handlers under the lock and
 * calls them outside it, so a handler may subscribe or unsubscribe while it runs. Exceptions
 * thrown by handlers are swallowed.
 */
namespace GalreVik.Application.Abstractions;

public sealed class EventBus : IEventBus
{
    private readonly object _gate = new();
    private readonly List<(Type Type, Delegate Handler)> _handlers = [];

    public void Publish<T>(T message)
        where T : class
    {
        (Type Type, Delegate Handler)[] snapshot;
        lock (_gate)
        {
            snapshot = _handlers.Where(h => h.Type.IsAssignableFrom(typeof(T))).ToArray();
        }
        foreach (Delegate handler in snapshot.Select(h => h.Handler))
        {
            try
            {
                ((Action<T>)handler).Invoke(message);
            }
            catch
            {
                /* la publicación nunca debe tumbar al que publica */
            }
        }
    }

    public IDisposable Subscribe<T>(Action<T> handler)
        where T : class
    {
        var entry = (typeof(T), (Delegate)handler);
        lock (_gate)
        {
            _handlers.Add(entry);
        }
        // Disposing removes this entry. A handler subscribed twice holds two equal entries and
        // needs two disposals.
        return new Unsubscriber(() =>
        {
            lock (_gate)
            {
                _handlers.Remove(entry);
            }
        });
    }

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose()
        {
            // Clearing the action makes a second Dispose do nothing.
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}

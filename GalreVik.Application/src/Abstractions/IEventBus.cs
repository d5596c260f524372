/*
 * Publish/subscribe hub keyed by message type; Subscribe hands back a disposable, which is how a
 * subscriber stops receiving messages.
 */
namespace GalreVik.Application.Abstractions;

/// <summary>
/// Decoupled UI notifications (spec §17 LiveData sync). Owners publish after
/// committing; viewmodels subscribe. Events are marshalled to the UI thread by
/// the implementation — subscribers never have to think about threading.
/// </summary>
public interface IEventBus
{
    void Publish<T>(T message) where T : class;
    IDisposable Subscribe<T>(Action<T> handler) where T : class;
}

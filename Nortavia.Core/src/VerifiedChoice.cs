/*
 * Holds a chosen node with its tested transport; disposal closes the transport unless Take already
 * handed it out, then runs the release callback once.
 */
namespace Nortavia.Core;

public sealed class VerifiedChoice(Node node, IProxyTransport? transport = null,
    long workerTicket = 0, Func<Task>? release = null) : IAsyncDisposable
{
    private Func<Task>? release = release;
    private IProxyTransport? owned = transport;
    public Node Node { get; } = node;
    public long WorkerTicket { get; } = workerTicket;
    /// <summary>
    /// Atomic swap, so only the first caller gets the transport.
    /// </summary>
    public IProxyTransport? Take() => Interlocked.Exchange(ref owned, null);
    public async ValueTask DisposeAsync()
    {
        IProxyTransport? value = Take();
        if (value != null) await value.DisposeAsync();
        if (Interlocked.Exchange(ref release, null) is { } callback) await callback();
    }
}

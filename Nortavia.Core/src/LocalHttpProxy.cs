/*
 * Runs a loopback listener and hands each accepted socket to Serve on its own task. Before serving
 * starts, each client is registered under a serial id with a completion task, and ServeAndRemove
 * removes it when Serve ends. DisposeAsync cancels the lifetime token, stops the listener and then
 * waits for the accept loop and every registered client. Byte counters and the refused count are
 * read without locks through Interlocked, and SampleTransfers combines them with the meter's
 * figures.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Nortavia.Core.ProcessUsage;

namespace Nortavia.Core;

/// <summary>
/// The loopback HTTP proxy that hands local connections to the upstream transport.
/// </summary>
public sealed partial class LocalHttpProxy : IAsyncDisposable
{
    private readonly IProxyTransport sharedTransport;
    private readonly GeoRules? geo;
    private readonly ProcessTrafficMeter? meter;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource lifetime;
    private PhysicalPath directPath;
    private readonly ConcurrentDictionary<long, Task> clients;
    private readonly WindowsProcessOwner processOwner;
    private readonly ProxyTransferMonitor transfers = new();
    private long refused;
    private Task? accepting;
    private long serial;
    private long received;
    private long sent;
    private bool disposed;

    public LocalHttpProxy(IProxyTransport transport, PhysicalPath physical,
        GeoRules? rules = null, ProcessTrafficMeter? meter = null, int port = 0)
    {
        sharedTransport = transport;
        geo = rules;
        this.meter = meter;
        // Port 0 lets the system pick a free port; an explicit port must be between 1024 and
        // 65535.
        if (port is not 0 and (< 1024 or > 65535)) throw new ArgumentOutOfRangeException(nameof(port));
        listener = new TcpListener(IPAddress.Loopback, port);
        lifetime = new CancellationTokenSource();
        directPath = physical;
        clients = new ConcurrentDictionary<long, Task>();
        processOwner = new WindowsProcessOwner();
    }

    internal Action<string, string, Exception, int>? Trace { get; init; }
    internal DiagnosticFlowWitness? DiagnosticWitness { get; init; }
    /// <summary>
    /// The volatile write lets connections already being served pick up the new path without a
    /// lock.
    /// </summary>
    internal void UsePhysicalPath(PhysicalPath path) => Volatile.Write(ref directPath, path);

    /// <summary>Transfer statistics, including the connections refused since the prior sample.</summary>
    internal ProxyTransferSample SampleTransfers() => transfers.Sample(Received, clients.Count,
        Interlocked.Exchange(ref refused, 0)) with
    { AccountingOwners = meter?.OwnerCount ?? 0, MaxDrainUs = meter?.TakeMaxDrainUs() ?? 0 };

    /// <summary>The live listener endpoint, unlike the configured endpoint of a disposed listener.</summary>
    internal int BoundPort
    {
        get
        {
            // Reading the endpoint can throw once the listener is stopped, so a stopped or
            // disposed listener reports 0.
            try { return !disposed && listener.Server.IsBound ? Port : 0; }
            catch (ObjectDisposedException) { return 0; }
            catch (SocketException) { return 0; }
        }
    }
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public long Received => Interlocked.Read(ref received);
    public long Sent => Interlocked.Read(ref sent);

    public void Start()
    {
        listener.Start(128);
        accepting = Task.Run(Accept);
    }

    private async Task Accept()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                var socket = await listener.AcceptSocketAsync(lifetime.Token);
                socket.NoDelay = true;
                // Past 512 live clients the socket is accepted and closed at once, and counted in
                // refused, which SampleTransfers reads and resets to zero.
                if (clients.Count >= 512)
                {
                    Interlocked.Increment(ref refused);
                    socket.Dispose();
                    continue;
                }
                long id = Interlocked.Increment(ref serial);
                // Continuations run asynchronously, so code awaiting this task does not run inside
                // ServeAndRemove's finally block.
                var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The client is registered before serving starts, so a DisposeAsync that runs
                // concurrently waits for it.
                clients[id] = done.Task;
                _ = ServeAndRemove(id, socket, done);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // These exceptions are swallowed only during shutdown; otherwise they fault the accept
            // task, which DisposeAsync awaits without throwing.
            if (!lifetime.IsCancellationRequested) throw;
        }
    }

    private async Task ServeAndRemove(long id, Socket socket, TaskCompletionSource done)
    {
        try { await Serve(socket); }
        finally
        {
            clients.TryRemove(id, out _);
            done.TrySetResult();
        }
    }

    /// <summary>
    /// Parses a host[:port] authority: "example.com:443" gives ("example.com", 443), "[::1]:8080"
    /// gives ("::1", 8080), and a bare host defaults to port 80 from the http scheme; user info,
    /// paths, queries and whitespace are rejected.
    /// </summary>
    public static (string Host, int Port) Authority(string text)
    {
        if (text.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) || text.Contains('@') ||
            text.Contains('/') || text.Contains('\\') ||
            !Uri.TryCreate("http://" + text, UriKind.Absolute, out var uri) ||
            uri.Host.Length == 0 || uri.Port is < 1 or > 65535 || uri.AbsolutePath != "/" ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidDataException("PROXY_AUTHORITY");
        // IdnHost gives the ASCII form of an internationalized name, and the brackets are trimmed
        // from IPv6 literals.
        string host = uri.IdnHost.Trim('[', ']');
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new InvalidDataException("PROXY_AUTHORITY");
        return (host, uri.Port);
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        listener.Stop();
        if (accepting is not null) await accepting.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        // Clients are awaited after the listener stops, so no new entries are added while they
        // drain.
        await Task.WhenAll(clients.Values).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        lifetime.Dispose();
    }
}

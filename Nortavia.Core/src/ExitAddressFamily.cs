/*
 * Works out, per proxy transport, whether the tunnel's exit reaches the internet only over IPv4,
 * by probing two IPv6 endpoints and one IPv4 endpoint through it. IPv4Only gives every caller one
 * shared Measure task per transport. Measure combines each Probe's Reply into the verdict and
 * writes an expiry into the same cache entry.
 */
namespace Nortavia.Core;

using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

internal static class ExitAddressFamily
{
    /// <summary>
    /// Weakly keyed, so an entry lives only as long as its transport and needs no removal.
    /// </summary>
    static readonly ConditionalWeakTable<IProxyTransport, Entry> Cache = new();
    sealed class Entry
    {
        internal Task<bool>? Pending;
        internal long Expires;
    }
    enum Reply
    {
        Reachable,
        Closed,
        TimedOut,
        Unknown
    }

    /// <summary>
    /// Tests the top three bits for 001, the global unicast range: a first byte of 0x2A masks to
    /// 0x20 and passes, 0xFE masks to 0xE0 and fails.
    /// </summary>
    internal static bool InternetIPv6(ReadOnlySpan<byte> ip) =>
        ip.Length == 16 && (ip[0] & 0xE0) == 0x20;

    internal static Task<bool> IPv4Only(IProxyTransport transport, CancellationToken caller)
    {
        var entry = Cache.GetOrCreateValue(transport);
        Task<bool> task;
        lock(entry)
        {
            // A new measurement starts only when none exists, or the last one finished and its
            // expiry passed; a running task is shared, so concurrent callers never duplicate
            // probes.
            if(entry.Pending is null || (entry.Pending.IsCompleted &&
                unchecked(Environment.TickCount64 >= entry.Expires)))
                entry.Pending = Measure(transport, entry);
            task = entry.Pending;
        }
        // A caller may leave while the probes finish; the shared
        // probe remains alive to initialise the cache for the next request.
        return task.WaitAsync(caller);
    }

    static async Task<bool> Measure(IProxyTransport transport, Entry entry)
    {
        var http = Probe(transport, "2606:4700:4700::1111", 80);
        var dns = Probe(transport, "2001:4860:4860::8888", 53);
        bool onlyFour = false;
        bool mixedFailure = false;
        var first = await Task.WhenAny(http, dns);
        bool sixWorks = await first == Reply.Reachable;
        if(!sixWorks)
        {
            var second = await (ReferenceEquals(first, http)
                ? dns : http);
            sixWorks = second == Reply.Reachable;
            var firstResult = await first;
            mixedFailure = (firstResult == Reply.Closed && second == Reply.TimedOut) ||
                (firstResult == Reply.TimedOut && second == Reply.Closed);
            // IPv4-only needs both IPv6 probes to fail as Closed, or one Closed and one TimedOut,
            // plus a reachable IPv4 probe; any Unknown leaves the result false.
            onlyFour = (firstResult == Reply.Closed && second == Reply.Closed ||
                mixedFailure) && await Probe(transport, "1.1.1.1", 80) == Reply.Reachable;
        }
        // Answers last 120 seconds when IPv6 works, 30 for a clean IPv4-only result and 5
        // otherwise, so a Closed plus TimedOut pair that reports true is retried after 5 seconds.
        lock(entry)
            entry.Expires = unchecked(Environment.TickCount64 + (sixWorks
                ? 120000
                : onlyFour && !mixedFailure ? 30000
                    : 5000));
        return onlyFour;
    }

    static async Task<Reply> Probe(IProxyTransport transport,
        string address, int port)
    {
        using var deadline = new CancellationTokenSource(
            TimeSpan.FromSeconds(2));
        var token = deadline.Token;
        try
        {
            await using var stream = await transport.Open(address, port, false, token);
            if(port == 80)
            {
                var host = address.Contains(':') ? $"[{address}]" : address;
                var request = Encoding.ASCII.GetBytes(
                    $"HEAD / HTTP/1.0\r\nHost: {host}\r\n\r\n");
                await stream.WriteAsync(request, token);
                // Twelve bytes hold a status line such as "HTTP/1.1 301", and any 1xx to 5xx code
                // counts as reachable.
                var status = new byte[12];
                await stream.ReadExactlyAsync(status, token);
                bool ok = status.AsSpan(0, 7).SequenceEqual("HTTP/1."u8) &&
                    status[7] is (byte)'0' or (byte)'1' && status[8] == (byte)' ' &&
                    status[9] is >= (byte)'1' and <= (byte)'5' &&
                    status[10] is >= (byte)'0' and <= (byte)'9' &&
                    status[11] is >= (byte)'0' and <= (byte)'9';
                return ok ? Reply.Reachable : Reply.Unknown;
            }

            // Any port other than 80 is handled as DNS over TCP, the health query. A reply length
            // out of bounds throws HEALTH_DNS_SIZE, which the catch below reads as Unknown.
            return await HealthDns.Ask(stream, token) ? Reply.Reachable : Reply.Unknown;
        }
        catch(OutOfMemoryException) { throw; }
        catch(Exception ex)
        {
            // Only this probe's own deadline or a TimeoutException counts as TimedOut, because the
            // caller's token never reaches Probe.
            if(token.IsCancellationRequested ||
                ex.GetBaseException() is TimeoutException)
                return Reply.TimedOut;
            bool closed = ex.Message is "HY2_TCP_REJECTED" or
                "TEMPORARY_GATEWAY_REJECTED" || ex.GetBaseException() is EndOfStreamException ||
                ex.GetBaseException() is SocketException { SocketErrorCode:
                    SocketError.NetworkUnreachable or SocketError.ConnectionReset or
                    SocketError.HostUnreachable };
            return closed ? Reply.Closed : Reply.Unknown;
        }
    }
}

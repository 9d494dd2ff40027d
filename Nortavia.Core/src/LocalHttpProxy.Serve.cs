/*
 * Serves one client of the loopback proxy. The request head is read up to 64 KiB. CONNECT opens a
 * tunnel to host:port and answers 200; an absolute-form request opens host:port and is forwarded
 * in origin form with "Connection: close", followed by whatever the client sent after it. A domain
 * or address the geo rules match goes direct over the physical path, everything else through the
 * shared transport. Bytes are then copied both ways and counted in Received and Sent, in the
 * client process's counter (proxied flows only, as in the packet engine) and in the transfer
 * monitor. A request that cannot be read is answered 400 and counted as refused; an upstream that
 * cannot be opened is answered 502.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Nortavia.Core.ProcessUsage;

namespace Nortavia.Core;

public sealed partial class LocalHttpProxy
{
    private const int HeadLimit = 64 * 1024;

    private async Task Serve(Socket socket)
    {
        var ct = lifetime.Token;
        var ended = false;
        var client = new NetworkStream(socket, ownsSocket: true);
        Stream? upstream = null;
        ProxyTransferMonitor.Flow? flow = null;
        try
        {
            var buffer = new byte[HeadLimit];
            var (length, headEnd) = await ReadHead(client, buffer, ct);
            // A client that closes before sending a request is no refusal.
            if (length == 0) return;
            var parsed = headEnd < 0 ? null : Request(Encoding.Latin1.GetString(buffer, 0, headEnd));
            if (parsed is null)
            {
                Interlocked.Increment(ref refused);
                await Answer(client, "400 Bad Request", ct);
                return;
            }
            var (tunnel, host, port, forward) = parsed.Value;
            var direct = geo is not null && (IPAddress.TryParse(host, out var address) ? geo.Address(address) : geo.Domain(host));
            flow = transfers.Open(host);
            var endpoint = (IPEndPoint)socket.RemoteEndPoint!;
            var witnessed = tunnel && !direct ? DiagnosticWitness?.Match(endpoint.Port, host, port) : null;
            IProcessTrafficCounter? counter = null;
            try
            {
                // Opening has 8 seconds; the open token is not kept by the stream.
                using var opening = CancellationTokenSource.CreateLinkedTokenSource(ct);
                opening.CancelAfter(TimeSpan.FromSeconds(8));
                if (direct)
                    upstream = new NetworkStream(await Volatile.Read(ref directPath).ConnectDiagnosed(host, port, opening.Token, Traced), true);
                else
                {
                    upstream = sharedTransport is ProxyReadActivity boundary
                        ? await boundary.OpenBusiness(host, port, false, opening.Token, () => ended || ct.IsCancellationRequested, Traced)
                        : await sharedTransport.OpenDiagnosed(host, port, false, opening.Token, Traced);
                    counter = meter?.OpenOwner(Owner(endpoint, (IPEndPoint)socket.LocalEndPoint!));
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                await Answer(client, "502 Bad Gateway", ct);
                return;
            }
            if (witnessed is not null) DiagnosticWitness!.Opened(witnessed);
            if (((upstream as IUpstreamTcpSocket)?.UpstreamSocket ?? (upstream as NetworkStream)?.Socket) is { } attached)
                flow?.Attach(attached);
            flow?.Move(ProxyTransferMonitor.Phase.Idle);
            if (tunnel) await client.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray(), ct);
            // Bytes the client sent after the head, such as a TLS ClientHello or a request body,
            // follow the forwarded head.
            var early = forward.Concat(buffer[headEnd..length]).ToArray();
            if (early.Length != 0) await Upload(upstream, early, early.Length, flow, counter, ct);
            await Relay(client, upstream, flow, counter, ct);
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException
            or ObjectDisposedException or InvalidDataException or TimeoutException or AuthenticationException) { }
        finally
        {
            ended = true;
            if (flow is not null) transfers.Close(flow);
            if (upstream is not null) await upstream.DisposeAsync();
            await client.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads until the blank line that ends the head. Returns the bytes read and the offset just
    /// past the head, or -1 when the client closed first or the head outgrew the buffer.
    /// </summary>
    private static async Task<(int Length, int HeadEnd)> ReadHead(Stream client, byte[] buffer, CancellationToken ct)
    {
        var length = 0;
        while (length < buffer.Length)
        {
            var n = await client.ReadAsync(buffer.AsMemory(length), ct);
            if (n == 0) return (length, -1);
            // The search starts three bytes back, so a terminator split across reads is found.
            var from = Math.Max(0, length - 3);
            length += n;
            var end = buffer.AsSpan(from, length - from).IndexOf("\r\n\r\n"u8);
            if (end >= 0) return (length, from + end + 4);
        }
        return (length, -1);
    }

    /// <summary>
    /// Parses the head into the target and, for a plain request, the head to forward: the path
    /// replaces the absolute URI, hop-by-hop proxy headers are dropped and the connection closes
    /// after one exchange unless the client asks for an upgrade. Null means a malformed request.
    /// </summary>
    private static (bool Tunnel, string Host, int Port, byte[] Forward)? Request(string head)
    {
        var lines = head.Split("\r\n");
        var request = lines[0].Split(' ');
        if (request.Length != 3 || request[0].Length == 0 || !request[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return null;
        try
        {
            if (request[0] == "CONNECT")
            {
                var (host, port) = Authority(request[1]);
                return (true, host, port, []);
            }
            if (!request[1].StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return null;
            var rest = request[1][7..];
            var cut = rest.IndexOfAny(['/', '?']);
            var (target, targetPort) = Authority(cut < 0 ? rest : rest[..cut]);
            var path = cut < 0 ? "/" : rest[cut] == '?' ? "/" + rest[cut..] : rest[cut..];
            var text = new StringBuilder().Append(request[0]).Append(' ').Append(path).Append(' ').Append(request[2]).Append("\r\n");
            var upgrade = false;
            foreach (var line in lines.Skip(1).Where(line => line.Length != 0))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) return null;
                var name = line[..colon].Trim();
                if (name.Equals("Proxy-Connection", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                {
                    if (!line[(colon + 1)..].Contains("upgrade", StringComparison.OrdinalIgnoreCase)) continue;
                    upgrade = true;
                }
                text.Append(line).Append("\r\n");
            }
            if (!upgrade) text.Append("Connection: close\r\n");
            return (false, target, targetPort, Encoding.Latin1.GetBytes(text.Append("\r\n").ToString()));
        }
        catch (InvalidDataException) { return null; }
    }

    private static async Task Answer(Stream client, string status, CancellationToken ct) =>
        await client.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), ct);

    /// <summary>
    /// The app's socket is the client endpoint of this connection, so its TCP row names the
    /// process; any lookup failure credits the shared unknown owner, as the meter does.
    /// </summary>
    private (string Id, string Name) Owner(IPEndPoint client, IPEndPoint listening)
    {
        try { return processOwner.ResolveTcp(client.Address, client.Port, listening.Address, listening.Port); }
        catch { return ("unknown", "未识别进程"); }
    }

    private void Traced(string stage, string outcome, Exception? error, int elapsed) => Trace?.Invoke(stage, outcome, error!, elapsed);

    /// <summary>
    /// Copies the client's bytes up while the reply comes down. The client ending its side
    /// half-closes the upstream and the download goes on; the download ending, or either side
    /// failing, ends both.
    /// </summary>
    private async Task Relay(Stream client, Stream upstream, ProxyTransferMonitor.Flow? flow, IProcessTrafficCounter? counter, CancellationToken ct)
    {
        using var relay = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var uploading = Task.Run(async () =>
        {
            try
            {
                var buffer = new byte[16384];
                int n;
                while ((n = await client.ReadAsync(buffer, relay.Token)) > 0) await Upload(upstream, buffer, n, flow, counter, relay.Token);
                if (upstream is IHalfClose half) await half.EndWrite(relay.Token);
                else if (upstream is NetworkStream network) network.Socket.Shutdown(SocketShutdown.Send);
            }
            catch { relay.Cancel(); throw; }
        }, CancellationToken.None);
        try
        {
            var buffer = new byte[16384];
            while (true)
            {
                flow?.Move(ProxyTransferMonitor.Phase.Reading);
                var n = await upstream.ReadAsync(buffer, relay.Token);
                if (n == 0) break;
                flow?.Move(ProxyTransferMonitor.Phase.Writing);
                Interlocked.Add(ref received, n);
                counter?.Add(0, n);
                await client.WriteAsync(buffer.AsMemory(0, n), relay.Token);
                flow?.Move(ProxyTransferMonitor.Phase.Idle, n);
            }
        }
        finally
        {
            relay.Cancel();
            await uploading.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    private async Task Upload(Stream upstream, byte[] data, int count, ProxyTransferMonitor.Flow? flow, IProcessTrafficCounter? counter, CancellationToken ct)
    {
        // Counted as taken from the client, before the write, like the download side.
        Interlocked.Add(ref sent, count);
        counter?.Add(count, 0);
        flow?.Uploaded();
        await upstream.WriteAsync(data.AsMemory(0, count), ct);
    }
}

/*
 * Implements the packet side of the tunnel. It turns adapter packets into per-connection TCP and
 * UDP flows, keyed by string in two concurrent maps. Each flow opens either a direct socket
 * through the physical path or a stream through the proxy transport, chosen by cached bindings or
 * the routing rules. A background loop ticks every 100 ms, driving TCP timers and removing idle or
 * closed flows. Every packet sent back to the adapter passes through one counting callback. DNS
 * queries can be carried through the proxy, as TCP with a length prefix or as DNS over HTTPS, and
 * the replies are checked before they are used.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace Nortavia.Core;

public sealed partial class PacketEngine : IAsyncDisposable
{
    /// <summary>
    /// The per-flow segment size comes from this: for an IPv4 SYN it is 9000 − 40 = 8960, and for
    /// IPv6 it is 9000 − 60 = 8940.
    /// </summary>
    public const int TunMtu = 9000;
    public const int MaximumTcpFlows = 512;
    private readonly ProcessUsage.IProcessTrafficMeter? processUsage;
    private readonly IProxyTransport proxy;
    private readonly PhysicalPath path;
    private readonly object tcpCreationGate = new();
    private readonly GeoRules? rules;
    private readonly CancellationTokenSource stop = new();
    private readonly ConcurrentDictionary<string, TcpFlow> tcp = new();
    private readonly ConcurrentDictionary<string, UdpFlow> udp = new();
    /// <summary>
    /// Four permits are shared by all flows. A flow holding one releases it in Dispose, and
    /// ExpandedDownloadFlows reports how many are in use.
    /// </summary>
    private readonly SemaphoreSlim downloadExpansionSlots = new(4, 4);
    private readonly IpFragments fragments = new();
    private readonly Action<byte[]> emit;
    private readonly Task timer;
    /// <summary>
    /// Keyed by the destination address text. An entry is used by Direct only until its Expires
    /// time, and the Tick loop purges stale entries once there are more than 4096.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool Direct, DateTimeOffset Expires)> bindings = new();
    private long received, sent, flowSequence;
    private readonly Action<string>? diagnostic;
    private readonly Action<string, Exception>? failure;
    private long tcpRejectedSynPackets;
    private long udpRejectedDatagrams;
    private long udpQueueDrops;
    private long proxyUdp443Rx;

    public PacketEngine(IProxyTransport proxy, PhysicalPath path, GeoRules rules, Action<byte[]> emit, Action<string>? diagnostic = null, Action<string, Exception>? failure = null, ProcessUsage.IProcessTrafficMeter? processUsage = null)
    {
        this.processUsage = processUsage;
        this.diagnostic = diagnostic;
        this.failure = failure;
        this.proxy = proxy;
        this.path = path;
        this.rules = rules;
        // The wrapper adds the size of each packet written back to the adapter to received before
        // forwarding it. Every flow emits through this field, so Received counts all of that
        // traffic.
        this.emit = bytes => { Interlocked.Add(ref received, bytes.Length); emit(bytes); };
        // The timer loop starts as soon as the engine is built. DisposeAsync cancels stop and
        // awaits it.
        timer = Task.Run(Tick);
    }

    /// <summary>
    /// Counts the permits currently taken. For example, if two flows hold a permit, CurrentCount is
    /// 2 and the result is 4 − 2 = 2.
    /// </summary>
    public int ExpandedDownloadFlows => 4 - downloadExpansionSlots.CurrentCount;
    internal DiagnosticFlowWitness? DiagnosticWitness { get; init; }
    internal TunLoadSample SampleLoad()
    {
        int active = 0, full = 0;
        long retransmissions = 0;
        // Each flow adds to the three counters by reference. Flows that are routed direct or are
        // busy at that moment leave them unchanged.
        foreach (var flow in tcp.Values) flow.Sample(ref active, ref full, ref retransmissions);
        return new(tcp.Count, udp.Count, active, full, retransmissions, ExpandedDownloadFlows,
            Interlocked.Read(ref tcpRejectedSynPackets), Interlocked.Read(ref udpRejectedDatagrams),
            Interlocked.Read(ref udpQueueDrops), Interlocked.Read(ref proxyUdp443Rx), ProcessResources.Read());
    }
    public long Received => Interlocked.Read(ref received);
    public long Sent => Interlocked.Read(ref sent);

    private bool Direct(IpPacket p)
    {
        var destination = new IPAddress(p.Destination);
        if (rules is not null)
        {
            // An unexpired binding for the address overrides the rules, and its stored flag is
            // returned as it is. Otherwise the rules decide from the address.
            return bindings.TryGetValue(destination.ToString(), out var bound) && bound.Expires > DateTimeOffset.UtcNow
                ? bound.Direct
                : rules.Address(destination);
        }
        // Without rules, every flow takes the proxy.
        return false;
    }

    private async Task<Stream> Open(IpPacket p, bool udpFlow, CancellationToken ct, Action<string, string, Exception?, int>? trace = null,
        Func<byte[]>? initialUpload = null, bool? directRoute = null, Func<bool>? stopped = null)
    {
        var host = new IPAddress(p.Destination).ToString();
        // UDP never takes this branch. Only TCP connects through the physical path, and the socket
        // is wrapped in a NetworkStream that owns it, so disposing the stream closes the socket.
        if (!udpFlow && (directRoute ?? Direct(p))) return new NetworkStream(await path.Connect(host, p.DestinationPort, ct), true);
        // The business open path is used only when a stop predicate is supplied. Otherwise the
        // proxy opens the stream, sending initialUpload with the request when there is one.
        if (proxy is ProxyReadActivity boundary && stopped is not null)
            return await boundary.OpenBusiness(host, p.DestinationPort, udpFlow, ct, stopped, trace, initialUpload);
        return initialUpload is null ? await proxy.OpenDiagnosed(host, p.DestinationPort, udpFlow, ct, trace)
            : await proxy.OpenPipelined(host, p.DestinationPort, udpFlow, ct, trace, initialUpload);
    }

    private async Task Tick()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // The delay observes stop.Token, so cancellation ends the loop through the
                // OperationCanceledException caught below.
                await Task.Delay(100, stop.Token);
                foreach (var pair in tcp)
                    if (pair.Value.Expired)
                    {
                        // TryRemove makes sure only one caller expires a given flow. Flows that
                        // are still live get their timer tick instead.
                        if (tcp.TryRemove(pair.Key, out var flow)) flow.Expire();
                    }
                    else pair.Value.Tick();
                foreach (var pair in udp)
                    if (pair.Value.Expired && udp.TryRemove(pair.Key, out var flow)) flow.Dispose();
                // Stale bindings are swept only when the map passes 4096 entries, which keeps the
                // common tick cheap.
                if (bindings.Count > 4096)
                    foreach (var pair in bindings)
                        if (pair.Value.Expires <= DateTimeOffset.UtcNow) bindings.TryRemove(pair.Key, out _);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the tick loop and every flow token linked to stop. The flows are
        // then disposed and the loop is awaited before the maps are cleared.
        stop.Cancel();
        foreach (var flow in tcp.Values) flow.Dispose();
        foreach (var flow in udp.Values) flow.Dispose();
        await timer;
        tcp.Clear();
        udp.Clear();
        await proxy.DisposeAsync();
        // The source is disposed last because the tick loop uses its token until the await above
        // returns.
        stop.Dispose();
    }

    public static Task<byte[]> QueryDns(IProxyTransport proxy, byte[] query, CancellationToken ct)
        => QueryDns(proxy, query, ct, null);

    private static async Task<byte[]> QueryDns(IProxyTransport proxy, byte[] query, CancellationToken ct, Func<bool>? stopped)
    {
        // A DNS header is 12 bytes, and the TCP path sends the length as two bytes, so the query
        // must fit in 12 to 65535 bytes.
        if (query.Length is < 12 or > ushort.MaxValue) throw new InvalidDataException("DNS_QUERY_LENGTH");
        // The check looks through a ProxyReadActivity wrapper at its current transport, so a
        // gateway transport is recognized even when it is wrapped.
        if ((proxy is ProxyReadActivity ? ((ProxyReadActivity)proxy).Current : proxy) is TemporaryGatewayTransport)
        {
            using var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                UseCookies = false,
                ConnectCallback = async (context, token) => proxy is ProxyReadActivity boundary && stopped is not null
                    ? await boundary.OpenBusiness(context.DnsEndPoint.Host, context.DnsEndPoint.Port, false,
                        token, stopped, null, null)
                    : await proxy.Open(context.DnsEndPoint.Host, context.DnsEndPoint.Port, false, token)
            };
            // The response buffer is capped at 65535 bytes, the same limit a DNS message has on
            // the TCP path.
            using var client = new HttpClient(handler) { MaxResponseContentBufferSize = ushort.MaxValue };
            using var message = new ByteArrayContent(query);
            message.Headers.ContentType = new("application/dns-message");
            using var answer = await client.PostAsync("https://1.1.1.1/dns-query", message, ct);
            answer.EnsureSuccessStatusCode();
            var reply = await answer.Content.ReadAsByteArrayAsync(ct);
            // The reply must echo the two ID bytes and have the response bit (0x80 of byte 2) set.
            // Its question name, as read by DnsQuestion, must also match the query's.
            if (reply.Length < 12 || reply[0] != query[0] || reply[1] != query[1] || (reply[2] & 0x80) == 0
                || DnsQuestion(reply) != DnsQuestion(query)) throw new InvalidDataException("DNS_REPLY_ID");
            return reply;
        }

        await using var stream = proxy is ProxyReadActivity boundary && stopped is not null
            ? await boundary.OpenBusiness("1.1.1.1", 53, false, ct, stopped, null, null)
            : await proxy.Open("1.1.1.1", 53, false, ct);
        // Prefixes the query with its length, high byte first. A 40-byte query sends 0x00 0x28.
        var length = new byte[] { (byte)(query.Length >> 8), (byte)query.Length };
        await stream.WriteAsync(length, ct);
        await stream.WriteAsync(query, ct);
        // The two-byte buffer is reused to receive the reply's length prefix.
        await stream.ReadExactlyAsync(length, ct);
        var size = IpPacket.U16(length, 0);
        if (size < 12) throw new InvalidDataException("DNS_REPLY_LENGTH");
        var response = new byte[size];
        await stream.ReadExactlyAsync(response, ct);
        // Unlike the HTTPS path, this reply is checked only for its ID and the response bit. Its
        // question is not compared.
        if (response[0] != query[0] || response[1] != query[1] || (response[2] & 0x80) == 0) throw new InvalidDataException("DNS_REPLY_ID");
        return response;
    }

    public static string? DnsQuestion(byte[] bytes)
    {
        try
        {
            // Requires at least 17 bytes and a question count of exactly 1 at offset 4.
            if (bytes.Length < 17 || IpPacket.U16(bytes, 4) != 1) return null;
            int offset = 12;
            var labels = new List<string>();
            while (offset < bytes.Length && bytes[offset] != 0)
            {
                int size = bytes[offset++];
                // Label lengths above 63 are rejected, and so are compression pointers, since they
                // set the high bits. A label running past the buffer or a name with more than 127
                // labels also returns null.
                if (size > 63 || offset + size > bytes.Length || labels.Count >= 127) return null;
                labels.Add(Encoding.ASCII.GetString(bytes, offset, size));
                offset += size;
            }
            return labels.Count > 0 ? string.Join('.', labels).ToLowerInvariant() : null;
        }
        catch (ArgumentException) { return null; }
    }

    private static bool PlainAAAA(byte[] query, out int typeOffset)
    {
        typeOffset = 12;
        // Accepts only a standard query with at most the recursion-desired flag set (byte 2 is 0
        // or 1, byte 3 is 0), and with no answer or authority records.
        if (query.Length < 17 || query[2] > 1 || query[3] != 0 || IpPacket.U16(query, 6) != 0 || IpPacket.U16(query, 8) != 0) return false;
        while (typeOffset < query.Length && query[typeOffset] != 0)
        {
            if (query[typeOffset] > 63) return false;
            typeOffset += 1 + query[typeOffset];
        }
        typeOffset++;
        var end = typeOffset + 4;
        // The question type must be 28 (AAAA) and the class must be 1.
        if (end > query.Length || IpPacket.U16(query, typeOffset) != 28 || IpPacket.U16(query, typeOffset + 2) != 1) return false;
        // The query is accepted either bare, ending exactly after the question with no additional
        // records, or with exactly one 11-byte OPT record (root name, type 41, zero extended flags
        // and no data). For www.example.com, that means a length of 33 or 44.
        return end == query.Length && IpPacket.U16(query, 10) == 0
            || query.Length == end + 11 && IpPacket.U16(query, 10) == 1 && query[end] == 0 && IpPacket.U16(query, end + 1) == 41
                && IpPacket.U32(query, end + 5) == 0 && IpPacket.U16(query, end + 9) == 0;
    }

    private sealed partial class TcpFlow : IDisposable
    {
        private readonly PacketEngine owner;
        private readonly IpPacket template;
        private readonly TcpMachine machine;
        private readonly CancellationTokenSource ct;
        private readonly object gate = new();
        /// <summary>
        /// Data and end-of-input actions wait here for the upstream writer. Actions never waits: it
        /// uses TryWrite, so a full queue of 64 aborts the flow.
        /// </summary>
        private readonly Channel<TcpMachine.Action> upstream = Channel.CreateBounded<TcpMachine.Action>(
            new BoundedChannelOptions(64) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
        /// <summary>
        /// Holds at most one permit. Accept releases it only when it is free, so any number of
        /// packets arriving while no one waits collapse into a single signal.
        /// </summary>
        private readonly SemaphoreSlim readable = new(0, 1);
        /// <summary>
        /// Per-flow timing and chunk counters are reported from Dispose only when this environment
        /// variable is exactly "1".
        /// </summary>
        private readonly bool collectTiming = Environment.GetEnvironmentVariable("NORTAVIA_PERF_TRACE") == "1";
        private long proxyReadTicks, capacityWaitTicks;
        private int chunks8192, chunks16384, otherChunks, initialUploadBytes;
        /// <summary>
        /// Set to 1 once the state machine reports the end of client input. Expire reads it without
        /// taking the lock.
        /// </summary>
        private int clientInputEnded;
        private readonly TaskCompletionSource closedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Stream? stream;
        private ProcessUsage.IProcessTrafficCounter? processTraffic;
        private readonly bool routeDirect;
        private bool disposed, faultReported, begun, familyPending, directReady, downloadExpanded;
        private volatile bool readFailurePending;
        private long touched = Environment.TickCount64;
        private readonly long flowId;
        /// <summary>
        /// A flow expires when it is disposed, when the state machine has closed, or after 120
        /// seconds with no packet from the client.
        /// </summary>
        public bool Expired => disposed || machine.Closed || Environment.TickCount64 - touched > 120_000;
        internal void Sample(ref int observed, ref int full, ref long retrans)
        {
            // TryEnter keeps sampling from waiting on a busy flow. That flow, and every
            // direct-routed flow, is simply left out of the sample.
            if (routeDirect || !Monitor.TryEnter(gate)) return;
            try
            {
                if (disposed) return;
                observed++;
                if (machine.RemoteCapacity == 0) full++;
                var metrics = machine.Metrics;
                retrans += metrics.FastRetransmissions + metrics.TimeoutRetransmissions;
            }
            finally { Monitor.Exit(gate); }
        }
        public void Expire()
        {
            lock (gate)
            {
                // The deadline call on the stream is made only for a flow that is still open,
                // whose client has not ended input and which has been idle past the limit. The
                // flow is disposed in every case.
                if (!disposed && !machine.Closed && Volatile.Read(ref clientInputEnded) == 0
                    && Environment.TickCount64 - touched > 120_000) ProxyReadActivity.Deadline(stream);
                Dispose();
            }
        }

        public TcpFlow(PacketEngine owner, IpPacket syn)
        {
            this.owner = owner;
            routeDirect = owner.Direct(syn);
            flowId = Interlocked.Increment(ref owner.flowSequence);
            template = syn;
            // The initial sequence number is 32 random bits. The segment size is the MTU minus the
            // IPv4 or IPv6 header plus TCP header size.
            machine = new(syn, BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4)),
                TunMtu - (syn.Destination.Length == 4 ? 40 : 60));
            // Linked to the engine's stop source, so disposing the engine also cancels this flow.
            ct = CancellationTokenSource.CreateLinkedTokenSource(owner.stop.Token);
        }

        private void Actions(List<TcpMachine.Action> actions)
        {
            foreach (var action in actions)
            {
                if (action.End) Volatile.Write(ref clientInputEnded, 1);
                if (action.Packet is not null) owner.emit(action.Packet);
                if (action.Upstream is not null || action.End)
                {
                    // After a read failure is pending, upstream actions are dropped without a
                    // write. If the queue is full, the flow aborts and the remaining actions are
                    // skipped.
                    if (!readFailurePending && !upstream.Writer.TryWrite(action)) { Abort(); return; }
                }
                // Dispose is idempotent, so a closing action that reaches here after an abort does
                // nothing more.
                if (action.Closed) Dispose();
            }
        }

        public void Accept(IpPacket p)
        {
            bool start;
            lock (gate)
            {
                if (disposed) return;
                touched = Environment.TickCount64;
                start = !begun;
                if (start)
                {
                    begun = true;
                    // A proxied IPv6 destination other than port 53 delays Begin until
                    // familyPending is cleared. Port 53 and direct routes are never held this way.
                    familyPending = !routeDirect && ExitAddressFamily.InternetIPv6(template.Destination)
                        && template.DestinationPort != 53;
                    if (!routeDirect && !familyPending) Actions(machine.Begin(touched));
                }
                else if (!familyPending && (!routeDirect || directReady))
                    Actions(machine.Receive(p, touched));
                else if ((p.Payload[13] & TcpMachine.Rst) != 0) Dispose();
                if (readable.CurrentCount == 0) readable.Release();
            }
            // Run is started outside the lock, only for the first packet and only if the flow has
            // not been cancelled.
            if (start && !ct.IsCancellationRequested) _ = Run();
        }

        public void Tick()
        {
            lock (gate)
                if (!disposed && !familyPending && (!routeDirect || directReady)) Actions(machine.Tick(Environment.TickCount64));
        }

        private void Abort()
        {
            lock (gate)
            {
                if (disposed) return;
                // The abort packets are emitted before Dispose discards the state machine.
                Actions(machine.Abort());
                Dispose();
            }
        }
        private void Fault(string stage, Exception error)
        {
            lock (gate)
            {
                // Only the first failure of a live flow is reported. Failures after the flow or
                // the engine has been cancelled are ignored.
                if (disposed || ct.IsCancellationRequested || owner.stop.IsCancellationRequested || faultReported) return;
                faultReported = true;
                owner.failure?.Invoke(stage, error);
                owner.diagnostic?.Invoke("FLOW " + System.Text.Json.JsonSerializer.Serialize(new
                {
                    FlowId = flowId, Stage = stage,
                    Error = DiagnosticErrors.Describe(error)
                }));
            }
        }
        private void Trace(string phase, string outcome, Exception? error, int ms)
        {
            // Only failed stages from this fixed list become flow faults, each prefixed with
            // "DATA_". Other phases and successful outcomes are ignored.
            if (outcome == "FAIL" && error is not null && phase is
                "TCP_CONNECT" or "HY2_CONNECT" or "ENDPOINT_DNS" or "REALITY_AUTH" or "TLS_AUTH" or "HY2_AUTH"
                or "VLESS_REQUEST" or "VLESS_RESPONSE" or "HY2_TCP")
                Fault("DATA_" + phase, error);
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                closedSignal.TrySetResult();
                machine.Discard();
                // Returns the shared download permit exactly once. The flag is cleared before the
                // release.
                if (downloadExpanded) { downloadExpanded = false; owner.downloadExpansionSlots.Release(); }
                if (collectTiming)
                {
                    var m = machine.Metrics;
                    owner.diagnostic?.Invoke("TCP " + System.Text.Json.JsonSerializer.Serialize(new
                    {
                        FlowId = flowId, ClientLocalPort = template.SourcePort,
                        InitialUploadBytes = initialUploadBytes, m.DownloadBytes,
                        m.FastRetransmissions, m.TimeoutRetransmissions, m.WindowUpdates,
                        m.PeakFlight,
                        ProxyReadMs = Interlocked.Read(ref proxyReadTicks) * 1000d / Stopwatch.Frequency,
                        CapacityWaitMs = Interlocked.Read(ref capacityWaitTicks) * 1000d / Stopwatch.Frequency,
                        Chunks8192 = chunks8192, Chunks16384 = chunks16384, OtherChunks = otherChunks,
                    }));
                }
                // Cancelling before completing the channel and closing the stream lets pending
                // reads and writes stop.
                ct.Cancel();
                upstream.Writer.TryComplete();
                stream?.Dispose();
            }
        }
    }

    private sealed partial class UdpFlow : IDisposable
    {
        private static readonly IPAddress directDns4 = IPAddress.Parse("223.5.5.5");
        private static readonly IPAddress directDns6 = IPAddress.Parse("2400:3200::1");
        private readonly PacketEngine owner;
        private readonly IpPacket template;
        /// <summary>
        /// Holds up to 32 datagrams. The default full mode makes TryWrite fail when full, so Accept
        /// drops the datagram and counts it instead of waiting.
        /// </summary>
        private readonly Channel<byte[]> queue = Channel.CreateBounded<byte[]>(32);
        private readonly object gate = new();
        private readonly CancellationTokenSource ct;
        private long touched = Environment.TickCount64;
        private int dnsWinnerCleanup;
        private volatile bool disposed;
        private ProcessUsage.IProcessTrafficCounter? processTraffic;
        private Stream? stream;
        private UdpClient? direct;
        /// <summary>
        /// UDP flows expire after 30 seconds without a datagram from the client, a shorter limit
        /// than TCP's 120 seconds.
        /// </summary>
        public bool Expired => disposed || Environment.TickCount64 - Interlocked.Read(ref touched) > 30_000;

        public UdpFlow(PacketEngine owner, IpPacket packet)
        {
            this.owner = owner;
            template = packet;
            ct = CancellationTokenSource.CreateLinkedTokenSource(owner.stop.Token);
            // Run is started at construction, so datagrams queued by Accept are sent once the
            // route is open.
            _ = Run();
        }

        public void Accept(byte[] bytes)
        {
            if (!disposed)
            {
                Interlocked.Exchange(ref touched, Environment.TickCount64);
                if (!queue.Writer.TryWrite(bytes)) Interlocked.Increment(ref owner.udpQueueDrops);
            }
        }

        private bool Install(Stream candidate)
        {
            // Uses the same lock as Dispose. A stream that finishes opening after disposal is
            // closed here instead of being kept, and the caller is told to stop.
            lock (gate)
                if (!disposed)
                {
                    stream = candidate;
                    return true;
                }
            candidate.Dispose();
            return false;
        }

        private bool Install(UdpClient candidate)
        {
            lock (gate)
                if (!disposed)
                {
                    direct = candidate;
                    return true;
                }
            candidate.Dispose();
            return false;
        }

        private UdpClient DirectSocket(IPAddress destination)
        {
            var socket = new UdpClient(destination.AddressFamily);
            // The socket is bound to the outbound path before use. If binding fails, the socket is
            // disposed and the error passes to the caller.
            try { owner.path.BindOutbound(socket.Client, destination); return socket; }
            catch { socket.Dispose(); throw; }
        }

        private void Report(Exception error)
        {
            // Failures caused by the flow's own cancellation are not reported.
            if (!ct.IsCancellationRequested) owner.failure?.Invoke("DATA_UDP", error);
        }

        private async Task Run()
        {
            try
            {
                // Port 53 traffic takes the DNS path. Everything else opens an association. Either
                // way, the flow is disposed when it ends.
                if (template.DestinationPort == 53) { await Dns(); return; }
                await Association();
            }
            catch (Exception error) when (error is CryptographicException or AuthenticationException or IOException
                or OperationCanceledException or SocketException or ObjectDisposedException or InvalidDataException)
            {
                Report(error);
            }
            finally { Dispose(); }
        }

        private Task<Stream> OpenDatagram(string host, int port, CancellationToken deadline)
            => owner.proxy is ProxyReadActivity boundary
                ? boundary.OpenBusiness(host, port, true, deadline, DnsStopped, null, null)
                : owner.proxy.Open(host, port, true, deadline);

        /// <summary>
        /// DNS work stops when the flow is cancelled or when dnsWinnerCleanup has been set.
        /// </summary>
        private bool DnsStopped() => ct.IsCancellationRequested || Volatile.Read(ref dnsWinnerCleanup) != 0;

        private async Task Association()
        {
            Stream? peer = null;
            UdpClient? socket = null;
            using (var opening = CancellationTokenSource.CreateLinkedTokenSource(ct.Token))
            {
                // Opening the route has 8 seconds, counted separately from the flow's own
                // lifetime.
                opening.CancelAfter(TimeSpan.FromSeconds(8));
                if (owner.Direct(template))
                {
                    var destination = new IPEndPoint(new IPAddress(template.Destination), template.DestinationPort);
                    socket = DirectSocket(destination.Address);
                    try { socket.Connect(destination); }
                    catch { socket.Dispose(); throw; }
                    if (!Install(socket)) return;
                }
                else
                {
                    // When the exit is IPv4-only, an IPv6 destination gets an unreachable packet
                    // instead of a doomed proxy attempt. Nothing is emitted if the flow has
                    // already been cancelled.
                    if (ExitAddressFamily.InternetIPv6(template.Destination)
                        && await ExitAddressFamily.IPv4Only(owner.proxy is ProxyReadActivity boundary ? boundary.Current : owner.proxy, opening.Token))
                    {
                        if (!ct.IsCancellationRequested) owner.emit(template.IPv6Unreachable());
                        return;
                    }
                    peer = await OpenDatagram(new IPAddress(template.Destination).ToString(), template.DestinationPort, opening.Token);
                    if (!Install(peer)) return;
                    // Only proxied datagrams are counted against the process. The direct path
                    // never opens a counter.
                    processTraffic = owner.processUsage?.Open(template);
                }
            }
            // Replies are read at the same time as this loop sends queued datagrams. Exactly one
            // of peer and socket is set at this point.
            var reading = Receive(peer, socket);
            try
            {
                await foreach (var bytes in queue.Reader.ReadAllAsync(ct.Token))
                {
                    using var opening = CancellationTokenSource.CreateLinkedTokenSource(ct.Token);
                    // Each datagram gets its own 8-second write deadline, so one stalled send ends
                    // the flow instead of blocking it.
                    opening.CancelAfter(TimeSpan.FromSeconds(8));
                    if (peer is not null)
                    {
                        await peer.WriteAsync(bytes, opening.Token);
                        processTraffic?.Add(bytes.Length, 0);
                    }
                    else await socket!.SendAsync(bytes.AsMemory(), opening.Token);
                }
            }
            catch (Exception error) when (error is CryptographicException or AuthenticationException or IOException
                or OperationCanceledException or SocketException or ObjectDisposedException or InvalidDataException)
            {
                Report(error);
            }
            finally
            {
                Dispose();
                // Disposing first closes the stream or socket, which lets the receive task finish
                // so it can be awaited.
                await reading;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                // The flag is set under the lock that Install uses, so a route either installs
                // before this point and is disposed below, or is refused and disposed by Install.
                if (disposed) return;
                disposed = true;
            }
            ct.Cancel();
            queue.Writer.TryComplete();
            stream?.Dispose();
            direct?.Dispose();
        }
    }
}

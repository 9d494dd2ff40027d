/*
 * The engine's packet input and the relays of its flows. Accept takes each packet read from the
 * adapter, reassembles fragments and hands TCP segments and UDP datagrams to their flow, creating
 * it on a SYN or a first datagram. TcpFlow.Run opens the flow's upstream, directly or through the
 * proxy, and relays between it and the TcpMachine. UdpFlow.Dns answers one DNS query through the
 * proxy, or for a rule domain through the faster of the direct resolver and the proxy, checks the
 * reply and binds its addresses to that route. UdpFlow.Receive carries datagrams back to the
 * device.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace Nortavia.Core;

public sealed partial class PacketEngine
{
    /// <summary>
    /// Takes one packet read from the adapter. Every byte counts toward Sent. Fragments are held
    /// until their datagram is whole, and malformed packets, protocols other than TCP and UDP, and
    /// TCP segments of unknown connections other than a SYN are dropped.
    /// </summary>
    public void Accept(byte[] bytes)
    {
        Interlocked.Add(ref sent, bytes.Length);
        IpPacket p;
        try
        {
            if (fragments.Accept(bytes, Environment.TickCount64) is not { } whole) return;
            p = new IpPacket(whole);
        }
        catch (InvalidDataException) { return; }
        var key = $"{Convert.ToHexString(p.Source)}:{p.SourcePort}>{Convert.ToHexString(p.Destination)}:{p.DestinationPort}";
        if (p.Protocol == 6) AcceptTcp(key, p);
        else if (p.Protocol == 17) AcceptUdp(key, p);
    }

    private void AcceptTcp(string key, IpPacket p)
    {
        if (!tcp.TryGetValue(key, out var flow))
        {
            if ((p.Payload[13] & (TcpMachine.Syn | TcpMachine.Ack | TcpMachine.Rst | TcpMachine.Fin)) != TcpMachine.Syn) return;
            lock (tcpCreationGate)
                if (!tcp.TryGetValue(key, out flow))
                {
                    // A SYN past the flow limit, or one the state machine refuses, is dropped and
                    // counted; the client retries it later.
                    if (tcp.Count >= MaximumTcpFlows) { Interlocked.Increment(ref tcpRejectedSynPackets); return; }
                    try { flow = new TcpFlow(this, p); }
                    catch (InvalidDataException) { Interlocked.Increment(ref tcpRejectedSynPackets); return; }
                    tcp[key] = flow;
                }
        }
        flow.Accept(p);
    }

    private void AcceptUdp(string key, IpPacket p)
    {
        int length = IpPacket.U16(p.Payload, 4);
        // The UDP length must cover its header and fit the packet. Non-DNS datagrams bound for the
        // proxy are refused when the transport carries no UDP, so the client falls back to TCP.
        if (length < 8 || length > p.Payload.Length
            || p.DestinationPort != 53 && !proxy.UdpEnabled && !Direct(p))
        {
            Interlocked.Increment(ref udpRejectedDatagrams);
            return;
        }
        UdpFlow? flow;
        lock (udp)
            if (!udp.TryGetValue(key, out flow)) udp[key] = flow = new UdpFlow(this, p);
        flow.Accept(p.Payload[8..length]);
    }

    private static bool Transient(Exception error) => error is CryptographicException or AuthenticationException or IOException
        or OperationCanceledException or SocketException or ObjectDisposedException or InvalidDataException or TimeoutException;

    private sealed partial class TcpFlow
    {
        /// <summary>
        /// Held IPv6 flows first learn whether the exit reaches IPv6. A direct flow connects
        /// before its SYN-ACK, so a refused connection is answered with a reset; a proxied flow
        /// has already answered the SYN and sends the client's first bytes with the request.
        /// Then client data goes up and upstream data comes down until both ends close.
        /// </summary>
        private async Task Run()
        {
            Stream opened;
            try
            {
                bool held;
                lock (gate) held = familyPending;
                if (held)
                {
                    bool onlyFour;
                    using (var probing = CancellationTokenSource.CreateLinkedTokenSource(ct.Token))
                    {
                        probing.CancelAfter(TimeSpan.FromSeconds(8));
                        onlyFour = await ExitAddressFamily.IPv4Only(owner.proxy is ProxyReadActivity boundary ? boundary.Current : owner.proxy, probing.Token);
                    }
                    lock (gate)
                    {
                        if (disposed) return;
                        if (onlyFour)
                        {
                            owner.emit(template.IPv6Unreachable());
                            Dispose();
                            return;
                        }
                        familyPending = false;
                        Actions(machine.Begin(Environment.TickCount64));
                    }
                }
                var witness = routeDirect ? null : owner.DiagnosticWitness?.Match(template.SourcePort,
                    new IPAddress(template.Destination).ToString(), template.DestinationPort);
                // As for UDP, only proxied traffic is counted against the process.
                if (!routeDirect) processTraffic = owner.processUsage?.Open(template);
                using (var opening = CancellationTokenSource.CreateLinkedTokenSource(ct.Token))
                {
                    opening.CancelAfter(TimeSpan.FromSeconds(10));
                    opened = await owner.Open(template, false, opening.Token, Trace, routeDirect ? null : InitialUpload,
                        routeDirect, () => ct.IsCancellationRequested);
                }
                lock (gate)
                {
                    if (disposed)
                    {
                        opened.Dispose();
                        return;
                    }
                    stream = opened;
                    if (routeDirect)
                    {
                        directReady = true;
                        Actions(machine.Begin(Environment.TickCount64));
                    }
                }
                if (witness is not null) owner.DiagnosticWitness!.Opened(witness);
            }
            catch (Exception error) when (Transient(error))
            {
                Fault("DATA_OPEN", error);
                Abort();
                return;
            }
            await Task.WhenAll(Upload(opened), Download(opened));
        }

        /// <summary>
        /// Hands the client data already queued to a pipelined open, which sends it with the
        /// request. The bytes leave the queue, so the machine is told they were consumed.
        /// </summary>
        private byte[] InitialUpload()
        {
            var parts = new List<byte[]>();
            byte[] bytes;
            lock (gate)
            {
                while (upstream.Reader.TryPeek(out var next) && next.Upstream is { } data && upstream.Reader.TryRead(out _)) parts.Add(data);
                bytes = parts.SelectMany(x => x).ToArray();
                initialUploadBytes = bytes.Length;
                if (!disposed && bytes.Length > 0) Actions(machine.Consumed(bytes.Length));
            }
            processTraffic?.Add(bytes.Length, 0);
            return bytes;
        }

        private async Task Upload(Stream target)
        {
            try
            {
                await foreach (var action in upstream.Reader.ReadAllAsync(ct.Token))
                {
                    if (action.Upstream is { } data)
                    {
                        await target.WriteAsync(data, ct.Token);
                        processTraffic?.Add(data.Length, 0);
                        lock (gate)
                            if (!disposed) Actions(machine.Consumed(data.Length));
                    }
                    // The client's FIN half-closes the upstream, which keeps delivering its reply.
                    if (action.End)
                    {
                        if (target is IHalfClose half) await half.EndWrite(ct.Token);
                        else if (target is NetworkStream network) network.Socket.Shutdown(SocketShutdown.Send);
                    }
                }
            }
            catch (Exception error) when (Transient(error))
            {
                Fault("DATA_WRITE", error);
                Abort();
            }
        }

        /// <summary>
        /// Reads no more than the machine can queue. With the buffer full it waits for the
        /// client's next packet, after taking one of the shared expansion permits if one is free.
        /// A failed read lets the data already queued drain before the reset.
        /// </summary>
        private async Task Download(Stream source)
        {
            var buffer = new byte[16384];
            try
            {
                while (true)
                {
                    int capacity;
                    lock (gate)
                    {
                        if (disposed) return;
                        capacity = machine.RemoteCapacity;
                        if (capacity == 0 && !routeDirect && !downloadExpanded && owner.downloadExpansionSlots.Wait(0))
                        {
                            if (machine.ExpandDownloadBuffer()) downloadExpanded = true;
                            else owner.downloadExpansionSlots.Release();
                            capacity = machine.RemoteCapacity;
                        }
                    }
                    if (capacity == 0)
                    {
                        var waiting = Stopwatch.GetTimestamp();
                        await readable.WaitAsync(ct.Token);
                        Interlocked.Add(ref capacityWaitTicks, Stopwatch.GetTimestamp() - waiting);
                        continue;
                    }
                    var reading = Stopwatch.GetTimestamp();
                    int count = await source.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, capacity)), ct.Token);
                    Interlocked.Add(ref proxyReadTicks, Stopwatch.GetTimestamp() - reading);
                    lock (gate)
                    {
                        if (disposed) return;
                        if (count == 0)
                        {
                            Actions(machine.RemoteEnd(Environment.TickCount64));
                            return;
                        }
                        if (count == 8192) chunks8192++;
                        else if (count == 16384) chunks16384++;
                        else otherChunks++;
                        Actions(machine.RemoteData(buffer, 0, count, Environment.TickCount64));
                    }
                    processTraffic?.Add(0, count);
                }
            }
            catch (Exception error) when (Transient(error))
            {
                Fault("DATA_READ", error);
                lock (gate)
                {
                    if (disposed) return;
                    readFailurePending = true;
                    Actions(machine.RemoteFailure(Environment.TickCount64));
                }
            }
        }
    }

    private sealed partial class UdpFlow
    {
        /// <summary>
        /// Answers the flow's first query; the client's retries of it are left in the queue. A
        /// plain AAAA query for a proxied name gets an empty answer when the exit has no IPv6. A
        /// rule domain races the direct resolver against the proxy, any other name goes through
        /// the proxy alone. The reply's addresses are bound to the name's route before the reply
        /// goes back to the client.
        /// </summary>
        private async Task Dns()
        {
            if (!await queue.Reader.WaitToReadAsync(ct.Token) || !queue.Reader.TryRead(out var query)) return;
            var name = DnsQuestion(query);
            bool domestic = name is not null && owner.rules?.Domain(name) == true;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            byte[] reply;
            if (!domestic && PlainAAAA(query, out var typeOffset)
                && await ExitAddressFamily.IPv4Only(owner.proxy is ProxyReadActivity boundary ? boundary.Current : owner.proxy, deadline.Token))
            {
                // The question is echoed with the response, recursion-available and no-record
                // answer, and the OPT record, if any, is left out.
                reply = query[..(typeOffset + 4)];
                reply[2] = (byte)(0x80 | query[2]);
                reply[3] = 0x80;
                IpPacket.Put16(reply, 10, 0);
            }
            else
            {
                var contestants = new List<Task<(byte[] Reply, List<IPAddress> Addresses, uint Ttl)>>
                    { Checked(QueryDns(owner.proxy, query, deadline.Token, DnsStopped)) };
                if (domestic) contestants.Add(Checked(DirectQuery(query, deadline.Token)));
                Exception? last = null;
                (byte[] Reply, List<IPAddress> Addresses, uint Ttl)? winner = null;
                while (winner is null && contestants.Count > 0)
                {
                    var done = await Task.WhenAny(contestants);
                    contestants.Remove(done);
                    try { winner = await done; }
                    catch (Exception error) when (Transient(error) || error is HttpRequestException) { last = error; }
                }
                // The loser is stopped, and DnsStopped keeps its cancellation from counting as a
                // proxy failure.
                Volatile.Write(ref dnsWinnerCleanup, 1);
                deadline.Cancel();
                if (winner is not { } won) throw last is HttpRequestException ? new IOException("DNS_HTTPS", last) : last!;
                reply = won.Reply;
                if (owner.rules is not null)
                {
                    var expires = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(won.Ttl, 30u, 3600u));
                    foreach (var address in won.Addresses) owner.bindings[address.ToString()] = (domestic, expires);
                }
            }
            if (!ct.IsCancellationRequested) owner.emit(Datagram(reply));
        }

        private static async Task<(byte[] Reply, List<IPAddress> Addresses, uint Ttl)> Checked(Task<byte[]> query)
        {
            var reply = await query;
            var (addresses, ttl) = Answers(reply);
            return (reply, addresses, ttl);
        }

        /// <summary>
        /// Walks the question and answer sections and returns the A and AAAA addresses with the
        /// smallest TTL among them. A record running past the reply, or a bad label, throws.
        /// </summary>
        private static (List<IPAddress> Addresses, uint Ttl) Answers(byte[] reply)
        {
            int Skip(int at)
            {
                while (true)
                {
                    if (at >= reply.Length) throw new InvalidDataException("DNS_REPLY_FORMAT");
                    int size = reply[at];
                    if (size == 0) return at + 1;
                    // A compression pointer ends the name after its two bytes.
                    if ((size & 0xc0) == 0xc0) return at + 2 <= reply.Length ? at + 2 : throw new InvalidDataException("DNS_REPLY_FORMAT");
                    if (size > 63) throw new InvalidDataException("DNS_REPLY_FORMAT");
                    at += 1 + size;
                }
            }
            var addresses = new List<IPAddress>();
            uint ttl = uint.MaxValue;
            int offset = 12;
            for (int i = IpPacket.U16(reply, 4); i > 0; i--)
                if ((offset = Skip(offset) + 4) > reply.Length) throw new InvalidDataException("DNS_REPLY_FORMAT");
            for (int i = IpPacket.U16(reply, 6); i > 0; i--)
            {
                offset = Skip(offset);
                if (offset + 10 > reply.Length) throw new InvalidDataException("DNS_REPLY_FORMAT");
                int type = IpPacket.U16(reply, offset), width = IpPacket.U16(reply, offset + 8);
                uint life = IpPacket.U32(reply, offset + 4);
                bool internet = IpPacket.U16(reply, offset + 2) == 1;
                offset += 10;
                if (offset + width > reply.Length) throw new InvalidDataException("DNS_REPLY_FORMAT");
                if (internet && (type == 1 && width == 4 || type == 28 && width == 16))
                {
                    addresses.Add(new IPAddress(reply.AsSpan(offset, width)));
                    ttl = Math.Min(ttl, life);
                }
                offset += width;
            }
            return (addresses, ttl);
        }

        /// <summary>
        /// Asks the direct resolver of the query's family through the physical path. Datagrams
        /// that are not its answer to this query are ignored until the deadline.
        /// </summary>
        private async Task<byte[]> DirectQuery(byte[] query, CancellationToken deadline)
        {
            var server = new IPEndPoint(template.Destination.Length == 4 ? directDns4 : directDns6, 53);
            using var socket = DirectSocket(server.Address);
            await socket.SendAsync(query, server, deadline);
            var question = DnsQuestion(query);
            while (true)
            {
                var answer = await socket.ReceiveAsync(deadline);
                var reply = answer.Buffer;
                if (server.Equals(answer.RemoteEndPoint) && reply.Length >= 12 && reply[0] == query[0] && reply[1] == query[1]
                    && (reply[2] & 0x80) != 0 && DnsQuestion(reply) == question) return reply;
            }
        }

        /// <summary>Wraps data in a UDP datagram from the flow's destination back to the client.</summary>
        private byte[] Datagram(byte[] data)
        {
            var segment = new byte[8 + data.Length];
            IpPacket.Put16(segment, 0, template.DestinationPort);
            IpPacket.Put16(segment, 2, template.SourcePort);
            IpPacket.Put16(segment, 4, segment.Length);
            data.CopyTo(segment, 8);
            return template.Reply(segment);
        }

        /// <summary>
        /// Carries replies from the proxy stream, one datagram per read, or from the direct socket
        /// back to the client until either closes. The flow ends with it.
        /// </summary>
        private async Task Receive(Stream? peer, UdpClient? socket)
        {
            try
            {
                var buffer = new byte[65535];
                while (true)
                {
                    byte[] data;
                    if (peer is not null)
                    {
                        int count = await peer.ReadAsync(buffer, ct.Token);
                        if (count == 0) return;
                        data = buffer[..count];
                        processTraffic?.Add(0, count);
                        if (template.DestinationPort == 443) Interlocked.Increment(ref owner.proxyUdp443Rx);
                    }
                    else data = (await socket!.ReceiveAsync(ct.Token)).Buffer;
                    owner.emit(Datagram(data));
                }
            }
            catch (Exception error) when (Transient(error))
            {
                Report(error);
            }
            finally { Dispose(); }
        }
    }
}

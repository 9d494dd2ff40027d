/*
 * Drives PacketEngine with hand-built IPv4 packets and collects the packets it emits into a
 * channel. It covers a TCP handshake relayed through a transport that leads to a loopback
 * listener, and a fragmented DNS query reassembled and forwarded to a loopback resolver. It also
 * checks that a truncated DNS answer is suppressed. TcpMachine's out-of-order store and
 * IpFragments' overlap rejection are tested directly. The builders set only the header fields
 * these paths read, and Next waits up to ten seconds for an emitted packet matching a predicate.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

public class PacketEngineTests
{
    /// <summary>
    /// Client is the source of every test packet and the expected destination of replies; Resolver
    /// is the DNS destination, and DNS replies must come from it.
    /// </summary>
    static readonly byte[] Client = [10, 0, 0, 2], Resolver = [10, 0, 0, 53];

    // Stands in for a proxy transport: every open reaches the loopback listener, and a pipelined
    // open sends the initial upload first, as a real transport sends it with its request.
    sealed class LoopbackTransport(int port) : IProxyTransport
    {
        /// <summary>
        /// A public list locked on each add, since the engine may open streams concurrently.
        /// </summary>
        public readonly List<(string Host, int Port)> Opened = [];
        public async Task<Stream> Open(string host, int target, bool udp, CancellationToken ct)
        {
            lock (Opened) Opened.Add((host, target));
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, port, ct);
            return new NetworkStream(socket, true);
        }
        public async Task<Stream> OpenPipelined(string host, int target, bool udp, CancellationToken ct, Action<string, string, Exception?, int> trace, Func<byte[]> initialUpload)
        {
            var stream = await Open(host, target, udp, ct);
            // The initial upload is written before the stream is returned, so the listener sees it
            // as the first bytes.
            await stream.WriteAsync(initialUpload(), ct);
            return stream;
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// The default 0x4000 sets Don't Fragment with offset zero, and 0x2000 sets More Fragments.
    /// Offsets count 8-byte units, so a fragment starting at byte 16 passes 16 / 8.
    /// </summary>
    static byte[] Ip4(int protocol, byte[] source, byte[] destination, byte[] payload, int id = 1, int fragment = 0x4000)
    {
        var packet = new byte[20 + payload.Length];
        // 0x45 means version 4 with a 20-byte header and no options.
        packet[0] = 0x45;
        IpPacket.Put16(packet, 2, packet.Length);
        IpPacket.Put16(packet, 4, id);
        IpPacket.Put16(packet, 6, fragment);
        packet[8] = 64;
        packet[9] = (byte)protocol;
        source.CopyTo(packet, 12);
        destination.CopyTo(packet, 16);
        // The checksum is computed while its own field is still zero, then written at offset 10.
        IpPacket.Put16(packet, 10, IpPacket.Checksum(packet.AsSpan(0, 20)));
        payload.CopyTo(packet, 20);
        return packet;
    }

    static byte[] Tcp(int port, uint sequence, uint acknowledgement, int flags, byte[]? data = null)
    {
        data ??= [];
        var segment = new byte[20 + data.Length];
        IpPacket.Put16(segment, 0, 40000);
        IpPacket.Put16(segment, 2, port);
        IpPacket.Put32(segment, 4, sequence);
        IpPacket.Put32(segment, 8, acknowledgement);
        // A data offset of 5 words, for a 20-byte header, goes in the upper four bits.
        segment[12] = 5 << 4;
        segment[13] = (byte)flags;
        IpPacket.Put16(segment, 14, 65535);
        data.CopyTo(segment, 20);
        return Ip4(6, Client, [127, 0, 0, 1], segment);
    }

    /// <summary>
    /// Unwanted packets are dropped; passing the 10-second deadline throws
    /// OperationCanceledException, which fails the test instead of hanging it.
    /// </summary>
    static async Task<IpPacket> Next(Channel<byte[]> emitted, Func<IpPacket, bool> wanted)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var packet = new IpPacket(await emitted.Reader.ReadAsync(deadline.Token));
            if (wanted(packet)) return packet;
        }
    }

    [Fact]
    public async Task TcpConnectionIsAnsweredAndRelayedThroughTheProxy()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var transport = new LoopbackTransport(port);
        var emitted = Channel.CreateUnbounded<byte[]>();
        // The channel is unbounded, so TryWrite in the emit callback never refuses a packet.
        var engine = new PacketEngine(new ProxyReadActivity(transport), PhysicalPath.OnDemand, null!, p => emitted.Writer.TryWrite(p));
        try
        {
            // A SYN with sequence 1000, whose SYN-ACK must acknowledge 1001.
            engine.Accept(Tcp(port, 1000, 0, TcpMachine.Syn));
            var synAck = await Next(emitted, _ => true);
            Assert.Equal(TcpMachine.Syn | TcpMachine.Ack, synAck.Payload[13]);
            Assert.Equal(1001u, IpPacket.U32(synAck.Payload, 8));
            // The engine's initial sequence is read from the SYN-ACK; one past it is the sequence
            // of the first byte it will send.
            uint server = IpPacket.U32(synAck.Payload, 4) + 1;
            engine.Accept(Tcp(port, 1001, server, TcpMachine.Ack));
            engine.Accept(Tcp(port, 1001, server, TcpMachine.Ack | TcpMachine.Psh, "hello"u8.ToArray()));

            using var upstream = await listener.AcceptTcpClientAsync();
            var received = new byte[5];
            await upstream.GetStream().ReadExactlyAsync(received);
            Assert.Equal("hello", Encoding.ASCII.GetString(received));
            await upstream.GetStream().WriteAsync("world"u8.ToArray());

            // A data packet is told apart from a bare ACK by a payload longer than the 20-byte TCP
            // header.
            var reply = await Next(emitted, p => p.Payload.Length > 20);
            Assert.Equal("world", Encoding.ASCII.GetString(reply.Payload, 20, reply.Payload.Length - 20));
            // The first data byte sent back carries sequence server, one past the SYN.
            Assert.Equal(server, IpPacket.U32(reply.Payload, 4));
            Assert.Equal(Client, reply.Destination);
            Assert.Contains(("127.0.0.1", port), transport.Opened);
        }
        finally { await engine.DisposeAsync(); }
    }

    [Fact]
    public void MissingSegmentIsDeliveredWhenTheOutOfOrderStoreIsFull()
    {
        // 5000 is the machine's own initial sequence, so the client's ACK carries 5001.
        var machine = new TcpMachine(new IpPacket(Tcp(80, 1000, 0, TcpMachine.Syn)), 5000);
        machine.Begin(0);
        machine.Receive(new IpPacket(Tcp(80, 1001, 5001, TcpMachine.Ack)), 0);
        // 64 pieces after a lost first one fill the store; the resent first piece still goes upstream.
        for (uint i = 1; i <= 64; i++) machine.Receive(new IpPacket(Tcp(80, 1001 + i * 20, 5001, TcpMachine.Ack, new byte[10])), 0);
        var actions = machine.Receive(new IpPacket(Tcp(80, 1001, 5001, TcpMachine.Ack, "first"u8.ToArray())), 0);
        // Only the action carrying data upstream is checked, and its bytes must be the resent
        // first piece.
        Assert.Equal("first", Encoding.ASCII.GetString(Assert.Single(actions, a => a.Upstream is not null).Upstream!));
    }

    // A loopback resolver for the proxy's 1.1.1.1:53: it reads one length-prefixed query and
    // answers it with what reply makes of it.
    static async Task<byte[]> Resolve(TcpListener listener, Func<byte[], byte[]> reply)
    {
        // Serves one connection, since the transport sends every open to this listener.
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var length = new byte[2];
        await stream.ReadExactlyAsync(length);
        // DNS over TCP puts a two-byte big-endian length before each message.
        var query = new byte[IpPacket.U16(length)];
        await stream.ReadExactlyAsync(query);
        var answer = reply(query);
        await stream.WriteAsync(new byte[] { (byte)(answer.Length >> 8), (byte)answer.Length });
        await stream.WriteAsync(answer);
        return query;
    }

    /// <summary>
    /// A DNS query for the name spelled out in its label bytes; the tests compare it byte for byte
    /// after it passes through the engine.
    /// </summary>
    static readonly byte[] Query = [0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e', 3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 1, 0, 1];

    /// <summary>
    /// Copies the query, sets the response bit in byte 2 and the answer count at offset 6, then
    /// appends a record; with complete false only the record's first 8 bytes are appended, leaving
    /// a truncated answer.
    /// </summary>
    static byte[] Answer(byte[] query, bool complete)
    {
        byte[] record = [0xc0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 2];
        var reply = query.Concat(complete ? record : record[..8]).ToArray();
        reply[2] |= 0x80;
        IpPacket.Put16(reply, 6, 1);
        return reply;
    }

    /// <summary>
    /// An 8-byte UDP header from port 50000 to 53 whose length covers header and data; the checksum
    /// stays zero.
    /// </summary>
    static byte[] Udp(byte[] data)
    {
        var segment = new byte[8 + data.Length];
        IpPacket.Put16(segment, 0, 50000);
        IpPacket.Put16(segment, 2, 53);
        IpPacket.Put16(segment, 4, segment.Length);
        data.CopyTo(segment, 8);
        return segment;
    }

    [Fact]
    public async Task FragmentedDnsQueryIsAnsweredThroughTheProxy()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var transport = new LoopbackTransport(((IPEndPoint)listener.LocalEndpoint).Port);
        var emitted = Channel.CreateUnbounded<byte[]>();
        var engine = new PacketEngine(new ProxyReadActivity(transport), PhysicalPath.OnDemand, null!, p => emitted.Writer.TryWrite(p));
        try
        {
            var resolving = Resolve(listener, q => Answer(q, true));
            var datagram = Udp(Query);
            // The 37-byte datagram is split at byte 16, a multiple of 8 as every non-final
            // fragment needs. Both pieces share id 7; the first sets More Fragments and the second
            // starts at offset 2 without it.
            engine.Accept(Ip4(17, Client, Resolver, datagram[..16], 7, 0x2000));
            engine.Accept(Ip4(17, Client, Resolver, datagram[16..], 7, 16 / 8));

            Assert.Equal(Query, await resolving);
            Assert.Contains(("1.1.1.1", 53), transport.Opened);
            var reply = await Next(emitted, _ => true);
            // The emitted reply appears to come from the resolver address and port 53, addressed
            // to the query's source port 50000.
            Assert.Equal(Resolver, reply.Source);
            Assert.Equal(53, reply.SourcePort);
            Assert.Equal(50000, reply.DestinationPort);
            // Skipping the 8-byte UDP header leaves the answer exactly as the resolver sent it.
            Assert.Equal(Answer(Query, true), reply.Payload[8..]);
        }
        finally { await engine.DisposeAsync(); }
    }

    [Fact]
    public async Task MalformedDnsReplyIsNotPassedOn()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var emitted = Channel.CreateUnbounded<byte[]>();
        var failures = Channel.CreateUnbounded<Exception>();
        var engine = new PacketEngine(new ProxyReadActivity(new LoopbackTransport(((IPEndPoint)listener.LocalEndpoint).Port)),
            PhysicalPath.OnDemand, null!, p => emitted.Writer.TryWrite(p), failure: (_, e) => failures.Writer.TryWrite(e));
        try
        {
            var resolving = Resolve(listener, q => Answer(q, false));
            engine.Accept(Ip4(17, Client, Resolver, Udp(Query)));
            await resolving;
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var failure = await failures.Reader.ReadAsync(deadline.Token);
            // The truncated answer is reported as InvalidDataException and no packet is emitted
            // for it.
            Assert.IsType<InvalidDataException>(failure);
            Assert.False(emitted.Reader.TryRead(out _));
        }
        finally { await engine.DisposeAsync(); }
    }

    [Fact]
    public void OverlappingFragmentRejectsItsDatagram()
    {
        var fragments = new IpFragments();
        var datagram = Udp(Query);
        // The first fragment covers bytes 0 to 15, with More Fragments set and id 9.
        Assert.Null(fragments.Accept(Ip4(17, Client, Resolver, datagram[..16], 9, 0x2000), 0));
        // The second fragment starts at byte 8, inside the first; the datagram is dropped, and so
        // is a later fragment that would have completed it.
        Assert.Null(fragments.Accept(Ip4(17, Client, Resolver, datagram[8..], 9, 8 / 8), 0));
        // Bytes 16 onward would have completed the datagram, but it was already discarded after
        // the overlap.
        Assert.Null(fragments.Accept(Ip4(17, Client, Resolver, datagram[16..], 9, 16 / 8), 0));
    }
}

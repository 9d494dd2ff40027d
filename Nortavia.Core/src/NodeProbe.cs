/*
 * Times how fast a server answers over a chosen network path. For vless nodes it measures the
 * connect time; for others it measures the round trip of a QUIC version-negotiation probe sent
 * from the path's interface. QuicPing makes the probe with fresh random connection IDs. It accepts
 * only a reply that returns those IDs swapped and lists a wanted version.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Nortavia.Core;

public sealed class QuicPing
{
    private readonly byte[] destination = RandomNumberGenerator.GetBytes(8), source = RandomNumberGenerator.GetBytes(8);
    /// <summary>
    /// Pads to 1200 bytes with zeros; the four version bytes sent are the value Accepts rejects in
    /// a reply's list, and 8-byte IDs sit at offsets 6 and 15.
    /// </summary>
    public byte[] Request { get { var p = new byte[1200]; new byte[] { 0xc0, 0x0a, 0x0a, 0x0a, 0x0a, 0x08 }.CopyTo(p, 0); destination.CopyTo(p, 6); p[14] = 8; source.CopyTo(p, 15); return p; } }
    public bool Accepts(byte[] b)
    {
        // A reply needs the high bit of its first byte set and a zero version field.
        if (b.Length < 7 || (b[0] & 0x80) == 0 || b[1..5].Any(x => x != 0)) return false;
        int at = 6, length = b[5];
        // The reply's first ID must equal our source ID and its second our destination ID, and
        // each must leave at least one byte after it.
        if (length > 20 || at + length >= b.Length || !b.AsSpan(at, length).SequenceEqual(source)) return false;
        at += length; length = b[at++];
        if (length > 20 || at + length >= b.Length || !b.AsSpan(at, length).SequenceEqual(destination)) return false;
        at += length;
        // The rest must be whole 4-byte versions; a list that echoes the version sent is rejected,
        // and one of the two listed versions must appear.
        if ((b.Length - at) % 4 != 0) return false;
        bool supported = false;
        for (; at < b.Length; at += 4)
        {
            uint version = IpPacket.U32(b, at);
            if (version == 0x0a0a0a0a) return false;
            if (version is 1 or 0x6b3343cf) supported = true;
        }
        return supported;
    }
}

public static class NodeProbe
{
    internal const SocketOptionName UnicastInterface = (SocketOptionName)31;

    public static async Task<double> Measure(Node node, PhysicalPath path, CancellationToken ct)
    {
        // Only the first IPv4 address is used, and the clock starts after resolution, so name
        // lookup time is not counted.
        var address = (await path.Resolve(node.Host, ct)).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? throw new IOException("PROBE_ADDRESS");
        var clock = Stopwatch.StartNew();
        if (node.Protocol == "vless")
        {
            using var _ = await path.Connect(address.ToString(), node.Port, ct);
            return clock.Elapsed.TotalMilliseconds;
        }
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        if (IPAddress.IsLoopback(address)) udp.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        else
        {
            udp.Client.Bind(new IPEndPoint(IPAddress.Parse(path.Address), 0));
            // Binds to the path's address and ties outgoing datagrams to its interface index,
            // given in network byte order.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, UnicastInterface, IPAddress.HostToNetworkOrder(path.InterfaceIndex));
        }
        udp.Connect(address, node.Port);
        var ping = new QuicPing();
        await udp.SendAsync(ping.Request, ct);
        UdpReceiveResult result;
        // Datagrams that fail Accepts are skipped; the loop ends only on an accepted reply or on
        // cancellation.
        do result = await udp.ReceiveAsync(ct); while (!ping.Accepts(result.Buffer));
        return clock.Elapsed.TotalMilliseconds;
    }
}

/*
 * One IPv4 or IPv6 packet read from the adapter: its addresses, protocol, ports and transport
 * segment. Reply builds the packet that answers it, from its destination back to its source, with
 * the IP and transport checksums filled in. The static helpers read and write big-endian numbers
 * and compute the Internet checksum for the rest of the Core.
 */
namespace Nortavia.Core;

public sealed class IpPacket
{
    public const int Icmp6 = 58;
    public byte[] Raw { get; }
    public int Version { get; }
    public int Protocol { get; }
    public byte[] Source { get; }
    public byte[] Destination { get; }
    public int SourcePort { get; }
    public int DestinationPort { get; }
    /// <summary>The transport segment: TCP or UDP header and data.</summary>
    public byte[] Payload { get; }

    /// <summary>
    /// Takes a whole, unfragmented packet. IPv6 extension headers are not followed, so the next
    /// header must be the transport itself.
    /// </summary>
    public IpPacket(byte[] packet)
    {
        if (packet.Length < 20) throw new InvalidDataException("IP_SHORT");
        Raw = packet;
        Version = packet[0] >> 4;
        int header, total;
        if (Version == 4)
        {
            header = (packet[0] & 15) * 4;
            total = U16(packet, 2);
            if (header < 20 || total < header || total > packet.Length) throw new InvalidDataException("IP4_HEADER");
            Protocol = packet[9];
            Source = packet[12..16];
            Destination = packet[16..20];
        }
        else if (Version == 6)
        {
            header = 40;
            if (packet.Length < 40) throw new InvalidDataException("IP_SHORT");
            total = 40 + U16(packet, 4);
            if (total > packet.Length) throw new InvalidDataException("IP6_HEADER");
            Protocol = packet[6];
            Source = packet[8..24];
            Destination = packet[24..40];
        }
        else throw new InvalidDataException("IP_VERSION");
        Payload = packet[header..total];
        if (Protocol is 6 or 17)
        {
            if (Payload.Length < (Protocol == 6 ? 20 : 8)) throw new InvalidDataException("IP_TRANSPORT");
            SourcePort = U16(Payload, 0);
            DestinationPort = U16(Payload, 2);
        }
    }

    /// <summary>
    /// Wraps a TCP or UDP segment, whose ports the caller has already swapped, in a packet from
    /// this packet's destination to its source.
    /// </summary>
    public byte[] Reply(byte[] segment) => Build(Protocol, segment);

    /// <summary>ICMPv6 "no route to destination" for this packet, quoting as much as fits 1280 bytes.</summary>
    public byte[] IPv6Unreachable()
    {
        var quoted = Raw.AsSpan(0, Math.Min(Raw.Length, 1280 - 48));
        var message = new byte[8 + quoted.Length];
        message[0] = 1;
        quoted.CopyTo(message.AsSpan(8));
        return Build(Icmp6, message);
    }

    private byte[] Build(int protocol, byte[] segment)
    {
        bool v4 = Destination.Length == 4;
        int header = v4 ? 20 : 40;
        var packet = new byte[header + segment.Length];
        if (v4)
        {
            packet[0] = 0x45;
            Put16(packet, 2, packet.Length);
            Put16(packet, 6, 0x4000);
            packet[8] = 64;
            packet[9] = (byte)protocol;
            Destination.CopyTo(packet, 12);
            Source.CopyTo(packet, 16);
            Put16(packet, 10, Checksum(packet.AsSpan(0, 20)));
        }
        else
        {
            packet[0] = 0x60;
            Put16(packet, 4, segment.Length);
            packet[6] = (byte)protocol;
            packet[7] = 64;
            Destination.CopyTo(packet, 8);
            Source.CopyTo(packet, 24);
        }
        segment.CopyTo(packet, header);
        int field = protocol switch { 6 => 16, 17 => 6, _ => 2 };
        if (field + 2 <= segment.Length)
        {
            Put16(packet, header + field, 0);
            // IPv4 ICMP has no pseudo-header; every other transport here does.
            int sum = Checksum(packet.AsSpan(header), v4 && protocol == 1 ? 0 : Pseudo(packet.AsSpan(v4 ? 12 : 8, v4 ? 8 : 32), protocol, segment.Length));
            // A computed UDP checksum of zero is sent as all ones.
            Put16(packet, header + field, protocol == 17 && sum == 0 ? 0xffff : sum);
        }
        return packet;
    }

    private static int Pseudo(ReadOnlySpan<byte> addresses, int protocol, int length)
    {
        int sum = protocol + (length & 0xffff) + (length >> 16);
        for (int i = 0; i + 1 < addresses.Length; i += 2) sum += addresses[i] << 8 | addresses[i + 1];
        return sum;
    }

    /// <summary>The ones' complement of the ones' complement sum; a valid header sums to zero.</summary>
    public static int Checksum(ReadOnlySpan<byte> bytes, int initial = 0)
    {
        long sum = initial;
        int i = 0;
        for (; i + 1 < bytes.Length; i += 2) sum += bytes[i] << 8 | bytes[i + 1];
        if (i < bytes.Length) sum += bytes[i] << 8;
        while (sum >> 16 != 0) sum = (sum & 0xffff) + (sum >> 16);
        return (int)(~sum & 0xffff);
    }

    public static int U16(ReadOnlySpan<byte> b, int offset = 0) => b[offset] << 8 | b[offset + 1];
    public static uint U32(ReadOnlySpan<byte> b, int offset = 0) =>
        (uint)b[offset] << 24 | (uint)b[offset + 1] << 16 | (uint)b[offset + 2] << 8 | b[offset + 3];
    public static void Put16(Span<byte> b, int offset, int value)
    {
        b[offset] = (byte)(value >> 8);
        b[offset + 1] = (byte)value;
    }
    public static void Put32(Span<byte> b, int offset, uint value)
    {
        Put16(b, offset, (int)(value >> 16));
        Put16(b, offset + 2, (int)value);
    }
}

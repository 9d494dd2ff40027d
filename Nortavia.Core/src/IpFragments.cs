/*
 * Reassembles fragmented IPv4 and IPv6 datagrams into one packet with an ordinary header, and
 * passes packets that are not fragmented through unchanged. Each fragment is checked and then
 * filed under a group keyed by version, addresses, protocol and identification. A group completes
 * once its first fragment, its final fragment and every byte between them have arrived. Memory is
 * bounded by a 64-group limit, a 1 MiB total buffer and a 30,000-unit age limit on the caller's
 * clock. A group with overlapping or inconsistent fragments is kept as rejected until it expires,
 * so its later fragments are dropped too.
 */
namespace Nortavia.Core;


/// <summary>Reassembles IP fragments that carry only UDP or TCP.</summary>
public sealed class IpFragments
{
    private readonly object gate = new();
    private readonly Dictionary<string, Group> groups = [];
    /// <summary>
    /// Bytes held across all groups, checked against the 1 MiB cap.
    /// </summary>
    private int buffered;

    /// <summary>Returns one complete inner packet or null after copying accepted bytes.</summary>
    public byte[]? Accept(byte[] packet, long now)
    {
        lock (gate)
        {
            // Expiry runs before the new packet is checked, so old groups age out even when this
            // packet is invalid.
            foreach (var expired in groups.Where(x => now - x.Value.Created >= 30_000).ToArray())
            {
                buffered -= expired.Value.Size;
                groups.Remove(expired.Key);
            }
            if (packet.Length < 20) throw new InvalidDataException("IP_SHORT");
            int version = packet[0] >> 4;
            int header;
            int protocol;
            long identification;
            int offset;
            bool more;
            byte[] prefix;
            int payloadOffset;
            if (version == 4)
            {
                // The header length field counts 32-bit words, so a value of 5 gives 20 bytes.
                header = (packet[0] & 15) * 4;
                if (header < 20 || header > packet.Length || IpPacket.U16(packet, 2) != packet.Length ||
                    IpPacket.Checksum(packet[..header]) != 0)
                    throw new InvalidDataException("IP4_FRAME");
                int raw = IpPacket.U16(packet, 6);
                // The mask covers the more-fragments bit and the 13-bit offset but not
                // don't-fragment, so an unfragmented packet is returned as the same array.
                if ((raw & 0x3fff) == 0) return packet;
                // Only 20-byte headers with the top two flag bits clear are accepted as fragments.
                if (header != 20 || raw >> 14 != 0) throw new InvalidDataException("IP4_FRAGMENT_OPTIONS");
                // The offset is counted in 8-byte units, so a raw offset of 185 becomes byte 1480.
                offset = (raw & 0x1fff) * 8;
                more = (raw & 0x2000) != 0;
                protocol = packet[9];
                identification = IpPacket.U16(packet, 4);
                payloadOffset = header;
                prefix = packet[..20];
            }
            else if (version == 6)
            {
                if (packet.Length < 40 || 40 + IpPacket.U16(packet, 4) != packet.Length)
                    throw new InvalidDataException("IP6_FRAME");
                // Next header 44 marks a fragment header; it is handled only when it directly
                // follows the fixed 40-byte header.
                if (packet[6] != 44) return packet;
                if (packet.Length < 48 || packet[41] != 0) throw new InvalidDataException("IP6_FRAGMENT");
                int info = IpPacket.U16(packet, 42);
                if ((info & 0x0006) != 0) throw new InvalidDataException("IP6_FRAGMENT");
                // The low three bits are flags, so masking them leaves the offset already in
                // bytes: 0x05C9 gives offset 1480 with more set.
                offset = info & 0xfff8;
                more = (info & 0x0001) != 0;
                protocol = packet[40];
                identification = IpPacket.U32(packet, 44);
                header = 40;
                payloadOffset = 48;
                prefix = packet[..40];
                // The prefix is a copy, and its next-header byte is set to the inner protocol so
                // the rebuilt packet carries no fragment header.
                prefix[6] = (byte)protocol;
            }
            else throw new InvalidDataException("IP_VERSION");
            if (protocol is not 6 and not 17) return null;
            var data = packet[payloadOffset..];
            // Every fragment except the last must be a multiple of 8 bytes, and the datagram must
            // fit within 65535 bytes including the header.
            if (data.Length == 0 || more && data.Length % 8 != 0 || offset + data.Length > 65535 - header)
                throw new InvalidDataException("IP_FRAGMENT_SIZE");
            string endpoints = version == 4 ? Convert.ToHexString(packet[12..20]) : Convert.ToHexString(packet[8..40]);
            string key = $"{version}/{endpoints}/{protocol}/{identification}";
            if (!groups.TryGetValue(key, out var group))
            {
                // Once 64 groups exist, fragments of a new datagram are dropped without creating a
                // group.
                if (groups.Count >= 64) return null;
                group = new Group(now);
                groups.Add(key, group);
            }
            if (group.Rejected) return null;
            void discard()
            {
                buffered -= group.Size;
                group.Size = 0;
                group.Parts.Clear();
                group.Header = null;
                group.Rejected = true;
            }
            int end = offset + data.Length;
            // Rejection covers an end beyond a known final end, a second final fragment with a
            // different end, a final fragment that ends before a stored part, any overlap or
            // duplicate (a stored 0–1480 against a new part at 1000), and the global cap.
            if (group.End is int known && (end > known || !more && end != known) || !more && group.Parts.Any(p => p.Key + p.Value.Length > end) || group.Parts.Any(p => p.Key < end && p.Key + p.Value.Length > offset) || buffered + data.Length > 1_048_576)
            {
                discard();
                return null;
            }
            if (offset == 0)
            {
                // The first fragment must hold a whole UDP header (8 bytes) or a minimal TCP
                // header (20 bytes).
                if (data.Length < (protocol == 17 ? 8 : 20)) { discard(); return null; }
                group.Header = prefix;
            }
            if (!more) group.End = end;
            group.Parts.Add(offset, data);
            group.Size += data.Length;
            buffered += data.Length;
            // Overlaps are rejected, so Size equal to End means the parts can be contiguous; the
            // loop below confirms it.
            if (group.Header is null || group.End != group.Size) return null;
            int expected = 0;
            foreach (var part in group.Parts)
            {
                if (part.Key != expected) return null;
                expected += part.Value.Length;
            }
            if (expected != group.End) return null;
            var rebuilt = new byte[header + expected];
            group.Header.CopyTo(rebuilt, 0);
            foreach (var part in group.Parts) part.Value.CopyTo(rebuilt, header + part.Key);
            buffered -= group.Size;
            groups.Remove(key);
            if (version == 4)
            {
                // The new total length is set, the flags and offset are cleared, and the checksum
                // is zeroed before it is recomputed.
                IpPacket.Put16(rebuilt, 2, rebuilt.Length);
                IpPacket.Put16(rebuilt, 6, 0);
                IpPacket.Put16(rebuilt, 10, 0);
                IpPacket.Put16(rebuilt, 10, IpPacket.Checksum(rebuilt[..20]));
            }
            else IpPacket.Put16(rebuilt, 4, expected);
            return rebuilt;
        }
    }

    private sealed class Group(long now)
    {
        public readonly long Created = now;
        public readonly SortedDictionary<int, byte[]> Parts = [];
        public byte[]? Header;
        /// <summary>
        /// Set only by the final fragment, as offset plus length.
        /// </summary>
        public int? End;
        public int Size;
        public bool Rejected;
    }
}

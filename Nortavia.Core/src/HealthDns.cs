/*
 * Checks that a DNS reply answers a query for the NS records of the root zone and carries a root
 * referral; Ask sends that query over a stream and reads the reply. Healthy validates the header and question against the query, then walks every resource
 * record using Name, which decodes possibly compressed names. Malformed structure throws instead
 * of returning false.
 */
using System.Security.Cryptography;
using System.Text;

namespace Nortavia.Core;

public static class HealthDns {
    private static InvalidDataException Invalid() => new("HEALTH_DNS_MALFORMED");

    /// <summary>
    /// Returns the lowercased dotted name and the offset just past it in the record. After the
    /// first compression pointer, that end stays fixed just past the pointer while decoding
    /// continues at the target. Pointers must point backward and no offset may repeat, which
    /// together with the 128-step cap stops loops. A label longer than 63 bytes, one that overruns
    /// the buffer or contains a space, control byte, non-ASCII byte or dot, or a name over 254
    /// bytes in total throws. The root name yields an empty string.
    /// </summary>
    private static (string Name, int End) Name(byte[] b, int start) {
        var offset = start;
        int? end = null;
        var length = 0;
        var seen = new HashSet<int>();
        var labels = new List<string>();
        for (var i = 0; i < 128; i++) {
            if (offset >= b.Length || !seen.Add(offset)) throw Invalid();
            var at = offset;
            var value = b[offset++];
            if (value == 0)
                return (string.Join('.', labels).ToLowerInvariant(), end ?? offset);
            if ((value & 0xc0) == 0xc0) {
                if (offset >= b.Length) throw Invalid();
                var pointer = ((value & 0x3f) << 8) | b[offset++];
                if (pointer >= at) throw Invalid();
                end ??= offset;
                offset = pointer;
            } else if (value > 63 || offset + value > b.Length || length + value + 1 > 254) {
                throw Invalid();
            } else {
                for (var j = 0; j < value; j++)
                    if (b[offset + j] <= 32 || b[offset + j] >= 127 || b[offset + j] == '.') throw Invalid();
                labels.Add(Encoding.ASCII.GetString(b, offset, value));
                length += value + 1;
                offset += value;
            }
        }
        throw Invalid();
    }

    /// <summary>
    /// Asks a DNS-over-TCP stream for the root zone's name servers: the 17-byte query Healthy
    /// expects, with a random id and recursion desired, after its two-byte length. A reply length
    /// outside 17 to 4096 throws HEALTH_DNS_SIZE before anything is allocated; the reply that
    /// follows is judged by Healthy.
    /// </summary>
    public static async Task<bool> Ask(Stream stream, CancellationToken ct) {
        var query = new byte[] { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 2, 0, 1 };
        RandomNumberGenerator.Fill(query.AsSpan(0, 2));
        await stream.WriteAsync(new byte[] { 0, (byte)query.Length }, ct);
        await stream.WriteAsync(query, ct);
        await stream.FlushAsync(ct);
        var length = new byte[2];
        await stream.ReadExactlyAsync(length, ct);
        var size = IpPacket.U16(length);
        if (size is < 17 or > 4096) throw new InvalidDataException("HEALTH_DNS_SIZE");
        var reply = new byte[size];
        await stream.ReadExactlyAsync(reply, ct);
        return Healthy(query, reply);
    }

    public static bool Healthy(byte[] query, byte[] reply) {
        // A query is exactly 17 bytes: a 12-byte header, then the root name, type 2 (NS) and class
        // 1 (IN). The reply must share the query's ID, have QR set with opcode 0, and hold one
        // question.
        if (query.Length != 17 || reply.Length is < 17 or > 4096 ||
            !query.AsSpan(12).SequenceEqual(new byte[] { 0, 0, 2, 0, 1 }) ||
            IpPacket.U16(query, 0) != IpPacket.U16(reply, 0) ||
            (reply[2] & 0xf8) != 0x80 || IpPacket.U16(reply, 4) != 1)
            throw Invalid();
        var (question, next) = Name(reply, 12);
        if (question != "" || next + 4 > reply.Length || IpPacket.U16(reply, next) != 2 ||
            IpPacket.U16(reply, next + 2) != 1) throw Invalid();
        next += 4;
        int answers = IpPacket.U16(reply, 6), authority = IpPacket.U16(reply, 8), extra = IpPacket.U16(reply, 10);
        if (answers > 128 || authority > 128 || extra > 128) throw Invalid();
        var referrals = false;
        var extendedError = false;
        // A referral counts only when an answer-section NS record for the root, with class IN, has
        // a non-empty target that fills its RDATA exactly.
        for (var i = 0; i < answers + authority + extra; i++) {
            var item = Name(reply, next);
            next = item.End;
            if (next + 10 > reply.Length) throw Invalid();
            var type = IpPacket.U16(reply, next);
            var klass = IpPacket.U16(reply, next + 2);
            var width = IpPacket.U16(reply, next + 8);
            var ttl = IpPacket.U32(reply, next + 4);
            next += 10;
            if (next + width > reply.Length) throw Invalid();
            if (type == 2) {
                var target = Name(reply, next);
                if (target.End != next + width || target.Name.Length == 0) throw Invalid();
                if (i < answers && item.Name.Length == 0 && klass == 1) referrals = true;
            }
            // A nonzero top byte in an OPT record's TTL is an extended RCODE, so the reply is
            // treated as an error.
            if (type == 41 && ttl >> 24 != 0) extendedError = true;
            next += width;
        }
        // Every byte must be consumed. A healthy reply also needs a root referral, no extended
        // error, RCODE 0 and the TC bit clear.
        if (next != reply.Length) throw Invalid();
        return referrals && !extendedError &&
               (reply[3] & 0xf) == 0 && (reply[2] & 2) == 0;
    }

}

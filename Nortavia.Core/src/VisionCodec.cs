/*
 * The Vision padding codec that VlessStream runs over a REALITY connection. Encoder wraps uploads
 * in padded frames (the first one led by the user's 16 UUID bytes): a command byte (0 padding
 * continues, 1 padding ends, 2 padding ends and the connection goes direct), a 2-byte content
 * length, a 2-byte padding length, the content and the padding. Padding ends once the carried
 * traffic is TLS application data, or after a few frames of anything else; from then on bytes pass
 * unchanged. Decoder strips the same framing from downloads, and PeerTls watches the decoded
 * bytes for the carried TLS ServerHello to learn whether it negotiated TLS 1.3.
 */
using System.IO;
using System.Security.Cryptography;
using Wire = Nortavia.Core.Tls13;

namespace Nortavia.Core;

public static class VisionCodec
{
    private const byte Continue = 0, End = 1, Direct = 2;
    /// <summary>
    /// Frames hold at most 8192 bytes with their 5-byte header and the 16 identity bytes.
    /// </summary>
    private const int FrameSize = 8192, HeaderRoom = 21;

    /// <summary>One piece of output; Direct marks the piece after which the stream goes raw.</summary>
    public sealed record Chunk(byte[] Data, bool Direct);

    private static byte[] Identity(string credential)
    {
        var id = Convert.FromHexString(credential.Replace("-", ""));
        if (id.Length != 16) throw new InvalidDataException("VLESS_UUID");
        return id;
    }

    public sealed class Encoder(string credential)
    {
        private byte[]? identity = Identity(credential);
        private bool padding = true, tls;
        private int frames;

        /// <summary>
        /// Encodes one upload. While padding, the content is cut into frames; TLS application data
        /// (17 03 03) ends padding with command 2 when the peer negotiated TLS 1.3, otherwise with
        /// command 1. The traffic counts as TLS when its first upload is a ClientHello or the peer
        /// is known to run TLS 1.3; other traffic stops padding at its eighth frame. After the end,
        /// the data is returned unchanged.
        /// </summary>
        public IReadOnlyList<Chunk> Append(byte[] data, bool tls13)
        {
            if (!padding) return data.Length == 0 ? [] : [new(data, false)];
            if (tls13 || frames == 0 && data.Length >= 6 && data[0] == 0x16 && data[1] == 3 && data[5] == 1) tls = true;
            byte last = Continue;
            if (tls && data.Length >= 6 && data[0] == 0x17 && data[1] == 3 && data[2] == 3) last = tls13 ? Direct : End;
            else if (!tls && frames >= 7) last = End;
            using var output = new MemoryStream();
            var offset = 0;
            do
            {
                var size = Math.Min(data.Length - offset, FrameSize - HeaderRoom);
                Frame(output, offset + size == data.Length ? last : Continue, data.AsSpan(offset, size));
                offset += size;
            } while (offset < data.Length);
            if (last != Continue) padding = false;
            return [new(output.ToArray(), last == Direct)];
        }

        /// <summary>
        /// Closes the padding with an empty end frame when it is still open, so the peer reads up
        /// to a frame boundary before the half-close.
        /// </summary>
        public IReadOnlyList<Chunk> Finish()
        {
            if (!padding) return [];
            padding = false;
            using var output = new MemoryStream();
            Frame(output, End, []);
            return [new(output.ToArray(), false)];
        }

        /// <summary>
        /// TLS traffic pads short content up to 900 to 1399 bytes; anything else gets 0 to 255
        /// padding bytes, always capped so the frame stays within FrameSize.
        /// </summary>
        private void Frame(MemoryStream output, byte command, ReadOnlySpan<byte> content)
        {
            var pad = tls && content.Length < 900 ? RandomNumberGenerator.GetInt32(500) + 900 - content.Length : RandomNumberGenerator.GetInt32(256);
            pad = Math.Min(pad, FrameSize - HeaderRoom - content.Length);
            if (identity is not null) { output.Write(identity); identity = null; }
            output.Write([command, (byte)(content.Length >> 8), (byte)content.Length, (byte)(pad >> 8), (byte)pad]);
            output.Write(content);
            output.Write(new byte[pad]);
            frames++;
        }
    }

    public sealed class Decoder(string credential)
    {
        private readonly byte[] identity = Identity(credential);
        /// <summary>
        /// Bytes of the identity or of a frame header read so far; header holds 5 bytes.
        /// headerRead stays at 5 while the frame's content and padding are read and returns to 0
        /// at its end, so it is non-zero exactly while a frame is open.
        /// </summary>
        private int identityRead, headerRead, content, padding;
        private readonly byte[] header = new byte[5];

        /// <summary>True once a frame with command 1 or 2 has been read to its end.</summary>
        public bool Ended { get; private set; }
        /// <summary>True while part of the identity or of a frame has arrived but not all of it.</summary>
        public bool Incomplete => !Ended && (identityRead is > 0 and < 16 || headerRead > 0);

        /// <summary>
        /// Returns the content carried by raw; Direct is set when a command-2 frame ended in it.
        /// Bytes after the last frame, and everything once padding has ended, pass unchanged.
        /// </summary>
        public Chunk Append(byte[] raw)
        {
            if (Ended) return new(raw, false);
            using var output = new MemoryStream();
            var direct = false;
            var i = 0;
            while (i < raw.Length)
            {
                if (identityRead < 16)
                {
                    if (raw[i] != identity[identityRead]) throw new InvalidDataException("VISION_IDENTITY");
                    identityRead++; i++;
                    continue;
                }
                if (headerRead < 5)
                {
                    header[headerRead++] = raw[i++];
                    if (headerRead < 5) continue;
                    if (header[0] > Direct) throw new InvalidDataException("VISION_COMMAND");
                    content = IpPacket.U16(header, 1);
                    padding = IpPacket.U16(header, 3);
                }
                else if (content > 0)
                {
                    var take = Math.Min(content, raw.Length - i);
                    output.Write(raw, i, take);
                    content -= take; i += take;
                }
                else
                {
                    var skip = Math.Min(padding, raw.Length - i);
                    padding -= skip; i += skip;
                }
                if (content == 0 && padding == 0)
                {
                    headerRead = 0;
                    if (header[0] != Continue)
                    {
                        Ended = true;
                        direct = header[0] == Direct;
                        output.Write(raw, i, raw.Length - i);
                        break;
                    }
                }
            }
            return new(output.ToArray(), direct);
        }
    }

    /// <summary>
    /// Watches the first downloaded bytes. When they open with a TLS ServerHello (16 03 03 .. ..
    /// 02), that record is collected and read: Tls13 is set when it selects TLS 1.3 through
    /// supported_versions with one of the suites 0x1301 to 0x1304. Any other start, or a hello that
    /// does not parse, completes the watch without TLS 1.3.
    /// </summary>
    public sealed class PeerTls
    {
        private byte[] seen = [];
        public bool Complete { get; private set; }
        public bool Tls13 { get; private set; }

        public void Observe(byte[] data)
        {
            if (Complete || data.Length == 0) return;
            seen = Wire.Join(seen, data);
            if (seen.Length < 6) return;
            if (seen[0] != 0x16 || seen[1] != 3 || seen[2] != 3 || seen[5] != 2) { Finish(false); return; }
            var record = 5 + IpPacket.U16(seen, 3);
            if (seen.Length < record) return;
            try
            {
                var handshake = new Wire.Cursor(seen[5..record]);
                handshake.Number(1);
                var c = new Wire.Cursor(handshake.Take(handshake.Number(3)));
                c.Number(2); c.Take(32); c.Vector(1);
                var suite = c.Number(2);
                c.Number(1);
                var extensions = Wire.Extensions(c.Vector(2));
                Finish(suite is >= 0x1301 and <= 0x1304 && extensions.TryGetValue(43, out var version) && version.SequenceEqual(new byte[] { 3, 4 }));
            }
            catch (InvalidDataException) { Finish(false); }
        }

        private void Finish(bool tls13) { Tls13 = tls13; Complete = true; seen = []; }
    }
}

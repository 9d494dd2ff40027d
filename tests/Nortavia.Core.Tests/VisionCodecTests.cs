/*
 * Checks VisionCodec and CertificateCompression on hand-made byte sequences. An Encoder and
 * Decoder sharing one id must round-trip an upload even when the wire arrives in 7-byte pieces.
 * Their Direct and end states must match the input, and a different id must be refused. PeerTls
 * must tell a TLS 1.3 server hello from other traffic even when the record arrives split.
 * Certificate messages compressed with Brotli or zlib must unpack, and a wrong size or an
 * unsupported algorithm must fail with its own message.
 */
using System.IO.Compression;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

public sealed class VisionCodecTests
{
    private const string Id = "6b1f3a0e-2c4d-4e8f-9a1b-3c5d7e9f0a2b";

    [Fact]
    public void EncodedUploadDecodesBackAndSignalsDirectAtTls13ApplicationData()
    {
        var encoder = new VisionCodec.Encoder(Id);
        byte[] hello = [0x16, 3, 1, 0, 5, 1, .. new byte[20000]];
        byte[] application = [0x17, 3, 3, 0, 3, 7, 8, 9];
        // The second Append, passed true and carrying a record starting with type 0x17, must end
        // the output in a Direct chunk.
        var padded = encoder.Append(hello, false).Concat(encoder.Append(application, true)).ToList();
        Assert.True(padded[^1].Direct);
        // After Direct, a further Append returns one chunk holding the input bytes unchanged.
        Assert.Equal(application, encoder.Append(application, true).Single().Data);
        var wire = padded.SelectMany(c => c.Data).ToArray();
        // The wire opens with the id's 16 raw bytes, read as hex with the dashes removed.
        Assert.Equal(Convert.FromHexString(Id.Replace("-", "")), wire[..16]);

        // Fed in uneven pieces so identity, headers, content and padding all split.
        var decoder = new VisionCodec.Decoder(Id);
        var content = new List<byte>();
        var direct = false;
        // Math.Min shortens the last piece, so the loop covers the wire exactly once.
        for (int offset = 0; offset < wire.Length; offset += 7)
        {
            var chunk = decoder.Append(wire[offset..Math.Min(wire.Length, offset + 7)]);
            content.AddRange(chunk.Data);
            direct |= chunk.Direct;
        }
        Assert.Equal([.. hello, .. application], content);
        // A complete wire leaves the decoder Ended and not Incomplete, having seen Direct
        // somewhere along the way.
        Assert.True(direct && decoder.Ended && !decoder.Incomplete);
        var partial = new VisionCodec.Decoder(Id);
        // The first 20 bytes give the 16-byte id and no more than 4 bytes beyond it, so the
        // decoder is left Incomplete.
        partial.Append(wire[..20]);
        Assert.True(partial.Incomplete);
        // A decoder built with another id must reject the same wire at once.
        Assert.Throws<InvalidDataException>(() => new VisionCodec.Decoder("00000000-0000-0000-0000-000000000000").Append(wire));
    }

    [Fact]
    public void PeerTlsSeesTls13ServerHelloAcrossPieces()
    {
        // The body carries extension 43 with the value 3, 4, the TLS 1.3 version in the
        // supported_versions extension.
        byte[] body = [3, 3, .. new byte[32], 0, 0x13, 0x01, 0, 0, 6, 0, 43, 0, 2, 3, 4];
        byte[] record = [0x16, 3, 3, 0, (byte)(body.Length + 4), 2, 0, 0, (byte)body.Length, .. body];
        var peer = new VisionCodec.PeerTls();
        // The first four bytes stop before the low byte of the record length, so PeerTls cannot
        // finish yet.
        peer.Observe(record[..4]);
        Assert.False(peer.Complete);
        peer.Observe(record[4..]);
        Assert.True(peer.Complete && peer.Tls13);
        var plain = new VisionCodec.PeerTls();
        // Bytes that are not a TLS handshake finish observation at once, with Tls13 false.
        plain.Observe("HTTP/1.1 200 OK"u8.ToArray());
        Assert.True(plain.Complete && !plain.Tls13);
    }

    [Fact]
    public void CompressedCertificateUnpacksBrotliAndZlibAndRefusesZstd()
    {
        var certificate = Enumerable.Range(0, 3000).Select(i => (byte)(i % 7)).ToArray();
        // Each field is big-endian: 2 bytes of algorithm id, then 3 bytes of uncompressed size,
        // then 3 bytes of compressed length, then the data.
        static byte[] Message(int algorithm, int size, byte[] data) =>
            [(byte)(algorithm >> 8), (byte)algorithm, (byte)(size >> 16), (byte)(size >> 8), (byte)size,
             (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length, .. data];
        var brotli = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the using block disposes the compressor
        // and flushes its last bytes.
        using (var z = new BrotliStream(brotli, CompressionLevel.Optimal, true)) z.Write(certificate);
        var zlib = new MemoryStream();
        using (var z = new ZLibStream(zlib, CompressionLevel.Optimal, true)) z.Write(certificate);

        Assert.Equal(certificate, CertificateCompression.Decode(Message(2, certificate.Length, brotli.ToArray())));
        Assert.Equal(certificate, CertificateCompression.Decode(Message(1, certificate.Length, zlib.ToArray())));
        // A declared size one byte short of what decompression yields raises
        // TLS_CERT_COMPRESSION_SIZE.
        Assert.Equal("TLS_CERT_COMPRESSION_SIZE", Assert.Throws<InvalidDataException>(() => CertificateCompression.Decode(Message(2, certificate.Length - 1, brotli.ToArray()))).Message);
        // Algorithm 3 is refused before the Brotli data is looked at, and raises
        // TLS_CERT_COMPRESSION_ALGORITHM.
        Assert.Equal("TLS_CERT_COMPRESSION_ALGORITHM", Assert.Throws<InvalidDataException>(() => CertificateCompression.Decode(Message(3, certificate.Length, brotli.ToArray()))).Message);
    }
}

/*
 * Unpacks a TLS CompressedCertificate message (RFC 8879) into the Certificate message body it
 * stands for. The body is a 2-byte algorithm, a 3-byte uncompressed length and the 3-byte-length
 * compressed bytes; zlib (1) and brotli (2) are unpacked with the runtime's decoders, zstd (3) and
 * unknown algorithms are refused. The unpacked size must equal the stated length.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using static Nortavia.Core.Tls13;

namespace Nortavia.Core;

public static class CertificateCompression
{
    /// <summary>
    /// Same cap as a whole handshake message in Tls13.Decoder.
    /// </summary>
    private const int Limit = 262144;

    public static byte[] Decode(byte[] message)
    {
        var c = new Cursor(message);
        var algorithm = c.Number(2);
        var size = c.Number(3);
        var compressed = c.Vector(3); c.End();
        if (algorithm is not (1 or 2)) throw new InvalidDataException("TLS_CERT_COMPRESSION_ALGORITHM");
        if (size is 0 or > Limit || compressed.Length == 0) throw new InvalidDataException("TLS_CERT_COMPRESSION_SIZE");
        // One spare byte shows output longer than the stated length.
        var output = new byte[size + 1];
        int written;
        try
        {
            if (algorithm == 2)
            {
                using var brotli = new BrotliDecoder();
                var status = brotli.Decompress(compressed, output, out _, out written);
                if (status == OperationStatus.DestinationTooSmall) written = output.Length;
                else if (status != OperationStatus.Done) throw new InvalidDataException("TLS_CERT_COMPRESSION_DATA");
            }
            else
            {
                using var zlib = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress);
                written = zlib.ReadAtLeast(output, output.Length, false);
            }
        }
        catch (InvalidDataException e) when (e.Message != "TLS_CERT_COMPRESSION_DATA") { throw new InvalidDataException("TLS_CERT_COMPRESSION_DATA"); }
        if (written != size) throw new InvalidDataException("TLS_CERT_COMPRESSION_SIZE");
        return output[..size];
    }
}

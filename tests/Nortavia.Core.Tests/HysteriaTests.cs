/*
 * Round-trips the HTTP/3 wire pieces used by the Hysteria client. These are a HEADERS frame with
 * its QPACK field section and variable-length integers, plus static-table and Huffman decoding and
 * refusal of dynamic-table references. It also checks that a UDP message split into fragments
 * reassembles in any order.
 */
using Nortavia.Core;

namespace Nortavia.Core.Tests;

public sealed class HysteriaTests
{
    [Fact]
    public async Task AuthenticationRequestFrameReadsBackWithItsHeaders()
    {
        // The 300-byte value pushes the encoded section past 63 bytes, so the frame length needs a
        // multi-byte integer that ReadFrame must read back.
        var sent = new Dictionary<string, string> { [":method"] = "POST", [":path"] = "/auth", ["hysteria-auth"] = new string('k', 300) };
        // Frame type 1 is HEADERS.
        using var stream = new MemoryStream(Http3Wire.Frame(1, Http3Wire.Headers(sent)));

        var (type, payload) = await Http3Wire.ReadFrame(stream, CancellationToken.None);

        Assert.Equal(1UL, type);
        // Dictionary equality compares every decoded field with the one sent.
        Assert.Equal(sent, Http3Wire.Headers(payload));
        // RFC 9000 §16 / A.1 examples.
        Assert.Equal(new byte[] { 0x7B, 0xBD }, Http3Wire.Integer(15293));
        Assert.Equal(new byte[] { 0x9D, 0x7F, 0x3E, 0x7D }, Http3Wire.Integer(494878333));
    }

    [Fact]
    public void ServerHeadersWithStaticReferencesAndHuffmanDecode()
    {
        // :status by static name reference (index 24) with Huffman "233"; a literal name with the
        // RFC 7541 C.4.1 Huffman vector for "www.example.com"; indexed static 31.
        byte[] section = [0x00, 0x00, 0x5F, 0x09, 0x83, 0x13, 0x2C, 0xFF,
            0x27, 0x05, .."hysteria-udp"u8, 0x8C, 0xF1, 0xE3, 0xC2, 0xE5, 0xF2, 0x3A, 0x6B, 0xA0, 0xAB, 0x90, 0xF4, 0xFF, 0xDF];

        var fields = Http3Wire.Headers(section);

        Assert.Equal("233", fields[":status"]);
        Assert.Equal("www.example.com", fields["hysteria-udp"]);
        Assert.Equal("gzip, deflate, br", fields["accept-encoding"]);
    }

    [Theory]
    [InlineData(new byte[] { 0x01, 0x00 })]             // Required Insert Count 1
    [InlineData(new byte[] { 0x00, 0x00, 0x80 })]       // indexed, dynamic table
    [InlineData(new byte[] { 0x00, 0x00, 0x10 })]       // post-base indexed
    public void DynamicTableReferencesAreRefused(byte[] section)
    {
        // All three sections get the same message, whether the dynamic reference sits in the
        // section prefix or in a field line.
        Assert.Equal("QPACK_DYNAMIC_DISABLED", Assert.Throws<InvalidDataException>(() => Http3Wire.Headers(section)).Message);
    }

    [Fact]
    public void UdpMessageFragmentsAndReassemblesOutOfOrder()
    {
        var data = new byte[3000]; new Random(7).NextBytes(data);
        // Each frame carries header and address bytes as well as data, so 3000 bytes under a
        // 1200-byte cap need three frames.
        var frames = HysteriaWire.Fragment(0x01020304, 9, "[::1]:53", data, 1200);
        Assert.Equal(3, frames.Count);
        Assert.All(frames, f => Assert.True(f.Length <= 1200));

        var assembler = new HysteriaWire.Assembler();
        // Accept returns null until the last missing piece arrives; giving it the final fragment
        // first shows arrival order does not matter.
        Assert.Null(assembler.Accept(HysteriaWire.Parse(frames[2]), 0));
        Assert.Null(assembler.Accept(HysteriaWire.Parse(frames[0]), 1));
        var whole = assembler.Accept(HysteriaWire.Parse(frames[1]), 2);

        Assert.Equal(data, whole);
        // The parsed address is compared with the bracketed text form it was built from.
        Assert.True(HysteriaWire.SameAddress("[::1]:53", HysteriaWire.Parse(frames[0]).Address));
    }
}

/*
 * Checks that rules loaded by TunnelRules.Load survive Write and Read over a byte stream with an
 * unchanged Manifest and still match domains and addresses. Read must also refuse data altered in
 * transit, even when its frames still parse. RuleFiles writes the two input files as protocol
 * buffers. Each file holds one top-level list entry coded cn, followed by domain entries (kind,
 * value) or IP entries (address bytes, prefix bits).
 */
using System.Text;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

public sealed class TunnelRulesTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("nortavia-rules-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task RulesSentOverThePipeReadBackAsTheirManifest()
    {
        // 2000 suffix rules make the site file span several chunks.
        RuleFiles.Write(directory, Enumerable.Range(0, 2000).Select(i => (2, $"d{i}.example")).ToArray(), [([10, 0, 0, 0], 8)]);
        // Load reads geosite.dat and geoip.dat from the directory that RuleFiles has just written.
        var rules = await TunnelRules.Load(directory, default);
        using var pipe = new MemoryStream();
        await rules.Write(pipe, new SemaphoreSlim(1), default);
        // Rewinding is needed because Read starts from the stream's current position, which Write
        // left at the end.
        pipe.Position = 0;

        var read = await TunnelRules.Read(pipe, rules.Manifest, default);

        Assert.Equal(rules.Manifest, read.Manifest);
        // This confirms the setup really produced a site file over 16 KiB, as the multi-chunk
        // premise requires.
        Assert.True(rules.Manifest.SiteLength > 16 * 1024);
        // Read must consume every written byte and nothing more, so no frame is left behind.
        Assert.Equal(pipe.Length, pipe.Position);
        var geo = read.Parse(default);
        Assert.True(geo.Domain("www.d1999.example"));
        Assert.True(geo.Address(System.Net.IPAddress.Parse("10.1.2.3")));
    }

    [Fact]
    public async Task DamagedTransferIsRefused()
    {
        RuleFiles.Write(directory, [(3, "one.example")], [([10, 0, 0, 0], 8)]);
        var rules = await TunnelRules.Load(directory, default);
        using var pipe = new MemoryStream();
        await rules.Write(pipe, new SemaphoreSlim(1), default);
        var bytes = pipe.ToArray();
        // One base64 character of the first chunk changes: the frame still parses, the data differs.
        var data = Encoding.ASCII.GetString(bytes).IndexOf("\"Data\":\"", StringComparison.Ordinal) + 8;
        // Swapping A and B keeps a valid base64 character in place, so only the hash check can
        // catch the change.
        bytes[data + 4] = (byte)(bytes[data + 4] == 'A' ? 'B' : 'A');

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => TunnelRules.Read(new MemoryStream(bytes), rules.Manifest, default));

        Assert.Equal("TUN_RULE_HASH", error.Message);
    }
}

/// <summary>Writes geosite.dat and geoip.dat in the protocol-buffer layout GeoRules reads, with one "cn" entry each.</summary>
internal static class RuleFiles
{
    /// <summary>
    /// Domain entries carry kind as field 1 (varint) and value as field 2. IP entries carry address
    /// as field 1 and bits as field 2. Both lists sit as field 2 items after the cn code in field
    /// 1.
    /// </summary>
    public static void Write(string directory, (int Kind, string Value)[] domains, (byte[] Address, int Bits)[] prefixes)
    {
        var site = domains.SelectMany(d => Field(2, [.. Number(1, d.Kind), .. Field(2, Encoding.UTF8.GetBytes(d.Value))]));
        var ip = prefixes.SelectMany(p => Field(2, [.. Field(1, p.Address), .. Number(2, p.Bits)]));
        File.WriteAllBytes(Path.Combine(directory, "geosite.dat"), Field(1, [.. Field(1, "cn"u8.ToArray()), .. site]));
        File.WriteAllBytes(Path.Combine(directory, "geoip.dat"), Field(1, [.. Field(1, "cn"u8.ToArray()), .. ip]));
    }

    /// <summary>
    /// The tag is id shifted left 3 with wire type 2 (length-delimited); id 2 gives 0x12. A varint
    /// length precedes the payload.
    /// </summary>
    private static byte[] Field(int id, byte[] payload) => [.. Varint((ulong)(id << 3 | 2)), .. Varint((ulong)payload.Length), .. payload];

    /// <summary>
    /// Wire type 0 leaves the low three bits clear, so id 2 gives tag 0x10, and the value follows
    /// as a varint.
    /// </summary>
    private static byte[] Number(int id, int value) => [.. Varint((ulong)(id << 3)), .. Varint((ulong)value)];

    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        // Seven bits per byte, lowest first, with 0x80 marking that more bytes follow. For
        // example, 300 becomes 0xAC 0x02.
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return [.. bytes];
    }
}

/*
 * Carries the two geo rule files of the rule directory (geosite.dat and geoip.dat, the names
 * GeoRules.Prepare keeps) from the window to the TUN helper. Load reads both files, Manifest gives
 * their sizes and SHA-256, and Write sends them over the pipe after the plan as PipeProtocol
 * messages: each one a TunnelRuleChunk of at most 16 KiB of data, so its JSON body stays under the
 * 32 KiB cap. Read is the helper's side: it takes the chunks in order against the plan's manifest
 * and refuses a transfer whose framing, sizes or hashes differ. Parse builds the GeoRules.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Nortavia.Core;

public sealed class TunnelRules
{
    private const int ChunkSize = 16 * 1024;
    private const long MaximumLength = 67_108_864;
    private static readonly string[] names = ["geosite.dat", "geoip.dat"];
    private readonly byte[][] files;

    private TunnelRules(byte[] site, byte[] ip)
    {
        files = [site, ip];
        Manifest = new(site.LongLength, Hash(site), ip.LongLength, Hash(ip));
    }

    public TunnelRuleManifest Manifest { get; }

    /// <summary>
    /// Both files must exist, and each must hold 1 byte to 64 MiB, the same bounds GeoRules
    /// accepts.
    /// </summary>
    public static async Task<TunnelRules> Load(string directory, CancellationToken ct)
    {
        var data = new byte[2][];
        for (var i = 0; i < 2; i++)
        {
            var path = Path.Combine(directory, names[i]);
            if (new FileInfo(path) is { Exists: true, Length: > MaximumLength or 0 }) throw new InvalidDataException("GEO_SIZE");
            data[i] = await File.ReadAllBytesAsync(path, ct);
        }
        return new(data[0], data[1]);
    }

    public GeoRules Parse(CancellationToken ct) => new(files[0], files[1], ct);

    /// <summary>
    /// The site file goes first and the IP file second, each in consecutive chunks whose offsets
    /// count from the start of their file. The session's other writers wait on writing until the
    /// last chunk is out, since the helper reads nothing but chunks until then.
    /// </summary>
    public async Task Write(Stream stream, SemaphoreSlim writing, CancellationToken ct)
    {
        await writing.WaitAsync(ct);
        try
        {
            // Each chunk is framed through a gate of its own, which nothing else contends for.
            var gate = new SemaphoreSlim(1);
            for (var file = 0; file < 2; file++)
                for (var offset = 0; offset < files[file].Length; offset += ChunkSize)
                    await PipeProtocol.Write(stream, new TunnelRuleChunk(file, offset,
                        files[file][offset..Math.Min(files[file].Length, offset + ChunkSize)]), gate, ct);
        }
        finally { writing.Release(); }
    }

    /// <summary>
    /// Reads exactly the bytes the manifest announces. A manifest out of bounds fails with
    /// TUN_RULE_MANIFEST, a message that is no chunk with TUN_RULE_UNEXPECTED, a chunk out of order
    /// with TUN_RULE_INTEGRITY, one running past its file with TUN_RULE_SIZE and a file whose
    /// SHA-256 differs with TUN_RULE_HASH.
    /// </summary>
    public static async Task<TunnelRules> Read(Stream stream, TunnelRuleManifest? manifest, CancellationToken ct)
    {
        if (manifest is null || !Valid(manifest.SiteLength, manifest.SiteHash) || !Valid(manifest.IpLength, manifest.IpHash))
            throw new InvalidDataException("TUN_RULE_MANIFEST");
        byte[][] data = [new byte[manifest.SiteLength], new byte[manifest.IpLength]];
        var file = 0;
        var filled = 0;
        while (file < 2)
        {
            TunnelRuleChunk chunk;
            try { chunk = await PipeProtocol.Read<TunnelRuleChunk>(stream, ct); }
            catch (JsonException error) { throw new InvalidDataException("TUN_RULE_UNEXPECTED", error); }
            if (chunk.Data is not { Length: > 0 }) throw new InvalidDataException("TUN_RULE_UNEXPECTED");
            if (chunk.File != file || chunk.Offset != filled) throw new InvalidDataException("TUN_RULE_INTEGRITY");
            if (chunk.Data.Length > data[file].Length - filled) throw new InvalidDataException("TUN_RULE_SIZE");
            chunk.Data.CopyTo(data[file], filled);
            filled += chunk.Data.Length;
            if (filled == data[file].Length) { file++; filled = 0; }
        }
        var rules = new TunnelRules(data[0], data[1]);
        if (rules.Manifest != manifest) throw new InvalidDataException("TUN_RULE_HASH");
        return rules;
    }

    private static bool Valid(long length, string? hash) =>
        length is > 0 and <= MaximumLength && hash is { Length: 64 } && hash.All(char.IsAsciiHexDigitUpper);

    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}

/// <summary>
/// One piece of rule data on the pipe: File 0 is the site file and 1 the IP file; Data travels as
/// base64 in the JSON body.
/// </summary>
public sealed record TunnelRuleChunk(int File, long Offset, byte[] Data);

/*
 * Builds matchers for the "cn" domain and IP rules held in two protocol-buffer-encoded rule files,
 * and decides which source to load them from. Country walks the raw wire fields of a file to pick
 * its single cn entry. The constructor sorts the domain rules into exact, suffix, keyword and
 * regex sets and the IP prefixes into two binary tries, which Domain and Address then query.
 * Prepare runs one preparation at a time under a shared semaphore and a 90-second deadline, trying
 * the local cache, then hash-checked bundled files, then a download, and writes verified pairs
 * back through temporary files.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Nortavia.Core {
    public sealed class GeoRules {
        /// <summary>
        /// Each trie starts with one root Branch at index 0, and children are referenced by list
        /// index, so nodes are only ever appended.
        /// </summary>
        private readonly List<Branch> v4 = [new()], v6 = [new()];
        private readonly HashSet<string> exact = [], suffix = [];
        private readonly List<string> keywords = [];
        private readonly List<Regex> expressions = [];
        /// <summary>
        /// Scans the top-level field-1 entries, reads each entry's field 1 as a case-insensitive
        /// country code, and returns the field-2 payloads of the cn entry. A second cn entry, or
        /// one whose field 3 holds the number 1, is rejected. Input that is empty, larger than 64
        /// MiB (67,108,864 bytes) or has no cn items also throws.
        /// </summary>
        private static List<byte[]> Country(byte[] bytes, CancellationToken ct) {
            if (bytes.Length is > 67_108_864 or 0) throw new InvalidDataException("GEO_SIZE");
            List<byte[]>? cn = null;
            foreach (var file in Fields(bytes, ct)) {
                if (file.Id != 1 || file.Value is null) continue;
                var fields = Fields(file.Value, ct).ToArray();
                var country = fields.FirstOrDefault(x => x.Id == 1)?.Value;
                if (country is null || !Encoding.UTF8.GetString(country).Equals("cn", StringComparison.OrdinalIgnoreCase)) continue;
                if (cn != null || fields.Any(x => x is { Id: 3, Number: 1 })) throw new InvalidDataException("GEO_CN");
                cn = [.. fields.Where(x => x.Id == 2 && x.Value != null).Select(x => x.Value!)];
                if (cn.Count > 250_000) throw new InvalidDataException("GEO_LIMIT");
            }
            return cn is { Count: > 0 } ? cn : throw new InvalidDataException("GEO_MISSING_CN");
        }
        public GeoRules(byte[] site, byte[] ip, CancellationToken ct = default, IProgress<RulePreparationProgress>? progress = null) {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new RulePreparationProgress("解析域名规则", null, 0, null));
            var domains = Country(site, ct);
            DomainCount = domains.Count;
            foreach (var raw in domains) {
                ct.ThrowIfCancellationRequested();
                var fields = Fields(raw, ct).ToArray();
                // A missing kind field counts as 0, the keyword kind. A missing value becomes
                // empty text and fails the length check below.
                var kindValue = fields.FirstOrDefault(x => x.Id == 1)?.Number ?? 0;
                var text = Encoding.UTF8.GetString(fields.FirstOrDefault(x => x.Id == 2)?.Value ?? []).ToLowerInvariant();
                if (text.Length is > 512 or 0) throw new InvalidDataException("GEO_DOMAIN");
                switch (kindValue) {
                    case 0:
                        if (keywords.Count >= 1024) throw new InvalidDataException("GEO_LIMIT");
                        keywords.Add(text);
                        break;
                    case 1:
                        // Regex rules are limited to 128 patterns of at most 256 characters, with
                        // no parentheses, braces or backslashes and at most one of *, + and ?.
                        // Each match is capped at 10 ms, and a match that times out throws
                        // RegexMatchTimeoutException out of Domain.
                        if (expressions.Count >= 128 || text.Length > 256 || Regex.IsMatch(text, @"[(){}\\]") || text.Count(x => x is '*' or '+' or '?') > 1) throw new InvalidDataException("GEO_REGEX");
                        expressions.Add(new(text, RegexOptions.CultureInvariant,
                            TimeSpan.FromMilliseconds(10)));
                        break;
                    // The suffix and exact sets ignore duplicates, so DomainCount counts raw
                    // entries rather than distinct rules.
                    case 2: suffix.Add(text); break;
                    case 3: exact.Add(text); break;
                    default: throw new InvalidDataException("GEO_DOMAIN_TYPE");
                }
            }
            ct.ThrowIfCancellationRequested();
            progress?.Report(new RulePreparationProgress("构建 IP 分流规则", null, 0, null));
            var prefixes = Country(ip, ct);
            PrefixCount = prefixes.Count;
            // Country already allows up to 250,000 entries, so this check holds IP data to a
            // tighter 100,000.
            if (PrefixCount > 100_000) throw new InvalidDataException("GEO_LIMIT");
            foreach (var raw in prefixes) {
                ct.ThrowIfCancellationRequested();
                var fields = Fields(raw, ct).ToArray();
                var bytes = fields.FirstOrDefault(x => x.Id == 1)?.Value ?? [];
                var bits = fields.FirstOrDefault(x => x.Id == 2)?.Number ?? 0;
                if (bytes.Length is not (4 or 16) || bits > (ulong)bytes.Length * 8) throw new InvalidDataException("GEO_PREFIX");
                var trie = bytes.Length == 4 ? v4 : v6;
                var index = 0;
                for (var i = 0; i < (int)bits; i++) {
                    var b = trie[index];
                    var one = (bytes[i / 8] & (0x80 >> i % 8)) != 0;
                    var next = one ? b.One : b.Zero;
                    if (next < 0) {
                        // Each trie is capped at one million nodes to bound memory.
                        if (trie.Count >= 1_000_000) throw new InvalidDataException("GEO_LIMIT");
                        next = trie.Count; trie.Add(new());
                        if (one) b.One = next; else b.Zero = next;
                    }
                    index = next;
                }
                trie[index].Terminal = true;
            }
        }
        public int DomainCount { get; }
        public int PrefixCount { get; }
        /// <summary>
        /// Drops trailing dots and lowercases the name, then tries exact names, every dot-separated
        /// suffix, substring keywords and finally the regexes. For a.b.cn the suffix loop tests
        /// a.b.cn, b.cn and cn, and stops once no dot is left.
        /// </summary>
        public bool Domain(string raw) {
            var name = raw.TrimEnd('.').ToLowerInvariant();
            if (exact.Contains(name)) return true;
            for (var n = name; ; n = n[(n.IndexOf('.') + 1)..]) {
                if (suffix.Contains(n)) return true;
                if (!n.Contains('.')) break;
            }
            return keywords.Any(name.Contains) || expressions.Any(r => r.IsMatch(name));
        }
        public bool Address(IPAddress ip) {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            var value = ip.GetAddressBytes();
            var trie = value.Length == 4 ? v4 : v6;
            var index = 0;
            // Descends one bit per level and returns true at the first terminal node, which is the
            // shortest stored prefix covering the address. A missing child means no prefix covers
            // the address.
            for (var i = 0; i < value.Length * 8; i++) {
                var b = trie[index];
                if (b.Terminal) return true;
                index = (value[i / 8] & (0x80 >> i % 8)) != 0 ? b.One : b.Zero;
                if (index < 0) return false;
            }
            // Reached only after every bit is consumed, where a full-length prefix such as /32
            // marks the last node.
            return trie[index].Terminal;
        }
        /// <summary>
        /// Static, so only one preparation across all callers reads or writes the rule directory at
        /// a time.
        /// </summary>
        private static readonly SemaphoreSlim preparing = new(1);

        /// <summary>
        /// Runs on the thread pool with a linked token that is cancelled after 90 seconds. A
        /// cancellation caused only by that deadline, and not by the caller's token, surfaces as
        /// TimeoutException. The bundled directory defaults to resources/geo under the application
        /// base directory.
        /// </summary>
        public static Task<GeoRules> Prepare(ControlApi api, string directory, CancellationToken ct, bool refresh = false,
            IProgress<RulePreparationProgress>? progress = null,
            string? bundledDirectory = null) => Task.Run(async () => {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                deadline.CancelAfter(TimeSpan.FromSeconds(90));
                try {
                    return await PrepareCore(api, directory, deadline.Token, refresh, progress,
                        bundledDirectory ?? Path.Combine(AppContext.BaseDirectory, "resources", "geo"));
                } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                    throw new TimeoutException("GEO_PREPARE_TIMEOUT");
                }
            }, ct);

        private static async Task<GeoRules> PrepareCore(ControlApi api, string directory, CancellationToken ct, bool refresh,
            IProgress<RulePreparationProgress>? progress, string bundledDirectory) {
            progress?.Report(new RulePreparationProgress("等待规则准备", null, 0, null, 0));
            // A cancelled wait throws before the try, so the finally releases the semaphore only
            // after it was actually acquired.
            await preparing.WaitAsync(ct);
            try {
                Directory.CreateDirectory(directory);
                var names = new[] { "geosite.dat", "geoip.dat" };
                // The cache is used only when both files exist and each is within 64 MiB. An
                // InvalidDataException from parsing falls through to the bundled copies, while I/O
                // errors propagate. A refresh skips both the cache and the bundled copies.
                if (!refresh) try {
                    progress?.Report(new RulePreparationProgress("检查本地规则", null, 0, null));
                    var cached = names.Select(n => Path.Combine(directory, n)).ToArray();
                    if (cached.All(p => File.Exists(p) && new FileInfo(p).Length <= 67_108_864))
                        return new(await File.ReadAllBytesAsync(cached[0], ct),
                            await File.ReadAllBytesAsync(cached[1], ct), ct, progress);
                } catch (InvalidDataException) { }
                // Bundled files must match fixed SHA-256 hex digests. An oversized file, a digest
                // mismatch or a parse failure falls through to downloading, and an accepted pair
                // is copied into the cache.
                if (!refresh && names.All(n => File.Exists(Path.Combine(bundledDirectory, n)))) try {
                    progress?.Report(new RulePreparationProgress("载入内置基础规则", null, 0, null));
                    var builtIn = new byte[2][];
                    var hashes = new[] { "79E7A395C57DA61AEB3F68DB01121C1A0730AB2BD1C8BBE4C0C327786E225134", "391B522361C52804E486A98B53D97F3D9C1D3E4E4217BB34954774A0B456B9FD" };
                    for (var i = 0; i < 2; i++) {
                        var bundled = Path.Combine(bundledDirectory, names[i]);
                        if (new FileInfo(bundled).Length > 67_108_864) throw new InvalidDataException("GEO_SIZE");
                        builtIn[i] = await File.ReadAllBytesAsync(bundled, ct);
                        ct.ThrowIfCancellationRequested();
                        if (Convert.ToHexString(SHA256.HashData(builtIn[i])) != hashes[i])
                            throw new InvalidDataException("GEO_BUNDLE_HASH");
                    }
                    var bundledRules = new GeoRules(builtIn[0], builtIn[1], ct, progress);
                    await SavePair(directory, names, builtIn, ct, progress);
                    return bundledRules;
                } catch (InvalidDataException) { }
                var data = new byte[2][];
                for (var i = 0; i < 2; i++) {
                    var number = i + 1;
                    var file = names[i];
                    progress?.Report(new RulePreparationProgress("查找安全下载入口", file, 0, null, number));
                    // Passes a 64 << 20 byte (64 MiB) limit and forwards download progress tagged
                    // with the file name and its number, 1 or 2.
                    data[i] = await api.Asset("/sub/geo/" + file, 64 << 20, ct,
                        new DirectProgress<AssetDownloadProgress>(p => progress?.Report(new RulePreparationProgress(p.Stage, file, p.Received, p.Total, number))));
                }
                // Both files are parsed before anything is saved, so a download that fails
                // validation never replaces the cache.
                var rules = new GeoRules(data[0], data[1], ct, progress);
                ct.ThrowIfCancellationRequested();
                await SavePair(directory, names, data, ct, progress);
                ct.ThrowIfCancellationRequested();
                return rules;
            } finally { preparing.Release(); }
        }
        /// <summary>
        /// Writes each file to a uniquely named .tmp file beside its target, then moves it over the
        /// target, so the target is replaced only once the whole file is written. The finally
        /// removes the temporary file if it is still there. The two files are replaced one after
        /// the other, not together.
        /// </summary>
        private static async Task SavePair(string directory, string[] names, byte[][] data, CancellationToken ct, IProgress<RulePreparationProgress>? progress) {
            progress?.Report(new RulePreparationProgress("保存已验证规则", null, 0, null));
            for (var i = 0; i < 2; i++) {
                var path = Path.Combine(directory, names[i]);
                var stage = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { await File.WriteAllBytesAsync(stage, data[i], ct); ct.ThrowIfCancellationRequested(); File.Move(stage, path, true); } finally { File.Delete(stage); }
            }
        }
        /// <summary>
        /// Trie node whose child fields are indexes into the same list, with -1 meaning no child.
        /// Terminal marks the end of a stored prefix.
        /// </summary>
        private sealed class Branch { public int Zero = -1, One = -1; public bool Terminal; }

        /// <summary>
        /// One decoded field: Number is set for varint fields and Value for length-delimited ones.
        /// </summary>
        private sealed record Field(int Id, ulong? Number, byte[]? Value);
        private struct Cursor { public int Position; public byte[] Buffer; }
        /// <summary>
        /// Decodes a base-128 varint, least significant group first, of at most 10 bytes. A tenth
        /// byte above 1 is rejected because it would overflow 64 bits. For example, bytes 0xAC 0x02
        /// give 0x2C + (2 &lt;&lt; 7) = 300.
        /// </summary>
        private static ulong ReadVarint(ref Cursor cursor) {
            ulong v = 0;
            for (var i = 0; i < 10; i++) {
                if (cursor.Position >= cursor.Buffer.Length) throw new InvalidDataException("GEO_VARINT");
                var b = cursor.Buffer[cursor.Position++];
                if (i == 9 && b > 1) throw new InvalidDataException("GEO_OVERFLOW");
                v |= (ulong)(b & 0x7f) << (i * 7);
                if (b < 128) return v;
            }
            throw new InvalidDataException("GEO_VARINT");
        }
        /// <summary>
        /// Yields a message's fields lazily, so parse errors appear during enumeration. Wire type 0
        /// yields a number, and type 2 yields a copied byte slice whose length must fit in the
        /// bytes that remain. Types 1 and 5 skip 8 or 4 fixed bytes, any other type throws, and
        /// field numbers below 1 are rejected.
        /// </summary>
        private static IEnumerable<Field> Fields(byte[] b, CancellationToken ct = default) {
            var r = new Cursor { Buffer = b };
            while (r.Position < b.Length) {
                ct.ThrowIfCancellationRequested();
                var tag = ReadVarint(ref r);
                int id = (int)(tag >> 3);
                if (id < 1) throw new InvalidDataException("GEO_TAG");
                switch (tag & 7) {
                    case 0: yield return new(id, ReadVarint(ref r), null); break;
                    case 2:
                        var n = ReadVarint(ref r);
                        if (n > (ulong)(b.Length - r.Position)) throw new InvalidDataException("GEO_SIZE");
                        yield return new(id, null, b[r.Position..(r.Position += (int)n)]); break;
                    case 1 or 5: r.Position += (tag & 7) == 1 ? 8 : 4; if (r.Position > b.Length) throw new InvalidDataException("GEO_FIXED"); break;
                    default: throw new InvalidDataException("GEO_WIRE");
                }
            }
        }
    }
    public sealed class DirectProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
}

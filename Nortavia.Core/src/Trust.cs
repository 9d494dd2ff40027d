/*
 * Holds the client's trust anchors and checks domain-health records: identity fields, domain lists
 * and the time window are validated, then a canonical JSON of the signed fields is rebuilt and
 * checked against the Ed25519 signature. Candidates derives fallback domains from calendar and
 * generation subjects, where ContractLabel maps each subject to a 20-hex label that Host accepts.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Nortavia.Core;

public static class Trust
{
    public static readonly byte[] PublicKey = Base64("IkiMOODehpciPf7u5OY8D_QM5KuX90_pKtwTHJNARmY");
    public const string KeyId = "client-control-2026-08-ba2da1c8aa010038";
    public static readonly string[] Seeds = ["seed-one.example", "seed-two.example"];
    /// <summary>
    /// Relaxed escaping leaves characters such as '+' and non-ASCII text unescaped, which changes
    /// the canonical bytes that get signed.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Accepts the URL-safe alphabet and missing padding; for example, a 43-character string is
    /// padded to 44.
    /// </summary>
    public static byte[] Base64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));
    public static byte[] Canonical(string contract, IEnumerable<KeyValuePair<string, object?>> fields)
    {
        Dictionary<string, object?> o = new() { ["contract"] = contract };
        // A field named "contract" or a repeated name makes Add throw ArgumentException.
        foreach (var f in fields) o.Add(f.Key, f.Value);
        return JsonSerializer.SerializeToUtf8Bytes(o, Json);
    }
    /// <summary>
    /// Accepts exactly 20 lowercase hex characters followed by one of the listed TLDs.
    /// </summary>
    public static bool Host(string? h) => h != null && System.Text.RegularExpressions.Regex.IsMatch(h, "^[a-f0-9]{20}\\.(xyz|shop|online|live|com|casa|best|cam|click)$");
    public static void VerifyHealth(JsonElement j, string host, int floor, int eternal, DateTimeOffset now, string? expectedNonce = null)
    {
        string[] names = ["host", "status", "generation", "domains", "eternalGeneration", "eternalDomains", "issuedAt", "expiresAt", "keyId"];
        // A missing property or wrong JSON type throws from GetProperty or GetString rather than
        // as InvalidDataException.
        if (j.GetProperty("host").GetString() != host || !Host(host) || j.GetProperty("status").GetString() != "ok" || j.GetProperty("keyId").GetString() != KeyId || j.GetProperty("generation").GetInt32() < floor || j.GetProperty("eternalGeneration").GetInt32() < eternal)
            throw new InvalidDataException("HEALTH_IDENTITY");
        foreach (var list in new[] { "domains", "eternalDomains" })
        {
            var items = j.GetProperty(list);
            if (items.GetArrayLength() > 16) throw new InvalidDataException("HEALTH_LIST");
            // List entries may carry an '@' suffix; only the part before the first '@' must be a
            // valid host.
            foreach (var item in items.EnumerateArray()) if (!Host(item.GetString()!.Split('@')[0])) throw new InvalidDataException("HEALTH_HOST");
        }
        var issued = j.GetProperty("issuedAt").GetString()!; var expires = j.GetProperty("expiresAt").GetString()!; CheckTime(issued, expires, now);
        if (expectedNonce != null && (j.GetProperty("nonce").GetString() != expectedNonce || !System.Text.RegularExpressions.Regex.IsMatch(expectedNonce, "^[a-f0-9]{64}$"))) throw new InvalidDataException("HEALTH_NONCE");
        // With a nonce, the nonce is added to the signed fields and a separate contract name is
        // used, so the signed bytes cannot match those of the nonce-free form.
        var signedNames = expectedNonce == null ? names : [.. names, "nonce"];
        var contract = expectedNonce == null ? "lgring-domain-health-v3" : "lgring-domain-health-v4";
        byte[] canonical = Canonical(contract, signedNames.Select(n => new KeyValuePair<string, object?>(n, j.GetProperty(n))));
        if (!Ed25519.Verify(PublicKey, canonical, Base64(j.GetProperty("signature").GetString()!))) throw new InvalidDataException("HEALTH_SIGNATURE");
    }
    public static void CheckTime(string issued, string expires, DateTimeOffset now)
    {
        var a = DateTimeOffset.Parse(issued); var b = DateTimeOffset.Parse(expires);
        // Allows 60 s of clock skew on issuance and at most 10 minutes of validity; for example,
        // issued 12:00 and expiring 12:11 fails.
        if (a > now.AddSeconds(60) || b <= now || b <= a || b - a > TimeSpan.FromMinutes(10)) throw new InvalidDataException("SIGNATURE_EXPIRED");
    }
    public static IEnumerable<string> Candidates(int floor, DateTimeOffset now)
    {
        // Calendar values come from a fixed UTC+8 offset, so the month rolls over at that offset's
        // midnight.
        var t = now.ToOffset(TimeSpan.FromHours(8)); var old = t.AddMonths(-1);
        string[] subjects = [$"laogouy{t.Year}1", $"laogouy{t.Year - 1}1", $"laogoum{t:yyyyMM}1", $"laogoum{old:yyyyMM}1", $"laogougen{Math.Max(1, floor)}"];
        // Seeds come first, then 7 TLDs × 5 subjects, for 37 candidates; a floor below 1 is
        // clamped to 1.
        return Seeds.Concat(new[] { "casa", "best", "cam", "xyz", "shop", "click", "com" }.SelectMany(s => subjects.Select(v => ContractLabel(v) + "." + s)));
    }
    public static string ContractLabel(string subject)
    {
        byte[] input = Encoding.UTF8.GetBytes(subject); if (input.Length > 64) throw new ArgumentException("CONTRACT_INPUT");
        uint[] iv = [0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19];
        int[] order = [2, 6, 3, 10, 7, 0, 4, 13, 1, 11, 12, 5, 9, 14, 15, 8];
        var s = new uint[16]; var w = new uint[16];
        // Input of up to 64 bytes is packed little-endian into sixteen 32-bit words, with unused
        // words left zero.
        for (int i = 0; i < input.Length; i++) w[i / 4] |= (uint)input[i] << (i % 4 * 8);
        // The state is the IV, then its first four words again, with the input length in word 14
        // and 11 in word 15.
        iv.CopyTo(s, 0); Array.Copy(iv, 0, s, 8, 4); s[14] = (uint)input.Length; s[15] = 11;
        for (int round = 0; round < 7; round++)
        {
            static void G(uint[] s, int a, int b, int c, int d, uint x, uint y)
            {
                s[a] += s[b] + x; s[d] = BitOperations.RotateRight(s[d] ^ s[a], 16); s[c] += s[d]; s[b] = BitOperations.RotateRight(s[b] ^ s[c], 12);
                s[a] += s[b] + y; s[d] = BitOperations.RotateRight(s[d] ^ s[a], 8); s[c] += s[d]; s[b] = BitOperations.RotateRight(s[b] ^ s[c], 7);
            }
            // Each round mixes the four columns and then the four diagonals, and then reorders the
            // message words by the fixed permutation.
            for (int i = 0; i < 4; i++) G(s, i, i + 4, i + 8, i + 12, w[i * 2], w[i * 2 + 1]);
            G(s, 0, 5, 10, 15, w[8], w[9]); G(s, 1, 6, 11, 12, w[10], w[11]); G(s, 2, 7, 8, 13, w[12], w[13]); G(s, 3, 4, 9, 14, w[14], w[15]);
            w = order.Select(i => w[i]).ToArray();
        }
        var d = new byte[64];
        for (int i = 0; i < 16; i++) BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(i * 4), i < 8 ? s[i] ^ s[i + 8] : s[i] ^ iv[i - 8]);
        // The first 5 and last 5 output bytes give 20 lowercase hex characters, the length that
        // Host requires.
        return Convert.ToHexString([.. d[..5], .. d[59..]]).ToLowerInvariant();
    }
}

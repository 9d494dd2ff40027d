/*
 * Implements the TLS 1.3 key schedule and record protection on top of HMAC-based HKDF. Schedule
 * turns a shared secret and a transcript into handshake traffic secrets, then into application
 * secrets. A traffic secret given to Records becomes a key and IV, which seal or open records with
 * a per-record nonce. Handshake bytes from opened records go to Decoder, which rebuilds Message
 * frames split across records, while Cursor and Extensions parse their length-prefixed fields. The
 * suite code sets the hash width (32 or 48) and the AEAD everywhere, so every call for one
 * connection must get the same suite value.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Nortavia.Core;

public static class Tls13
{
    public static byte[] Join(params byte[][] parts) => [.. parts.SelectMany(x => x)];
    /// <summary>
    /// Suites follow TLS 1.3 numbering: 0x1301 and 0x1303 use SHA-256 (32 bytes) and 0x1302 uses
    /// SHA-384 (48 bytes). Any other value throws, so every helper that calls this also rejects
    /// unknown suites.
    /// </summary>
    public static int HashSize(int suite) => suite switch { 0x1301 or 0x1303 => 32, 0x1302 => 48, _ => throw new CryptographicException("TLS_CIPHER_SUITE") };
    public static byte[] Hash(byte[] bytes, int suite = 0x1301) => HashSize(suite) == 48 ? SHA384.HashData(bytes) : SHA256.HashData(bytes);
    public static byte[] Hmac(byte[] key, byte[] bytes, int suite = 0x1301) => HashSize(suite) == 48 ? HMACSHA384.HashData(key, bytes) : HMACSHA256.HashData(key, bytes);
    /// <summary>
    /// HKDF-Expand builds each block as HMAC(key, previous block | info | counter) and appends
    /// blocks until size bytes are collected, cutting the last block short. With SHA-256 and size
    /// 40, counter 1 gives 32 bytes and counter 2 adds only 8. The 255-block cap keeps the one-byte
    /// counter from wrapping, and size 0 returns an empty array without any HMAC.
    /// </summary>
    public static byte[] ExpandRaw(byte[] key, byte[] info, int size, int suite = 0x1301)
    {
        if (size < 0 || size > 255 * HashSize(suite)) throw new CryptographicException("HKDF_SIZE");
        using var okm = new MemoryStream();
        var previous = Array.Empty<byte>();
        try
        {
            for (int counter = 1; okm.Length < size; counter++)
            {
                var next = Hmac(key, Join(previous, info, [(byte)counter]), suite);
                // Each block is wiped as soon as the next one exists, and the finally clause wipes
                // the last block after its bytes are copied out.
                CryptographicOperations.ZeroMemory(previous);
                previous = next;
                okm.Write(previous, 0, Math.Min(previous.Length, size - (int)okm.Length));
            }
            return okm.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(previous); }
    }
    /// <summary>
    /// HKDF-Expand-Label uses an info value made of the two-byte output length, the
    /// one-byte-prefixed label with "tls13 " in front, and the one-byte-prefixed context. For label
    /// "key", size 16 and an empty context, info is 00 10 09 "tls13 key" 00.
    /// </summary>
    public static byte[] Expand(byte[] key, string label, byte[] context, int size, int suite = 0x1301)
    {
        var l = Encoding.ASCII.GetBytes("tls13 " + label);
        if (l.Length > 255 || context.Length > 255) throw new CryptographicException("TLS_LABEL");
        return ExpandRaw(key, Join([(byte)(size >> 8), (byte)size, (byte)l.Length], l, [(byte)context.Length], context), size, suite);
    }
    /// <summary>
    /// Derive-Secret uses the transcript hash as context, so the output is always one hash length
    /// long.
    /// </summary>
    public static byte[] Derive(byte[] key, string label, byte[] transcript, int suite = 0x1301) => Expand(key, label, Hash(transcript, suite), HashSize(suite), suite);
    /// <summary>
    /// Computes Finished verify data by expanding a finished key from the given secret and taking
    /// the HMAC of the transcript hash under that key. The finished key is wiped afterwards.
    /// </summary>
    public static byte[] Finished(byte[] key, byte[] transcript, int suite = 0x1301)
    {
        var pad = Expand(key, "finished", Array.Empty<byte>(), HashSize(suite), suite);
        try { return Hmac(pad, Hash(transcript, suite), suite); }
        finally { CryptographicOperations.ZeroMemory(pad); }
    }
    /// <summary>
    /// Prefixes the bytes with their big-endian length in width bytes. Width 2 allows up to 65535
    /// bytes, so 300 bytes become 01 2C followed by the data.
    /// </summary>
    public static byte[] Vector(byte[] bytes, int width)
    {
        if (width is < 1 or > 3 || bytes.Length >= 1 << width * 8) throw new InvalidDataException("WIRE_SIZE");
        var len = new byte[width];
        for (int i = 0; i < width; i++) len[i] = (byte)(bytes.Length >> (width - i - 1) * 8);
        return Join(len, bytes);
    }
    /// <summary>
    /// Reads pairs of a two-byte type and a two-byte-length body until the input runs out. A
    /// truncated entry throws from Cursor, and a repeated type throws instead of overwriting the
    /// earlier one.
    /// </summary>
    public static Dictionary<int, byte[]> Extensions(byte[] data)
    {
        var result = new Dictionary<int, byte[]>();
        var r = new Cursor(data);
        while (r.Remaining > 0) { int type = r.Number(2); if (!result.TryAdd(type, r.Vector(2))) throw new InvalidDataException("TLS_DUPLICATE_EXTENSION"); }
        return result;
    }

/// <summary>
/// Dispose wipes all three secret arrays in place, so Application must be called before Dispose and
/// no one should keep using these arrays afterwards.
/// </summary>
public sealed record Schedule(byte[] Handshake, byte[] Client, byte[] Server, int Suite = 0x1301) : IDisposable
{
    public void Dispose() { CryptographicOperations.ZeroMemory(Handshake); CryptographicOperations.ZeroMemory(Client); CryptographicOperations.ZeroMemory(Server); }
    /// <summary>
    /// The early secret is the HMAC of a zero key under a zero salt, each one hash length long. The
    /// handshake secret is the HMAC of the shared secret keyed by the "derived" secret, and both
    /// traffic secrets bind the given transcript.
    /// </summary>
    public static Schedule Make(byte[] shared, byte[] transcript, int suite = 0x1301)
    {
        var zero = new byte[HashSize(suite)]; var early = Hmac(zero, zero, suite);
        var derived = Derive(early, "derived", Array.Empty<byte>(), suite);
        try { var secret = Hmac(derived, shared, suite); return new(secret, Derive(secret, "c hs traffic", transcript, suite), Derive(secret, "s hs traffic", transcript, suite), suite); }
        finally { CryptographicOperations.ZeroMemory(early); CryptographicOperations.ZeroMemory(derived); }
    }
    /// <summary>
    /// Derives the master secret from the stored handshake secret over a zero input one hash length
    /// long. It then derives the client and server application traffic secrets over the given
    /// transcript and wipes the intermediate values.
    /// </summary>
    public (byte[] Client, byte[] Server) Application(byte[] transcript)
    {
        var derived = Derive(Handshake, "derived", Array.Empty<byte>(), Suite); var master = Hmac(derived, new byte[HashSize(Suite)], Suite);
        try { return (Derive(master, "c ap traffic", transcript, Suite), Derive(master, "s ap traffic", transcript, Suite)); }
        finally { CryptographicOperations.ZeroMemory(derived); CryptographicOperations.ZeroMemory(master); }
    }
}
public sealed record Message(int Type, byte[] Body)
{
    /// <summary>
    /// Frames the message as a one-byte type plus a three-byte big-endian length. Bodies over 256
    /// KiB are refused, which matches the Decoder limit.
    /// </summary>
    public byte[] Encode() { if (Body.Length > 256 * 1024) throw new InvalidDataException("TLS_HANDSHAKE_SIZE"); return Join([(byte)Type, (byte)(Body.Length >> 16), (byte)(Body.Length >> 8), (byte)Body.Length], Body); }
}
/// <summary>
/// Keeps the bytes of an unfinished message between Append calls and returns every message that is
/// complete.
/// </summary>
public sealed class Decoder
{
    byte[] buffer = [];
    public bool Incomplete => buffer.Length != 0;
    public List<Message> Append(byte[] bytes)
    {
        // Caps buffered data at one maximum body plus its four-byte header, so a peer cannot make
        // the buffer grow without bound.
        if (buffer.Length + (long)bytes.Length > 262148) throw new InvalidDataException("TLS_HANDSHAKE_SIZE");
        buffer = Join(buffer, bytes); var result = new List<Message>(); int offset = 0;
        while (buffer.Length - offset >= 4)
        {
            // The length is the 24-bit field after the type byte. If the whole message has not
            // arrived yet, the loop stops and the partial bytes stay buffered.
            int length = buffer[offset + 1] << 16 | IpPacket.U16(buffer, offset + 2); if (length > 262144) throw new InvalidDataException("TLS_HANDSHAKE_SIZE"); if (buffer.Length - offset < length + 4) break;
            result.Add(new(buffer[offset], buffer[(offset + 4)..(offset + 4 + length)])); offset += 4 + length;
        }
        // Drops the consumed bytes, so Incomplete is true exactly when a partial message is left.
        buffer = buffer[offset..]; return result;
    }
}
/// <summary>Bounds-checked TLS-style length reader.</summary>
public sealed class Cursor
{
    byte[] bytes;
    public Cursor(byte[] bytes) { this.bytes = bytes; }
    public int Position { get; private set; }
    public int Remaining => bytes.Length - Position;
    public byte[] Take(int size)
    {
        if (size < 0 || size > Remaining) throw new InvalidDataException("WIRE_TRUNCATED");
        var result = bytes[Position..(Position + size)]; Position += size; return result;
    }
    /// <summary>
    /// Reads size bytes as a big-endian number, so 01 2C gives 300.
    /// </summary>
    public int Number(int size) { int value = 0; foreach (var b in Take(size)) value = value << 8 | b; return value; }
    public byte[] Vector(int width) => Take(Number(width));
    public void End() { if (Remaining != 0) throw new InvalidDataException("WIRE_TRAILING"); }
}

/// <summary>
/// Protects one direction of a connection. All public operations take the same lock, so the
/// sequence number moves forward exactly once per record and always matches the current secret.
/// </summary>
public sealed class Records : IDisposable
{
    byte[] secret = [], key = [], iv = [];
    readonly object gate = new();
    AesGcm? aes;
    ChaCha20Poly1305? chacha;
    ulong sequence;
    bool disposed;
    readonly int suite;
    public Records(byte[] secret, int suite = 0x1301) { HashSize(suite); this.suite = suite; Init(secret); }
    void Init(byte[] value)
    {
        if (value.Length != HashSize(suite)) throw new CryptographicException("TLS_SECRET");
        aes?.Dispose(); aes = null; chacha?.Dispose(); chacha = null;
        if (secret.Length != 0) CryptographicOperations.ZeroMemory(secret);
        if (key.Length != 0) CryptographicOperations.ZeroMemory(key);
        if (iv.Length != 0) CryptographicOperations.ZeroMemory(iv);
        // The key is 16 bytes for 0x1301 and 32 bytes for the other suites. The IV is always 12
        // bytes, the AEAD nonce length.
        secret = (byte[])value.Clone(); key = Expand(secret, "key", [], suite == 0x1301 ? 16 : 32, suite); iv = Expand(secret, "iv", [], 12, suite);
        // When the platform lacks ChaCha20-Poly1305, no object is created and Encrypt and Decrypt
        // use another implementation with the raw key. Resetting the sequence here makes every new
        // secret start at record zero.
        if (suite != 0x1303) aes = new(key, 16); else if (ChaCha20Poly1305.IsSupported) chacha = new(key); sequence = 0;
    }
    byte[] Nonce()
    {
        // Throws before the counter could wrap, so a nonce is never reused.
        if (sequence == ulong.MaxValue) throw new CryptographicException("TLS_SEQUENCE");
        // XORs the 64-bit sequence, big-endian, into the last eight IV bytes; sequence 1 flips
        // only the low bit of byte 11.
        var nonce = (byte[])iv.Clone(); for (int i = 0; i < 8; i++) nonce[11 - i] ^= (byte)(sequence >> i * 8); return nonce;
    }
    void Encrypt(byte[] nonce, byte[] plain, byte[] ciphertext, byte[] tag, byte[] header)
    {
        if (suite == 0x1303) { if (chacha is not null) chacha.Encrypt(nonce, plain, ciphertext, tag, header); else OriginalChaChaPoly1305.Encrypt(key, nonce, plain, ciphertext, tag, header); }
        else aes!.Encrypt(nonce, plain, ciphertext, tag, header);
    }
    void Decrypt(byte[] nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, byte[] plain, ReadOnlySpan<byte> header)
    {
        if (suite == 0x1303) { if (chacha is not null) chacha.Decrypt(nonce, ciphertext, tag, plain, header); else OriginalChaChaPoly1305.Decrypt(key, nonce, ciphertext, tag, plain, header); }
        else aes!.Decrypt(nonce, ciphertext, tag, plain, header);
    }
    public byte[] Seal(byte[] bytes, int type)
    {
        lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); return SealCore(bytes, type); }
    }
    byte[] SealCore(byte[] bytes, int type)
    {
        // Only alert (21), handshake (22) and application data (23) records can be sealed, and
        // content is capped at 16384 bytes.
        if (type is < 21 or > 23 || bytes.Length > 16384) throw new InvalidDataException("TLS_RECORD_SIZE");
        // The inner plaintext is the content plus its real type byte, with no padding. The outer
        // header always says application data, version 3.3, and a length that includes the 16-byte
        // tag. The header is authenticated as associated data.
        var plain = Join(bytes, [(byte)type]); int length = plain.Length + 16; byte[] header = [0x17, 3, 3, (byte)(length >> 8), (byte)length];
        // The sequence moves forward only after encryption succeeds.
        var cipher = new byte[plain.Length]; var tag = new byte[16]; Encrypt(Nonce(), plain, cipher, tag, header); sequence++;
        return Join(header, cipher, tag);
    }
    public Message Open(byte[] record)
    {
        lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); return OpenCore(record); }
    }
    Message OpenCore(byte[] record)
    {
        int total = record.Length;
        // A record needs at least 22 bytes: the 5-byte header, one byte and the 16-byte tag. It
        // may hold at most 16384+256 ciphertext bytes plus the header. The length field must match
        // the array, so the caller must pass exactly one record.
        if (total is < 22 or > 16645 || record[0] != 0x17 || record[1] != 3 || record[2] != 3 || IpPacket.U16(record, 3) != record.Length - 5)
            throw new InvalidDataException("TLS_RECORD");
        var plain = new byte[record.Length - 21];
        Decrypt(Nonce(), record.AsSpan(5, plain.Length), record.AsSpan(record.Length - 16), plain, record.AsSpan(0, 5));
        // Strips zero padding from the end, because the last non-zero byte is the real content
        // type.
        int end = plain.Length - 1; for (; end >= 0 && plain[end] == 0; end--) { }
        if (end < 0 || plain[end] is < 21 or > 23 || end > 16384) throw new InvalidDataException("TLS_INNER");
        // A failed tag check throws before this line, so the sequence stays unchanged.
        sequence++; return new(plain[end], plain[..end]);
    }
    public void Update()
    {
        lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); UpdateCore(); }
    }
    /// <summary>
    /// For a key update, the next secret is expanded from the current one with label "traffic upd",
    /// and Init replaces the key, IV and cipher and restarts the sequence at zero.
    /// </summary>
    void UpdateCore() { var next = Expand(secret, "traffic upd", [], HashSize(suite), suite); Init(next); CryptographicOperations.ZeroMemory(next); }
    /// <summary>
    /// Once this runs, Seal, Open and Update throw ObjectDisposedException.
    /// </summary>
    public void Dispose() { lock (gate) { disposed = true; aes?.Dispose(); chacha?.Dispose(); CryptographicOperations.ZeroMemory(secret); CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(iv); } }
}
}

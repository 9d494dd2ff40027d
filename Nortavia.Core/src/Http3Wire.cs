/*
 * Writes and reads the HTTP/3 pieces the Hysteria2 link needs: QUIC variable-length integers, frames
 * as type, length and payload, the control stream's opening SETTINGS, and QPACK field sections.
 * The dynamic table is never used: SETTINGS leave its capacity at zero, Headers writes every field as
 * a literal name and value, and reading refuses any reference to dynamic entries while resolving
 * static-table references and Huffman-coded strings. Cursor reads the same integers from a buffer.
 */
using System.Text;

namespace Nortavia.Core;

public static class Http3Wire
{
  /// <summary>
  /// Frame payloads read from a stream are capped at 64 KiB.
  /// </summary>
  const int maxPayload = 65536;

  /// <summary>
  /// Uses the shortest of the 1, 2, 4 or 8 byte forms, whose top two bits give the width: 37 is
  /// 25, 15293 is 7B BD. Values of 2^62 or more cannot be written.
  /// </summary>
  public static byte[] Integer(ulong value)
  {
    int width = value < 1UL << 6 ? 1 : value < 1UL << 14 ? 2 : value < 1UL << 30 ? 4 : value < 1UL << 62 ? 8 : throw new InvalidDataException("WIRE_SIZE");
    var bytes = new byte[width];
    for (int i = 0; i < width; i++) bytes[i] = (byte)(value >> (width - 1 - i) * 8);
    bytes[0] |= (byte)(System.Numerics.BitOperations.Log2((uint)width) << 6);
    return bytes;
  }
  public static byte[] Values(params ulong[] values) => Tls13.Join([.. values.Select(Integer)]);
  public static byte[] Frame(ulong type, byte[] payload) => Tls13.Join(Integer(type), Integer((ulong)payload.Length), payload);
  /// <summary>
  /// The whole start of the client's control stream: stream type 0, then a SETTINGS frame giving
  /// QPACK_MAX_TABLE_CAPACITY (1) and QPACK_BLOCKED_STREAMS (7) as 0.
  /// </summary>
  public static byte[] Settings() => Tls13.Join(Integer(0), Frame(4, Values(1, 0, 7, 0)));

  /// <summary>
  /// A stream that ends inside the integer throws EndOfStreamException.
  /// </summary>
  public static async Task<ulong> ReadInteger(Stream stream, CancellationToken ct)
  {
    var bytes = new byte[8];
    await stream.ReadExactlyAsync(bytes.AsMemory(0, 1), ct);
    int width = 1 << (bytes[0] >> 6);
    if (width > 1) await stream.ReadExactlyAsync(bytes.AsMemory(1, width - 1), ct);
    return new Cursor(bytes[..width]).Integer();
  }
  public static async Task<(ulong Type, byte[] Payload)> ReadFrame(Stream stream, CancellationToken ct)
  {
    ulong type = await ReadInteger(stream, ct), length = await ReadInteger(stream, ct);
    if (length > maxPayload) throw new InvalidDataException("WIRE_SIZE");
    var payload = new byte[length];
    await stream.ReadExactlyAsync(payload, ct);
    return (type, payload);
  }

  /// <summary>
  /// Field section prefix 00 00 (no dynamic entries required), then per field a literal field
  /// line with a literal name (001 N=0 H=0, 3-bit name length) and a plain 7-bit-prefixed value.
  /// </summary>
  public static byte[] Headers(Dictionary<string, string> fields)
  {
    var bytes = new List<byte> { 0, 0 };
    foreach (var (name, value) in fields)
    {
      byte[] n = Encoding.ASCII.GetBytes(name), v = Encoding.UTF8.GetBytes(value);
      bytes.AddRange(Prefixed(0x20, 3, n.Length)); bytes.AddRange(n);
      bytes.AddRange(Prefixed(0x00, 7, v.Length)); bytes.AddRange(v);
    }
    return [.. bytes];
  }
  /// <summary>
  /// Reads a field section. A non-zero Required Insert Count, a dynamic indexed or name reference
  /// and post-base forms all throw QPACK_DYNAMIC_DISABLED; other malformed input throws
  /// QPACK_FIELD or WIRE_TRUNCATED. A repeated name keeps the last value.
  /// </summary>
  public static Dictionary<string, string> Headers(byte[] section)
  {
    var c = new Cursor(section); var fields = new Dictionary<string, string>(StringComparer.Ordinal);
    // The Delta Base that follows is only meaningful with dynamic entries, so it is read and
    // ignored.
    if (Prefixed(c, 8) != 0) throw new InvalidDataException("QPACK_DYNAMIC_DISABLED");
    Prefixed(c, 7);
    while (c.Remaining > 0)
    {
      int first = c.Peek();
      if ((first & 0x80) != 0)
      {
        // 1T: indexed field line; T=1 is the static table.
        if ((first & 0x40) == 0) throw new InvalidDataException("QPACK_DYNAMIC_DISABLED");
        var (name, value) = Static(Prefixed(c, 6)); fields[name] = value;
      }
      else if ((first & 0x40) != 0)
      {
        // 01NT: literal value with a name reference.
        if ((first & 0x10) == 0) throw new InvalidDataException("QPACK_DYNAMIC_DISABLED");
        string name = Static(Prefixed(c, 4)).Name; fields[name] = Text(c, 7);
      }
      else if ((first & 0x20) != 0) { string name = Text(c, 3); fields[name] = Text(c, 7); }
      else throw new InvalidDataException("QPACK_DYNAMIC_DISABLED");
    }
    return fields;
  }

  /// <summary>
  /// Prefix integer of RFC 9204 §4.1.1: the low bits of the first byte, continued in 7-bit groups
  /// when they are all ones. flags fills the bits above the prefix.
  /// </summary>
  static byte[] Prefixed(int flags, int bits, int value)
  {
    int max = (1 << bits) - 1;
    if (value < max) return [(byte)(flags | value)];
    var bytes = new List<byte> { (byte)(flags | max) };
    for (value -= max; value >= 0x80; value >>= 7) bytes.Add((byte)(value & 0x7F | 0x80));
    bytes.Add((byte)value);
    return [.. bytes];
  }
  static int Prefixed(Cursor c, int bits)
  {
    int max = (1 << bits) - 1, value = c.Octet() & max;
    if (value < max) return value;
    for (int shift = 0; ; shift += 7)
    {
      int next = c.Octet();
      if (shift > 21) throw new InvalidDataException("QPACK_FIELD");
      value += (next & 0x7F) << shift;
      if ((next & 0x80) == 0) return value;
    }
  }
  /// <summary>
  /// A string literal whose Huffman flag sits just above its bits-wide length prefix.
  /// </summary>
  static string Text(Cursor c, int bits)
  {
    bool huffman = (c.Peek() & 1 << bits) != 0;
    byte[] raw = c.Take(Prefixed(c, bits));
    return Encoding.UTF8.GetString(huffman ? Huffman(raw) : raw);
  }

  /// <summary>
  /// Code lengths of the HPACK Huffman code (RFC 7541 Appendix B) for bytes 0 to 255, one letter
  /// each with 'A' meaning 5 bits; EOS (256) has 30. The code is canonical, so codes follow from
  /// the lengths: within each length, symbols take consecutive codes in byte order.
  /// </summary>
  const string huffmanLengths = "ISXXXXXXXTZXXZXXXXXXXXZXXXXXXXXXBFFHIBDGFFDGDBBBAAABBBBBBBCDKBHFIBCCCCCCCCCCCCCCCCCCCCCCDCDIOIJBKABABABBBACCBBBABCBAABCCCCCKGJIXPRPPRRRSRSSSSSTSTTRSTSSSSQRSRSSTRQPRRSSQSRRTQRSSQQRQSRSSPRRRSRRSVVPORSRUVVVWWVTUOQVWWVWTQQVVXWWWPTPQRQQSRRUUTTVSVWVVWWWWWXWWWWWV";
  static readonly Dictionary<long, int> huffmanCodes = BuildHuffman();
  static Dictionary<long, int> BuildHuffman()
  {
    var lengths = huffmanLengths.Select(c => c - 'A' + 5).Append(30).ToArray();
    var codes = new Dictionary<long, int>(); long code = 0; int previous = 5;
    foreach (int symbol in Enumerable.Range(0, 257).OrderBy(s => lengths[s]).ThenBy(s => s))
    {
      code <<= lengths[symbol] - previous; previous = lengths[symbol];
      codes.Add((long)previous << 32 | code, symbol); code++;
    }
    return codes;
  }
  /// <summary>
  /// Decoding EOS, or ending with more than 7 padding bits or padding that is not all ones,
  /// throws QPACK_FIELD.
  /// </summary>
  static byte[] Huffman(byte[] raw)
  {
    var output = new List<byte>(); long code = 0; int length = 0;
    foreach (byte b in raw)
      for (int bit = 7; bit >= 0; bit--)
      {
        code = code << 1 | (uint)(b >> bit & 1); length++;
        if (length > 30) throw new InvalidDataException("QPACK_FIELD");
        if (!huffmanCodes.TryGetValue((long)length << 32 | code, out int symbol)) continue;
        if (symbol == 256) throw new InvalidDataException("QPACK_FIELD");
        output.Add((byte)symbol); code = 0; length = 0;
      }
    if (length > 7 || code != (1L << length) - 1) throw new InvalidDataException("QPACK_FIELD");
    return [.. output];
  }

  /// <summary>
  /// The QPACK static table (RFC 9204 Appendix A), index 0 to 98; an entry without a value is a
  /// name alone.
  /// </summary>
  static readonly string[] staticTable =
  [
    ":authority", ":path /", "age 0", "content-disposition", "content-length 0", "cookie", "date", "etag", "if-modified-since",
    "if-none-match", "last-modified", "link", "location", "referer", "set-cookie", ":method CONNECT", ":method DELETE",
    ":method GET", ":method HEAD", ":method OPTIONS", ":method POST", ":method PUT", ":scheme http", ":scheme https",
    ":status 103", ":status 200", ":status 304", ":status 404", ":status 503", "accept */*", "accept application/dns-message",
    "accept-encoding gzip, deflate, br", "accept-ranges bytes", "access-control-allow-headers cache-control",
    "access-control-allow-headers content-type", "access-control-allow-origin *", "cache-control max-age=0",
    "cache-control max-age=2592000", "cache-control max-age=604800", "cache-control no-cache", "cache-control no-store",
    "cache-control public, max-age=31536000", "content-encoding br", "content-encoding gzip", "content-type application/dns-message",
    "content-type application/javascript", "content-type application/json", "content-type application/x-www-form-urlencoded",
    "content-type image/gif", "content-type image/jpeg", "content-type image/png", "content-type text/css",
    "content-type text/html; charset=utf-8", "content-type text/plain", "content-type text/plain;charset=utf-8", "range bytes=0-",
    "strict-transport-security max-age=31536000", "strict-transport-security max-age=31536000; includesubdomains",
    "strict-transport-security max-age=31536000; includesubdomains; preload", "vary accept-encoding", "vary origin",
    "x-content-type-options nosniff", "x-xss-protection 1; mode=block", ":status 100", ":status 204", ":status 206",
    ":status 302", ":status 400", ":status 403", ":status 421", ":status 425", ":status 500", "accept-language",
    "access-control-allow-credentials FALSE", "access-control-allow-credentials TRUE", "access-control-allow-headers *",
    "access-control-allow-methods get", "access-control-allow-methods get, post, options", "access-control-allow-methods options",
    "access-control-expose-headers content-length", "access-control-request-headers content-type",
    "access-control-request-method get", "access-control-request-method post", "alt-svc clear", "authorization",
    "content-security-policy script-src 'none'; object-src 'none'; base-uri 'none'", "early-data 1", "expect-ct", "forwarded",
    "if-range", "origin", "purpose prefetch", "server", "timing-allow-origin *", "upgrade-insecure-requests 1", "user-agent",
    "x-forwarded-for", "x-frame-options deny", "x-frame-options sameorigin",
  ];
  static (string Name, string Value) Static(int index)
  {
    if (index >= staticTable.Length) throw new InvalidDataException("QPACK_FIELD");
    string entry = staticTable[index]; int space = entry.IndexOf(' ');
    return space < 0 ? (entry, "") : (entry[..space], entry[(space + 1)..]);
  }

  /// <summary>
  /// Reads from a buffer through Tls13.Cursor, so running past its end throws WIRE_TRUNCATED.
  /// </summary>
  public sealed class Cursor(byte[] bytes)
  {
    readonly Tls13.Cursor inner = new(bytes);
    public int Remaining => inner.Remaining;
    public byte[] Take(int size) => inner.Take(size);
    public int Octet() => inner.Number(1);
    internal int Peek() => Remaining > 0 ? bytes[inner.Position] : throw new InvalidDataException("WIRE_TRUNCATED");
    /// <summary>
    /// A QUIC variable-length integer: 40 25 and 25 both give 37.
    /// </summary>
    public ulong Integer()
    {
      int first = Octet(), width = 1 << (first >> 6);
      ulong value = (ulong)(first & 0x3F);
      foreach (byte b in Take(width - 1)) value = value << 8 | b;
      return value;
    }
  }
}

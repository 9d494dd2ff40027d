/*
 * Builds the TLS 1.3 ClientHello that RealityStream sends, in one of two styles. "native" offers
 * only what this client implements: the three TLS 1.3 suites (or the one suite asked for), X25519,
 * Ed25519 and ALPN h2/http/1.1. "chrome120-classic" lays out the hello as that browser version
 * does, in its unshuffled extension order: GREASE values, the TLS 1.2 suites and extensions it
 * also offers, brotli certificate compression, ALPS for h2 and a GREASE encrypted_client_hello.
 * Either way the hello carries a 32-byte session id at offset 39 for the caller to fill. The
 * profile also checks the server's EncryptedExtensions against what was offered and supplies the
 * client's own EncryptedExtensions when ALPS was agreed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using static Nortavia.Core.Tls13;

namespace Nortavia.Core;

public static class ClientHelloProfile
{
    private const string Native = "native", Chrome = "chrome120-classic";
    private const int Alps = 17513, Ech = 0xfe0d;

    /// <summary>
    /// The fingerprint a node asks for, from "fp" or "fingerprint" (both present must agree),
    /// named as the profile that serves it: absent or "native" give native, "chrome" and
    /// chrome120-classic give chrome120-classic.
    /// </summary>
    public static string Request(Node node)
    {
        var fp = node.Param("fp", "");
        var fingerprint = node.Param("fingerprint", "");
        if (fp.Length > 0 && fingerprint.Length > 0 && fp != fingerprint) throw new InvalidDataException("TLS_FINGERPRINT_CONFLICT");
        var requested = fp.Length > 0 ? fp : fingerprint;
        if (!Supports(requested)) throw new InvalidDataException("TLS_FINGERPRINT_UNSUPPORTED");
        return Name(requested);
    }

    public static bool Supports(string fp) => fp is "" or Native || Browser(fp);
    public static bool Browser(string fp) => fp is "chrome" or Chrome;
    public static string Name(string fp) => Browser(fp) ? Chrome : Native;

    /// <summary>
    /// Returns the whole handshake message (type 1 and 3-byte length included). A browser profile
    /// keeps its own suite list, so onlySuite is refused with it.
    /// </summary>
    public static byte[] Hello(string sni, byte[] random, byte[] x25519Public, string fp, int? onlySuite)
    {
        if (!Supports(fp)) throw new InvalidDataException("TLS_FINGERPRINT_UNSUPPORTED");
        if (random.Length != 32 || x25519Public.Length != 32 || sni.Length is 0 or > 253) throw new InvalidDataException("TLS_CLIENT_HELLO_OPTIONS");
        if (onlySuite is { } only) { if (Browser(fp)) throw new InvalidDataException("TLS_PROFILE_CIPHER_OVERRIDE"); HashSize(only); }
        var host = Encoding.ASCII.GetBytes(sni);
        var serverName = Vector(Join([0], Vector(host, 2)), 2);
        var alpn = Vector(Join(Vector("h2"u8.ToArray(), 1), Vector("http/1.1"u8.ToArray(), 1)), 2);
        byte[] suites, extensions;
        if (!Browser(fp))
        {
            suites = onlySuite is { } s ? U16s(s) : U16s(0x1301, 0x1302, 0x1303);
            extensions = Join(
                Ext(0, serverName),
                Ext(10, Vector(U16s(29), 2)),
                Ext(13, Vector(U16s(0x0807), 2)),
                Ext(16, alpn),
                Ext(51, Vector(Join(U16s(29), Vector(x25519Public, 2)), 2)),
                Ext(43, Vector(U16s(0x0304), 1)));
        }
        else
        {
            // Five distinct GREASE values (0x?A?A) for suites, groups, versions and the two
            // GREASE extensions.
            var grease = Enumerable.Range(0, 16).OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).Take(5).Select(i => i << 12 | 0x0A00 | i << 4 | 0x0A).ToArray();
            suites = U16s(grease[0], 0x1301, 0x1302, 0x1303, 0xc02b, 0xc02f, 0xc02c, 0xc030, 0xcca9, 0xcca8, 0xc013, 0xc014, 0x009c, 0x009d, 0x002f, 0x0035);
            extensions = Join(
                Ext(grease[3], []),
                Ext(0, serverName),
                Ext(23, []),
                Ext(0xff01, [0]),
                Ext(10, Vector(U16s(grease[1], 29, 23, 24), 2)),
                Ext(11, Vector([0], 1)),
                Ext(35, []),
                Ext(16, alpn),
                Ext(5, [1, 0, 0, 0, 0]),
                Ext(13, Vector(U16s(0x0403, 0x0804, 0x0401, 0x0503, 0x0805, 0x0501, 0x0806, 0x0601), 2)),
                Ext(18, []),
                Ext(51, Vector(Join(U16s(grease[1]), Vector([0], 2), U16s(29), Vector(x25519Public, 2)), 2)),
                Ext(45, Vector([1], 1)),
                Ext(43, Vector(U16s(grease[2], 0x0304, 0x0303), 1)),
                Ext(27, Vector(U16s(2), 1)),
                Ext(Alps, Vector(Vector("h2"u8.ToArray(), 1), 2)),
                Ext(Ech, GreaseEch()),
                Ext(grease[4], [0]));
        }
        var body = Join(U16s(0x0303), random, Vector(new byte[32], 1), Vector(suites, 2), Vector([0], 1), Vector(extensions, 2));
        return new Message(1, body).Encode();
    }

    /// <summary>
    /// Checks the server's EncryptedExtensions: only extensions the profile offered may appear,
    /// ALPN must pick one offered protocol, and ALPS (browser only) is valid only with h2 and must
    /// hold whole HTTP/2 frames. Returns whether ALPS was agreed.
    /// </summary>
    public static bool ServerExtensions(byte[] body, string fp)
    {
        var c = new Cursor(body);
        var extensions = Extensions(c.Vector(2)); c.End();
        var browser = Browser(fp);
        foreach (var type in extensions.Keys)
            if (type is not (0 or 10 or 16) && !(browser && type is Alps or Ech)) throw new InvalidDataException("TLS_UNOFFERED_EXTENSION");
        string? protocol = null;
        if (extensions.TryGetValue(16, out var alpn))
        {
            var list = new Cursor(alpn); var names = new Cursor(list.Vector(2)); list.End();
            protocol = Encoding.ASCII.GetString(names.Vector(1)); names.End();
            if (protocol is not ("h2" or "http/1.1")) throw new InvalidDataException("TLS_ALPN");
        }
        if (extensions.TryGetValue(Ech, out var retry))
        {
            // After a GREASE offer the retry configs are only checked for form and then ignored.
            try { var e = new Cursor(retry); var configs = new Cursor(e.Vector(2)); e.End(); if (configs.Remaining == 0) throw new InvalidDataException(); while (configs.Remaining > 0) { configs.Number(2); configs.Vector(2); } }
            catch (InvalidDataException) { throw new InvalidDataException("TLS_ECH_RETRY"); }
        }
        if (!extensions.TryGetValue(Alps, out var settings)) return false;
        if (protocol != "h2") throw new InvalidDataException("TLS_ALPS_SETTINGS");
        for (var offset = 0; offset < settings.Length;)
        {
            if (settings.Length - offset < 9) throw new InvalidDataException("TLS_ALPS_SETTINGS");
            offset += 9 + (settings[offset] << 16 | IpPacket.U16(settings, offset + 1));
            if (offset > settings.Length) throw new InvalidDataException("TLS_ALPS_SETTINGS");
        }
        return true;
    }

    /// <summary>
    /// The client's handshake messages that go before its Finished: nothing, or when ALPS was
    /// agreed an EncryptedExtensions carrying the browser's HTTP/2 SETTINGS frame (header table
    /// 65536, push off, initial window 6291456, header list 262144).
    /// </summary>
    public static byte[] ClientExtensions(bool alps)
    {
        if (!alps) return [];
        byte[] settings = [0, 1, 0, 1, 0, 0, 0, 2, 0, 0, 0, 0, 0, 4, 0, 0x60, 0, 0, 0, 6, 0, 4, 0, 0];
        byte[] frame = [.. new byte[] { 0, 0, (byte)settings.Length, 4, 0, 0, 0, 0, 0 }, .. settings];
        return new Message(8, Vector(Ext(Alps, frame), 2)).Encode();
    }

    private static byte[] Ext(int type, byte[] data) => Join(U16s(type), Vector(data, 2));
    private static byte[] U16s(params int[] values) => [.. values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })];

    /// <summary>
    /// An outer encrypted_client_hello with no real configuration: HKDF-SHA256 / AES-128-GCM, a
    /// random config id, a random 32-byte encapsulated key and a random payload of 128 to 224
    /// bytes in steps of 32, plus the 16-byte tag.
    /// </summary>
    private static byte[] GreaseEch() => Join([0], U16s(1, 1), [(byte)RandomNumberGenerator.GetInt32(256)],
        Vector(RandomNumberGenerator.GetBytes(32), 2), Vector(RandomNumberGenerator.GetBytes(32 * RandomNumberGenerator.GetInt32(4, 8) + 16), 2));
}

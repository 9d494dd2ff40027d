/*
 * Checks that IPv6-only HTTPS echo targets resolve to AAAA records alone and answer with a public
 * IPv6 address. Probe resolves through the Windows DNS API, keeps up to two public addresses and
 * tries each one under its own six-second deadline with the given interface index. It returns the
 * first address that passes the request and route checks. ReadAheadStream is a 64 KiB read buffer
 * over another stream.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Nortavia.Core;

public static class PureIpv6Check
{
    public static readonly IReadOnlyList<(Uri Uri, string Provider)> Targets =
    [
        (new Uri("https://api6.ipify.org/"), "ipify"),
        (new Uri("https://ipv6.icanhazip.com/"), "icanhazip")
    ];

    /// <summary>
    /// AdapterIndex accepts only these two addresses as the tunnel's IPv6 source.
    /// </summary>
    private static readonly IPAddress TunnelAddress = IPAddress.Parse("fd42:6c67::1");
    private static readonly IPAddress TranslatedSource = IPAddress.Parse(TunnelRoutes.TranslatedSource);

    /// <summary>
    /// Mirrors the fixed head of a Windows DNS_RECORD; the address bytes follow right after it in
    /// memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RecordHeader
    {
        public nint Next;
        public nint Name;
        public ushort Type;
        public ushort Length;
        public uint Flags;
        public uint Ttl;
        public uint Reserved;
    }

    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int Query(string name, ushort type, uint options, nint servers, out nint records, nint reserved);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    private static extern void DnsRecordListFree(nint records, int freeType);

    /// <summary>
    /// Keeps only answer-section records (low two flag bits equal to 1) of the requested type with
    /// a 4- or 16-byte payload. Status 9501 gives an empty list, and any returned list is freed
    /// even when an error is thrown.
    /// </summary>
    private static List<IPAddress> Addresses(string name, ushort type)
    {
        nint records;
        var status = Query(name, type, 8, nint.Zero, out records, nint.Zero);
        try
        {
            if (status == 9501) return [];
            if (status != 0) throw new PathCheckException($"DNS {(type == 1 ? "A" : "AAAA")} 查询失败（Windows {status}）。请检查当前 DNS 或更换网络后复查。");
            var output = new List<IPAddress>();
            var pointer = records;
            while (pointer != nint.Zero)
            {
                var header = Marshal.PtrToStructure<RecordHeader>(pointer);
                if ((header.Flags & 3) == 1 && header.Type == type && header.Length == (type == 1 ? 4 : 16))
                {
                    var bytes = new byte[header.Length];
                    Marshal.Copy(pointer + Marshal.SizeOf<RecordHeader>(), bytes, 0, bytes.Length);
                    output.Add(new IPAddress(bytes));
                }
                pointer = header.Next;
            }
            return output;
        }
        finally { if (records != nint.Zero) DnsRecordListFree(records, 1); }
    }

    /// <summary>
    /// Requires an unscoped address in 2000::/3, then rejects 2002::/16, 3fff:0000–3fff:0fff,
    /// 2001:0000–2001:01ff and 2001:db8::/32. For example, 2001:db8::1 has bytes 20 01 0d b8, so
    /// b[2]=13 and b[3]=184 and it fails, while 2606:4700::1 passes because b[0] is 0x26.
    /// </summary>
    internal static bool PublicV6(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetworkV6 || address.ScopeId != 0) return false;
        var b = address.GetAddressBytes();
        if ((b[0] & 0xE0) != 0x20 || (b[0] == 0x20 && b[1] == 0x02) || (b[0] == 0x3F && b[1] == 0xFF && (b[2] & 0xF0) == 0)) return false;
        return b[0] != 0x20 || b[1] != 0x01 || (b[2] > 1 && !(b[2] == 13 && b[3] == 184));
    }

    public static int AdapterIndex(string name)
    {
        // The name must match exactly and the interface must be up; a missing adapter fails the
        // same IPv6 check.
        var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name && n.OperationalStatus == OperationalStatus.Up);
        if (nic?.Supports(NetworkInterfaceComponent.IPv6) != true) throw new PathCheckException("本次 Wintun 接口没有启用 IPv6。请检查适配器的 IPv6 绑定并重新开启 TUN。");
        var properties = nic.GetIPProperties();
        if (!properties.UnicastAddresses.Any(x => IsTunnelSource(x.Address))) throw new PathCheckException("本次 Wintun 缺少虚拟 IPv6 源地址。请重新开启 TUN，检查适配器配置后复查。");
        return properties.GetIPv6Properties().Index;
    }

    internal static bool IsTunnelSource(IPAddress address) => address.Equals(TunnelAddress) || address.Equals(TranslatedSource);

    public static async Task<IPAddress> Probe(Uri uri, string nodeId, int index, Func<DiagnosticFlow, bool, CancellationToken, Task<bool>> check, CancellationToken ct)
    {
        // DnsQuery_W blocks, so the lookups run on the thread pool, and WaitAsync ends the wait on
        // cancellation. Any A record fails the check.
        var resolved = await Task.Run(() =>
        {
            if (Addresses(uri.IdnHost, 1).Count != 0) throw new PathCheckException("DNS 同时返回 A 记录，无法作为纯 IPv6 目标。请检查 DNS 改写并复查。");
            ct.ThrowIfCancellationRequested();
            return Addresses(uri.IdnHost, 28);
        }, ct).WaitAsync(ct);
        if (resolved.Count == 0) throw new PathCheckException("DNS 没有返回 AAAA。请检查 DNS 解析或换网络后复查。");
        var candidates = resolved.Where(PublicV6).Distinct().Take(2).ToArray();
        if (candidates.Length == 0) throw new PathCheckException("AAAA 未给出可验证的公网 IPv6 地址。请检查 DNS 改写后复查。");
        var reasons = new List<string>();
        foreach (var address in candidates)
        {
            // Each address gets its own six-second budget, linked to the caller's token, and a
            // fresh handler with no proxy, so one stuck address cannot use up the next one's time.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(6));
            using var handler = new SocketsHttpHandler { UseProxy = false };
            try
            {
                // A PathCheckException from either check is not caught and ends the probe without
                // trying the next address.
                await ProtectedRequestCheck.Request(uri, nodeId, 0, index, handler, check, deadline.Token, address);
                ProtectedRequestCheck.CheckRoute(address, index);
                return address;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the per-address deadline lands here; a cancellation by the caller passes
                // the filter and propagates.
                reasons.Add("连接或响应超时，请重试或换一条支持 IPv6 出站的线路。");
                continue;
            }
            catch (Exception error) when (error is HttpRequestException or IOException or SocketException)
            {
                ct.ThrowIfCancellationRequested();
                reasons.Add(Problem(error)); continue;
            }
        }
        // Reached only after every candidate failed; each distinct reason is joined once with " /
        // ".
        throw new PathCheckException(string.Join(" / ", reasons.Distinct()));
    }

    /// <summary>
    /// The first PathCheckException or SocketException along the inner chain decides the message;
    /// the TLS case is tested only on the outer exception.
    /// </summary>
    private static string Problem(Exception error)
    {
        for (Exception? item = error; item != null; item = item.InnerException)
        {
            if (item is PathCheckException own) return own.Message;
            if (item is SocketException socket) return socket.SocketErrorCode switch
            {
                SocketError.ConnectionReset or SocketError.ConnectionAborted => $"连接被重置或中止（{socket.ErrorCode}）。请重试，或换一条支持 IPv6 出站的线路对照。",
                SocketError.TimedOut => "连接超时。请重试或切换线路复查。",
                _ => $"IPv6 套接字错误 {socket.SocketErrorCode}（{socket.ErrorCode}）。请检查 IPv6 路由、防火墙与所选线路。"
            };
        }
        if (error is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
            return "TLS 握手或证书验证未完成。请核对时间、HTTPS 检查软件和线路，再复查。";
        return "未收到完整有效的 HTTPS 回显。请检查网络后重试或换线路对照。";
    }

    internal static bool ValidEcho(string body)
    {
        var text = body.Trim();
        return text.Contains(':') && text.All(c => char.IsAsciiHexDigit(c) || c == ':') && IPAddress.TryParse(text, out var address) && PublicV6(address);
    }

    internal static async Task CheckEcho(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.StatusCode != HttpStatusCode.OK || response.Headers.Location != null) throw new PathCheckException($"回显目标返回 HTTP {(int)response.StatusCode}，预期 200。请检查网络登录或换线路复查。");
        // A missing Content-Length compares as false, which leaves the 97-byte read as the only
        // bound on the body.
        if (response.Content.Headers.ContentLength > 96) throw new PathCheckException("回显正文超出单个 IPv6 地址的长度。请检查网络登录或 DNS 后复查。");
        var bytes = new byte[97];
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        // The buffer is one byte larger than the 96 allowed, so filling all 97 bytes proves the
        // body is too long.
        var read = await stream.ReadAtLeastAsync(bytes, bytes.Length, false, ct);
        if (read == bytes.Length || !ValidEcho(Encoding.ASCII.GetString(bytes, 0, read))) throw new PathCheckException("回显未提供有效的全球单播 IPv6 出口地址。请检查线路的 IPv6 出站能力并换线路复查。");
    }
}

internal sealed class ReadAheadStream(Stream inner) : Stream
{
    private Stream? inner = inner;
    private readonly byte[] cache = new byte[65536];
    private int position, end;
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (buffer.Length == 0) return 0;
        // When the cache is empty, a caller buffer of 64 KiB or more reads straight from the inner
        // stream. Smaller reads refill the cache with a single inner read, and a result of 0 means
        // end of stream.
        if (position == end)
        {
            position = end = 0;
            if (buffer.Length >= cache.Length) return await inner!.ReadAsync(buffer, ct);
            end = await inner!.ReadAsync(cache, ct);
            if (end == 0) return 0;
        }
        var count = Math.Min(buffer.Length, end - position);
        cache.AsMemory(position, count).CopyTo(buffer);
        position += count;
        return count;
    }
    public override int Read(byte[] b, int o, int n) => ReadAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
    public override bool CanRead => true;
    public override bool CanWrite => false;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override void Write(byte[] b, int o, int n) => throw new NotSupportedException();
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long n) => throw new NotSupportedException();
    /// <summary>
    /// Disposing this wrapper also disposes the inner stream.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) inner!.Dispose(); base.Dispose(disposing); }
}

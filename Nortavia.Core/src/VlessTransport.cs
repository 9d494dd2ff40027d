/*
 * Opens one proxied connection per call through a VLESS server that the node describes, after
 * Unsupported has rejected any node settings this engine cannot handle. OpenCore connects the
 * socket and, depending on "security", layers REALITY, TLS or nothing on it. It then writes the
 * request header built by Request, optionally with the caller's first upload pipelined behind it.
 * The result is wrapped in VlessStream, which skips the server's response header on first read and
 * frames UDP packets or runs the Vision codec. It also switches to direct reads and writes once
 * the codec signals it.
 */
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Nortavia.Core;
public sealed class VlessTransport : IProxyTransport
{
    private readonly Node n;
    private readonly Func<string, int, CancellationToken, Task<Socket>> connect;
    private readonly Func<string, int, CancellationToken, Action<string, string, Exception?, int>, Task<Socket>>? connectDiagnosed;

    public VlessTransport(Node node, Func<string, int, CancellationToken, Task<Socket>> connect,
        Func<string, int, CancellationToken, Action<string, string, Exception?, int>, Task<Socket>>? connectDiagnosed = null)
    {
        n = node;
        this.connect = connect;
        this.connectDiagnosed = connectDiagnosed;
    }
    public bool UdpEnabled => n.Udp;

    /// <summary>
    /// Returns the first failing check's message, or null when every check passes, so the checks'
    /// order decides which message the user sees.
    /// </summary>
    public static string? Unsupported(Node n)
    {
        if (n.Protocol != "vless") return "当前 Windows 引擎尚未支持此协议。";
        var type = n.Param("type", "tcp");
        if (type != "tcp" && type != "raw") return "当前线路的传输方式尚未支持。";
        var security = n.Param("security", "none");
        if (security is not ("tls" or "none" or "reality")) return "当前线路的安全类型尚未支持。";
        var flow = n.Param("flow", "");
        if (flow is not ("" or "xtls-rprx-vision" or "xtls-rprx-vision-udp443")) return "当前线路的流控方式尚未支持。";
        // Any non-empty flow needs REALITY; VlessStream relies on this when it casts its inner
        // stream to RealityStream.
        if (n.Param("flow", "").Length > 0 && n.Param("security", "") != "reality") return "普通 TLS 上的 Vision 尚未支持。";
        if (n.Param("encryption", "none") != "none" || n.Param("pqv", "").Length > 0 || n.Param("pinSHA256", "").Length > 0)
            return "当前线路包含尚未支持的安全约束。";
        // ClientHelloProfile.Request can throw InvalidDataException for conflicting parameters,
        // which is turned into its own message here.
        try { if (ClientHelloProfile.Request(n) != "native" && n.Param("security", "") != "reality") return "浏览器握手样式目前仅支持 REALITY。"; }
        catch (InvalidDataException) { return "浏览器握手样式不支持或参数冲突。"; }
        // With REALITY, an alpn parameter is accepted only when it is exactly "h2,http/1.1"; an
        // absent alpn passes.
        if (n.Param("security","") == "reality" && n.Parameters.TryGetValue("alpn", out var alpn) && alpn != "h2,http/1.1")
            return "当前握手配置不支持该 ALPN 限制。";
        if (n.Param("security", "") == "reality")
        {
            try
            {
                // pbk must decode to 32 bytes, and sid must hold 0 to 16 hex digits in pairs, so
                // "ab12" passes and "abc" fails.
                if (Trust.Base64(n.Param("pbk", "")).Length != 32 ||
                    !Regex.IsMatch(n.Param("sid", ""), "^([a-fA-F0-9]{2}){0,8}$"))
                    return "REALITY 线路资料不完整。";
            }
            catch (FormatException) { return "REALITY 公钥格式无效。"; }
        }
        // Both flags must be absent or equal to "0" or "false"; any other value, such as "1",
        // rejects the node.
        if (n.Param("allowInsecure", "0") is not ("0" or "false") ||
            n.Param("insecure", "0") is not ("0" or "false"))
            return "不允许跳过证书校验。";
        // An sni key that is present but empty is rejected, while an absent key falls back to the
        // host later.
        if (n.Parameters.TryGetValue("sni", out var sni) && sni.Length == 0) return "证书主机名无效。";
        return null;
    }

    /// <summary>
    /// Builds the header as version 0, 16 UUID bytes, addon length, addons, command (1 TCP, 2 UDP),
    /// big-endian port, then address type and address. For example, "example.com":443 without
    /// Vision gives 1+16+1+1+2+1+1+11 = 34 bytes, with the port as 0x01 0xBB.
    /// </summary>
    public static byte[] Request(string uuid, string host, int port, bool udp, bool vision = false)
    {
        if (port is < 1 or > 65535) throw new InvalidDataException("VLESS_PORT");
        var u = Convert.FromHexString(uuid.Replace("-", ""));
        if (u.Length != 16) throw new InvalidDataException("VLESS_UUID");
        var b = new List<byte> { 0 };
        b.AddRange(u);
        var addonBytes = Encoding.ASCII.GetBytes("xtls-rprx-vision");
        // With Vision the addon block is 0x0A, length 16 and the 16 ASCII bytes, so its length
        // byte is 18; otherwise it is 0 and no addons follow.
        b.Add((byte)(vision ? addonBytes.Length + 2 : 0));
        if (vision)
        {
            b.Add(0x0A);
            b.Add((byte)addonBytes.Length);
            b.AddRange(addonBytes);
        }
        b.Add((byte)(udp ? 2 : 1)); b.Add((byte)(port >> 8)); b.Add((byte)port);
        // IPv4 gets type 1 with 4 bytes; any other parsed address (IPv6, 16 bytes) gets type 3.
        if (IPAddress.TryParse(host, out var ip)) { var a = ip.GetAddressBytes(); b.Add((byte)(a.Length == 4 ? 1 : 3)); b.AddRange(a); }
        else
        {
            // Domains are converted to their ASCII (punycode) form before the 1 to 253 byte length
            // check; the length goes in a single byte after type 2.
            var h = Encoding.ASCII.GetBytes(new IdnMapping().GetAscii(host));
            if (h.Length is < 1 or > 253) throw new InvalidDataException("VLESS_HOST");
            b.Add(2); b.Add((byte)h.Length); b.AddRange(h);
        }
        return b.ToArray();
    }

    public Task<Stream> Open(string host, int port, bool udp, CancellationToken ct) =>
        OpenDiagnosed(host, port, udp, ct, null);

    public Task<Stream> OpenDiagnosed(string host, int port, bool udp, CancellationToken ct, Action<string, string, Exception?, int>? trace) =>
        OpenCore(host, port, udp, ct, trace, null);

    public Task<Stream> OpenPipelined(string host, int port, bool udp, CancellationToken ct,
        Action<string, string, Exception?, int>? trace, Func<byte[]?> initialUpload) =>
        OpenCore(host, port, udp, ct, trace, initialUpload);

    /// <summary>
    /// Validation runs before any socket is opened. Each stage reports "OK" or "FAIL" with its
    /// elapsed milliseconds to trace.
    /// </summary>
    private async Task<Stream> OpenCore(string host, int port, bool udp, CancellationToken ct,
        Action<string, string, Exception?, int>? trace, Func<byte[]?>? initialUpload)
    {
        var unsupported = Unsupported(n);
        if (unsupported != null) throw new InvalidDataException(unsupported);
        if (udp && !n.Udp) throw new IOException("UDP_DISABLED");
        string stage = "TCP_CONNECT";
        Stopwatch watch = Stopwatch.StartNew();
        // Reports the finished stage as OK, then starts timing the next one, so each trace entry
        // covers only its own stage.
        void Mark(string next)
        {
            trace?.Invoke(stage, "OK", null, (int)watch.ElapsedMilliseconds);
            stage = next; watch.Restart();
        }
        Socket s;
        try { s = connectDiagnosed is null ? await connect(n.Host, n.Port, ct) : await connectDiagnosed(n.Host, n.Port, ct, trace); }
        catch (Exception ex) { trace?.Invoke(stage, "FAIL", ex, (int)watch.ElapsedMilliseconds); throw; }
        // The NetworkStream owns the socket, so disposing it on failure also closes the
        // connection.
        Stream stream = new NetworkStream(s, true);
        try
        {
            if (n.Param("security", "") == "reality")
            {
                Mark("REALITY_AUTH");
                stream = await RealityStream.CreateForInitialRequest(s, n.Param("sni", n.Host), Trust.Base64(n.Param("pbk","")), n.Param("sid",""), ct, ClientHelloProfile.Request(n));
            }
            else if (n.Param("security", "none") == "tls")
            {
                Mark("TLS_AUTH");
                var tls = new SslStream(stream, false);
                stream = tls;
                // TLS 1.3 is offered only on Windows build 20348 or later; older systems get TLS
                // 1.2 only. Revocation is checked online.
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = n.Param("sni", n.Host),
                    EnabledSslProtocols = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348) ? System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 : System.Security.Authentication.SslProtocols.Tls12,
                    CertificateRevocationCheckMode = X509RevocationMode.Online
                }, ct);
            }
            Mark("VLESS_REQUEST");
            // Vision never applies to UDP; the prefix match covers both accepted flow values.
            bool vision = !udp && n.Param("flow", "").StartsWith("xtls-rprx-vision", StringComparison.Ordinal);
            var request = Request(n.Credential, host, port, udp, vision);
            ct.ThrowIfCancellationRequested();
            // The initial upload is requested only for TCP and is capped at 65536 bytes.
            var upload = udp ? null : initialUpload?.Invoke();
            if (upload is not null && upload.Length > 65536) throw new InvalidDataException("VLESS_INITIAL_SIZE");
            var encoder = vision ? new VisionCodec.Encoder(n.Credential) : null;
            if (upload is { Length: > 0 })
            {
                // Without Vision the upload is appended raw, so header and first data leave in one
                // write.
                if (encoder is null) request = [.. request, .. upload];
                else
                {
                    using var payload = new MemoryStream();
                    payload.Write(request);
                    // With Vision the upload goes through the encoder in 16384-byte slices. The
                    // encoder is handed to VlessStream, so later writes continue from the same
                    // encoder state. A direct switch this early is treated as an error.
                    for (int offset = 0; offset < upload.Length; offset += 16384)
                    {
                        foreach (var output in encoder.Append(upload.AsSpan(offset, Math.Min(16384, upload.Length - offset)).ToArray(), false))
                        {
                            if (output.Direct) throw new InvalidDataException("VISION_INITIAL_DIRECT");
                            payload.Write(output.Data);
                        }
                    }
                    request = payload.ToArray();
                }
            }
            await stream.WriteAsync(request, ct);
            trace?.Invoke(stage, "OK", null, (int)watch.ElapsedMilliseconds);
            return new VlessStream(s, stream, udp, vision ? n.Credential : null, trace, encoder);
        }
        catch (Exception ex) { trace?.Invoke(stage, "FAIL", ex, (int)watch.ElapsedMilliseconds); await stream.DisposeAsync(); throw; }
    }

    /// <summary>
    /// The transport holds nothing to release; each opened stream is disposed by its caller.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Wraps the authenticated stream. Reads skip the server's response header first, then either
    /// decode Vision frames, read 2-byte-length UDP packets, or pass TCP bytes through.
    /// </summary>
    private sealed class VlessStream(Socket socket, Stream inner, bool udp, string? visionId, Action<string, string, Exception?, int>? trace,
        VisionCodec.Encoder? initialEncoder = null) : Stream, IHalfClose, IUpstreamTcpSocket
    {
        public Socket UpstreamSocket => socket;
        private readonly VisionCodec.Encoder? encoder = initialEncoder ?? (visionId is null ? null : new(visionId));
        private readonly VisionCodec.Decoder? decoder = visionId is null ? null : new(visionId);
        private readonly VisionCodec.PeerTls peer = new();
        /// <summary>
        /// Holds decoded bytes that did not fit the caller's buffer; they are returned before any
        /// further read from inner.
        /// </summary>
        private byte[] pending = [];
        private bool response, visionReadDirect, visionWriteDirect;
        /// <summary>
        /// Reads the response header only once: version byte 0, then an addon length whose bytes
        /// are read and discarded.
        /// </summary>
        private async Task Header(CancellationToken ct)
        {
            if (response) return;
            var watch = Stopwatch.StartNew();
            try
            {
                var h = new byte[2]; await inner.ReadExactlyAsync(h, ct);
                if (h[0] != 0) throw new InvalidDataException("VLESS_VERSION");
                if (h[1] > 0) await inner.ReadExactlyAsync(new byte[h[1]], ct);
                response = true;
                trace?.Invoke("VLESS_RESPONSE", "OK", null, (int)watch.ElapsedMilliseconds);
            }
            catch (Exception ex) { trace?.Invoke("VLESS_RESPONSE", "FAIL", ex, (int)watch.ElapsedMilliseconds); throw; }
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (buffer.Length == 0) return 0;
            await Header(ct);
            if (decoder is not null)
            {
                // After a direct switch, or once the decoder has ended and the peer's TLS
                // handshake is complete, reads bypass the decoder, but only after pending is
                // drained.
                if ((visionReadDirect || (decoder.Ended && peer.Complete)) && pending.Length == 0) return await inner.ReadAsync(buffer, ct);
                while (pending.Length == 0)
                {
                    var raw = new byte[16384];
                    int raw_size = await inner.ReadAsync(raw, ct);
                    // End of stream in the middle of a Vision frame is an error; at a frame
                    // boundary it returns 0.
                    if (raw_size == 0) { if (decoder.Incomplete) throw new EndOfStreamException("VISION_TRUNCATED"); return 0; }
                    var chunk = decoder.Append(raw[..raw_size]);
                    peer.Observe(chunk.Data);
                    // The cast holds because Vision is only allowed with REALITY.
                    if (chunk.Direct) { ((RealityStream)inner).SwitchReadToDirect(); visionReadDirect = true; }
                    pending = chunk.Data;
                }
                int count = Math.Min(buffer.Length, pending.Length);
                pending.AsMemory(0, count).CopyTo(buffer);
                pending = pending[count..];
                return count;
            }
            if (!udp) return await inner.ReadAsync(buffer, ct);
            var prefix = new byte[2]; await inner.ReadExactlyAsync(prefix, ct);
            // The UDP length prefix is read big-endian. A packet larger than the caller's buffer
            // throws rather than being truncated.
            var size = IpPacket.U16(prefix, 0);
            if (size > buffer.Length) throw new InvalidDataException("UDP_SIZE");
            await inner.ReadExactlyAsync(buffer[..size], ct);
            return size;
        }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            if (encoder is not null)
            {
                // Once the encoder has signalled direct, writes go straight to inner. Until then,
                // each 16384-byte slice is encoded using whether the peer negotiated TLS 1.3.
                if (visionWriteDirect) { await inner.WriteAsync(buffer, ct); return; }
                for (int offset = 0; offset < buffer.Length; offset += 16384)
                {
                    foreach (var chunk in encoder.Append(buffer.Slice(offset, Math.Min(16384, buffer.Length - offset)).ToArray(), peer.Tls13))
                    {
                        await inner.WriteAsync(chunk.Data, ct);
                        if (chunk.Direct) { ((RealityStream)inner).SwitchWriteToDirect(); visionWriteDirect = true; }
                    }
                }
            }
            else
            {
                if (udp)
                {
                    // 65507 is the largest UDP payload; a 300-byte packet gets the prefix 0x01
                    // 0x2C.
                    if (buffer.Length > 65507) throw new InvalidDataException("UDP_SIZE");
                    await inner.WriteAsync(new byte[] { (byte)(buffer.Length >> 8), (byte)buffer.Length }, ct);
                }
                await inner.WriteAsync(buffer, ct);
            }
        }
        /// <summary>
        /// Writes the encoder's final chunks and flushes, then half-closes through the first
        /// matching inner type: IHalfClose, SslStream, or a raw socket send shutdown.
        /// </summary>
        public async Task EndWrite(CancellationToken ct) { if (encoder is not null) foreach (var chunk in encoder.Finish()) await inner.WriteAsync(chunk.Data, ct); await inner.FlushAsync(ct); if (inner is IHalfClose h) await h.EndWrite(ct); else if (inner is SslStream tls) await tls.ShutdownAsync(); else if (inner is NetworkStream network) network.Socket.Shutdown(SocketShutdown.Send); }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// The synchronous Read and Write block on the async paths, so they share the same header
        /// handling and framing.
        /// </summary>
        public override int Read(byte[] b, int o, int n) => ReadAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
        public override void Write(byte[] b, int o, int n) => WriteAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
        public override void Flush() => inner.Flush();
        public override long Seek(long p, SeekOrigin o) => throw new NotSupportedException();
        public override void SetLength(long n) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        public override async ValueTask DisposeAsync() { await inner.DisposeAsync(); GC.SuppressFinalize(this); }
    }
}

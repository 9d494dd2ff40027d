/*
 * Tests the VLESS transport and the browser-style TLS hello against loopback servers built in the
 * test. The first test runs a one-shot server that parses the request header byte by byte and
 * echoes the target and early data, checking that the plain and TLS paths both deliver the reply
 * and log a VLESS_RESPONSE:OK stage. The second test sends a raw hand-built ClientHello to a .NET
 * TLS server and only checks the start of its answer.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

public sealed class VlessTransportTests
{
    /// <summary>
    /// The link and the server check share this id; the server compares it as lowercase hex without
    /// dashes, the "N" format.
    /// </summary>
    private const string Id = "6b1f3a0e-2c4d-4e8f-9a1b-3c5d7e9f0a2b";

    /// <summary>
    /// Gives a raw TCP socket, so the hello test can write record bytes itself without any TLS
    /// client.
    /// </summary>
    private static async Task<Socket> Connect(string host, int port, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await socket.ConnectAsync(host, port, ct);
        return socket;
    }

    /// <summary>
    /// A loopback VLESS server: checks the request header, answers version 0 with no addons, then
    /// replies "pong:" and the target and the bytes it got.
    /// </summary>
    private static async Task Serve(TcpListener listener, X509Certificate2? certificate, CancellationToken ct)
    {
        // Accepts exactly one connection and then returns, so each test run serves a single
        // request.
        using var client = await listener.AcceptTcpClientAsync(ct);
        Stream stream = client.GetStream();
        if (certificate is not null)
        {
            var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, ct);
            stream = tls;
        }
        // 18 bytes: one version byte, the 16-byte id and the addon length byte.
        var head = new byte[18];
        await stream.ReadExactlyAsync(head, ct);
        Assert.Equal(0, head[0]);
        Assert.Equal(Guid.Parse(Id).ToString("N"), Convert.ToHexString(head, 1, 16).ToLowerInvariant());
        // Addons, then TCP command 1, port 443, domain type 2 and the domain's length.
        var rest = new byte[head[17] + 5];
        await stream.ReadExactlyAsync(rest, ct);
        // Command 1, then 0x01 0xBB as a big-endian port (1 × 256 + 187 = 443), then address type
        // 2.
        Assert.Equal([1, 1, 0xBB, 2], rest[^5..^1]);
        var host = new byte[rest[^1]];
        await stream.ReadExactlyAsync(host, ct);
        // The four bytes of early data the client sends right after the header.
        var data = new byte[4];
        await stream.ReadExactlyAsync(data, ct);
        // Two zero bytes, version 0 and addon length 0, make up the response header that the
        // client strips.
        await stream.WriteAsync("\0\0pong:"u8.ToArray().Concat(host).Concat(data).ToArray(), ct);
        await stream.FlushAsync(ct);
    }

    [Theory]
    [InlineData("none")]
    [InlineData("tls")]
    public async Task NodeLinkOpensStreamThroughLoopbackServer(string security)
    {
        // Trusting the test certificate goes through the user's root store, which prompts on Windows.
        if (security == "tls" && OperatingSystem.IsWindows()) return;
        // Bounds every await, including the server task, so a stalled handshake fails the test
        // instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Port 0 lets the system pick a free port, which the link then uses.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        X509Certificate2? certificate = null;
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        if (security == "tls")
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
            // Loads the certificate from its PFX export so the server side gets it together with
            // its private key.
            certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            store.Open(OpenFlags.ReadWrite);
            // Only the public certificate goes into the current user's root store, so the client's
            // check against sni=localhost can pass.
            store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        }
        try
        {
            var node = new Node($"vless://{Id}@127.0.0.1:{port}?type=tcp&security={security}&sni=localhost#loop");
            // Started before the transport opens and awaited only after the reply is read, so the
            // two sides run at once.
            var server = Serve(listener, certificate, cts.Token);
            await using var transport = TransportFactory.Create(node, new PhysicalPath(0, "", ""));
            var stages = new List<string>();
            // The callback keeps each stage as "stage:outcome"; the last delegate supplies the
            // "ping" bytes that go out with the header.
            await using var stream = await transport.OpenPipelined("example.test", 443, false, cts.Token,
                (stage, outcome, _, _) => stages.Add(stage + ":" + outcome), () => "ping"u8.ToArray());
            // 21 = "pong:" (5) + "example.test" (12) + "ping" (4); the two response-header bytes
            // never reach this stream.
            var reply = new byte[21];
            await stream.ReadExactlyAsync(reply, cts.Token);
            await server;
            Assert.Equal("pong:example.testping", Encoding.ASCII.GetString(reply));
            Assert.Contains("VLESS_RESPONSE:OK", stages);
        }
        finally
        {
            // Runs even when an assertion fails, so the test certificate does not stay in the root
            // store.
            if (certificate is not null) { store.Remove(certificate); certificate.Dispose(); }
        }
    }

    [Fact]
    public async Task BrowserHelloIsAnsweredByTls13Server()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var created = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        var server = Task.Run(async () =>
        {
            using var accepted = await listener.AcceptTcpClientAsync();
            // Handshake errors are swallowed because the client closes after reading six bytes.
            try { await new SslStream(accepted.GetStream()).AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }); }
            catch (Exception) { }
        });
        using var socket = await Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, CancellationToken.None);
        var hello = ClientHelloProfile.Hello("localhost", RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32), "chrome", null);
        // Offset 38 follows the type byte, the 3-byte length, the 2-byte version and the 32-byte
        // random, so it holds the session id length.
        Assert.Equal(32, hello[38]);
        Assert.Equal("TLS_PROFILE_CIPHER_OVERRIDE", Assert.Throws<InvalidDataException>(() => ClientHelloProfile.Hello("localhost", new byte[32], new byte[32], "chrome", 0x1301)).Message);
        // Record header: type 22 (handshake), version bytes 3,1, then the hello length as two
        // big-endian bytes.
        await socket.SendAsync(Tls13.Join([22, 3, 1, (byte)(hello.Length >> 8), (byte)hello.Length], hello));
        // Five bytes of record header plus the first handshake byte, its message type.
        var reply = new byte[6];
        await new NetworkStream(socket).ReadExactlyAsync(reply);
        socket.Close();
        await server;
        // A handshake record holding a ServerHello, not an alert.
        Assert.Equal([22, 3, 3, 2], new[] { reply[0], reply[1], reply[2], reply[5] });
    }
}

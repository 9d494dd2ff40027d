/*
 * Runs LocalHttpProxy on loopback against a transport that records each host and connects to the
 * requested port on loopback. It checks CONNECT tunnelling with byte counts and the rewriting of a
 * proxied GET into origin form. It also checks that geo rules keep listed hosts off the transport
 * and that a malformed CONNECT is refused. The echo listener started in the constructor serves all
 * tunnel tests of the instance and is stopped in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

public sealed class LocalHttpProxyTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, read back through EchoPort.
    /// </summary>
    private readonly TcpListener echo = new(IPAddress.Loopback, 0);

    public LocalHttpProxyTests()
    {
        echo.Start();
        // The accept loop runs until Dispose stops the listener; the exception that ends it stays
        // inside the discarded task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var socket = await echo.AcceptSocketAsync();
                // Each connection copies its stream onto itself, echoing whatever arrives until
                // the client closes.
                _ = Task.Run(async () => { using var stream = new NetworkStream(socket, true); await stream.CopyToAsync(stream); });
            }
        });
    }

    public void Dispose() => echo.Stop();

    private int EchoPort => ((IPEndPoint)echo.LocalEndpoint).Port;

    [Fact]
    public async Task ConnectTunnelCarriesBytesThroughTheTransport()
    {
        var transport = new LoopbackTransport();
        await using var proxy = new LocalHttpProxy(transport, new PhysicalPath(0, "", ""));
        proxy.Start();

        // The host name reaches only the transport, which ignores it and connects to the echo port
        // on loopback.
        Assert.Equal("ping", await Tunnel(proxy.Port, "remote.example", EchoPort));

        Assert.Equal(["remote.example"], transport.Hosts);
        // Sent and Received count tunnelled payload only: the four bytes of "ping" each way, not
        // the CONNECT line or its reply.
        Assert.Equal(4, proxy.Sent);
        Assert.Equal(4, proxy.Received);
    }

    [Fact]
    public async Task PlainRequestIsForwardedInOriginForm()
    {
        using var origin = new TcpListener(IPAddress.Loopback, 0);
        origin.Start();
        var served = Task.Run(async () =>
        {
            using var socket = await origin.AcceptSocketAsync();
            using var stream = new NetworkStream(socket);
            var head = "";
            // The head is read only up to the blank line that ends the headers; the request has no
            // body.
            var buffer = new byte[4096];
            while (!head.Contains("\r\n\r\n")) head += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok"u8.ToArray());
            return head;
        });
        var transport = new LoopbackTransport();
        await using var proxy = new LocalHttpProxy(transport, new PhysicalPath(0, "", ""));
        proxy.Start();
        // Through a proxy HttpClient sends an absolute-form request line, which the proxy must
        // rewrite.
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:" + proxy.Port), UseProxy = true });

        var body = await http.GetStringAsync($"http://origin.example:{((IPEndPoint)origin.LocalEndpoint).Port}/page?q=1");

        var head = await served;
        Assert.Equal("ok", body);
        // Origin form keeps the path and query only, without scheme or host.
        Assert.StartsWith("GET /page?q=1 HTTP/1.1\r\n", head);
        Assert.Contains("Connection: close\r\n", head);
        Assert.Equal(["origin.example"], transport.Hosts);
    }

    [Fact]
    public async Task GeoRulesSendListedDomainAndAddressDirect()
    {
        var directory = Directory.CreateTempSubdirectory("nortavia-geo-").FullName;
        try
        {
            RuleFiles.Write(directory, [(3, "localhost")], [([127, 0, 0, 0], 8)]);
            var rules = (await TunnelRules.Load(directory, default)).Parse(default);
            var transport = new LoopbackTransport();
            await using var proxy = new LocalHttpProxy(transport, new PhysicalPath(0, "", ""), rules);
            proxy.Start();

            // Every host still echoes; the listed ones reach the echo server without the
            // transport, so only abroad.example is recorded.
            foreach (var host in new[] { "localhost", "127.0.0.1", "abroad.example" })
                Assert.Equal("ping", await Tunnel(proxy.Port, host, EchoPort));

            Assert.Equal(["abroad.example"], transport.Hosts);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public async Task MalformedRequestIsRefusedWithoutOpening()
    {
        var transport = new LoopbackTransport();
        await using var proxy = new LocalHttpProxy(transport, new PhysicalPath(0, "", ""));
        proxy.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxy.Port);
        var stream = client.GetStream();

        // The user@ part makes the authority invalid; the proxy answers 400 and closes, which lets
        // ReadToEndAsync finish.
        await stream.WriteAsync("CONNECT user@host:443 HTTP/1.1\r\n\r\n"u8.ToArray());

        Assert.StartsWith("HTTP/1.1 400 ", await new StreamReader(stream).ReadToEndAsync());
        // An empty host list shows the transport was never asked to open anything.
        Assert.Empty(transport.Hosts);
    }

    /// <summary>Opens a CONNECT tunnel, sends "ping" and returns what comes back.</summary>
    private static async Task<string> Tunnel(int proxyPort, string host, int port)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxyPort);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n\r\n"));
        // 39 is the exact length of the success line plus the blank line, so the read stops before
        // any tunnelled bytes.
        var reply = new byte[39];
        await stream.ReadExactlyAsync(reply);
        Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\n", Encoding.ASCII.GetString(reply));
        await stream.WriteAsync("ping"u8.ToArray());
        var echoed = new byte[4];
        await stream.ReadExactlyAsync(echoed);
        return Encoding.ASCII.GetString(echoed);
    }

    /// <summary>A transport whose every stream leads to the same port on loopback.</summary>
    private sealed class LoopbackTransport : IProxyTransport
    {
        /// <summary>
        /// The list is locked on each add because the proxy may open streams concurrently.
        /// </summary>
        public List<string> Hosts { get; } = [];

        /// <summary>
        /// Only port decides where the stream goes; host is recorded and otherwise ignored.
        /// </summary>
        public async Task<Stream> Open(string host, int port, bool udp, CancellationToken ct)
        {
            lock (Hosts) Hosts.Add(host);
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, port, ct);
            return new NetworkStream(socket, true);
        }

        /// <summary>
        /// There is nothing to release here, because each returned stream owns its socket.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

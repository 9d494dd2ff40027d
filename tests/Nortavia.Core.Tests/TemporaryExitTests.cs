/*
 * Checks how TemporaryCatalog turns a catalogue lease into a local node and dates its purchase,
 * and how TemporaryGatewayTransport reaches the leased exit. A one-shot TCP listener acts as the
 * gateway. It reads the request head and replies with a chosen status line followed by five bytes.
 * LoopbackFront stands in the front line and records where it was asked to dial. Lease builds each
 * lease as JSON with one field open to spoiling. Further theories check which leases LocalNode
 * refuses and which date PurchaseDate picks from the stored value, the delivered order and the
 * term.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>A leased exit from the temporary catalogue becomes a node whose streams
/// pass an authenticated CONNECT through the front line; lease dates follow the catalogue rules.</summary>
public sealed class TemporaryExitTests
{
    private static readonly Node Front = new("vless://00000000-0000-0000-0000-000000000001@front.example:443#Front");

    /// <summary>
    /// expiresAt is computed from the current clock, so a negative expiresInHours gives a lease
    /// already past. connectionHost is the loopback address, and the caller passes the listener's
    /// port, so dialing reaches the test's own gateway.
    /// </summary>
    private static JsonElement Lease(string state = "available", int expiresInHours = 2, string host = "global.rotip.trustsource.live", string username = "user", int port = 8000) =>
        JsonDocument.Parse($$"""
            {"id":"lease-1","state":"{{state}}","expiresAt":"{{DateTimeOffset.UtcNow.AddHours(expiresInHours):O}}","exitIp":"192.0.2.7",
             "connection":{"host":"{{host}}","connectionHost":"127.0.0.1","port":{{port}},"username":"{{username}}","password":"p:ss"}
            }
            """).RootElement;

    [Theory]
    [InlineData("HTTP/1.1 200 Connection established", null)]
    [InlineData("HTTP/1.1 407 Proxy Authentication Required", "TEMPORARY_GATEWAY_REJECTED")]
    public async Task LeasedExitConnectsThroughTheFrontWithItsCredentials(string status, string? error)
    {
        using var gateway = new TcpListener(IPAddress.Loopback, 0);
        gateway.Start();
        // The gateway reads one byte at a time so it stops exactly at the blank line ending the
        // head. It then writes the status and blank line with hello straight behind them. On
        // success the transport must hand back only the bytes after the header.
        var served = Task.Run(async () =>
        {
            using var socket = await gateway.AcceptSocketAsync();
            using var stream = new NetworkStream(socket);
            var head = "";
            var buffer = new byte[1];
            while (!head.EndsWith("\r\n\r\n")) head += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(status + "\r\n\r\nhello"));
            return head;
        });
        // Port 0 above asked the system for a free port, and the real one is read back from
        // LocalEndpoint.
        var node = TemporaryCatalog.LocalNode(Lease(port: ((IPEndPoint)gateway.LocalEndpoint).Port), Front, DateTimeOffset.UtcNow);
        var front = new LoopbackFront();
        await using var transport = new TemporaryGatewayTransport(node.Gateway!, front);

        var open = transport.Open("example.com", 443, false, CancellationToken.None);

        // A 407 reply surfaces as an IOException whose message is TEMPORARY_GATEWAY_REJECTED. With
        // 200, the stream returned starts at hello.
        if (error is not null) Assert.Equal(error, (await Assert.ThrowsAsync<IOException>(() => open)).Message);
        else
        {
            await using var stream = await open;
            var reply = new byte[5];
            await stream.ReadExactlyAsync(reply);
            Assert.Equal("hello", Encoding.ASCII.GetString(reply));
        }
        // The front is asked for connectionHost, not host, at the lease's port.
        Assert.Equal(("127.0.0.1", ((IPEndPoint)gateway.LocalEndpoint).Port), front.Dialed);
        // The credential string is username colon password, so the password p:ss keeps its own
        // colon. The encoded bytes are user:p:ss.
        Assert.Equal("CONNECT example.com:443 HTTP/1.1\r\nHost: example.com:443\r\nProxy-Authorization: Basic "
            + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:p:ss")) + "\r\n\r\n", await served);
        // The node takes exitIp as its name and is neither automatic nor UDP-capable.
        Assert.Equal(("192.0.2.7", false, false), (node.Name, node.Automatic, node.Udp));
    }

    [Theory]
    [InlineData("expired")]
    [InlineData("past")]
    [InlineData("other-host")]
    [InlineData("colon-user")]
    public void UndeliverableLeaseIsRefused(string fault)
    {
        // Each fault spoils one field of an otherwise good lease. The cases are a non-available
        // state, an expiry an hour ago, a host other than the catalogue's, and a username
        // containing a colon. Every one must raise TEMPORARY_DELIVERY.
        var lease = fault switch
        {
            "expired" => Lease(state: "expired"),
            "past" => Lease(expiresInHours: -1),
            "other-host" => Lease(host: "gateway.example"),
            _ => Lease(username: "us:er"),
        };

        Assert.Equal("TEMPORARY_DELIVERY", Assert.Throws<InvalidDataException>(() => TemporaryCatalog.LocalNode(lease, Front, DateTimeOffset.UtcNow)).Message);
    }

    [Theory]
    // The id's base-36 timestamp (2026-01-01T00:00Z) is earlier than the stored purchase date.
    [InlineData("cmjuohs00abcdefghijklmnop", "2026-01-02T00:00:00Z", false, "2026-01-01T00:00:00Z")]
    // A delivered order older than the stored date moves the purchase earlier.
    [InlineData("lease-2", "2026-01-02T00:00:00Z", true, "2026-01-01T12:00:00Z")]
    // With no date at all, the term before expiry.
    [InlineData("lease-2", null, false, "2026-01-03T00:00:00Z")]
    public void PurchaseDateIsTheEarliestKnown(string id, string? purchasedAt, bool delivered, string expected)
    {
        // With no stored date, the purchasedAt property is left out of the JSON entirely.
        var stored = purchasedAt is null ? "" : $",\"purchasedAt\":\"{purchasedAt}\"";
        var lease = JsonDocument.Parse($"{{\"id\":\"{id}\",\"expiresAt\":\"2026-01-04T00:00:00Z\"{stored}}}").RootElement;
        // Without a delivered order the operations array stays empty. When present, the order's
        // leaseId matches the lease id.
        var order = delivered ? $"{{\"state\":\"DELIVERED\",\"leaseId\":\"{id}\",\"createdAt\":\"2026-01-01T12:00:00Z\"}}" : "";
        var data = JsonDocument.Parse($"{{\"termHours\":24,\"operations\":[{order}]}}").RootElement;

        Assert.Equal(DateTimeOffset.Parse(expected), TemporaryCatalog.PurchaseDate(lease, data));
    }

    /// <summary>A front line whose every stream leads to the same port on loopback.</summary>
    private sealed class LoopbackFront : IProxyTransport
    {
        /// <summary>
        /// Holds the host and port of the most recent Open, for the dial assertion.
        /// </summary>
        public (string, int) Dialed { get; private set; }

        public async Task<Stream> Open(string host, int port, bool udp, CancellationToken ct)
        {
            Dialed = (host, port);
            // The requested host is recorded but not used. Only the port decides where the IPv4
            // loopback connection goes.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, port, ct);
            // The stream owns the socket, so disposing the stream also closes it.
            return new NetworkStream(socket, true);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

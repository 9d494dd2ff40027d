using System.Net;
using System.Net.Sockets;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>
/// Faults found in review of the pieces added to the Core.
/// </summary>
public sealed class CoreReviewTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("nortavia-review-").FullName;
    private static readonly string Owner = DiagnosticDraft.Digest("email:review@example.com");

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void FailedDisconnectAnchorsTheReportWhenRoomIsShort()
    {
        var journal = new ConnectionJournal(directory, Owner);
        var trace = new ConnectionTrace("run4", null, journal.Add);
        trace.Record("CONNECT_REQUEST", "START");
        trace.Record("TUN_CREATE", "OK");
        trace.Record("CONNECTED", "OK");
        trace.Record("DISCONNECTED", "FAIL", new IOException("TUN_READ_ENDED"));
        var failure = journal.Snapshot()[^1].Line();

        // Room for the header and one line: the failure that closed the session must be it.
        var report = journal.Report(100 + failure.Length + 1);

        Assert.Contains(failure, report);
    }

    [Fact]
    public void NodeCopiesOfATraceShareItsRateLimit()
    {
        var rows = 0;
        var trace = new ConnectionTrace("run5", null, _ => rows++);
        var node = new Node("vless://00000000-0000-0000-0000-000000000001@127.0.0.1:9#review");

        // As the proxy's flow failures arrive, each through a fresh ForNode copy.
        for (var i = 0; i < 50; i++) trace.ForNode(node).Record("PROXY_TCP_CONNECT", "FAIL");

        // 20 a second; a second boundary crossed in the loop allows at most twice that.
        Assert.True(rows <= 40, $"{rows} rows");
    }

    // Every open reaches a loopback resolver that answers the health query with or without the
    // root's name servers.
    sealed class Resolver(bool referral) : IProxyTransport
    {
        public async Task<Stream> Open(string host, int port, bool udp, CancellationToken ct)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, ct);
            _ = Answer(listener, ct);
            return client.GetStream();
        }

        async Task Answer(TcpListener listener, CancellationToken ct)
        {
            using var server = await listener.AcceptTcpClientAsync(ct);
            listener.Stop();
            var stream = server.GetStream();
            var query = new byte[19];
            await stream.ReadExactlyAsync(query, ct);
            byte[] target = [1, (byte)'a', 12, .. "root-servers"u8, 3, .. "net"u8, 0];
            byte[] reply = [query[2], query[3], 0x81, 0x80, 0, 1, 0, (byte)(referral ? 1 : 0), 0, 0, 0, 0, 0, 0, 2, 0, 1,
                .. referral ? (byte[])[0, 0, 2, 0, 1, 0, 0, 0, 60, 0, (byte)target.Length, .. target] : []];
            await stream.WriteAsync(new byte[] { 0, (byte)reply.Length }, ct);
            await stream.WriteAsync(reply, ct);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task HealthProbeNeedsTheRootReferral()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        await TunnelWorker.Health(new Resolver(true), deadline.Token, null, deadline.Token);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            TunnelWorker.Health(new Resolver(false), deadline.Token, null, deadline.Token));

        Assert.Equal("HEALTH_TARGET_UNAVAILABLE", error.Message);
    }
}

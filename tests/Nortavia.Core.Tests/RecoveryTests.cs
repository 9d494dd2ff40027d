/*
 * Checks how the client recovers from a failed line. It covers which lines each reconnect mode
 * allows, how a failure is classified and whether it counts against the line, and how
 * FirstVerified picks the first candidate to verify or drops it once unwanted. It also checks that
 * a verified choice releases its slot once and that a Hysteria2 latency probe waits for a usable
 * version negotiation reply. The shared Lines table varies group, region, kind and route id so
 * that each scope rule has a passing and a failing case.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>Latency of a line, and recovery to another line in scope after a
/// failure classified as the node's own fault.</summary>
public sealed class RecoveryTests
{
    /// <summary>
    /// A single user id shared by every line URI; the tests tell lines apart by host, group,
    /// region, kind and route only.
    /// </summary>
    private const string U = "00000000-0000-0000-0000-000000000001";

    /// <summary>
    /// A and C share group g1, A and D share region JP, and A, B and F share route r1; E is
    /// dedicated, and F has no region.
    /// </summary>
    private static readonly Dictionary<string, Node> Lines = new()
    {
        ["A"] = new($"vless://{U}@a.example:443#A", "g1", "Asia", regionCode: "JP", routeId: "r1"),
        ["B"] = new($"vless://{U}@b.example:443#B", "g2", "Other", regionCode: "US", routeId: "r1"),
        ["C"] = new($"vless://{U}@c.example:443#C", "g1", "Asia", regionCode: "US", routeId: "r3"),
        ["D"] = new($"vless://{U}@d.example:443#D", "g2", "Other", regionCode: "JP", routeId: "r4"),
        ["E"] = new($"vless://{U}@e.example:443#E", "g1", "Asia", kind: "DEDICATED", regionCode: "JP", routeId: "r5"),
        ["F"] = new($"vless://{U}@f.example:443#F", "g2", "Other", routeId: "r1"),
        ["G"] = new($"vless://{U}@g.example:443#G", "g1", "Asia", regionCode: "KR", routeId: "r6"),
    };

    [Theory]
    [InlineData(ReconnectMode.SameGroup, "A", "C", true)]
    [InlineData(ReconnectMode.SameGroup, "A", "B", false)]
    [InlineData(ReconnectMode.SameGroup, "A", "E", false)]        // a dedicated line has no group peers
    [InlineData(ReconnectMode.OriginalLine, "A", "B", true)]
    [InlineData(ReconnectMode.OriginalLine, "A", "C", false)]
    [InlineData(ReconnectMode.SameRegion, "A", "D", true)]
    [InlineData(ReconnectMode.SameRegion, "A", "C", false)]
    [InlineData(ReconnectMode.SameRegion, "F", "B", true)]        // no region: the original line only
    [InlineData(ReconnectMode.SameRegion, "F", "D", false)]
    [InlineData(ReconnectMode.LowestLatency, "A", "D", true)]
    [InlineData(ReconnectMode.Off, "A", "B", false)]
    public void RecoveryScopeFollowsTheReconnectMode(ReconnectMode mode, string original, string candidate, bool expected)
    {
        // OriginalLine accepts A to B through their shared route r1 but not C on r3. SameRegion
        // accepts A to D through JP, while F, having no region, accepts only B on its route r1.
        Assert.Equal(expected, RecoveryPolicy.InScope(Lines[original], Lines[candidate], mode));
    }

    [Theory]
    [InlineData("auth", true, true, FailureKind.Authentication, true, "PROXY_AUTHENTICATION_FAILED")]
    [InlineData("reality-inner", true, true, FailureKind.Authentication, true, "PROXY_AUTHENTICATION_FAILED")]
    [InlineData("physical", true, true, FailureKind.PhysicalNetwork, false, "PHYSICAL_NETWORK_UNAVAILABLE")]
    [InlineData("unreachable", true, true, FailureKind.PhysicalNetwork, false, "PHYSICAL_NETWORK_UNAVAILABLE")]
    [InlineData("reset", true, true, FailureKind.PeerReset, true, "PROXY_PEER_RESET")]
    [InlineData("aggregate-timeout", true, true, FailureKind.PathStalled, true, "PROXY_PATH_STALLED")]
    [InlineData("timeout", true, true, FailureKind.PathStalled, true, "PROXY_PATH_STALLED")]
    [InlineData("refused", true, true, FailureKind.PeerReset, true, "PROXY_PEER_RESET")]
    [InlineData("health", true, true, FailureKind.HealthTarget, false, "HEALTH_TARGET_UNAVAILABLE")]
    [InlineData("health", true, false, FailureKind.ProxyPath, true, "PROXY_PATH_UNVERIFIED")]
    [InlineData("tun", true, true, FailureKind.LocalRuntime, false, "LOCAL_RUNTIME_FAILED")]
    [InlineData("cancel", true, true, FailureKind.Cancelled, false, "CANCELLED")]
    [InlineData("other", true, true, FailureKind.ProxyPath, true, "PROXY_PATH_UNVERIFIED")]
    [InlineData("other", false, true, FailureKind.LocalRuntime, false, "LOCAL_RUNTIME_FAILED")]
    public async Task FailureIsClassifiedAndPenalizedAsTheRulesSay(string error, bool tunnelAlive, bool probe, FailureKind kind, bool penalize, string code)
    {
        // The cases include nested causes: a reality error wrapped in another IOException, socket
        // errors inside HttpRequestException and AggregateException, and a real refusal from a
        // dead port.
        Exception failure = error switch
        {
            "auth" => new AuthenticationException(),
            "reality-inner" => new IOException("OUTER", new IOException("REALITY_SERVER_AUTH")),
            "physical" => new IOException("PHYSICAL_ROUTE_UNAVAILABLE"),
            "unreachable" => new SocketException((int)SocketError.NetworkUnreachable),
            "reset" => new HttpRequestException("send", new SocketException((int)SocketError.ConnectionReset)),
            "aggregate-timeout" => new AggregateException(new SocketException((int)SocketError.TimedOut)),
            "timeout" => new TimeoutException(),
            "refused" => await RefusedByDeadLine(),
            "health" => new InvalidDataException("HEALTH_TARGET_UNAVAILABLE"),
            "tun" => new IOException("TUN_SESSION_CLOSED"),
            "cancel" => new OperationCanceledException(),
            _ => new IOException("UNEXPECTED_EOF"),
        };

        // When tunnelAlive is false, an unexplained error becomes LocalRuntime; when probe is
        // false, a health-target failure becomes ProxyPath.
        var classified = ClientFailure.Classify(failure, tunnelAlive, probe);

        // Penalize is true only for the kinds the table attributes to the line itself.
        Assert.Equal((kind, penalize, code), (classified, ClientFailure.Penalize(classified), ClientFailure.Code(classified)));
        // The running check fails a refused line over as well.
        if (error == "refused") Assert.True(IdleProxyHealth.IsPathFault(IdleProxyHealth.ClassifyProbe(failure)));
    }

    /// <summary>A line on a loopback port where nothing listens, opened as the program opens it.</summary>
    private static async Task<Exception> RefusedByDeadLine()
    {
        // The listener is started only to claim a free port and stopped at once, so nothing
        // listens there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The transport is created as the program creates it, so the exception thrown is the real
        // one for a refused connection.
        await using var transport = TransportFactory.Create(new Node($"vless://{U}@localhost:{port}?type=tcp&security=none#dead"), new PhysicalPath(0, "", ""));
        return await Assert.ThrowsAnyAsync<Exception>(() => transport.Open("example.test", 443, false, CancellationToken.None));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ReplacementIsTheFirstInScopeLineThatVerifies(bool supersededMeanwhile)
    {
        // The window's FindReplacement: automatic lines in scope, other than the failed endpoint.
        var current = Lines["A"];
        // FirstVerified consults this flag through the () => needed delegate; when it is false,
        // the winner's transport is disposed and no choice is returned.
        var needed = true;
        var verified = new List<string>();
        var transport = new Closing();
        // From the table this leaves C and G: A has the failed endpoint and E is out of SameGroup
        // scope.
        var candidates = Lines.Values.Where(n => n.Automatic && n.EndpointKey != current.EndpointKey
            && RecoveryPolicy.InScope(current, n, ReconnectMode.SameGroup) && TransportFactory.Unsupported(n) is null);

        var choice = await IdleProxyHealth.FirstVerified(candidates, async (node, ct) =>
        {
            lock (verified) verified.Add(node.Name);
            if (node.Name == "C")
            {
                // A slow probe, stopped once another line has won; the window's probe gives null.
                try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
                return null!;
            }
            // The user switching lines meanwhile leaves the winner unwanted.
            needed = !supersededMeanwhile;
            return new VerifiedChoice(node, transport);
        }, () => needed, CancellationToken.None);

        // C is started first and still waits when G wins, so the candidates are probed
        // concurrently in list order.
        Assert.Equal(["C", "G"], verified);
        Assert.Equal(supersededMeanwhile ? null : "G", choice?.Node.Name);
        Assert.Equal(supersededMeanwhile, transport.Disposed);
    }

    [Fact]
    public async Task AChoiceDisposedTwiceReleasesItsWorkerSlotOnce()
    {
        var released = 0;
        // The release delegate counts its calls; a second DisposeAsync must not call it again.
        var choice = new VerifiedChoice(Lines["A"], new Closing(), 7, () => { released++; return Task.CompletedTask; });
        await choice.DisposeAsync();
        await choice.DisposeAsync();
        Assert.Equal(1, released);
    }

    [Fact]
    public async Task Hysteria2LatencyWaitsForAVersionNegotiationReply()
    {
        // A UDP socket on loopback plays the server.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        var answered = Task.Run(async () =>
        {
            var request = await server.ReceiveAsync(cts.Token);
            // The slices read the probe's destination and source connection ids at bytes 6 to 13
            // and 15 to 22, which holds for 8-byte ids in a long header.
            byte[] destination = request.Buffer[6..14], source = request.Buffer[15..23];
            // Reply builds a version negotiation packet: a long-header first byte, version zero,
            // the two ids swapped back and one listed version.
            byte[] Reply(uint version) => [0x80, 0, 0, 0, 0, 8, .. source, 8, .. destination, (byte)(version >> 24), (byte)(version >> 16), (byte)(version >> 8), (byte)version];
            // A reply echoing the probe's own version is ignored; the next, listing QUIC v1, counts.
            await server.SendAsync(Reply(0x0a0a0a0a), request.RemoteEndPoint, cts.Token);
            await server.SendAsync(Reply(1), request.RemoteEndPoint, cts.Token);
        });
        var node = new Node($"hy2://secret@127.0.0.1:{port}#loop");

        // Measure must finish within the token's ten seconds; the range check only bounds the
        // reported value.
        var milliseconds = await NodeProbe.Measure(node, PhysicalPath.OnDemand, cts.Token);

        await answered;
        Assert.InRange(milliseconds, 0, 10_000);
    }

    /// <summary>
    /// A transport that opens nothing and records whether it was disposed, used to see whether an
    /// unwanted winner is released.
    /// </summary>
    private sealed class Closing : IProxyTransport
    {
        public bool Disposed { get; private set; }
        public Task<Stream> Open(string host, int port, bool udp, CancellationToken ct) => throw new IOException("UNUSED");
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }
}

/*
 * Drives TunnelWorker through both ends of one named pipe. The test side sends commands through
 * PipeProtocol and reads TunnelStatus replies. The constructor connects the two ends before any
 * test runs, and every send shares one semaphore. A single 20 second token bounds all pipe traffic
 * and every wait for the command loop. The tests cover flow arming, a refused manual switch, usage
 * flushing split across messages, a session that fails at its first stage, and the DNS health
 * probe through the Resolver transport.
 */
using System.Net;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Text.Json;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

public sealed class TunnelWorkerTests : IAsyncDisposable
{
    const string Link = "vless://00000000-0000-0000-0000-000000000001@127.0.0.1:9#helper";
    /// <summary>
    /// The node id comes from the same link the plan carries, so flows naming NodeId belong to the
    /// active node.
    /// </summary>
    static readonly string NodeId = new Node(Link).Id;
    readonly NamedPipeServerStream broker;
    readonly NamedPipeClientStream helper;
    readonly SemaphoreSlim writing = new(1);
    /// <summary>
    /// The countdown starts at construction, so a stuck read or loop fails the test after 20
    /// seconds instead of hanging.
    /// </summary>
    readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));

    // The broker's end and the helper's end of one pipe, as TunnelBroker and Run hold them.
    public TunnelWorkerTests()
    {
        var name = Guid.NewGuid().ToString("N");
        broker = new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        helper = new(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // A random pipe name keeps parallel tests apart, and one instance allows a single client.
        // Both connections must finish before anything is written.
        Task.WaitAll(broker.WaitForConnectionAsync(), helper.ConnectAsync());
    }

    public async ValueTask DisposeAsync()
    {
        await broker.DisposeAsync();
        await helper.DisposeAsync();
        timeout.Dispose();
    }

    static TunnelPlanMessage Plan() => new(Link, RoutingMode.Global, null!, "t1", NodeId);

    Task Send(string command) => PipeProtocol.Write(broker, command, writing, timeout.Token);
    Task<TunnelStatus> Next() => PipeProtocol.Read<TunnelStatus>(broker, timeout.Token);

    /// <summary>
    /// A command is the prefix flow: followed by JSON. The nodeId argument overrides the NodeId of
    /// the flow passed in.
    /// </summary>
    static string Flow(long sequence, string nodeId, DiagnosticFlow flow, bool finish) =>
        "flow:" + JsonSerializer.Serialize(new { Sequence = sequence, Flow = flow with { NodeId = nodeId }, Finish = finish });

    [Fact]
    public async Task CommandsAnswerWhatTheBrokerWaitsFor()
    {
        var worker = new TunnelWorker(helper, Plan());
        // The command loop starts before the first send and runs until it reads stop.
        var loop = worker.Commands();
        var flow = new DiagnosticFlow(Guid.NewGuid(), NodeId, 50000, "example.com");

        // A flow naming the active node is armed and answered with READY. The second flow names
        // another node and gets no READY.
        await Send(Flow(1, NodeId, flow, false));
        var armed = await Next();
        await Send(Flow(2, "another-node", flow, true));
        var foreign = await Next();
        // A manual switch that names another node as active is refused without dialing anything.
        await Send("switch:" + JsonSerializer.Serialize(new TunnelSwitch(Link, NodeId, 0, 0, "another-node",
            DateTimeOffset.UtcNow.AddSeconds(18).ToUnixTimeMilliseconds())));
        var rejected = await Next();
        await Send("stop");
        // Waiting for the loop shows that stop ends it within the timeout.
        await loop.WaitAsync(timeout.Token);

        Assert.Equal(("FLOW_1", "READY"), (armed.Code, armed.Operation));
        Assert.Equal("FLOW_2", foreign.Code);
        Assert.NotEqual("READY", foreign.Operation);
        // The refusal still reports NodeId as active, and the phase is not Failed, so the session
        // goes on.
        Assert.Equal(("SWITCH_REJECTED", NodeId), (rejected.Code, rejected.ActiveNodeId));
        Assert.NotEqual(ConnectionPhase.Failed, rejected.Phase);
    }

    [Fact]
    public async Task UsageFlushSplitsUnderThePipeCapAndEndsWithTheMark()
    {
        var worker = new TunnelWorker(helper, Plan());
        var loop = worker.Commands();
        // 300 owners with long non-ASCII names: one drained batch is far over 32 KiB as JSON.
        for (var i = 0; i < 300; i++)
            worker.Meter.OpenOwner(($"c:\\程序\\{i}\\" + new string('应', 120) + ".exe", "应用" + i)).Add(i + 1, 2 * (i + 1));

        await Send("process-usage-flush");
        var usage = new List<TunnelStatus>();
        TunnelStatus next;
        while ((next = await Next()).Code == "PROCESS_USAGE") usage.Add(next);
        await Send("stop");
        await loop.WaitAsync(timeout.Token);

        Assert.Equal("PROCESS_USAGE_FLUSHED", next.Code);
        // More than one message proves the batch was split, and the checks below show no owner or
        // byte was lost across the split.
        Assert.True(usage.Count > 1);
        var deltas = usage.SelectMany(status => status.ProcessTraffic!).ToArray();
        Assert.Equal(300, deltas.Select(delta => delta.Owner).Distinct().Count());
        Assert.Equal(Enumerable.Range(1, 300).Sum(), deltas.Sum(delta => delta.Upload));
    }

    [Fact]
    public async Task FailureBeforeCaptureIsTheLastStatus()
    {
        var directory = Directory.CreateTempSubdirectory("nortavia-native-").FullName;
        try
        {
            // The plan goes first, as TunnelBroker sends it; no driver can load from an empty
            // directory (nor on this platform), so the session ends at its first stage.
            var serve = TunnelWorker.Accept(helper, directory);
            await PipeProtocol.Write(broker, Plan(), writing, timeout.Token);
            var last = await Next();

            Assert.Equal(1, await serve.WaitAsync(timeout.Token));
            Assert.Equal(ConnectionPhase.Failed, last.Phase);
            Assert.Equal((ClientFailure.Code(FailureKind.LocalRuntime), "TUN_CREATE"), (last.Code, last.Stage));
            // The failing stage must also appear as a FAIL event in the last status.
            Assert.Contains(last.Events!, e => e.Stage == "TUN_CREATE" && e.Outcome == "FAIL");
        }
        finally { Directory.Delete(directory, true); }
    }

    // Every open reaches a loopback resolver that answers the health query with or without the
    // root's name servers.
    sealed class Resolver(bool referral) : IProxyTransport
    {
        /// <summary>
        /// Each call opens its own listener on a free loopback port and connects to it. The
        /// requested host and port play no part. The answering task is discarded, and the client
        /// end is returned at once.
        /// </summary>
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
            // Stopping after the first accept limits each listener to one connection.
            listener.Stop();
            var stream = server.GetStream();
            var query = new byte[19];
            await stream.ReadExactlyAsync(query, ct);
            byte[] target = [1, (byte)'a', 12, .. "root-servers"u8, 3, .. "net"u8, 0];
            // The reply echoes bytes 2 and 3 of the query, the two after the TCP length prefix.
            // Only with a referral does it carry one extra record, whose data is the label-coded
            // name a.root-servers.net.
            byte[] reply = [query[2], query[3], 0x81, 0x80, 0, 1, 0, (byte)(referral ? 1 : 0), 0, 0, 0, 0, 0, 0, 2, 0, 1,
                .. referral ? (byte[])[0, 0, 2, 0, 1, 0, 0, 0, 60, 0, (byte)target.Length, .. target] : []];
            // The two-byte length prefix has a high byte of 0, so it holds only while the reply
            // stays under 256 bytes.
            await stream.WriteAsync(new byte[] { 0, (byte)reply.Length }, ct);
            await stream.WriteAsync(reply, ct);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task HealthProbeNeedsTheRootReferral()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // With the referral the probe completes. Without it, the same call throws
        // HEALTH_TARGET_UNAVAILABLE.
        await TunnelWorker.Health(new Resolver(true), deadline.Token, null, deadline.Token);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            TunnelWorker.Health(new Resolver(false), deadline.Token, null, deadline.Token));

        Assert.Equal("HEALTH_TARGET_UNAVAILABLE", error.Message);
    }
}

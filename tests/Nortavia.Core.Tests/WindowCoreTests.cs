using System.Net;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>
/// The Core members the window calls: the connection journal its traces write to, sign-in,
/// and the idle phase the start-up connection waits for.
/// </summary>
public sealed class WindowCoreTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("nortavia-window-").FullName;
    private static readonly string Owner = DiagnosticDraft.Digest("email:user@example.com");

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void TracedFailureIsKeptAndReportedAfterReopen()
    {
        var journal = new ConnectionJournal(directory, Owner);
        var trace = new ConnectionTrace("run1", null, journal.Add);
        trace.Record("CONNECT_REQUEST", "START");
        trace.Record("CONNECT_END", "FAIL", new IOException("BROKEN"));

        var reopened = new ConnectionJournal(directory, Owner);

        Assert.Equal(["CONNECT_REQUEST", "CONNECT_END"], reopened.Snapshot().Select(e => e.Stage));
        Assert.Contains("CONNECT_END:FAIL", reopened.Report(3900));
        Assert.False(reopened.StorageFailed);
    }

    [Fact]
    public void LineFileRotatesBeforeItOutgrowsWhatIsReadBack()
    {
        var journal = new ConnectionJournal(directory, Owner);
        var trace = new ConnectionTrace("run2", null, journal.Add);
        // Distinct stages keep the per-stage rate limit out of the way.
        for (var i = 0; i < 1500; i++) trace.Record("STEP_" + i, "OK");

        var reopened = new ConnectionJournal(directory, Owner);

        Assert.False(reopened.StorageFailed);
        Assert.True(File.Exists(Path.Combine(directory, "connection-" + Owner + ".jsonl.1")));
        Assert.True(new FileInfo(Path.Combine(directory, "connection-" + Owner + ".jsonl")).Length <= ConnectionJournal.FileLimit);
        Assert.Equal(ConnectionJournal.MemoryLimit, reopened.Snapshot().Count);
        Assert.Equal("STEP_1499", reopened.Snapshot()[^1].Stage);
    }

    [Fact]
    public async Task SignInWithoutAReachableEntranceSaysSoAndStoresNoSession()
    {
        var storage = new LocalStorage(directory);
        using var api = new ControlApi(storage, new Refusing());

        var failure = await Assert.ThrowsAsync<LoginFailureException>(() => api.Login("user@example.com", "secret123", CancellationToken.None));

        Assert.Equal(LoginFailure.EntranceUnavailable, failure.Reason);
        Assert.False(api.HasSession);
    }

    [Fact]
    public void StartupConnectionBeginsFromTheWindowsIdlePhase()
    {
        var startup = new StartupConnection(true);

        Assert.False(startup.TryBegin(true, true, ConnectionPhase.Connecting));
        Assert.True(startup.TryBegin(true, true, ConnectionPhase.Disconnected));
        Assert.False(startup.Pending);
    }

    /// <summary>Answers every request with 503, so no candidate entrance verifies.</summary>
    private sealed class Refusing : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
    }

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
}

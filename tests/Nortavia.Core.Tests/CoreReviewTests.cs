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
}

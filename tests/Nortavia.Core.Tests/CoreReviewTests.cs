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
}

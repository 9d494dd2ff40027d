/*
 * Exercises the diagnostic path from a connection check's findings to a sent report. It covers the
 * pure-IPv6 echo check and a report built from traced stages that flow into a ConnectionJournal.
 * That report is sent through a stubbed post and save, then its receipt is reconciled against a
 * ticket list. The last tests map proxy and route flags to a conclusion and trace codes. The only
 * state shared by a test's steps is a temporary directory that holds the journal; it is created
 * per test instance and deleted in Dispose.
 */
using System.Net;
using System.Text.Json;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>The connection check's capture findings, and a diagnostic report
/// captured, sent and reconciled with the service's tickets.</summary>
public sealed class DiagnosticTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own temporary directory and
    /// journals from different tests never share files.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("nortavia-diagnostic-").FullName;
    /// <summary>
    /// The same digest is passed to the journal and to every captured draft in this class; the
    /// tests rely only on the two matching.
    /// </summary>
    private static readonly string Owner = DiagnosticDraft.Digest("email:user@example.com");
    /// <summary>
    /// The bypass rule "*.gstatic.com" in the attribution cases matches this host, which is how the
    /// Direct case arises.
    /// </summary>
    private static readonly Uri Target = new("https://connectivitycheck.gstatic.com/generate_204");

    /// <summary>
    /// A recursive delete removes the journal files written during the test along with the
    /// directory.
    /// </summary>
    public void Dispose() => Directory.Delete(directory, true);

    [Theory]
    [InlineData(HttpStatusCode.OK, "2606:4700::1\n", true)]
    [InlineData(HttpStatusCode.NoContent, "", false)]      // the empty 204 of the IPv4 targets is no echo
    [InlineData(HttpStatusCode.OK, "2001:db8::1", false)]  // a documentation address is no public exit
    public async Task PureIpv6StepNeedsAnEchoOfAPublicAddress(HttpStatusCode status, string body, bool valid)
    {
        using var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
        // CheckEcho is started without awaiting so that one task can either be awaited for success
        // or handed to ThrowsAsync, which expects PathCheckException for an empty or non-public
        // echo.
        var check = PureIpv6Check.CheckEcho(response, CancellationToken.None);
        if (valid) await check; else await Assert.ThrowsAsync<PathCheckException>(() => check);
    }

    [Fact]
    public async Task ReportIsCapturedSentAndReconciled()
    {
        // journal.Add is the trace's sink, so every stage recorded or captured through this trace
        // lands in the journal that the report later includes.
        var journal = new ConnectionJournal(directory, Owner);
        var trace = new ConnectionTrace("run1", null, journal.Add);
        // The posted payload must later contain "CONNECT_END:FAIL", so a journal entry is rendered
        // as stage and outcome joined by a colon.
        trace.Record("CONNECT_END", "FAIL", new IOException("BROKEN"));
        // A stage captured with no error reaches the journal; a trace with no sink drops it quietly.
        trace.Captured("CONNECT_START", "OK", null);
        // With a null sink Captured must return normally; the test would fail here if it threw.
        new ConnectionTrace("run2", null, null).Captured("CONNECT_START", "OK", null);
        // A node with reality security and a chrome fingerprint, given to
        // ProtocolCapabilities.Report so its capability lines join the report body.
        var node = new Node("vless://00000000-0000-0000-0000-000000000001@a.example:443?security=reality&fp=chrome#A");
        // The body is a state line, the tunnel report for no tunnel, the node's capabilities, then
        // the journal; Capture binds it to Owner and validates it.
        var draft = DiagnosticDraft.Capture(Owner, DiagnosticDraft.Report("state=Failed\n" + TunnelDiagnostics.Report(null) + ProtocolCapabilities.Report(node), journal));
        var saved = new List<DiagnosticState>();
        string? posted = null;

        // The post stub keeps the payload and answers with an id and a ticket number; the save
        // stub records the state of each receipt it is handed.
        var outcome = await DiagnosticOperations.Send(draft, (payload, _) =>
        {
            posted = payload;
            return Task.FromResult(JsonDocument.Parse("{\"id\":\"issue_7\",\"ticketNo\":\"T-100\"}").RootElement);
        }, receipt => saved.Add(receipt.State), CancellationToken.None);

        // A successful send ends Received and saved, with no error and the ticket number taken
        // from the reply.
        Assert.Equal((DiagnosticState.Received, true, (string?)null, (string?)"T-100"), (outcome.Receipt.State, outcome.Saved, outcome.Error, outcome.Receipt.TicketNo));
        // The receipt is saved twice, first as Sending and then as Received.
        Assert.Equal([DiagnosticState.Sending, DiagnosticState.Received], saved);
        Assert.Contains("CONNECT_END:FAIL", posted);
        Assert.Contains("CONNECT_START:OK", posted);
        // The ticket list proves receipt only with the exact payload under an identified issue.
        string Rows(string content) => JsonSerializer.Serialize(new[] { new { id = "issue_7", messages = new[] { new { content } } } });
        Assert.Equal(DiagnosticState.Received, DiagnosticJournal.Reconcile(outcome.Receipt, JsonDocument.Parse(Rows(draft.Payload)).RootElement).State);
        // One trailing space in the message is enough to drop the receipt to Unconfirmed, so the
        // payload must match exactly.
        Assert.Equal(DiagnosticState.Unconfirmed, DiagnosticJournal.Reconcile(outcome.Receipt, JsonDocument.Parse(Rows(draft.Payload + " ")).RootElement).State);
    }

    [Theory]
    [InlineData("short")]
    [InlineData("see https://example.com/page for details")]
    [InlineData("the session Token = abc was kept")]
    public void ReportWithLinksOrCredentialsIsNotCaptured(string body)
    {
        // All three bodies are refused with InvalidDataException: one too short, one carrying a
        // URL, and one naming a token value.
        Assert.Throws<InvalidDataException>(() => DiagnosticDraft.Capture(Owner, body));
    }

    [Theory]
    [InlineData("changed", null, "DIAGNOSTIC_SNAPSHOT_CHANGED")]
    [InlineData("no-ack", DiagnosticState.Unconfirmed, "ACK_ID_MISSING")]
    [InlineData("post-fails", DiagnosticState.Unconfirmed, "REQUEST_UNCONFIRMED")]
    [InlineData("save-fails", DiagnosticState.Received, "HISTORY_UNSAVED")]
    public async Task SendLeavesAnHonestReceipt(string fault, DiagnosticState? state, string error)
    {
        var draft = DiagnosticDraft.Capture(Owner, "state=Failed\nlastEvent=NONE");
        // The record `with` alters the payload after capture, so the draft no longer matches its
        // snapshot and Send throws instead of returning an outcome.
        if (fault == "changed") draft = draft with { Payload = draft.Payload + "!" };
        var saves = 0;
        // The post stub throws for "post-fails", replies without an id for "no-ack", and otherwise
        // replies with an id. The save stub throws only on its second call under "save-fails",
        // which is the save of the Received receipt.
        Task<DiagnosticOutcome> send = DiagnosticOperations.Send(draft, (_, _) => fault == "post-fails"
                ? throw new HttpRequestException("GONE")
                : Task.FromResult(JsonDocument.Parse(fault == "no-ack" ? "{}" : "{\"id\":\"issue_8\"}").RootElement),
            _ => { if (++saves == 2 && fault == "save-fails") throw new IOException("DISK"); }, CancellationToken.None);

        // A null expected state marks the case in which Send throws; the exception message is the
        // error code.
        if (state is null) { Assert.Equal(error, (await Assert.ThrowsAsync<InvalidDataException>(() => send)).Message); return; }
        var outcome = await send;
        // Saved is false only when the final save failed, yet the receipt still says Received
        // because the service replied with an id.
        Assert.Equal((state.Value, error, fault != "save-fails"), (outcome.Receipt.State, outcome.Error!, outcome.Saved));
    }

    [Fact]
    public void CaptureFindingsBecomeTheCheckConclusionAndTraceCodes()
    {
        // Port 8080 is the port the attribution tests treat as the program's own listener, so a
        // proxy on 3128 belongs to something else.
        var owner = new CaptureOwner(8080, 7, false, false);
        var proxy = TargetSystemProxy.Manual(new ProxySettings(3, "127.0.0.1:3128", "", ""), Target, owner,
            [new IPEndPoint(IPAddress.Loopback, 3128)], null, false);
        // The numeric arguments are used as they stand; the route they describe must map to the
        // VIRT code.
        var route = CaptureEnvironment.ClassifyRoute(owner, 9, 53, 0, 1);
        var events = new List<ConnectionEvent>();

        var environment = new CaptureEnvironment(proxy, route, LineCheck.Unverified);
        // With after set to true, the stages are prefixed ENV_AFTER_, and one event is emitted
        // each for proxy, route and line, in that order.
        environment.Record(new ConnectionTrace("check", null, events.Add), after: true);

        // The conclusion text is chosen from the external proxy and virtual route findings
        // together.
        Assert.Equal("目标命中外部代理或虚拟接口", environment.Conclusion);
        Assert.Equal(["ENV_AFTER_PROXY:EXT", "ENV_AFTER_ROUTE:VIRT", "ENV_AFTER_LINE:UNVERIFIED"], events.Select(e => e.Stage + ":" + e.Outcome));
    }

    [Theory]
    [InlineData("127.0.0.1:8080", "", new[] { 8080 }, ProxyUse.Self)]
    [InlineData("127.0.0.1:3128", "", new int[0], ProxyUse.Inactive)]
    [InlineData("http=127.0.0.1:1;https=127.0.0.1:8080", "", new[] { 8080 }, ProxyUse.Self)]
    [InlineData("socks=127.0.0.1:8080", "", new[] { 8080 }, ProxyUse.ProtocolMismatch)]   // https falls back to socks
    [InlineData("localhost:8080", "", new[] { 8080 }, ProxyUse.FamilySelf)]               // ::1 has no listener
    [InlineData("127.0.0.1:8080", "*.gstatic.com", new[] { 8080 }, ProxyUse.Direct)]
    [InlineData("127.0.0.1:8080", "<local>", new[] { 8080 }, ProxyUse.Self)]              // <local> spares dotless names only
    public void ManualProxyIsAttributedToItsListener(string server, string bypass, int[] ports, ProxyUse expected)
    {
        // Every listener binds IPv4 loopback only, so a name that also resolves to ::1 finds no
        // IPv6 listener; that is how localhost yields FamilySelf.
        var listeners = ports.Select(p => new IPEndPoint(IPAddress.Loopback, p)).ToArray();

        // The resolver delegate answers every name with both loopback addresses, and the owner's
        // port 8080 decides which listener counts as Self.
        var found = TargetSystemProxy.Manual(new ProxySettings(3, server, bypass, ""), Target, new CaptureOwner(8080, 0, false, false),
            listeners, _ => [IPAddress.Loopback, IPAddress.IPv6Loopback], false);

        Assert.Equal(expected, found);
    }

    [Theory]
    [InlineData(ProxyUse.Direct, RouteUse.Physical, "所测目标未见额外接管", "DIR", "HW")]
    [InlineData(ProxyUse.Self | ProxyUse.FamilyExternal, RouteUse.Self, "仅部分地址族观察到外部代理监听", "OWN_FAMILY_EXT", "OWN")]
    [InlineData(ProxyUse.PacPending, RouteUse.Physical | RouteUse.Unknown, "部分无法验证", "PAC", "HW_UNK")]
    [InlineData(ProxyUse.FamilyExternal | ProxyUse.FamilySelf | ProxyUse.MixedOwner, RouteUse.NoRoute, "仅部分地址族观察到外部代理监听", "FLAGS_1C0", "NONE")]
    public void FlagsGiveTheConclusionAndCodes(ProxyUse proxy, RouteUse route, string conclusion, string proxyCode, string routeCode)
    {
        var events = new List<ConnectionEvent>();

        // LineCheck.Partial yields the PARTIAL code in every case.
        var environment = new CaptureEnvironment(proxy, route, LineCheck.Partial);
        environment.Record(new ConnectionTrace("check", null, events.Add), after: false);

        Assert.Equal(conclusion, environment.Conclusion);
        // Only outcomes are compared here. The last case expects a FLAGS_ code rather than a named
        // one for its three-flag combination, and NoRoute gives NONE.
        Assert.Equal([proxyCode, routeCode, "PARTIAL"], events.Select(e => e.Outcome));
    }
}

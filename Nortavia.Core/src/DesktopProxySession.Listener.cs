/*
 * Starts the session's loopback listener. StartupProxyRecovery opens a verified transport for the
 * node, or for a recovery candidate when the node fails and the reconnect mode allows it. The
 * transport is wrapped in a ProxyReadActivity whose outcome changes wake WaitForOutcomes, a
 * process traffic meter is created, and the LocalHttpProxy starts over them with the session's
 * diagnostic witness. Only after the listener runs is the session's state set under swapGate.
 */
namespace Nortavia.Core;

public sealed partial class DesktopProxySession
{
    /// <summary>
    /// Returns the node actually serving, which differs from node after a startup recovery, and
    /// the listener's port.
    /// </summary>
    private async Task<(Node Node, int Port)> StartListener(Node node, PhysicalPath path, GeoRules? rules,
        ConnectionTrace trace, Func<(ReconnectMode, IReadOnlyList<Node>)> recoverySnapshot, CancellationToken ct)
    {
        var verified = await StartupProxyRecovery.Open(node, path, trace, recoverySnapshot, ct);
        var activity = new ProxyReadActivity(verified.Transport);
        activity.Outcomes.Changed += wake.Pulse;
        var meter = new ProcessUsage.ProcessTrafficMeter(new ProcessUsage.WindowsProcessOwner().Resolve);
        var proxy = new LocalHttpProxy(activity, path, rules, meter)
        {
            Trace = TraceFlow,
            DiagnosticWitness = diagnosticWitness,
        };
        try
        {
            ct.ThrowIfCancellationRequested();
            proxy.Start();
        }
        catch
        {
            // The listener owns nothing yet, so the transport goes with the activity wrapping it.
            await proxy.DisposeAsync();
            await activity.DisposeAsync();
            throw;
        }
        lock (swapGate)
        {
            _transport = verified.Transport; _activity = activity; _physical = path; _active = verified.Node;
            _proxy = proxy; _meter = meter; _transferTrace = trace;
            _reconnectMode = () => recoverySnapshot().Item1;
        }
        trace.ForNode(verified.Node).Record("PROXY_LISTENER", "READY");
        return (verified.Node, proxy.Port);
    }

    /// <summary>
    /// Keeps only failed stages of the listener's flows, for the node active at that moment; the
    /// trace's own rate limit stops a failing page from flooding the journal.
    /// </summary>
    private void TraceFlow(string stage, string outcome, Exception? error, int elapsed)
    {
        Node? node;
        lock (swapGate) node = _active;
        if (outcome == "FAIL" && node is not null) _transferTrace?.ForNode(node).Record("PROXY_" + stage, outcome, error, elapsed);
    }
}

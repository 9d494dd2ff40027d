/*
 * Keeps a started proxy session on a working node until its caller stops it. Run watches the
 * active node through SelectedNodeHealth, fed with the session's read activity and request
 * outcomes, and reports each change it sees as a TunnelStatus. On a confirmed node fault the
 * caller's selector names a replacement, and the handover gives its verified transport, which
 * replaces the current one only if no data was read meanwhile. Traffic counters and the drained
 * per-process deltas go out every five seconds. A quiet session, which serves beside a tunnel
 * whose worker watches the node, only waits. ProbeNew checks that a node the tunnel is about to
 * move to can also be reached over this session's physical path.
 */
using System.Net.Sockets;

namespace Nortavia.Core;

public sealed partial class DesktopProxySession
{
    /// <summary>
    /// Runs until ct is cancelled, which ends it with OperationCanceledException. select gets the
    /// failing node, the fault epoch, the activity at the fault and the token, and returns the node
    /// to move to or null; handover then gives that node's verified transport.
    /// </summary>
    public async Task Run(Action<TunnelStatus> status, Func<Node, int, long, CancellationToken, Task<Node?>> select,
        CancellationToken ct, ConnectionTrace trace, bool quiet, Func<IProxyTransport?>? handover)
    {
        if (quiet)
        {
            await Task.Delay(Timeout.Infinite, ct);
            return;
        }
        Node current;
        lock (swapGate) current = _active ?? throw new InvalidOperationException("PROXY_NOT_STARTED");
        await using var health = new SelectedNodeHealth(current, trace, ct);
        var epoch = 0;
        var phase = ConnectionPhase.Connected;
        var reported = Environment.TickCount64;
        while (true)
        {
            // A read or a published outcome wakes the loop at once; otherwise it looks again after
            // one second, which lets the health check's own probe finish and be collected.
            await wake.Wait(1000, ct);
            ct.ThrowIfCancellationRequested();
            long activity;
            RequestSnapshot outcomes;
            lock (swapGate) { current = _active!; activity = _activity!.Sequence; outcomes = _activity.Outcomes.Snapshot(); }
            var change = health.Observe(current, activity, outcomes);
            if (change == "NODE_FAULT")
            {
                epoch++;
                phase = ConnectionPhase.Reconnecting;
                trace.ForNode(current).Record("NODE_FAULT", "DETECTED");
                status(new(phase, change, Received, Sent, ActiveNodeId: current.Id, FaultEpoch: epoch));
                if (await Recover(current, epoch, activity) is { } next)
                {
                    phase = ConnectionPhase.Connected;
                    status(new(phase, "NODE_SWITCHED", Received, Sent, ActiveNodeId: next.Id, FaultEpoch: epoch));
                }
            }
            else if (change is not null)
            {
                // CONNECTED ends a fault; PHYSICAL_NETWORK means the local network, not the node,
                // failed the probe.
                phase = change == "CONNECTED" ? ConnectionPhase.Connected : ConnectionPhase.Reconnecting;
                trace.ForNode(current).Record("NODE_HEALTH", change);
                status(new(phase, change, Received, Sent, ActiveNodeId: current.Id, FaultEpoch: epoch));
            }
            if (Environment.TickCount64 - reported >= 5000)
            {
                reported = Environment.TickCount64;
                status(new(phase, "TRAFFIC", Received, Sent, ProcessTraffic: Drain(), ActiveNodeId: current.Id, FaultEpoch: epoch));
            }
        }

        // A probe failure while selecting leaves the fault standing, so the next observation may
        // try again; the replacement is refused when data was read after the fault was seen.
        async Task<Node?> Recover(Node failing, int fault, long activity)
        {
            Node? next;
            try { next = await select(failing, fault, activity, ct); }
            catch (Exception error) when (!ct.IsCancellationRequested && TunnelWorker.IsProbeFailure(error))
            {
                trace.ForNode(failing).Record("RECOVERY_SELECT", "FAIL", error);
                return null;
            }
            if (next is null || handover?.Invoke() is not { } verified) return null;
            IProxyTransport? expected;
            lock (swapGate) expected = _transport;
            if (!await ReplaceCurrent(next, PhysicalPath.OnDemand, verified, expected, activity))
            {
                trace.ForNode(next).Record("RECOVERY_SWITCH", "STALE");
                return null;
            }
            trace.ForNode(next).Record("RECOVERY_SWITCH", "OK");
            return next;
        }
    }

    /// <summary>
    /// The active node needs no check. For another node, its host must resolve over this session's
    /// physical path and the first address must have a physical route a socket can bind to; a
    /// lookup or route failure gives false, and cancellation propagates.
    /// </summary>
    public async Task<bool> ProbeNew(string nodeId, CancellationToken ct, string host)
    {
        PhysicalPath path;
        lock (swapGate)
        {
            if (_active?.Id == nodeId) return true;
            path = _physical ?? PhysicalPath.OnDemand;
        }
        try
        {
            var addresses = await path.Resolve(host, ct);
            if (addresses.Length == 0) return false;
            using var socket = new Socket(addresses[0].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            path.BindOutbound(socket, addresses[0]);
            return true;
        }
        catch (Exception error) when (!ct.IsCancellationRequested && error is SocketException or IOException or ArgumentException)
        {
            _transferTrace?.Record("PROXY_PROBE_NEW", "FAIL", error);
            return false;
        }
    }
}

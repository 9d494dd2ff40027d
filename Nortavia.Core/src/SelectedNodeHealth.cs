/*
 * Each call to Observe decides whether the selected node looks faulty while traffic is idle, and
 * returns a status string when that view changes. Observe resets state on a new node, a network
 * change, new activity or a newer success. It then feeds request failures into IdleProxyHealth,
 * collects a finished background probe and may launch the next one. Check runs the probe over a
 * freshly resolved physical path and tells a route change apart from a node fault. Only one probe
 * runs at a time, and DisposeAsync waits for it.
 */
using System.Diagnostics;

namespace Nortavia.Core;

internal sealed class SelectedNodeHealth : IAsyncDisposable
{
    private readonly ConnectionTrace trace;
    private readonly CancellationTokenSource stop;
    private Task<FailureKind?>? probe;
    private Node? monitored, probeNode;
    private readonly Func<long> clock;
    private readonly Func<Node, Task<FailureKind?>> check;
    private readonly IdleProxyHealth health;
    private long lastActivity, startedAtActivity;
    private long generation = NetworkGeneration.Changed;
    /// <summary>
    /// Request stamps at or before this point are already accounted for; a failure must both start
    /// and publish after it to count.
    /// </summary>
    private long coveredThrough = Stopwatch.GetTimestamp();
    private bool inRecoveryWindow;

    public SelectedNodeHealth(Node node, ConnectionTrace trace, CancellationToken lifetime, Func<long>? clock = null,
        Func<Node, Task<FailureKind?>>? check = null)
    {
        this.clock = clock ?? (() => Environment.TickCount64);
        this.trace = trace;
        stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        monitored = node;
        this.check = check ?? (target => Task.Run(() => Check(target), stop.Token));
        health = new(this.clock(), 0);
    }

    public bool Waiting { get; private set; }

    /// <summary>
    /// Without acknowledged, coverage moves to now, so failures recorded so far stop counting.
    /// </summary>
    private void Clear(long now, long activity, long? acknowledged = null)
    {
        (probeNode, lastActivity) = (null, activity);
        health.Reset(now, activity);
        coveredThrough = acknowledged ?? Stopwatch.GetTimestamp();
        inRecoveryWindow = false;
        Waiting = false;
    }

    private static bool HasFailure(RequestSnapshot? snapshot, long since)
    {
        if (snapshot is null) return false;
        for (int i = 0; i < snapshot.Failures.Length; i++)
            if ((snapshot.Started is { } s && s.Length == snapshot.Failures.Length ? s[i] : snapshot.Failures[i]) > since &&
                snapshot.Failures[i] > since) return true;
        return false;
    }

    public string? Observe(Node current, long activity, RequestSnapshot? local = null, RequestSnapshot? attached = null)
    {
        long now = clock(), newGeneration = NetworkGeneration.Changed, freshSuccess = Math.Max(local?.Success ?? 0, attached?.Success ?? 0);
        // A changed network generation or a different node object, compared by reference, discards
        // all prior state.
        bool wasWaiting = Waiting, replaced = newGeneration != generation || !ReferenceEquals(current, monitored);
        if (replaced) { generation = newGeneration; monitored = current; Clear(now, activity); }
        else if (activity != lastActivity || freshSuccess > coveredThrough) Clear(now, activity, freshSuccess > coveredThrough ? freshSuccess : null);
        // Returns null while stopping or suspended, after the reset above but before any probe
        // work.
        if (stop.IsCancellationRequested || NetworkGeneration.Suspended) return null;

        // Covered failures are documented negative evidence; a failure published while a packet was active
        // starts monitoring but is never blamed on that packet.
        if (HasFailure(local, coveredThrough) || HasFailure(attached, coveredThrough)) health.ConfirmFailure(now);

        // A reset above that ended a wait reports CONNECTED unless the probe result below
        // overrides it.
        string? changed = wasWaiting && !Waiting ? "CONNECTED" : null;
        if (probe is { IsCompleted: true } completed)
        {
            probe = null;
            var failure = completed.GetAwaiter().GetResult();
            // A result counts only if no activity and no node switch happened since the probe
            // began; otherwise it is discarded.
            if (activity == startedAtActivity && ReferenceEquals(current, probeNode))
            {
                if (IdleProxyHealth.IsPathFault(failure))
                {
                    // FinishProbe decides whether the fault is confirmed, and only then does
                    // Waiting turn on.
                    if (health.FinishProbe(now, activity, true)) { Waiting = true; changed = "NODE_FAULT"; }
                }
                else
                {
                    bool hadWaited = Waiting;
                    Clear(now, activity);
                    if (failure == FailureKind.PhysicalNetwork) changed = "PHYSICAL_NETWORK";
                    else if (hadWaited) changed = "CONNECTED";
                }
            }
        }
        // Traced once per window; the flag is reset by every Clear.
        if (!inRecoveryWindow && health.RecoveringOriginal(now))
        {
            inRecoveryWindow = true;
            trace.ForNode(current).Record("ORIGINAL_RECOVERY_WINDOW", "HOLD");
        }

        // Starts at most one probe at a time and remembers the activity and node used by the
        // result check above.
        if (probe is null && health.ShouldProbe(now, activity, true))
        { startedAtActivity = activity; probeNode = current; probe = check(current); }
        return changed;
    }

    private async Task<FailureKind?> Check(Node target)
    {
        PhysicalPath physical;
        // An IOException while resolving the path is reported as no usable physical network.
        try { physical = PhysicalPath.OnDemand.ForNewFlow(); }
        catch (IOException) { return FailureKind.PhysicalNetwork; }
        try
        {
            IProxyTransport? transport = TransportFactory.Create(target, physical);
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // The probe gets ten seconds and also ends as soon as stop is cancelled.
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                await TunnelWorker.Health(transport, cts.Token, trace, stop.Token);
                return null;
            }
            finally { if (transport is not null) await transport.DisposeAsync(); }
        }
        catch (Exception e) when (!stop.IsCancellationRequested && TunnelWorker.IsProbeFailure(e))
        {
            // After a failed probe the path is resolved again. A different route, or an
            // IOException, points to the local network rather than the node.
            try { if (!physical.IsSameRoute(PhysicalPath.OnDemand.ForNewFlow())) return FailureKind.PhysicalNetwork; }
            catch (IOException) { return FailureKind.PhysicalNetwork; }
            return IdleProxyHealth.ClassifyProbe(e);
        }
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        // Waits for the running probe, ignoring its exception, before disposing the token source
        // it uses.
        if (probe is not null) await ((Task)probe).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        stop.Dispose();
    }
}

/*
 * Runs one connection attempt, refreshes the node catalogue and stops a connection, all on shared
 * window state: selected, catalogue, phase, broker and the selectActiveExit hook. RunSelectedAsync
 * uses guardCapture to choose between a proxy-only session, run through DesktopProxySession, and a
 * tunnel run through broker.Run, with ProxyConnection and ProxyConnectionRun holding the run's
 * shared state. While either runs, it installs selectActiveExit, and it clears that hook before
 * teardown. LoadCatalogueAsync uses the catalogueSync epoch to drop stale results, then brings
 * selected, preferences and the live attempt's node in line with the new node list. StopAsync
 * flushes usage before cancelling, then drains traffic and resets any temporary launch.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using Nortavia.Core;
using WpfPath = System.Windows.Shapes.Path;
using StreamReader = System.IO.StreamReader;

namespace Nortavia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Four int edges declared in left, top, right, bottom order; MonitorDetails embeds two of them
    /// between its size and flags fields.
    /// </summary>
    private struct CaptionRect { public int Left, Top, Right, Bottom; }
    private struct MonitorDetails { public int Size; public CaptionRect Monitor, Work; public int Flags; }
    private struct CaptionTracking { public uint Size, Flags; public nint Window; public uint HoverTime; }
    /// <summary>
    /// Finishes when the proxy session ends or when broker.Run returns; every created resource is
    /// released through three nested finally blocks.
    /// </summary>
    private async Task RunSelectedAsync(Node n, string geo, CancellationToken ct, Action<TunnelStatus> status, string traceId,
        Action<ConnectionEvent>? diagnostic)
    {
        // The first flag allows a proxy session and the second selects the tunnel; with both false
        // it throws before anything is created.
        var (allowGuard, tun) = guardCapture; if (!tun && !allowGuard) throw new InvalidDataException("CONNECTION_MODE_DISABLED");
        var trace = new ConnectionTrace(traceId, n, diagnostic);
        // Read once here and reused at the end, when drained traffic deltas are queued.
        var accountKey = ProcessAccountKey();
        // A null proxy means a tunnel-only run, and every later proxy step is skipped.
        var proxy = allowGuard ? new DesktopProxySession(storage) : null;
        try {
        // Cleared at the end only if it still holds this instance, so a newer run's session is
        // left in place.
        diagnosticProxy = proxy;
        try {
        var mode = preferences.Mode;
        // The connection holds what the run's helpers share: the window, the proxy session, the
        // node and the status callback.
        var connection = new ProxyConnection { window = this, proxy = proxy!, node = n, geo = geo, ct = ct, trace = trace, tun = tun, status = status };
        // Linked source, so teardown can stop the selection and background tasks without
        // cancelling the caller's token.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Capacity one with DropOldest: writes never block and only the newest status waits to be
        // read.
        var faultReports = System.Threading.Channels.Channel.CreateBounded<TunnelStatus>(
            new System.Threading.Channels.BoundedChannelOptions(1) {
                SingleReader = true, SingleWriter = true,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest });
        // lastStatus, selecting and pending are shared between the status callback, the manual
        // switch and the fault loop, and only touched under the gate lock.
        var run = new ProxyConnectionRun { mode = mode, both = both, gate = new object(), faultReports = faultReports, active = n, connection = connection };
        if (proxy is not null) {
            // The session may start on another verified node of the same recovery scope; when the
            // started endpoint differs, n and the trace switch and NODE_SWITCHED reports the new
            // node id. With TUN the system proxy waits until the tunnel is connected.
            var node = await run.Start();
            ct.ThrowIfCancellationRequested();
            if (node.EndpointKey != n.EndpointKey) {
                n = node; trace = trace.ForNode(n); connection.node = n; connection.trace = trace; run.active = n;
                status(new(ConnectionPhase.Connecting, "NODE_SWITCHED", ActiveNodeId: n.Id));
            }
        }
        // Proxy-only path: the mode check above ensures proxy is non-null here.
        if (!tun) {
            // A manual exit switch verifies the node and swaps it into the running session.
            selectActiveExit = connection.SwitchTo;
            status(new(ConnectionPhase.Connected, "CONNECTED", ActiveNodeId: n.Id));
            // The session reports its health and recovers through verified replacements until
            // the caller cancels.
            try { await connection.ActivateVerified(null); }
            finally { selectActiveExit = null; }
            return;
        }
        // With TUN, a manual switch goes through the worker, and the fault loop picks verified
        // replacements when the worker reports a node fault. A proxy beside the tunnel serves
        // quietly and publishes its request outcomes to the worker.
        selectActiveExit = run.SwitchManually;
        var faults = run.FaultLoop();
        var outcomes = proxy is null ? Task.CompletedTask : connection.PublishOutcomes(both.Token);
        var quiet = proxy is null ? Task.CompletedTask : run.RunQuietly();
        try {
            // Reconnect stays off for the temporary-proxy group or when the policy is Off. The
            // system proxy is enabled only once the tunnel reports it is connected.
            var reconnect = n.GroupId != "temporary-proxy" && preferences.Reconnect != ReconnectMode.Off;
            await broker.Run(n, mode, geo, run.OnStatus, both.Token, traceId, diagnostic, async token =>
            {
                await broker.SetAutomatic(reconnect);
                if (proxy is not null) await connection.EnableSystemSettings(token);
            });
        } finally {
            // Order matters: clear the hook so no new selection starts, cancel the background
            // tasks, await them with faults suppressed so they cannot mask the broker's result,
            // then dispose the pending transport.
            selectActiveExit = null;
            both.Cancel();
            await Task.WhenAll(faults, outcomes, quiet).ConfigureAwait(
                ConfigureAwaitOptions.ContinueOnCapturedContext | ConfigureAwaitOptions.SuppressThrowing);
            IProxyTransport? parked;
            lock (run.gate) { parked = run.pending?.Transport; run.pending = null; }
            if (parked is not null) await parked.DisposeAsync();
        }
        } finally {
            // STOP is recorded before draining; an empty or null drain queues nothing.
            proxy?.RecordTransfers("STOP");
            if (ReferenceEquals(diagnosticProxy, proxy)) diagnosticProxy = null;
            var deltas = proxy?.Drain(); if (deltas is { Length: > 0 }) QueueProcessTraffic(deltas, accountKey);
        }
        } finally {
            // The session is disposed last, after its transfers were recorded and drained.
            if (proxy is not null) await proxy.DisposeAsync();
        }
    }
    /// <summary>
    /// With a token, loads once; without one, retries transient failures under the window lifetime;
    /// CatalogueChangedException ends the load silently.
    /// </summary>
    private async Task LoadCatalogueAsync(CancellationToken? cancellation, bool redraw)
    {
        // An older session of the same API key owns no UI state even if it
        // completes late. The epoch prunes a superseded load for this session.
        var sync = ++catalogueSync;
        ControlApi.Catalogue? c;
        try
        {
            c = cancellation is { } token
                ? await api.LoadCatalogue(token)
                : await api.RetryTransient(api.LoadCatalogue, lifetime.Token);
        }
        catch (CatalogueChangedException)
        {
            return;
        }
        if (lifetime.IsCancellationRequested || cancellation?.IsCancellationRequested == true ||
            sync != catalogueSync || !api.OwnsCatalogue(c)) return;
        // A null next leaves selected unchanged; the saved preference follows only if it pointed
        // at the old selection and the id changed.
        var next = CatalogueContinuity.Selection(selected, c.Nodes);
        if (next is not null)
        {
            if (preferences.SelectedId == selected?.Id && preferences.SelectedId != next.Id)
            {
                preferences.SelectedId = next.Id; storage.Save(preferences);
            }
            selected = next;
        }
        catalogue = c; lastSync = DateTimeOffset.UtcNow;
        recoveryOrigin?.Refresh(c.Nodes);
        // Only a live, unrevoked attempt has its node refreshed.
        if (activeAttempt is { Revoked: false } attempt && !attempt.Cancellation.IsCancellationRequested)
        {
            // A new temporary launch selects its exact returned parent. Keep a
            // temporary capture only while that parent is still in the current
            // catalogue; otherwise retain the ordinary remote refresh rule.
            var retained = attempt.Node.Gateway is not null && temporaryParent is not null &&
                c.Nodes.Any(new ParentMatch { parent = temporaryParent }.Matches)
                ? attempt.Node : CatalogueContinuity.Retained(attempt.Node, c.Nodes);
            // If no node is retained, the attempt keeps its old node and the trace records that
            // the capture was kept.
            if (retained is not null) attempt.Node = retained;
            else new ConnectionTrace(
                    connectionTraceId, attempt.Node, ConnectionLog.Add)
                .Record("CATALOGUE_REMOVED", "KEEP_CAPTURE");
        }
        loginSyncPending = false;
        UpdateLoginAvailability();
        if (redraw) SetCatalogue();
        // While guarding, a pending guard notice takes priority over the default refresh text.
        Notice.Text = phase == ConnectionPhase.Connected && guardNotice is not null
            ? guardNotice : "线路与账户资料已更新。";
        CheckUpdate(false);
        // Runs only after catalogue and selection are updated.
        QueueStartupConnection();
    }
    private async Task StopAsync()
    {
        // Report the owner that actually stops, including a temporary launch
        // with no parent entry in the child-node catalogue.
        var trace = new ConnectionTrace(
            connectionTraceId,
            selected, ConnectionLog.Add);
        // Reason precedence: shutdown first, then a missing session, otherwise a user stop.
        trace.Record(closing ? "APP_SHUTDOWN" : !api.HasSession ? "SESSION_EXPIRED" : "USER_STOP", "REQUESTED");
        // Stays true until DrainProcessTraffic completes.
        stoppingConnection = true;
        ClearGuardNotice();
        phase = ConnectionPhase.Disconnecting; Redraw();
        // Asks the worker for its process usage snapshot while the tunnel still runs.
        await broker.FlushProcessUsage();
        // Cancellation comes after the flush; then the broker is disposed and the mode task
        // awaited with its faults suppressed.
        connection?.Cancel();
        await broker.DisposeAsync();
        if (modeConnection is { } t) await t.ConfigureAwait(
            ConfigureAwaitOptions.ContinueOnCapturedContext | ConfigureAwaitOptions.SuppressThrowing);
        await DrainProcessTraffic(); stoppingConnection = false;
        recoveryOrigin = null;
        // selected becomes the first catalogue node sharing the parent's tunnel, or null when
        // there is no parent, no catalogue or no match.
        if (temporaryNode is not null)
        {
            // Temporary launches persist the active board row, not a local
            // parent reference. Restore its retained parent or, failing that,
            // clear selection without turning temporary access into ownership.
            selected = temporaryParent is null ? null : catalogue?.Nodes.FirstOrDefault(new ParentMatch { parent = temporaryParent }.Matches);
            temporaryNode = null; temporaryParent = null; temporaryLease = null;
            temporaryEnd = default;
        }
        trace.Record("BROKER_STOP", "COMPLETE");
        // Phase becomes Disconnected only after every resource is released, and all runtime state is
        // cleared in the same render.
        phase = ConnectionPhase.Disconnected; runtime = null; ruleProgress = null; connectionStarted = null; Redraw();
    }
}

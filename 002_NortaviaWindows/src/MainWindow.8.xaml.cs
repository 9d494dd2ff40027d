/*
 * Runs one connection attempt, refreshes the node catalogue and stops a connection, all on shared
 * window state: selected, catalogue, phase, broker and the selectActiveExit hook. RunSelectedAsync
 * uses guardCapture to choose between a proxy-only session and a tunnel run through broker.Run.
 * While either runs, it installs selectActiveExit, and it clears that hook before teardown.
 * LoadCatalogueAsync uses the catalogueSync epoch to drop stale results, then brings selected,
 * preferences and the live attempt's node in line with the new node list. StopAsync flushes usage
 * before cancelling, then drains traffic and resets any temporary launch.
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
        if (proxy is not null) {
            // Resolution runs off the UI thread; when the resolved endpoint differs, n and the
            // trace switch and NODE_SWITCHED reports the new node id as geo.
            var node = await Task.Run(() => NodeBranch.Resolve(
                n, catalogue?.Nodes ?? [], mode, preferences.SelectedBranch));
            // Task.Run does not observe ct, so cancellation is checked once resolution returns.
            ct.ThrowIfCancellationRequested();
            if (node.EndpointKey != n.EndpointKey) {
                n = node; trace = trace.ForNode(n);
                status(new(ConnectionPhase.Connecting, "NODE_SWITCHED", geo: n.Id));
            }
        }
        // Proxy-only path: the mode check above ensures proxy is non-null here.
        if (!tun) {
            IAsyncDisposable? ready = null;
            // Desktop lookups must not block on or mutate WPF-owned main-window state.
            selectActiveExit = node => proxy.Exit(node);
            // ready is set inside the task, so the finally block disposes it only when Start
            // returned one.
            try { await Task.Run(async () => ready = await proxy.Start(n, geo)); }
            finally {
                selectActiveExit = null;
                if (ready is not null) await ready.DisposeAsync();
            }
            return;
        }
        // Linked source, so teardown can stop the selection and background tasks without
        // cancelling the caller's token.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Capacity one with DropOldest: writes never block and only the newest status waits to be
        // read.
        var faultReports = System.Threading.Channels.Channel.CreateBounded<TunnelStatus>(
            new System.Threading.Channels.BoundedChannelOptions(1) {
                SingleReader = true, SingleWriter = true,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest });
        // lastStatus, selecting and pending are shared between the status callback and
        // selectActiveExit, and only touched under the stock lock.
        TunnelStatus? lastStatus = null;
        var active = n;
        object stock = new object();
        (Node Node, PhysicalPath Path, IProxyTransport Transport)? selecting = null, pending = null;
        TaskCompletionSource<bool>? manualResult = null;
        // Without a proxy this only validates current's proxy key against n; with one it builds
        // and proves a transport, restamps the policy row, then parks the transport in pending.
        selectActiveExit = async current => {
            if (proxy is null) { if (n.Proxy is not null) return; if (!n.EndpointKey.Equals(current.Proxy?.Key)) throw new InvalidOperationException("NORTAVIA_ACTIVE_EXIT_MISMATCH"); return; }
            var transport = await current.CreateTransportAsync(
                new Lease((int)current.NodeId, current.Proxy!.Uuid, current.Proxy!.Password), p => diagnostic?.Invoke(p));
            var proven = await transport.ProveAsync(both.Token);
            lock (stock) selecting = (current, proven.Path, transport);
            await UpdatePolicy(both.Token, policy =>
            {
                // Single throws unless exactly one system-user row with this name on ConnectV4
                // exists, which fails the whole selection.
                var key = policy
                    .ReadRows(FilterModelColumns.ActiveSelection, schema: StandardWfpSchemas.Core)
                    .Single(current => current.UserId == SpecialTranslations.SystemUserId &&
                        current.Name == SpecialTranslations.ActiveSelectionFilterName &&
                        current.Layer == FilterModelLayers.ConnectV4)
                    .Key;
                var rule = policy
                    .ReadRows(FilterModelColumns.ActiveSelection, schema: FilterModelFixtures.PolicySchema)
                    .Single(row => row.Key == key);
                // Writes the same row back with its Version restamped for the new transport.
                policy.ReadRows(FilterModelColumns.ActiveSelection, schema: FilterModelFixtures.PolicySchema)
                    .EncodeUpdate(key, Transaction.Granted, row => row with
                    {
                        Version = ActiveSelectionOwnership.StampActiveExitPolicy(((string?)rule.Version)!, transport)
                    });
            });
            TunnelStatus? deferred;
            lock (stock) {
                selecting = null;
                // The old attempt now sees a dead session, but manual selection
                // still owns the launcher-plan delivery until the new session
                // finishes its atomic policy/mux handover.
                pending = (current, proven.Path, transport);
                // While manualResult is set, no status is re-delivered here.
                if (manualResult is not null) return;
                deferred = lastStatus;
            }
            // A retired TUN/mux worker can report its death while proof/rule
            // replacement is in flight. Re-deliver that bounded snapshot to
            // close the short handoff window without double-counting byes.
            if (deferred is not null) status(deferred.Value);
        };
        var orphans = proxy is null ? Task.CompletedTask : Task.Run(() => OrphanRules.Recover(storage, tun, proxy.Node.Id));
        // The reconciler's cancellation callback consumes a waiting status report, returning true
        // when one was present.
        var intercept = Task.Run(() => FilterModelReconciler.Reconcile(
            new FilterModelRequest(policy => ProcessFirewallPolicy.Translate(policy, []), null, tun, false,
                ActiveSelectionOwnership.Stamp(active, broker.OwnerNonce)), new ProcessInterceptDriver(storage),
            new AttemptCancellation(both.Token, () => faultReports.Reader.TryRead(out _), false)));
        var traffic = proxy is null ? Task.CompletedTask : Task.Run(proxy.TrafficAsync);
        try {
            // Each status is stored under the lock, pushed to the channel and forwarded; reconnect
            // stays off for the temporary-proxy group or when the policy is Off.
            await broker.Run(n, mode, geo,
                s => { lock (stock) lastStatus = s; faultReports.Writer.TryWrite(s); status(s); }, both.Token,
                traceId, diagnostic, proxy is null ? null : p => proxy.Recover(p),
                launchTun: true,
                reconnect: n.GroupId != "temporary-proxy" && preferences.Reconnect != ReconnectPolicy.Off);
        } finally {
            // Order matters: clear the hook so no new selection starts, cancel the background
            // tasks, await them with faults suppressed so they cannot mask the broker's result,
            // then dispose the pending transport.
            selectActiveExit = null;
            both.Cancel();
            await Task.WhenAll(intercept, traffic, orphans).ConfigureAwait(
                ConfigureAwaitOptions.ContinueOnCapturedContext | ConfigureAwaitOptions.SuppressThrowing);
            if (pending is { Transport: { } dc }) await ((IAsyncDisposable)dc).DisposeAsync();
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
                c.Nodes.Any(n => n.SameTunnel(temporaryParent))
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
        Notice.Text = phase == ConnectionPhase.Guarding && guardNotice is not null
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
        phase = ConnectionPhase.Stopping; Render();
        // A live v2 mux pushes a final cumulative process sample whenever its
        // session ends. Await it before TERM; the store still replays it on demand.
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
            selected = catalogue?.Nodes.FirstOrDefault(n =>
                temporaryParent is not null && n.SameTunnel(temporaryParent));
            temporaryNode = null; temporaryParent = null; temporaryLease = null;
            temporaryEnd = default;
        }
        trace.Record("BROKER_STOP", "COMPLETE");
        // Phase becomes Stopped only after every resource is released, and all runtime state is
        // cleared in the same render.
        phase = ConnectionPhase.Stopped; runtime = null; ruleProgress = null; connectionStarted = null; Render();
    }
}

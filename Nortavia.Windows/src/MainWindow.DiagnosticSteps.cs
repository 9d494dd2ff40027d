/*
 * Holds the state behind the connection diagnostic and the route list. A DiagnosticRun carries one
 * round's sampled node, session, step timers and environment evidence. A PathCheck holds the
 * runtime sampled once the guard connected and compares the live window against it around each
 * request probe. A FailureSnapshot compares the window against what it saw when a step failed.
 * DiagnosticPage creates the round lazily in CaptureEnvironmentAsync and the path check lazily in
 * ExactRuntime; ProxyEntryAsync and DirectIpv4Async dereference the path check, so ExactRuntime
 * must run first. RouteSearch ties the search box, favourites, latency refresh and sync to the
 * window, and ApplyTemporary switches the active exit to a temporary node or back to the guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Nortavia.Core;
using System.Windows;
using System.Windows.Controls;
namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// One round's state, shared by the page and the path check. The started, elapsed and steps
    /// arrays are indexed by step number, current is -1 until the first BeginStep, and ct cancels
    /// the whole round.
    /// </summary>
    private sealed class DiagnosticRun
    {
        public Node sampledNode = null!;
        public CancellationToken ct;
        public bool receivedFlow;
        public bool passed;
        public bool requestedFlow;
        public string sampledSession = "";
        public ConnectionTrace? check;
        public CaptureEnvironment? before;
        public int current;
        public long?[] started = [];
        public int[] elapsed = [];
        public string[] steps = [];
        public int index;
        public DiagnosticPage scope = null!;

        /// <summary>
        /// True only while the sampled node is not a notice, a session exists, and the window's
        /// catalogue is owned by the API and still holds a node matching the sampled one.
        /// </summary>
        internal bool StillSampled() =>
            sampledNode is not null && !sampledNode.Notice && scope.window.api.HasSession && scope.window.catalogue != null
            && scope.window.api.OwnsCatalogue(scope.window.catalogue) && scope.window.catalogue.Nodes.Any(n => SameCheckNode(n, sampledNode));

        internal async Task<LineCheck> ProbeLineAsync()
        {
            // Lost samples and nodes for which the transport factory reports a non-null reason are
            // not probed and stay unverified.
            if (!StillSampled() || sampledNode is null || TransportFactory.Unsupported(sampledNode) != null)
                return LineCheck.Unverified;
            // A seven-second budget linked to the round token, so a hung transport ends this probe
            // without cancelling the round.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(TimeSpan.FromSeconds(7));
            try
            {
                // Opening a verified transport and disposing it is the whole probe; reaching the
                // return means the node answered at transport level.
                await using var transport = await Task.Run(
                    () => TunnelWorker.VerifiedTransport(sampledNode, PhysicalPath.OnDemand, budget.Token, null), budget.Token);
                return LineCheck.TransportReply;
            }
            catch (Exception error) when (TunnelWorker.IsProbeFailure(error) && !ct.IsCancellationRequested)
            {
                // Errors the tunnel worker classes as probe failures mean no reply; any other
                // error leaves the line unverified. Neither filter matches once the round is
                // cancelled, so that cancellation reaches the caller.
                return LineCheck.NoReply;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return LineCheck.Unverified;
            }
        }

        /// <summary>
        /// The before call probes the line itself; the after call derives the verdict from what the
        /// request checks saw. Both record into the trace and update the environment row.
        /// </summary>
        internal async Task RecordEnvironmentAsync(bool after)
        {
            // Owner and network generation are read before any await, so a change during the
            // snapshot can be detected afterwards.
            var ownership = scope.Owner();
            var generation = NetworkGeneration.Changed;
            // The snapshot task starts here and runs alongside the line probe; it is awaited only
            // once the verdict is known.
            var snapshot = Inspect();
            // After the round: a received flow that passed gives ApplicationReply, one that did
            // not gives Partial, requests with no flow back give NoReply, and no requests at all
            // give Unverified.
            var line = after
                ? receivedFlow ? passed ? LineCheck.ApplicationReply : LineCheck.Partial : requestedFlow ? LineCheck.NoReply : LineCheck.Unverified
                : await ProbeLineAsync();
            var environment = (await snapshot) with { Line = line };
            ct.ThrowIfCancellationRequested();
            var host = scope.window;
            // If the page was hidden or the session changed, nothing is recorded or shown.
            if (!host.diagnosticVisible || sampledSession != host.api.SessionIdentity) return;
            // If the selected node, network generation or owner moved during the snapshot, an
            // all-unknown environment replaces the evidence rather than reporting it against the
            // wrong state.
            if (!ReferenceEquals(host.selected, sampledNode) && !SameCheckNode(host.selected, sampledNode)
                || generation != NetworkGeneration.Changed || ownership != scope.Owner())
                environment = new CaptureEnvironment(ProxyUse.Unknown, RouteUse.Unknown, LineCheck.Unverified);
            environment.Record(check, after);
            // Only the before environment is kept; the after call shows it above its own summary,
            // joined by a newline.
            if (!after) before = environment;
            var text = before == null ? "" : EnvironmentSummary("", before);
            if (after) text = text + (text.Length == 0 ? "" : "\n") + EnvironmentSummary("", environment);
            // The row is Unverified only when the environment is incomplete and not external;
            // otherwise it shows as Observed.
            scope.environmentRow.Set(environment.Incomplete && !environment.External ? CheckState.Unverified : CheckState.Observed,
                text, environment.Advice);

            // Inspection errors become an all-unknown environment unless the round was cancelled,
            // in which case they propagate.
            async Task<CaptureEnvironment> Inspect()
            {
                try
                {
                    return await CaptureEnvironment.Inspect(ownership, StillSampled() ? sampledNode?.Host : null, ct);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    return new CaptureEnvironment(ProxyUse.Unknown, RouteUse.Unknown, LineCheck.Unverified);
                }
            }
        }

        /// <summary>
        /// Stores the running step's elapsed milliseconds; example: started at tick 10000 and
        /// stopped at 10350 gives 350. It does nothing while current is -1 or no start was
        /// recorded.
        /// </summary>
        internal void StopTimer()
        {
            if (current >= 0 && started[current] is long start)
                elapsed[current] = (int)(Environment.TickCount64 - start);
        }

        /// <summary>
        /// Throws first if the round is cancelled, so no new step starts; it then closes the
        /// previous step's timer, so each step's time ends where the next begins.
        /// </summary>
        internal void BeginStep(int step)
        {
            ct.ThrowIfCancellationRequested();
            StopTimer();
            current = step;
            started[step] = Environment.TickCount64;
            check?.Record(steps[step], "START", null, 0, 0, 0, null, null, null);
            index = step;
            scope.rows[index].Set(CheckState.Running, "", "");
            // The progress label is one-based: step 0 of 5 rows shows 1/5.
            scope.Outcome($"检查中 · {index + 1}/{scope.rows.Length}", scope.names[index], CheckState.Running);
        }

        internal void Pass(string reason)
        {
            scope.rows[index].Set(CheckState.Passed, reason, "");
        }
    }

    /// <summary>
    /// The runtime captured when the guard connected: owner, capture, routing, network generation,
    /// revision, attempt and session. It also keeps the proxy port, the adapter indexes and the
    /// targets each request check proved, which later checks compare against.
    /// </summary>
    private sealed class PathCheck
    {
        public Node node = null!;
        public Node? parent;
        public ControlApi.Catalogue fresh = null!;
        public string owner = "";
        public GuardCapture capture;
        public RoutingMode routing;
        public long network;
        public long revision;
        public ActiveAttempt? attempt;
        public string sessionIdentity = "";
        public int port;
        public int adapterIndex;
        public DesktopProxySession proxy = null!;
        public List<Uri> verifiedProxyTargets = [];
        public List<IPAddress> verifiedTargets = [];
        public CheckNotes detail = null!;
        public PhysicalPath path = null!;
        public string adapter = "";
        public int v6Index;
        public List<IPAddress> verifiedV6 = [];
        public DiagnosticRun run = null!;

        private MainWindow host => run.scope.window;

        /// <summary>
        /// A list covers the node when it contains it directly, or when the node is the window's
        /// unexpired temporary exit and the list contains its parent.
        /// </summary>
        internal bool ListsNode(ControlApi.Catalogue list) =>
            list.Nodes.Any(n => SameCheckNode(n, node))
            || SameCheckNode(host.temporaryNode, node) && host.temporaryEnd > DateTimeOffset.UtcNow && list.Nodes.Any(n => SameCheckNode(n, parent));

        /// <summary>
        /// Reloads within twelve seconds. It throws PathCheckException unless the list is owned by
        /// the API, its account email matches the window's ignoring case, its subscription id
        /// matches exactly, and it still lists the node.
        /// </summary>
        internal async Task<ControlApi.Catalogue> LoadFreshCatalogueAsync()
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(run.ct);
            budget.CancelAfter(TimeSpan.FromSeconds(12));
            var list = await host.api.LoadCatalogue(budget.Token);
            if (!host.api.OwnsCatalogue(list)
                || !list.Bootstrap.TryGetProperty("account", out var account)
                || string.IsNullOrWhiteSpace(PropertyText(account, "email"))
                || !string.Equals(PropertyText(account, "email"), host.Bootstrap("account", "email"), StringComparison.OrdinalIgnoreCase)
                || !list.Bootstrap.TryGetProperty("subscription", out var subscription)
                || PropertyText(subscription, "id") != host.Bootstrap("subscription", "id")
                || !ListsNode(list))
                throw new PathCheckException("当前订阅与所选线路不匹配。请刷新线路并重新选择。");
            return list;
        }

        /// <summary>
        /// True while the fresh catalogue is still owned, the owner, capture, routing and selected
        /// node match the sample, and the window's catalogue still lists the node.
        /// </summary>
        internal bool StillSelected() =>
            host.api.OwnsCatalogue(fresh) && host.DiagnosticOwner() == owner && capture == host.guardCapture
            && routing == host.preferences.Mode && SameCheckNode(host.selected, node) && host.catalogue != null && ListsNode(host.catalogue);

        /// <summary>
        /// Adds the live connection to StillSelected. Network generation and revision must be
        /// unchanged, and both window and runtime must be connected to this node id. The attempt
        /// must be the same object, neither revoked nor cancelled, still carrying the sampled
        /// owner, session, capture, routing and node.
        /// </summary>
        internal bool StillConnected() =>
            StillSelected() && network == NetworkGeneration.Changed && revision == host.diagnosticRevision
            && host.phase == ConnectionPhase.Connected && host.runtime?.Phase == ConnectionPhase.Connected
            && host.runtime.ActiveNodeId == node.Id && attempt != null && ReferenceEquals(host.activeAttempt, attempt)
            && !attempt.Revoked && !attempt.Cancellation.IsCancellationRequested && attempt.Owner == owner
            && attempt.SessionIdentity == sessionIdentity && attempt.Capture == capture && attempt.Routing == routing
            && SameCheckNode(attempt.Node, node);

        /// <summary>
        /// Requests each target in turn, through the proxy port when system is true and with port 0
        /// otherwise, and returns true if any answered; a failed target is noted and the loop goes
        /// on.
        /// </summary>
        internal async Task<bool> ProbeTargetsAsync(bool system)
        {
            var reached = false;
            foreach (var (target, label) in ProtectedRequestCheck.Targets)
            {
                run.ct.ThrowIfCancellationRequested();
                // A changed connection invalidates the page; the next line throws only if the
                // round token is cancelled by then, otherwise probing continues.
                if (!StillConnected())
                {
                    run.scope.Invalidate();
                    run.ct.ThrowIfCancellationRequested();
                }
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(run.ct);
                budget.CancelAfter(TimeSpan.FromSeconds(8));
                try
                {
                    // Set before the request, so an after snapshot reports NoReply rather than
                    // Unverified even when every target fails.
                    run.requestedFlow = true;
                    // In system mode the desktop proxy session checks the flow synchronously;
                    // otherwise the broker checks it.
                    Func<DiagnosticFlow, bool, CancellationToken, Task<bool>> checkFlow = system
                        ? (flow, end, _) => Task.FromResult(proxy.CheckFlow(flow, end))
                        : host.broker.CheckFlow;
                    var address = await ProtectedRequestCheck.Probe(target, node.Id, system ? port : 0, adapterIndex, checkFlow, budget.Token);
                    // Reached targets accumulate in the lists the page handed in, which
                    // RoutesIntact rechecks later.
                    if (system) verifiedProxyTargets.Add(target);
                    if (address != null) verifiedTargets.Add(address);
                    reached = true;
                    run.receivedFlow = true;
                    detail.Add(label + " · HTTPS 204，守护已匹配该连接");
                }
                catch (OperationCanceledException) when (!run.ct.IsCancellationRequested)
                {
                    // A cancellation that is not the round's own comes from the eight-second
                    // budget, so it is recorded as a timeout for this target.
                    run.check?.Record(system ? "CHECK_PROXY_HTTP" : "CHECK_TUN_HTTP", "TIMEOUT", null, 0, 0, 0, null, null, null);
                    detail.Problem("超时，请检查目标可达性后复查。", label);
                }
                catch (Exception error) when (!run.ct.IsCancellationRequested)
                {
                    run.check?.Record(system ? "CHECK_PROXY_HTTP" : "CHECK_TUN_HTTP", "FAIL", error, 0, 0, 0, null, null, null);
                    detail.Problem(CheckProblem(error), label);
                }
            }
            return reached;
        }

        internal bool RoutesIntact()
        {
            // Returns false when the connection changed or the physical path for new flows
            // differs. The ProtectedRequestCheck calls whose results are ignored below cannot make
            // it return false.
            if (!StillConnected() || !path.IsSameRoute(PhysicalPath.OnDemand.ForNewFlow())) return false;
            if (capture.SystemProxy)
            {
                ProtectedRequestCheck.CheckProxy(port);
                ProtectedRequestCheck.CheckTargets(port, verifiedProxyTargets);
            }
            // With TUN capture, an IPv4 or IPv6 adapter index that moved since sampling fails the
            // check.
            if (capture.Tun && ProtectedRequestCheck.CheckAdapter(adapter) != adapterIndex) return false;
            if (capture.Tun && PureIpv6Check.AdapterIndex(adapter) != v6Index) return false;
            foreach (var address in verifiedV6)
                ProtectedRequestCheck.CheckRoute(address, v6Index);
            foreach (var address in verifiedTargets)
                ProtectedRequestCheck.CheckRoute(address, adapterIndex);
            return true;
        }
    }

    /// <summary>
    /// Window state taken when a step failed. Unchanged requires the very same selected node
    /// object, not just a matching one, plus the same network generation, owner, capture and
    /// routing.
    /// </summary>
    private sealed class FailureSnapshot
    {
        public long failedNetwork;
        public string failedOwner = "";
        public Node? failedNode;
        public GuardCapture failedCapture;
        public RoutingMode failedRouting;
        public DiagnosticRun run = null!;

        internal bool Unchanged() =>
            NetworkGeneration.Changed == failedNetwork && run.scope.window.DiagnosticOwner() == failedOwner
            && ReferenceEquals(run.scope.window.selected, failedNode) && run.scope.window.guardCapture == failedCapture
            && run.scope.window.preferences.Mode == failedRouting;
    }

    private sealed class RouteSearch
    {
        public MainWindow window = null!;
        public TextBox query = null!;
        public StackPanel list = null!;
        public Button favorites = null!;
        public RouteLists results = null!;

        /// <summary>
        /// Each keystroke stores the query on the window and re-renders the current list.
        /// </summary>
        internal void OnQueryChanged(object sender, TextChangedEventArgs e)
        {
            window.search = query.Text;
            window.RenderNodes(list, null);
        }

        internal Task ToggleFavorites()
        {
            // The search is cleared first, so the filtered list is not narrowed further by an old
            // query.
            window.search = "";
            query.Text = "";
            // The focused route control is captured before the list is swapped, then passed to
            // BuildRouteRows.
            var focused = list.IsKeyboardFocusWithin ? FocusedRouteControl() : null;
            window.favoritesOnly = !window.favoritesOnly;
            favorites.Content = Label("star", "收藏", 15, window.favoritesOnly ? "Amber" : "Accent");
            // The list for the new mode becomes both this search's list and the window's visible
            // list. It is rebuilt when empty or when focus has to be carried over.
            window.visibleRouteList = list = results.Show(window.favoritesOnly);
            if (list.Children.Count == 0 || focused != null)
                window.BuildRouteRows(list, focused);
            return Task.CompletedTask;
        }

        internal async Task RefreshLatenciesAsync()
        {
            if (window.preview || window.catalogue is null) return;
            // Notice entries are not probed; measured latencies overwrite earlier ones by id, and
            // only the list visible after the await is re-rendered.
            var measured = await ProbeBatch(window.catalogue.Nodes.Where(n => !n.Notice).ToArray(), window.lifetime.Token);
            foreach (var (id, latency) in measured)
                window.latencies[id] = latency;
            var visible = window.visibleRouteList;
            if (visible != null) window.RenderNodes(visible, null);
        }

        /// <summary>
        /// In preview the sync completes at once; otherwise it runs through window.Work.
        /// </summary>
        internal Task SyncAsync() => window.preview ? Task.CompletedTask : window.Work(window.Sync);
    }

    /// <summary>
    /// Switches the active exit to target, or back to the guard matching front when target is null.
    /// It throws before switching if the guard left the catalogue or no attempt or exit selector
    /// exists.
    /// </summary>
    private async Task ApplyTemporary(Node? target, string? leaseId, DateTimeOffset end, Node front)
    {
        var owner = TemporaryOwner();
        var guard = catalogue?.Nodes.FirstOrDefault(n => SameCheckNode(n, front))
            ?? throw new InvalidDataException("守护节点已从订阅移除。");
        var attempt = activeAttempt ?? throw new InvalidDataException("GUARD_NOT_READY");
        var select = selectActiveExit ?? throw new InvalidDataException("GUARD_NOT_READY");
        // manualSwitchTarget is set only for the duration of the select call and is cleared in
        // finally even if the call throws.
        manualSwitchTarget = target ?? guard;
        try
        {
            await select(manualSwitchTarget);
        }
        finally
        {
            manualSwitchTarget = null;
        }
        // A lost session, changed owner, closing window, or revoked or replaced attempt after the
        // await turns the switch into a cancellation, and nothing is recorded.
        if (!api.HasSession || owner != TemporaryOwner() || closing || attempt.Revoked || !ReferenceEquals(attempt, activeAttempt))
            throw new OperationCanceledException();
        // temporaryParent holds the guard only while a temporary exit is active; ListsNode uses it
        // to accept the temporary node through its parent.
        temporaryParent = target is null ? null : guard;
        temporaryNode = target;
        temporaryLease = leaseId;
        temporaryEnd = end;
        selected = target ?? guard;
        if (activeAttempt != null) activeAttempt.Node = selected;
        temporaryExitLabel = target?.Name;
        if (target is null) ShowGuardNotice("已停止使用临时 IP，已恢复原守护节点。");
        if (!temporaryPageVisible && tab == 0) Render();
        if (target is null) return;
        // If the lease has ended by the time the switch finished, it is undone back to the guard
        // and reported as expired.
        if (DateTimeOffset.UtcNow >= end)
        {
            await ApplyTemporary(null, null, default, guard);
            throw new InvalidDataException("TEMPORARY_EXPIRED");
        }
        // The expiry watcher is started without being awaited and runs under the window's lifetime
        // token.
        _ = GuardTemporary(target, end, lifetime.Token, owner);
    }
}

public partial class MainWindow
{
    private sealed partial class DiagnosticPage
    {
        /// <summary>
        /// The round's environment and line evidence, made by its first snapshot; the path check
        /// holds the runtime sampled once the guard connected, for the later route and request
        /// checks. A new round clears both.
        /// </summary>
        private DiagnosticRun? round;
        private PathCheck? pathCheck;

        /// <summary>
        /// Records the capture environment before or after the round; only the before snapshot is
        /// returned, and null when the page or session changed meanwhile.
        /// </summary>
        private async Task<CaptureEnvironment?> CaptureEnvironmentAsync(bool after, ConnectionTrace? check, CancellationToken ct)
        {
            // The first call of a round builds its state from the selected node and session; later
            // calls reuse it, keeping the first call's token and trace.
            round ??= new DiagnosticRun
            {
                scope = this, check = check, ct = ct, sampledNode = window.selected!,
                sampledSession = window.api.SessionIdentity ?? "", current = -1,
            };
            await round.RecordEnvironmentAsync(after);
            return after ? null : round.before;
        }

        /// <summary>
        /// The first call keeps the runtime it is given in the round's path check; every call then
        /// asks whether the connection still is that runtime.
        /// </summary>
        private bool ExactRuntime(string owner, Node node, GuardCapture capture, RoutingMode routing, string? session,
            ActiveAttempt? attempt, DesktopProxySession? proxy, string? adapter, long revision, Node? parent)
        {
            // Without a round, a bare one is made with no trace and a default token that never
            // cancels.
            pathCheck ??= new PathCheck
            {
                run = round ?? new DiagnosticRun { scope = this, sampledNode = node, current = -1 },
                node = node, parent = parent, fresh = window.catalogue!, owner = owner, capture = capture,
                routing = routing, network = NetworkGeneration.Changed, revision = revision, attempt = attempt,
                sessionIdentity = session ?? "", proxy = proxy!, adapter = adapter ?? "", path = PhysicalPath.OnDemand,
            };
            return pathCheck.StillConnected();
        }

        /// <summary>
        /// True while the connection, its exit path, its entries and every route proven by this
        /// round are unchanged.
        /// </summary>
        private bool GuardStillExact() => pathCheck?.RoutesIntact() == true;

        /// <summary>
        /// Requests the check targets through the system proxy on port; the reached targets are
        /// kept for the route checks that follow.
        /// </summary>
        private Task<bool> ProxyEntryAsync(int port, List<Uri> targets, long network, string? adapter, bool traced)
        {
            // Requires ExactRuntime to have created the path check; the caller's list becomes the
            // one the probe fills.
            pathCheck!.port = port;
            pathCheck.verifiedProxyTargets = targets;
            return pathCheck.ProbeTargetsAsync(true);
        }

        /// <summary>
        /// Requests the check targets with no explicit proxy, which the TUN adapter at adapterIndex
        /// must carry; the reached addresses are kept for the route checks that follow.
        /// </summary>
        private Task<bool> DirectIpv4Async(int adapterIndex, List<IPAddress> targets, long network, string? adapter, bool traced)
        {
            // Requires ExactRuntime to have created the path check; the caller's address list
            // becomes the one the probe fills.
            pathCheck!.adapterIndex = adapterIndex;
            pathCheck.verifiedTargets = targets;
            return pathCheck.ProbeTargetsAsync(false);
        }
    }
}

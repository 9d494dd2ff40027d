/*
 * Nested helper classes of the main window that hold the state each UI callback or background task
 * needs, so handlers can be plain instance methods. Per-program traffic is read off the UI thread
 * for the chosen period and page, and any result the user has moved past is discarded. The startup
 * preference and the countdown ring react to control events and keep their last good state. Node
 * recovery lazily filters catalogue nodes and verifies them one by one until one passes. The
 * update installer downloads and checks a package, then stops the connection before returning the
 * installer path.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Nortavia.Core;
using Nortavia.Core.ProcessUsage;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    sealed partial class ProcessUsageView
    {
        public MainWindow window = null!;
        public long epoch;
        public StackPanel results = null!;
        private bool loading;

        /// <summary>
        /// The read returns at most 129 rows from the offset, of which 128 are shown, so the pages
        /// move by 128.
        /// </summary>
        internal Task PreviousPage() { window.processUsageOffset = Math.Max(0, window.processUsageOffset - 128); return Load(); }
        internal Task NextPage() { window.processUsageOffset += 128; return Load(); }

        internal async Task Load()
        {
            // Returns without work while a load is running or once this page's epoch no longer
            // matches the window's, so overlapping or stale loads never touch the results panel.
            if (loading || window.pageEpoch != epoch) return;
            loading = true;
            // Period and offset are captured here so the check after the awaits can tell whether
            // the user changed either meanwhile.
            int period = window.processUsagePeriod;
            int pageOffset = window.processUsageOffset;
            try
            {
                // Awaited before the query so anything it writes is in the database when the read
                // runs.
                await window.FlushProcessTraffic();
                // Day boundaries use a fixed UTC+8 offset instead of the machine's zone; Day(n) is
                // midnight n days from today at that offset.
                TimeSpan offset = TimeSpan.FromHours(8);
                DateTimeOffset now = DateTimeOffset.UtcNow.ToOffset(offset);
                DateTimeOffset Day(int days) => new(now.Date.AddDays(days), offset);
                DateTimeOffset today = Day(0);
                // Period 1 covers yesterday only, from yesterday's midnight to today's; 2 and 3
                // span seven and thirty days counting today, e.g. period 2 on day D runs from
                // midnight of D-6 to now; any other value means today so far.
                DateTimeOffset from = window.processUsagePeriod switch
                {
                    1 => Day(-1),
                    2 => Day(-6),
                    3 => Day(-29),
                    _ => today,
                };
                DateTimeOffset to = window.processUsagePeriod == 1 ? today : now;
                string account = window.ProcessAccountKey();
                // The account key is read on the UI thread, then the database is opened, read and
                // disposed on a pool thread so the UI stays responsive.
                ProcessUsageRow[] rows = await Task.Run(() =>
                {
                    using LocalProcessUsage usage = window.ProcessDatabase(account);
                    return usage.Read(from, to, window.processUsageOffset);
                });
                // Drops the rows if the page was replaced or the period or offset changed during
                // the awaits, leaving a newer load's output in place.
                if (window.pageEpoch != epoch || period != window.processUsagePeriod || pageOffset != window.processUsageOffset) return;
                results.Children.Clear();
                if (window.processUsageError.Length > 0)
                    results.Children.Add(window.Caption(window.processUsageError));
                if (rows.Length == 0)
                    results.Children.Add(window.Caption("该周期暂无记录。连接后产生代理流量即可查看。"));
                // At most 128 rows are shown, and amounts are formatted with the invariant culture
                // so separators don't follow the user's locale.
                foreach (ProcessUsageRow row in rows.Take(128))
                {
                    (decimal upload, decimal download) = ProcessTrafficCharge.Directions(row.Upload, row.Download);
                    results.Children.Add(Divider(12));
                    results.Children.Add(window.Text(row.Name, 15, true));
                    results.Children.Add(window.Text("上传 " + Bytes(upload.ToString(CultureInfo.InvariantCulture)) + " · 下载 " + Bytes(download.ToString(CultureInfo.InvariantCulture)), 15, false));
                }
                // A previous-page button appears past the first page; a next-page button appears
                // only when the read returned more than the 128 rows shown.
                if (window.processUsageOffset > 0)
                    results.Children.Add(window.Button("上一页", PreviousPage, false));
                if (rows.Length > 128)
                    results.Children.Add(window.Button("下一页", NextPage, false));
            }
            catch (Exception exception) when (exception is IOException or DllNotFoundException or UnauthorizedAccessException)
            {
                // Storage and native-library failures replace the panel with a message only if
                // this page is still current; any other exception propagates.
                if (window.pageEpoch == epoch)
                {
                    results.Children.Clear();
                    results.Children.Add(window.Caption("本地统计暂不可用，VPN连接不受影响。"));
                }
            }
            finally
            {
                // Cleared in every case so a later Load can run.
                loading = false;
            }
        }
    }

    /// <summary>
    /// Keeps the last persisted state so each change can be compared with it and reverted to it.
    /// </summary>
    sealed class StartupToggle
    {
        public ToggleButton toggle = null!;
        public bool saved;
        public Action<bool> save = null!;
        public MainWindow window = null!;

        internal void Changed(object sender, RoutedEventArgs args)
        {
            // The switch does nothing while an update runs or the window closes.
            if (window.updateBusy || window.closing) return;
            bool enabled = toggle.IsChecked == true;
            // Skipping when the toggle already matches the saved state means that resetting
            // IsChecked after a failed save, which can raise this handler again, doesn't save
            // again.
            if (enabled == saved) return;
            try
            {
                save(enabled);
                // Updated only after save returns, so a failed save leaves the old state as the
                // one to restore.
                saved = enabled;
                window.Notice.Text = "启动偏好已保存，下次启动时生效。";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or Win32Exception)
            {
                toggle.IsChecked = saved;
                window.Notice.Text = "启动偏好未能保存，请重试。";
            }
        }
    }

    sealed class ExpiryRing
    {
        public DateTimeOffset end;
        public TextBlock label = null!;
        public System.Windows.Shapes.Path arc = null!;
        public TextBlock state = null!;
        public DispatcherTimer timer = null!;
        public DateTimeOffset start;

        internal void Update()
        {
            // Seconds left are floored at zero and rounded up, so 0.2 s left still shows 00:00:01
            // rather than expiry.
            double remaining = Math.Max(0, (end - DateTimeOffset.UtcNow).TotalSeconds);
            long seconds = (long)Math.Ceiling(remaining);
            // Hours are not wrapped into days: 90061 seconds shows 25:01:01.
            // The last five minutes read as about to expire.
            label.Text = seconds == 0 ? "已到期" : $"{(seconds <= 300 ? "即将到期" : "剩余")} {seconds / 3600:D2}:{seconds / 60 % 60:D2}:{seconds % 60:D2}";
            if (seconds == 0)
            {
                arc.Data = null;
                state.Text = "已到期";
                timer.Stop();
                return;
            }
            // The fraction is remaining time over the start-to-end span, with the span floored at
            // one second to avoid dividing by zero and capped just below 1, since an arc whose end
            // equals its start draws nothing.
            double fraction = Math.Clamp(remaining / Math.Max(1, (end - start).TotalSeconds), 0, 0.999999);
            double angle = fraction * 2 * Math.PI;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                // The arc starts at the top of a circle centred at (8, 8) with radius 6.5 and
                // sweeps clockwise; the large-arc flag is set past half, e.g. fraction 0.75 ends
                // at (1.5, 8), the leftmost point.
                context.BeginFigure(new Point(8, 1.5), false, false);
                context.ArcTo(new Point(8 + 6.5 * Math.Sin(angle), 8 - 6.5 * Math.Cos(angle)), new Size(6.5, 6.5), 0, fraction > 0.5, SweepDirection.Clockwise, true, false);
            }
            // Frozen geometry is immutable and can't be changed after it's assigned to the path.
            geometry.Freeze();
            arc.Data = geometry;
        }

        internal void Tick(object? sender, EventArgs args) => Update();

        internal void Loaded(object sender, RoutedEventArgs args)
        {
            // The timer starts on load and the ring is drawn at once instead of waiting for the
            // first tick.
            timer.Start();
            Update();
        }

        internal void Unloaded(object sender, RoutedEventArgs args) => timer.Stop();
    }

    sealed class NodeRecovery
    {
        public MainWindow window = null!;
        public Func<bool> stillNeeded = null!;
        public Node current = null!;
        /// <summary>
        /// The line whose fault started the search; current is the recovery's origin, which sets
        /// the scope.
        /// </summary>
        public Node failing = null!;
        public (ReconnectMode Mode, IReadOnlyList<Node> Nodes) snapshot;
        public HashSet<string> attempted = null!;
        public CancellationToken ct;
        public Func<Node, CancellationToken, Task<VerifiedChoice>>? workerVerify;
        public VerifiedChoice selected = null!;

        /// <summary>
        /// The same snapshot as the running connection's: a temporary exit pins reconnect off.
        /// </summary>
        internal (ReconnectMode, IReadOnlyList<Node>) Snapshot() => ProxyConnection.CurrentSnapshot(window);

        internal async Task<VerifiedChoice?> FindReplacement(IReadOnlyList<Node>? nodes)
        {
            if (nodes is null || !stillNeeded()) return null;
            // Filtering is lazy, so attempted.Add runs only as candidates are enumerated; each
            // endpoint is tried once across every search sharing this set, and being last it marks
            // only nodes that passed the other checks.
            IEnumerable<Node> candidates = nodes.Where(n => n.Automatic
                && n.EndpointKey != failing.EndpointKey
                && RecoveryPolicy.InScope(current, n, snapshot.Mode)
                && TransportFactory.Unsupported(n) is null
                && attempted.Add(n.EndpointKey));
            try
            {
                // Runs before any probing; an IOException here ends the search with no
                // replacement, unless cancellation was requested, in which case it propagates.
                PhysicalPath.OnDemand.ForNewFlow();
            }
            catch (IOException) when (!ct.IsCancellationRequested)
            {
                return null;
            }
            return await IdleProxyHealth.FirstVerified(candidates, async (candidate, token) =>
            {
                try
                {
                    // Rechecked for every candidate so probing stops once recovery is no longer
                    // needed.
                    if (!stillNeeded()) return null;
                    // When workerVerify is set it replaces the built-in transport verification.
                    if (workerVerify is not null) return await workerVerify(candidate, token);
                    IProxyTransport transport = await TunnelWorker.VerifiedTransport(candidate, PhysicalPath.OnDemand, token, null);
                    return new VerifiedChoice(candidate, transport, 0, null);
                }
                catch (Exception exception) when (!token.IsCancellationRequested && TunnelWorker.IsProbeFailure(exception))
                {
                    // A probe failure rejects only this candidate and lets the search continue;
                    // failures after cancellation propagate.
                    return null;
                }
            }, stillNeeded, ct);
        }

        internal IReadOnlyList<Node>? Nodes() => window.catalogue?.Nodes;

        internal bool SelectionStillValid()
        {
            // The choice holds only while the reconnect mode still matches the snapshot, recovery
            // is still needed, and the catalogue still has the selected node with the same id and
            // endpoint, automatic and in scope under the current mode.
            if (window.preferences.Reconnect == snapshot.Mode && stillNeeded())
            {
                var catalogue = window.catalogue;
                if (catalogue is null) return false;
                return catalogue.Nodes.Any(IsSelected);
            }
            return false;
        }

        bool IsSelected(Node node) =>
            node.Id == selected.Node.Id
            && node.EndpointKey == selected.Node.EndpointKey
            && node.Automatic
            && RecoveryPolicy.InScope(current, node, window.preferences.Reconnect);
    }

    sealed class LimitedSync
    {
        public CancellationTokenSource limit = null!;
        public NodeRecovery recovery = null!;

        /// <summary>
        /// Passes limit's token, so cancelling limit ends this sync.
        /// </summary>
        internal Task Run() => recovery.window.Sync(false, limit.Token);
    }

    sealed class UpdateInstall
    {
        public CancellationTokenSource cancellation = null!;
        public UpdateProgressDialog dialog = null!;
        public ClientUpdate release = null!;
        public MainWindow window = null!;

        internal void Cancel() => cancellation.Cancel();

        internal async Task<string?> Install()
        {
            // Yields first so the caller gets the task back before the download begins.
            await Task.Yield();
            try
            {
                var progress = new Progress<UpdateDownloadProgress>(dialog.Report);
                // The package goes into the storage directory's updates folder; Progress posts
                // each report to the context it was created on.
                string installer = await release.Download(Path.Combine(window.storage.DirectoryPath, "updates"), window.storage.Secret("session"), null, cancellation.Token, progress);
                // Rechecked because a cancel can arrive just as the download finishes.
                cancellation.Token.ThrowIfCancellationRequested();
                // Packages that aren't executables stop at the ready state and need manual
                // installation.
                if (!installer.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    dialog.InstalledPackageReady();
                    window.Notice.Text = "更新包已下载并校验，需要手动完成安装。";
                    return null;
                }
                // An executable whose product name doesn't match is rejected as
                // InvalidDataException, which shows the failed-check message below.
                if (FileVersionInfo.GetVersionInfo(installer).ProductName != "NortaVia Native Installer")
                    throw new InvalidDataException("UPDATE_CLIENT_FAMILY");
                cancellation.Token.ThrowIfCancellationRequested();
                dialog.PreparingInstall();
                // Awaiting an empty Render-priority dispatch lets the dialog draw its preparing
                // state before the connection is stopped.
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                await window.StopAsync();
                dialog.CloseForInstall();
                return installer;
            }
            catch (OperationCanceledException)
            {
                dialog.Finish("更新已取消", "未安装新版本。");
                window.Notice.Text = "更新已取消。";
                return null;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or HttpRequestException or UnauthorizedAccessException)
            {
                // A timeout is recognised only by an IOException with the message UPDATE_TIMEOUT;
                // InvalidDataException gets the check-failed text and the rest get the network
                // text.
                bool timedOut = exception is IOException && exception.Message == "UPDATE_TIMEOUT";
                dialog.Finish(
                    timedOut ? "更新超时" : "更新未完成",
                    timedOut ? "下载等待超时，请重新检测更新。" : exception is InvalidDataException ? "更新包校验未通过，请重新检测更新。" : "下载未完成，请检查网络后重试。");
                window.Notice.Text = timedOut ? "更新下载超时，当前版本仍可使用。" : "更新未完成，当前版本仍可使用。";
                return null;
            }
        }
    }

    sealed partial class ProxyConnection
    {
        public MainWindow window = null!;
        public DesktopProxySession proxy = null!;
        public Node node = null!;
        public string geo = null!;
        public CancellationToken ct;
        public ConnectionTrace trace = null!;
        public bool tun;
        public Action<TunnelStatus> status = null!;

        internal (ReconnectMode, IReadOnlyList<Node>) Snapshot() =>
            window.Dispatcher.Invoke<(ReconnectMode, IReadOnlyList<Node>)>(() => CurrentSnapshot(window));

        internal static (ReconnectMode, IReadOnlyList<Node>) CurrentSnapshot(MainWindow window)
        {
            // A temporary node or manual switch target in the temporary-proxy group pins the
            // snapshot to that one node with reconnect off; otherwise it's the preference and the
            // catalogue list, empty when there is none.
            Node? temporary = window.temporaryNode ?? window.manualSwitchTarget;
            if (temporary is null || temporary.GroupId != "temporary-proxy")
                return (window.preferences.Reconnect, window.catalogue?.Nodes ?? Array.Empty<Node>());
            return (ReconnectMode.Off, new[] { temporary });
        }

        internal async Task SwitchTo(Node next)
        {
            // The node is verified first; if cancellation arrived meanwhile, the new transport is
            // disposed and cancellation thrown, so the session keeps its old transport.
            IProxyTransport verified = await TunnelWorker.VerifiedTransport(next, PhysicalPath.OnDemand, ct, trace);
            if (ct.IsCancellationRequested)
            {
                await verified.DisposeAsync();
                ct.ThrowIfCancellationRequested();
            }
            await proxy.Replace(next, PhysicalPath.OnDemand, verified);
            // Reports Connected with NODE_SWITCHED and the new node's id.
            status(new TunnelStatus(ConnectionPhase.Connected, "NODE_SWITCHED", 0, 0, null, null, null, null, null, 0, null, null, next.Id, 0, 0, 0));
        }

        /// <summary>
        /// Records the exception of a failed dispose task in the trace.
        /// </summary>
        internal void RecordDisposeFailure(Task task) =>
            trace.Record("RECOVERY_TRANSPORT_DISPOSE", "FAIL", task.Exception, 0, 0, 0, null, null, null);

        internal Task EnableSystemSettings(CancellationToken token) => proxy.EnableSystemSettings(trace, token);
    }

    sealed partial class ProxyConnectionRun
    {
        public RoutingMode mode;
        public TunnelStatus? lastStatus;
        public CancellationTokenSource both = null!;
        public object gate = null!;
        public (Node Node, PhysicalPath Path, IProxyTransport? Transport)? pending;
        public TaskCompletionSource<bool>? manualResult;
        public Channel<TunnelStatus> faultReports = null!;
        public Node active = null!;
        public CancellationTokenSource? selecting;
        public ProxyConnection connection = null!;

        internal Task<Node> Start() =>
            connection.proxy.Start(connection.node, mode, connection.geo, connection.ct, connection.trace, connection.Snapshot, connection.tun);

        internal Task RunQuietly() =>
            connection.proxy.Run(_ => { }, (_, _, _, _) => Task.FromResult<Node>(null!), both.Token, connection.trace, true, null);
    }
}

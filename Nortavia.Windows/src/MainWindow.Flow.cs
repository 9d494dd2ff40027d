/*
 * Joins the window's events to its pages and flows. Render rebuilds the current tab; TabClick
 * switches tabs and keeps each tab's scroll position. LoginClick signs in through ControlApi and
 * SyncAfterLogin loads the first catalogue before the account view shows; Sync, SetCatalogue,
 * LoadUsage and CheckUpdate refresh what the server holds, and RefreshTick repeats the line
 * refresh at the chosen interval. ConnectionStatus takes the run's status reports onto the
 * window's thread, where they become the runtime, the phase and the per-process traffic queue.
 * SelectVerified looks for a verified replacement node, syncing the catalogue once within a limit
 * when the first search finds none. ClosingWindow hides to the tray, or stops the connection
 * before the window really closes.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Nortavia.Core;
using Nortavia.Core.ProcessUsage;

namespace Nortavia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// False while a page that keeps state of its own is shown, so a background refresh does not
    /// replace it.
    /// </summary>
    private bool OnTabRoot => !editingAccountSecurity && !temporaryPageVisible && !diagnosticVisible && !processUsageVisible;

    /// <summary>
    /// Rebuilds the current tab's page from the window fields: connection, routes, usage or the
    /// account. Clear ends the page that was shown and moves pageEpoch on.
    /// </summary>
    private void Render()
    {
        if (closing && closeReady) return;
        Clear();
        UpdateNavigation();
        UpdateTrayStatus();
        switch (tab)
        {
            case 0: ConnectionPage(); break;
            case 1: RoutesPage(null); break;
            case 2: UsagePage(); break;
            default: AccountPage(); break;
        }
    }

    /// <summary>
    /// The tab buttons carry their index as a string Tag. The page scroll of the tab being left is
    /// kept and given back when that tab returns.
    /// </summary>
    private void TabClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string value } || !int.TryParse(value, out var next)) return;
        scroll[tab] = PageScroll.VerticalOffset;
        tab = next;
        Render();
        Dispatcher.InvokeAsync(() => PageScroll.ScrollToVerticalOffset(scroll.GetValueOrDefault(tab)), DispatcherPriority.Loaded);
        // The usage tab fetches its lists when it is opened without them.
        if (tab == 2 && usage is null) _ = LoadUsage(false);
    }

    /// <summary>
    /// Switches from the login view to the account view and draws the current tab.
    /// </summary>
    private void ShowAccount()
    {
        LoginView.Visibility = Visibility.Collapsed;
        MainView.Visibility = Navigation.Visibility = Visibility.Visible;
        Render();
    }

    /// <summary>
    /// The login button needs an e-mail and a password, or, after a sign-in whose first sync
    /// failed, only the session; it is off while a sign-in or sync runs.
    /// </summary>
    private void UpdateLoginAvailability() =>
        LoginButton.IsEnabled = !busy && (loginSyncPending && api.HasSession || Email.Text.Trim().Length > 0 && Password.Password.Length > 0);

    /// <summary>
    /// Signs in with the typed e-mail and password, then loads the first catalogue. When a
    /// sign-in succeeded but its sync failed, the next click only retries the sync.
    /// </summary>
    private async void LoginClick(object sender, RoutedEventArgs e)
    {
        if (busy || preview) return;
        busy = true;
        UpdateLoginAvailability();
        try
        {
            if (!(loginSyncPending && api.HasSession))
            {
                Notice.Text = "正在登录…";
                await api.Login(Email.Text.Trim(), Password.Password, lifetime.Token);
                Password.Clear();
            }
            await SyncAfterLogin();
        }
        catch (LoginFailureException failure) { Notice.Text = failure.UserMessage; }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) { Error(error, "登录后未能同步线路，请重试。"); }
        finally
        {
            busy = false;
            UpdateLoginAvailability();
            // The page drawn during the sign-in has its guard button and mode switches off.
            Redraw();
        }
    }

    /// <summary>
    /// Loads the first catalogue of a new session; the account view shows once it arrived. Until
    /// then loginSyncPending stays set, which LoadCatalogueAsync clears.
    /// </summary>
    private async Task SyncAfterLogin()
    {
        loginSyncPending = true;
        UpdateLoginAvailability();
        Notice.Text = "正在同步线路与账户资料…";
        await LoadCatalogueAsync(null, true);
        if (catalogue is not null && LoginView.Visibility == Visibility.Visible) ShowAccount();
        _ = LoadUsage(false);
    }

    private Task Sync() => Sync(true);

    /// <summary>
    /// Refreshes the catalogue. Without a token, failures are shown and a lost session returns to
    /// the login view; with one, they reach the caller.
    /// </summary>
    private async Task Sync(bool redraw, CancellationToken? cancellation = null)
    {
        if (preview || !api.HasSession) return;
        try { await LoadCatalogueAsync(cancellation, redraw); }
        catch (Exception error) when (cancellation is null && !lifetime.IsCancellationRequested)
        {
            if (!api.HasSession) SessionLost();
            else Error(error, "线路与账户资料未能更新，请稍后重试。");
        }
    }

    /// <summary>
    /// The server no longer knows the session: the connection stops and the login view returns.
    /// </summary>
    private async void SessionLost()
    {
        try { if (TunnelRequested) await EndGuard(); } catch (Exception error) { Error(error); }
        catalogue = null; selected = null; usage = null;
        LoginView.Visibility = Visibility.Visible; MainView.Visibility = Navigation.Visibility = Visibility.Collapsed;
        Notice.Text = "登录已过期，请重新登录。";
        UpdateLoginAvailability();
    }

    /// <summary>
    /// Applies a loaded catalogue: the saved line is selected when nothing is, and the account
    /// view shows it unless a page with its own state is open.
    /// </summary>
    private void SetCatalogue()
    {
        if (catalogue is null) return;
        selected ??= Node.Preferred(catalogue.Nodes, preferences.SelectedId);
        if (LoginView.Visibility == Visibility.Visible) ShowAccount();
        else if (OnTabRoot) Render();
    }

    /// <summary>
    /// Loads the usage lists. A manual refresh also refreshes the account figures and reports a
    /// failure; the usage tab is redrawn when it is still the page shown.
    /// </summary>
    private async Task LoadUsage(bool manual)
    {
        if (preview || !api.HasSession) return;
        var epoch = pageEpoch;
        try
        {
            if (manual) await LoadCatalogueAsync(lifetime.Token, false);
            usage = await UsageSnapshot.Load((page, ct) => api.Request("/api/user/usage?page=" + page, "GET", null, ct), lifetime.Token);
        }
        catch (Exception error) when (!lifetime.IsCancellationRequested)
        {
            if (manual) Error(error, "用量暂时无法刷新，请稍后重试。");
            return;
        }
        if (tab == 2 && (epoch == pageEpoch || manual) && OnTabRoot) Render();
    }

    /// <summary>
    /// Asks for the latest release. An automatic check runs at most every six hours and only
    /// prompts after the snooze time; a declined automatic prompt is snoozed for a day. An
    /// accepted update is downloaded, checked and started.
    /// </summary>
    private async Task CheckUpdate(bool manual)
    {
        if (preview || updateBusy || updateDialog || closing) return;
        var now = DateTimeOffset.UtcNow;
        if (!manual && now - lastUpdateCheck < TimeSpan.FromHours(6)) return;
        lastUpdateCheck = now;
        ClientUpdate release;
        try
        {
            var notice = await api.Updates(lifetime.Token);
            // The release may come wrapped in a data envelope; a reply without one is no update.
            var manifest = notice.ValueKind == JsonValueKind.Object && notice.TryGetProperty("data", out var data) ? data : notice;
            if (manifest.ValueKind != JsonValueKind.Object || !manifest.TryGetProperty("version_code", out _))
            {
                if (manual) Notice.Text = "当前已是最新版本。";
                return;
            }
            release = ClientUpdate.Parse(manifest, now);
        }
        catch (Exception error) when (!lifetime.IsCancellationRequested)
        {
            if (manual) Error(error, "暂时无法检查更新，请稍后重试。");
            return;
        }
        if (!Versions.Newer(release.Version, release.Code))
        {
            if (manual) Notice.Text = "当前已是最新版本。";
            return;
        }
        if (!ClientUpdate.MayPrompt(preferences, manual, now)) return;
        bool accepted;
        updateDialog = true;
        try { accepted = new UpdateDialog(release.Version) { Owner = this }.ShowDialog() == true; }
        finally { updateDialog = false; }
        if (!accepted)
        {
            if (!manual) { preferences.SnoozedUntil = now.AddHours(24); Save(); }
            return;
        }
        updateBusy = true;
        Render();
        try
        {
            if (await DownloadForInstall(release) is { } installer) LaunchInstaller(installer);
        }
        finally
        {
            updateBusy = false;
            if (!closing) Render();
        }
    }

    /// <summary>
    /// Preferences are written at once, except in preview.
    /// </summary>
    private void Save()
    {
        if (!preview) storage.Save(preferences);
    }

    /// <summary>
    /// Runs every minute; the lines are refreshed once the chosen interval has passed since the
    /// last refresh.
    /// </summary>
    private async void RefreshTick(object? sender, EventArgs e)
    {
        if (preview || closing || timedRefreshRunning || !api.HasSession || busy) return;
        var now = Environment.TickCount64;
        // The interval in force now is measured from the last refresh, so a shorter choice counts at once.
        if (lastAutomaticRefresh == 0) lastAutomaticRefresh = now;
        if (now - lastAutomaticRefresh < preferences.RefreshMinutes * 60_000L) return;
        timedRefreshRunning = true;
        try { await Sync(OnTabRoot && tab == 1); }
        finally
        {
            timedRefreshRunning = false;
            lastAutomaticRefresh = Environment.TickCount64;
        }
    }

    /// <summary>
    /// A system colour or theme change recolours the resources and redraws the page, whose
    /// woodcuts follow the theme.
    /// </summary>
    private void SystemThemeChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle)) return;
        Dispatcher.InvokeAsync(() =>
        {
            if (closing) return;
            ApplyTheme();
            Redraw();
        });
    }

    /// <summary>
    /// NetworkGeneration records the change itself. Latencies measured on the old network are
    /// dropped, and a shown check result is tested for staleness at once.
    /// </summary>
    private void NetworkAddressChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(() =>
    {
        latencies.Clear();
        diagnosticPage?.ClassifyInvalidation(sender, e);
        if (tab == 1 && OnTabRoot && visibleRouteList is { } list) RenderNodes(list);
    });

    /// <summary>
    /// Remembers collapsed route groups by the key in the section's automation id; events of
    /// nested expanders are ignored.
    /// </summary>
    private void GroupExpanded(object sender, RoutedEventArgs e)
    {
        if (sender is not Expander section || !ReferenceEquals(e.OriginalSource, section)) return;
        var key = AutomationProperties.GetAutomationId(section)["route-group:".Length..];
        if (section.IsExpanded) collapsedRouteGroups.Remove(key); else collapsedRouteGroups.Add(key);
    }

    /// <summary>
    /// The route list shows lines whose name, group or region contains the search text, only the
    /// starred ones while the favourites filter is on.
    /// </summary>
    private bool Matches(Node node)
    {
        if (favoritesOnly && !preferences.Favorites.Contains(node.Id)) return false;
        var term = search.Trim();
        return term.Length == 0 || node.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || node.GroupName.Contains(term, StringComparison.OrdinalIgnoreCase)
            || node.RegionCode?.Contains(term, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Measures one line over the physical path within five seconds; a failed measurement drops
    /// its old value.
    /// </summary>
    private async Task MeasureNode(Node node)
    {
        if (preview) return;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        limit.CancelAfter(TimeSpan.FromSeconds(5));
        try { latencies[node.Id] = await NodeProbe.Measure(node, PhysicalPath.OnDemand.ForNewFlow(), limit.Token); }
        catch (Exception error) when (!lifetime.IsCancellationRequested && error is IOException or System.Net.Sockets.SocketException or OperationCanceledException or TimeoutException)
        {
            latencies.Remove(node.Id);
            Notice.Text = node.Name + " 测速未完成。";
        }
        if (visibleRouteList is { } list) RenderNodes(list);
    }

    /// <summary>
    /// Measures the lines eight at a time, each within five seconds; only the lines that answered
    /// are returned.
    /// </summary>
    private static async Task<(string Id, double Latency)[]> ProbeBatch(Node[] nodes, CancellationToken ct)
    {
        using var gate = new SemaphoreSlim(8);
        var probes = nodes.Select(async node =>
        {
            await gate.WaitAsync(ct);
            try
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(TimeSpan.FromSeconds(5));
                return ((string Id, double Latency)?)(node.Id, await NodeProbe.Measure(node, PhysicalPath.OnDemand.ForNewFlow(), limit.Token));
            }
            catch (Exception error) when (!ct.IsCancellationRequested && error is IOException or System.Net.Sockets.SocketException or OperationCanceledException or TimeoutException)
            {
                return null;
            }
            finally { gate.Release(); }
        }).ToArray();
        return (await Task.WhenAll(probes)).Where(result => result is not null).Select(result => result!.Value).ToArray();
    }

    private void ShowGuardNotice(string text)
    {
        guardNotice = text;
        Notice.Text = text;
    }

    private void ClearGuardNotice() => guardNotice = null;

    /// <summary>
    /// Names a failed start by its cause; any other error is explained by CheckProblem.
    /// </summary>
    private static string GuardStartMessage(Exception error, bool tun) => error switch
    {
        StartupProxyFailure failure => failure.UserMessage,
        SystemProxySetupException => "系统代理未能开启，请检查当前用户的代理设置权限后重试。",
        Win32Exception { NativeErrorCode: 1223 } => "已取消 Windows 授权，TUN 模式未开启。",
        _ => (tun ? "TUN 连接未能完成。" : "连接未能完成。") + CheckProblem(error)
    };

    /// <summary>
    /// True while the page that captured epoch is still the one shown.
    /// </summary>
    private bool IsCurrentPage(long epoch) => epoch == pageEpoch && !closing;

    /// <summary>
    /// Process usage is kept per account: the trimmed, lower-cased e-mail's SHA-256, in hex.
    /// </summary>
    private string ProcessAccountKey() =>
        "account-" + DiagnosticDraft.Digest(Bootstrap("account", "email").Trim().ToLowerInvariant());

    /// <summary>
    /// Opens the account's local usage database; without an account the current one is used.
    /// </summary>
    private LocalProcessUsage ProcessDatabase(string? account = null) =>
        new(Path.Combine(storage.DirectoryPath, "process-usage", (account ?? ProcessAccountKey()) + ".db"));

    /// <summary>
    /// Takes one status of the run owned by owner onto the window's thread. Worker events go to
    /// the journal and traffic deltas to the per-process queue under the attempt's account; a
    /// status of the current attempt then becomes the runtime and the phase, and a reported node
    /// becomes the attempt's node.
    /// </summary>
    private void ConnectionStatus(TunnelStatus value, CancellationTokenSource owner, string account) => Dispatcher.InvokeAsync(() =>
    {
        var journal = ConnectionLog;
        TunnelDiagnostics.Import(value, new ConnectionTrace(connectionTraceId, activeAttempt?.Node, journal.Add), journal.Add);
        if (value.ProcessTraffic is { Length: > 0 } deltas) QueueProcessTraffic(deltas, account);
        if (value.Code.StartsWith("PROCESS_USAGE", StringComparison.Ordinal)) return;
        if (!ReferenceEquals(connection, owner) || owner.IsCancellationRequested || stoppingConnection) return;
        var previous = phase;
        var previousNode = runtime?.ActiveNodeId;
        runtime = value;
        if (value.ActiveNodeId is { } id && activeAttempt is { Revoked: false } attempt && attempt.Node.Id != id
            && (catalogue?.Nodes.FirstOrDefault(n => n.Id == id) ?? new[] { temporaryNode, manualSwitchTarget }.FirstOrDefault(n => n?.Id == id)) is { } moved)
        {
            attempt.Node = moved;
            if (temporaryNode is null) selected = moved;
        }
        if (value.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected or ConnectionPhase.Reconnecting) phase = value.Phase;
        else if (value.Phase == ConnectionPhase.Failed)
        {
            phase = ConnectionPhase.Failed;
            ShowGuardNotice(GuardCheckProblem(value, null));
        }
        if (phase == ConnectionPhase.Connected && previous != ConnectionPhase.Connected && recoveryOrigin is { } origin && catalogue is not null)
            origin.Refresh(catalogue.Nodes);
        if (phase != previous || previousNode != value.ActiveNodeId) diagnosticRevision++;
        if (phase != previous) Redraw();
        else refreshConnectionProgress?.Invoke();
    });

    /// <summary>
    /// Redraws the current tab only while a tab's root page shows, so a sub-page such as the
    /// connection check keeps its state; Render refreshes the tray itself, and without a redraw
    /// the tray is refreshed alone.
    /// </summary>
    private void Redraw()
    {
        if (MainView.Visibility == Visibility.Visible && OnTabRoot) Render();
        else UpdateTrayStatus();
    }

    /// <summary>
    /// Looks for a verified node to replace current among the catalogue's automatic, in-scope
    /// lines. When none passes, the catalogue is synced once within ten seconds and the search
    /// runs again over the fresh list. The choice must still belong to the catalogue and the
    /// reconnect mode afterwards, and pass accept when given; otherwise it is disposed. With
    /// verify, candidates are verified by it, such as the tunnel's worker, instead of from here.
    /// </summary>
    private async Task<VerifiedChoice?> SelectVerified(Node current, Func<bool> stillNeeded, CancellationToken ct,
        Func<Node, CancellationToken, Task<bool>>? accept = null, Func<Node, CancellationToken, Task<VerifiedChoice?>>? verify = null)
    {
        var recovery = await Dispatcher.InvokeAsync(() => new NodeRecovery
        {
            // Recovery scope is taken from the line the attempt started on, re-anchored through
            // every catalogue refresh since; the failing line's endpoint is the one left out.
            window = this, stillNeeded = stillNeeded, current = recoveryOrigin?.Current ?? current, failing = current,
            attempted = new(StringComparer.Ordinal), ct = ct, workerVerify = verify!,
        });
        recovery.snapshot = await Dispatcher.InvokeAsync(() => recovery.Snapshot());
        var choice = await recovery.FindReplacement(await Dispatcher.InvokeAsync(recovery.Nodes));
        if (choice is null && stillNeeded())
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(10));
            var sync = new LimitedSync { limit = limit, recovery = recovery };
            try { await Dispatcher.InvokeAsync(sync.Run).Task.Unwrap(); }
            catch (Exception error) when (!ct.IsCancellationRequested && error is not LoginFailureException) { }
            choice = await recovery.FindReplacement(await Dispatcher.InvokeAsync(recovery.Nodes));
        }
        if (choice is null) return null;
        recovery.selected = choice;
        if (!await Dispatcher.InvokeAsync(recovery.SelectionStillValid) || accept is not null && !await accept(choice.Node, ct))
        {
            await choice.DisposeAsync();
            return null;
        }
        return choice;
    }

    /// <summary>
    /// The check card's frame follows high-contrast brushes while it is loaded.
    /// </summary>
    private void CheckFrame(object sender, RoutedEventArgs e) => diagnosticPage?.Attach(sender, e);

    private void FinishCheckFrame(object sender, RoutedEventArgs e) => FinishCheckFrame();

    /// <summary>
    /// Leaving the check page, or its card unloading, stops the check and its timer and detaches
    /// the high-contrast handler; it runs once per page.
    /// </summary>
    private void FinishCheckFrame()
    {
        if (diagnosticPage is not { } page) return;
        diagnosticPage = null;
        page.Detach(page.frame, new RoutedEventArgs());
        page.Close();
    }

    /// <summary>
    /// Closing hides the window to the tray unless an exit was asked for or Windows is ending the
    /// session. A real close first stops the connection, saves the queued traffic and then closes
    /// again once that finished.
    /// </summary>
    private async void ClosingWindow(object? sender, CancelEventArgs e)
    {
        if (closeReady)
        {
            SystemEvents.UserPreferenceChanged -= SystemThemeChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
            refresh.Stop();
            return;
        }
        e.Cancel = true;
        if (closeToTray && !exitRequested && !sessionEnding)
        {
            Hide();
            return;
        }
        if (closing) return;
        closing = true;
        startupConnection.Cancel();
        try
        {
            if (TunnelRequested || connection is not null) await (stopConnectionTask ??= StopAsync());
            else await DrainProcessTraffic();
        }
        // A stop that fails still lets the window close.
        catch (Exception) { }
        finally
        {
            lifetime.Cancel();
            closeReady = true;
            _ = Dispatcher.InvokeAsync(Close);
        }
    }
}

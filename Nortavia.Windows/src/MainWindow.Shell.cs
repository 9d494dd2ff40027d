/*
 * Buffers per-process traffic deltas in memory and writes them to a local usage database on a
 * background task, one account at a time, then reads them back for the process usage page. The
 * same window lays out the login form, saves the start-at-login and auto-connect switches and
 * starts the first connection, draws the lease badge and countdown, and shows recent orders in a
 * small dialog. It also owns the tray icon and its menu, and downloads and starts updates. The
 * traffic code shares processUsagePending and processUsageFlush under processUsageGate, so only
 * one flush writes at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    void QueueProcessTraffic(ProcessUsage.ProcessTrafficDelta[] deltas, string? account = null)
    {
        lock (processUsageGate)
        {
            // Deltas older than the 31 days the local store keeps are dropped, so rows that clock
            // or storage faults keep from being saved cannot stay queued forever.
            processUsagePending.RemoveAll(p =>
                p.Delta.Bucket < DateTimeOffset.UtcNow.AddDays(-31).ToUnixTimeSeconds() / 300);
            // Only the first 32 deltas of a call are taken, and rows with a negative count or an
            // owner or name longer than 160 characters are dropped.
            foreach (var delta in deltas.Take(32))
            {
                if (delta.Upload is < 0 || delta.Download is < 0 || delta.Owner.Length > 160 || delta.Name.Length > 160) continue;
                var value = delta;
                // At 8192 queued rows every new delta goes to one overflow owner, even if its own
                // owner already has a row, so it merges into a single row per account and bucket.
                if (processUsagePending.Count >= 8192)
                {
                    // Preserve capacity for all accounts. The overflow row is private and idempotent.
                    value = delta with { Owner = "overflow", Name = "其他进程（本机存储待恢复）" };
                }
                // The merge key is account, multiplier, bucket and owner; Name is not part of it, so a
                // merged row keeps the name of the first delta.
                var index = processUsagePending.FindIndex(p => p.Account == account && p.Multiplier == ProcessUsage.ProcessTrafficCharge.Factor && p.Delta.Bucket == value.Bucket && p.Delta.Owner == value.Owner);
                if (index < 0) processUsagePending.Add((value, ProcessUsage.ProcessTrafficCharge.Factor, account!));
                else
                {
                    var current = processUsagePending[index].Delta;
                    // The sums are checked, so an overflow throws OverflowException out of this
                    // method; deltas merged earlier in the same call stay queued.
                    processUsagePending[index] = (current with { Upload = checked(current.Upload + value.Upload), Download = checked(current.Download + value.Download) }, ProcessUsage.ProcessTrafficCharge.Factor, account!);
                }
            }
        }
        // processUsageLastFlush is set inside FlushProcessTraffic, so this path starts at most one
        // flush every five seconds; the call is not awaited.
        if (DateTimeOffset.UtcNow - processUsageLastFlush >= TimeSpan.FromSeconds(5)) _ = FlushProcessTraffic();
    }

    Task FlushProcessTraffic()
    {
        (ProcessUsage.ProcessTrafficDelta Delta, decimal Multiplier, string Account)[] batch;
        lock (processUsageGate)
        {
            // A flush is single-flight. While one runs, callers get the running task, and rows
            // queued since then wait for the next flush.
            if (!processUsageFlush.IsCompleted) return processUsageFlush;
            processUsageLastFlush = DateTimeOffset.UtcNow;
            // The rows are copied and cleared under the lock, so queuing can go on while the
            // database write runs off the lock.
            batch = processUsagePending.ToArray();
            processUsagePending.Clear();
            return processUsageFlush = Task.Run(() =>
            {
                var failed = false;
                // Each account opens its own database, so a failure for one account does not stop
                // the others.
                foreach (var group in batch.GroupBy(p => p.Account))
                {
                    try
                    {
                        using var usage = ProcessDatabase(group.Key);
                        // The multiplier is widened to decimal? because AddMany takes a nullable multiplier.
                        usage.AddMany(group.Select(p => (p.Delta, Multiplier: (decimal?)p.Multiplier)));
                    }
                    catch (Exception exception) when (
                        exception is IOException or UnauthorizedAccessException or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
                    {
                        // Put this account group back ahead of newer samples; another account may still save.
                        lock (processUsageGate) processUsagePending.InsertRange(0, group);
                        failed = true;
                    }
                }
                // The message is set only after all groups are done, and the usage page shows it
                // under the totals; any exception not listed above faults the task and leaves this
                // value as it was.
                processUsageError = failed ? "本地统计暂未保存，请检查存储空间和访问权限。" : "";
            });
        }
    }

    async Task DrainProcessTraffic()
    {
        // The first flush may be one already running that did not take the newest rows, or it may
        // put failed groups back, so one more flush runs if rows remain.
        await FlushProcessTraffic();
        bool retry;
        lock (processUsageGate) retry = processUsagePending.Count > 0;
        if (retry) await FlushProcessTraffic();
    }

    async void ProcessUsagePage()
    {
        // Back runs leavePage before leaving, which clears processUsageVisible.
        Back("进程用量", () => { leavePage?.Invoke(); ShowAccount(); });
        processUsageVisible = true; leavePage = () => processUsageVisible = false;
        // pageEpoch is checked against this copy after each await, so a page that was left stops
        // loading and never starts its timer.
        var epoch = pageEpoch;
        var card = Card();
        card.Children.Add(Caption("本设备进程归因估算。账户总量以用量页为准。"));
        var periods = new ComboBox { ItemsSource = new[] { "今日", "昨日", "近7天", "近30天" }, SelectedIndex = processUsagePeriod, MinHeight = 36 };
        card.Children.Add(periods); var results = new StackPanel(); card.Children.Add(results);
        // The view reads the chosen period and page from the window fields and drops results the
        // user has moved past.
        var view = new ProcessUsageView { window = this, epoch = epoch, results = results };
        periods.SelectionChanged += async (_, _) => { processUsagePeriod = periods.SelectedIndex; processUsageOffset = 0; await view.Load(); };
        await view.Load();
        if (epoch != pageEpoch) return;
        // The three-second refresh starts only after the first load finishes and the page is still
        // current; each tick goes through the same epoch checks in Load.
        pageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        pageTimer.Tick += async (_, _) => await view.Load();
        pageTimer.Start();
    }

    void ArrangeLogin()
    {
        // ViewportWidth leaves out the scroll bar but is zero before layout, so ActualWidth is
        // used until then; if both are zero, nothing is arranged yet.
        var width = LoginView.ViewportWidth > 0 ? LoginView.ViewportWidth : LoginView.ActualWidth;
        if (width <= 0) return;
        var wide = width >= 760;
        // The grid is rebuilt only when the width crosses 760, for example from 800 to 700, not on
        // every resize.
        if (loginWide != wide)
        {
            loginWide = wide;
            // When wide, the intro and form sit side by side in star columns of 0.9 and 1.1 with a
            // 40-pixel gap; when narrow, there is one column and the form moves to row 1, under
            // the intro.
            LoginLayout.ColumnDefinitions[0].Width = new GridLength(wide ? .9 : 1, GridUnitType.Star);
            LoginLayout.ColumnDefinitions[1].Width = new GridLength(wide ? 40 : 0);
            LoginLayout.ColumnDefinitions[2].Width = wide ? new GridLength(1.1, GridUnitType.Star) : new GridLength(0);
            LoginLayout.RowDefinitions[0].Height = wide ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            LoginLayout.RowDefinitions[1].Height = wide ? new GridLength(0) : GridLength.Auto;
            Grid.SetColumn(LoginForm, wide ? 2 : 0); Grid.SetRow(LoginForm, wide ? 0 : 1);
            LoginIntro.Margin = new Thickness(0, 0, 0, wide ? 0 : 18);
            LoginHeader.Margin = new Thickness(0, wide ? 20 : 4, 0, 0);
        }
        // In wide mode the layout is at least as tall as the viewport less its own margins; the
        // 0.5 tolerance stops sub-pixel changes from setting MinHeight again and forcing another
        // layout pass.
        var minimumHeight = wide ? Math.Max(0, LoginView.ViewportHeight - LoginLayout.Margin.Top - LoginLayout.Margin.Bottom) : 0;
        if (Math.Abs(LoginLayout.MinHeight - minimumHeight) > .5) LoginLayout.MinHeight = minimumHeight;
    }

    void StartupSettings(StackPanel card)
    {
        StartupOption(card, "start-with-windows", "开机自启动", "登录 Windows 后启动老狗", preferences.StartWithWindows, SetStartWithWindows);
        card.Children.Add(Divider(22));
        StartupOption(card, "auto-connect", "启动后自动连接", "恢复登录后通过系统代理连接所选线路", preferences.AutoConnect, SetAutoConnect);
    }

    void StartupOption(StackPanel card, string tag, string title, string detail, bool value, Action<bool> save)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold });
        var captionItem = Caption(detail); captionItem.Margin = new(0, 6, 18, 0); captionItem.TextWrapping = TextWrapping.Wrap; text.Children.Add(captionItem);
        // Switches are disabled while an update runs or the window closes, and Changed checks the
        // same flags again.
        var toggle = new System.Windows.Controls.Primitives.ToggleButton { Tag = tag, IsChecked = value, IsEnabled = !updateBusy && !closing, VerticalAlignment = VerticalAlignment.Center };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "TunSwitch");
        System.Windows.Automation.AutomationProperties.SetName(toggle, title);
        // The switch's helper keeps the last value that was stored. When a save fails, IsChecked is
        // set back, which raises Changed again; the value then equals saved, so that second event
        // does nothing.
        var startup = new StartupToggle { toggle = toggle, saved = value, save = save, window = this };
        toggle.Checked += startup.Changed; toggle.Unchecked += startup.Changed;
        card.Children.Add(Row(text, toggle, 12));
    }

    void SetStartWithWindows(bool value)
    {
        // In preview only the value in memory changes; no startup entry or file is written.
        if (preview) { preferences.StartWithWindows = value; return; }
        var old = preferences.StartWithWindows;
        // The old startup entry is read first, so if saving preferences fails after Apply, both
        // the preference and the entry are put back before the exception reaches the switch.
        var oldEntry = WindowsStartup.Read();
        WindowsStartup.Apply(value);
        try { preferences.StartWithWindows = value; storage.Save(preferences); }
        catch { preferences.StartWithWindows = old; WindowsStartup.Write(oldEntry); throw; }
    }

    void SetAutoConnect(bool value)
    {
        var old = preferences.AutoConnect;
        preferences.AutoConnect = value;
        try { if (!preview) storage.Save(preferences); }
        catch { preferences.AutoConnect = old; throw; }
        // Turning auto-connect off also cancels a first connection that has not started yet.
        if (!value) startupConnection.Cancel();
    }

    void QueueStartupConnection()
    {
        if (preview || closing || !startupConnection.Pending) return;
        // ContextIdle runs this after pending layout and input, and the conditions are checked
        // again because they may change before it runs.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // lastSync still at default means no catalogue has been synced yet, so there is no
            // line to connect to.
            if (closing || busy || !preferences.AutoConnect || lastSync == default) return;
            // A line can be used only if it is not a notice entry and TransportFactory.Unsupported
            // reports no reason against it.
            var supported = selected is { Notice: false } && TransportFactory.Unsupported(selected) == null;
            // TryBegin decides from the session, the line and the phase whether this first
            // connection may start; when it returns false, nothing connects.
            if (!startupConnection.TryBegin(api.HasSession, supported, phase)) return;
            try { await ConnectAsync(); }
            catch (Exception exception) { if (!closing) Error(exception); }
        }, DispatcherPriority.ContextIdle);
    }

    async Task RetryStartupCatalogue()
    {
        try
        {
            // Sessions can become valid a little after the window first renders.
            foreach (var seconds in new[] { 5, 10, 20, 30 })
            {
                if (closing || !startupConnection.Pending || !api.HasSession || lastSync != default) return;
                await Task.Delay(TimeSpan.FromSeconds(seconds), lifetime.Token);
                if (closing || !startupConnection.Pending || !api.HasSession || lastSync != default) return;
                // A Sync is skipped while busy, but the loop goes on to the next wait.
                if (!busy) try { await Sync(); } catch (Exception exception) { if (!closing) Error(exception); }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// The given label is restyled in place. Live uses a green dot on a green tint at alpha 27;
    /// otherwise the dot uses the Muted resource and the tint is gray at alpha 21.
    /// </summary>
    static Border LeaseBadge(TextBlock label, bool live)
    {
        label.Margin = new(0);
        label.FontWeight = FontWeights.SemiBold;
        label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var dot = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Margin = new(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
        if (live)
        {
            dot.Fill = new SolidColorBrush(Color.FromRgb(0x2f, 0xc3, 0x69));
        }
        else dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Muted");
        content.Children.Add(dot); content.Children.Add(label);
        return new Border { Child = content, Padding = new(8, 3, 8, 3), CornerRadius = new(12), Background = new SolidColorBrush(live ? Color.FromArgb(27, 47, 195, 105) : Color.FromArgb(21, 128, 128, 128)) };
    }

    static void HighlightLease(Border surface)
    {
        var attention = new SolidColorBrush(Color.FromRgb(0x2f, 0xc3, 0x69));
        surface.BorderBrush = attention; surface.BorderThickness = new(1.6);
        // The pulse runs only when client-area animation is on and high contrast is off; otherwise
        // the border stays a solid green.
        if (System.Windows.SystemParameters.ClientAreaAnimation && !System.Windows.SystemParameters.HighContrast)
        {
            // Opacity goes from 0.52 to 1 over 1.35 seconds and back, with no end, capped at 20
            // frames per second; the brush is new for each call, so each surface has its own
            // animation.
            var pulse = new System.Windows.Media.Animation.DoubleAnimation(.52, 1, TimeSpan.FromSeconds(1.35)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(pulse, 20);
            attention.BeginAnimation(System.Windows.Media.Brush.OpacityProperty, pulse);
        }
    }

    FrameworkElement LeaseClock(DateTimeOffset end, DateTimeOffset start, TextBlock state)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 8) };
        var mark = new Grid { Width = 16, Height = 16, Margin = new(0, 0, 8, 0) };
        mark.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = Brush("Line"), StrokeThickness = 2.5 });
        var arc = new System.Windows.Shapes.Path { Stroke = Brush("Accent"), StrokeThickness = 2.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        mark.Children.Add(arc);
        panel.Children.Add(mark);
        var label = Caption("");
        panel.Children.Add(label);
        panel.ToolTip = end.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The ring redraws the arc and the countdown every second while the panel is loaded, and
        // once right away so the label has text before the first tick; at expiry it marks the
        // lease's state and stops.
        var ring = new ExpiryRing { end = end, start = start, label = label, arc = arc, state = state, timer = timer };
        timer.Tick += ring.Tick;
        panel.Loaded += ring.Loaded;
        panel.Unloaded += ring.Unloaded;
        ring.Update();
        return panel;
    }

    void ShowTemporaryHistory(JsonElement catalog)
    {
        var window = new Window { Title = "最近订单明细", Owner = this, Width = 440, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        window.SetResourceReference(Control.BackgroundProperty, "Paper");
        window.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
        var panel = new StackPanel { Margin = new(20) };
        // Rows are read only from a non-empty "operations" array; each row needs state, quantity
        // and createdAt, and item when quantity is above 1, or GetProperty throws.
        if (catalog.ValueKind == JsonValueKind.Object && catalog.TryGetProperty("operations", out var rows) && rows.GetArrayLength() > 0)
            foreach (var row in rows.EnumerateArray())
            {
                var state = row.GetProperty("state").GetString();
                // Any state that is not listed here gets the last label.
                var name = state == "DELIVERED" ? "已交付" : state == "REFUNDED" ? "已退款" : state == "REVIEW" ? "已退款 · 交付待核查" : state == "RESERVED" ? "已受理" : state == "SUBMITTED" ? "交付中" : "待确认";
                var quantity = row.GetProperty("quantity").GetInt32();
                var date = row.GetProperty("createdAt").GetDateTimeOffset().ToLocalTime();
                var detail = date.ToString("MM-dd HH:mm");
                // item counts from zero, so item 0 of a quantity of 3 shows as 第 1 / 3 个.
                if (quantity > 1) detail += $" · 第 {row.GetProperty("item").GetInt32() + 1} / {quantity} 个";
                panel.Children.Add(Row(Text(name, 14, true), Caption(detail), 12));
                panel.Children.Add(Divider(8));
            }
        else panel.Children.Add(Caption("暂无最近订单"));
        // IsCancel lets this button and the Escape key close the modal window.
        panel.Children.Add(new Button { Content = "完成", IsCancel = true, MinHeight = 36 });
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.ShowDialog();
    }

    void InitializeTray()
    {
        // Calling this more than once does nothing; DisposeTray sets trayIcon back to null.
        if (trayIcon is not null) return;
        using var stream = System.Windows.Application.GetResourceStream(new Uri("resources/nortavia.ico", UriKind.Relative))!.Stream;
        trayImage = new System.Drawing.Icon(stream);
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // Tray menu and mouse events come from Windows Forms, so each action goes back to the WPF
        // dispatcher.
        menu.Items.Add("显示老狗", null, (_, _) => Dispatcher.InvokeAsync(RestoreFromTray));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("退出程序", null, (_, _) => Dispatcher.InvokeAsync(RequestExit));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // The disabled last menu item only shows the state text that UpdateTrayStatus sets.
        trayState = new() { Enabled = false }; menu.Items.Add(trayState);
        trayIcon = new() { Icon = trayImage, Text = "老狗", ContextMenuStrip = menu, Visible = true };
        UpdateTrayStatus();
        trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) Dispatcher.InvokeAsync(RestoreFromTray);
        };
        Closed += (_, _) => DisposeTray();
    }

    void UpdateTrayStatus()
    {
        if (trayIcon is null || trayImage is null) return;
        var state = phase switch
        {
            ConnectionPhase.Connected => "已连接",
            ConnectionPhase.Preparing => "准备中",
            ConnectionPhase.Connecting => "连接中",
            ConnectionPhase.Reconnecting => "正在重连",
            ConnectionPhase.Disconnecting => "正在断开",
            ConnectionPhase.Failed => "连接异常",
            _ => "未连接"
        };
        // Each phase's icon is made once and cached; DisposeTray disposes all of them.
        if (!stateIcons.TryGetValue(phase, out var icon))
        {
            icon = DogStatusArtwork.CreateIcon(phase);
            stateIcons[phase] = icon;
        }
        // The icon is set only when it is a different object, so repeated updates in the same
        // phase do not set the same icon again.
        if (!ReferenceEquals(trayIcon.Icon, icon)) trayIcon.Icon = icon;
        trayIcon.Text = "老狗 · " + state;
        if (trayState is not null) trayState.Text = "运行状态：" + state;
    }

    void RestoreFromTray()
    {
        if (closing) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    internal void RequestExit()
    {
        // The flag is set before Close so it is already true when the closing path runs.
        exitRequested = true;
        Close();
    }

    void DisposeTray()
    {
        if (trayIcon is not null)
        {
            // The icon is hidden before it is disposed so it leaves the notification area, and the
            // fields are cleared so InitializeTray can make a new one.
            trayIcon.Visible = false;
            trayIcon.ContextMenuStrip?.Dispose();
            trayIcon.Dispose();
            trayIcon = null;
        }
        trayImage?.Dispose();
        trayImage = null;
        foreach (var icon in stateIcons.Values) icon.Dispose();
        stateIcons.Clear();
        trayState = null;
    }

    void LaunchInstaller(string path)
    {
        // If the program's own directory is unknown, this throws before anything starts, and the
        // program keeps running.
        var directory = Path.GetDirectoryName(Environment.ProcessPath) ?? throw new IOException("UPDATE_DIRECTORY_UNKNOWN");
        // The installer gets this process's ID after --wait-pid and runs from the program's
        // directory; the program then closes itself.
        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            WorkingDirectory = directory,
            ArgumentList = { "--wait-pid", Environment.ProcessId.ToString() }
        });
        RequestExit();
    }

    async Task<string?> DownloadForInstall(ClientUpdate release)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // The dialog already owns session and network-failure copy; this window
        // deliberately contains no detail list or extra failure decision paths.
        var dialog = new UpdateProgressDialog(release.Version,
            release.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { Owner = this };
        // The install helper downloads and checks the package, stops the connection and closes
        // the dialog; its token is cancelled when the window lifetime ends or the dialog asks to
        // cancel.
        var install = new UpdateInstall { cancellation = cancellation, dialog = dialog, release = release, window = this };
        dialog.CancelRequested += install.Cancel;
        // The download starts before the modal dialog opens, so it runs while ShowDialog pumps
        // messages; progress reaches the dialog on this thread.
        var transfer = install.Install();
        dialog.ShowDialog();
        // The installer path comes only after the dialog has closed; a cancelled or failed
        // download has already been shown in the dialog and gives null.
        return await transfer;
    }
}

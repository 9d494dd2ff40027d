/*
 * Builds the guarded-connection screens and dialogs: the temporary-IP page with its payment and
 * region pickers, the route list, the reconnect-policy card and the status text for each
 * connection phase. The temporary page draws from a cached catalog first, then refreshes it. It
 * captures pageEpoch before awaiting so a late result is dropped once the user has moved to
 * another page. Route selection clears any temporary lease state before saving the choice and
 * connecting, so the two kinds of exit never overlap. Shared fields such as phase, selected,
 * activeAttempt and temporaryNode are read fresh on each render rather than cached.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Builds the payment confirmation window but does not show it, so the caller must set Owner
    /// and call ShowDialog. The result is true only when the accept button is clicked; Cancel or
    /// closing the window leaves it false.
    /// </summary>
    private Window TemporaryPaymentDialog(bool renewal, string region, int quantity, decimal unitPrice)
    {
        // The total is unit price times quantity with two decimals, e.g. 3 × 12.5 gives "¥37.50".
        // The same string appears in the headline and on the accept button.
        string amount = $"¥{quantity * unitPrice:F2}";
        Window dialog = new()
        {
            Title = renewal ? "确认续期" : "确认购买",
            Width = Math.Min(390, SystemParameters.WorkArea.Width),
            SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 64),
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.SetResourceReference(Control.BackgroundProperty, "Surface");
        dialog.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(Caption(renewal ? "本次预留金额" : "本次支付金额"));
        panel.Children.Add(Text(amount, 35, true));
        // A renewal keeps its existing exit, so region and quantity rows are shown only for a new
        // purchase.
        if (!renewal)
        {
            panel.Children.Add(Row(Caption("出口地区"), Text(region, 14, true), 12));
            panel.Children.Add(Row(Caption("购买数量"), Text($"{quantity} 个", 14), 12));
        }
        panel.Children.Add(Row(Caption("支付方式"), Text("账户余额", 14), 12));
        TextBlock notice = Caption(renewal ? "确认原 IP 续期后生效，未确认将退回余额。" : "交付后可在「我的临时 IP」中使用。");
        notice.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(notice);
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        Button accept = Button((renewal ? "确认预留 " : "确认支付 ") + amount, () => { dialog.DialogResult = true; return Task.CompletedTask; }, true);
        accept.MinHeight = 44;
        accept.Background = new SolidColorBrush(Color.FromRgb(19, 56, 48));
        accept.Foreground = Brushes.White;
        panel.Children.Add(accept);
        Button cancel = new() { Content = "取消", IsCancel = true, MinHeight = 38, HorizontalContentAlignment = HorizontalAlignment.Center };
        panel.Children.Add(cancel);
        ScrollViewer scroll = new() { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.SetResourceReference(Control.BackgroundProperty, "Surface");
        dialog.Content = scroll;
        // Initial focus goes to the cancel button, not the payment button, so a keypress on
        // opening activates cancel.
        dialog.Loaded += (_, _) => cancel.Focus();
        return dialog;
    }

    /// <summary>
    /// Shows a modal, searchable list of region code → display name pairs. It returns the chosen
    /// code, or null when the user leaves without a selection.
    /// </summary>
    private string? ChooseTemporaryRegion(IReadOnlyDictionary<string, string> regions)
    {
        Window dialog = new() { Title = "选择出口地区", Owner = this, Width = 390, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        dialog.SetResourceReference(Control.BackgroundProperty, "Surface");
        dialog.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
        DockPanel panel = new() { Margin = new Thickness(20) };
        TextBlock title = Text("选择出口地区", 20, true);
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        TextBlock hint = Caption("搜索名称或地区代码");
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);
        TextBox query = new() { Margin = new Thickness(0, 4, 0, 10), Padding = new Thickness(6) };
        AutomationProperties.SetName(query, "搜索名称或地区代码");
        DockPanel.SetDock(query, Dock.Top);
        panel.Children.Add(query);
        // Items are the dictionary pairs themselves. The list shows the name (Value) and
        // SelectedValue yields the code (Key).
        ListBox options = new() { DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        TextBlock empty = Caption("没有匹配的地区，请换个名称或代码");
        // The list and the "no match" caption share one grid cell; Filter toggles their visibility
        // so only one is shown.
        Grid list = new();
        list.Children.Add(options);
        list.Children.Add(empty);
        Button accept = new() { Content = "使用所选地区", IsDefault = true, Padding = new Thickness(8), Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(accept, Dock.Bottom);
        // The accept button is docked to the bottom before the list is added. The list is the
        // DockPanel's last child, so it fills the remaining space.
        panel.Children.Add(accept);
        panel.Children.Add(list);
        // The picker filters the list as the query changes, keeps accept enabled only while
        // something is selected, and closes the dialog with the chosen code; Escape closes it
        // without one.
        var picker = new RegionPicker { query = query, regions = regions, options = options, window = this, empty = empty, dialog = dialog, accept = accept };
        query.TextChanged += picker.QueryChanged;
        options.SelectionChanged += picker.SelectionChanged;
        accept.Click += picker.AcceptClick;
        options.MouseDoubleClick += picker.OptionsDoubleClick;
        dialog.KeyDown += picker.DialogKeyDown;
        dialog.Content = panel;
        dialog.Loaded += picker.DialogLoaded;
        // Fills the list once before showing. ShowDialog then blocks until one of the handlers
        // above sets DialogResult or the window is closed.
        picker.Filter();
        return dialog.ShowDialog() == true ? picker.code : null;
    }

    private Task TemporaryProxyPage() => TemporaryProxyPage(true);

    /// <summary>
    /// Renders the temporary-proxy page from the stored catalog at once. When refreshCatalog is
    /// true it then fetches a fresh catalog and re-renders with it.
    /// </summary>
    private async Task TemporaryProxyPage(bool refreshCatalog)
    {
        // Scroll resets only on entry; a re-render of the already visible page keeps the user's
        // position.
        bool firstVisit = !temporaryPageVisible;
        Back("临时代理", Render);
        if (firstVisit) PageScroll.ScrollToTop();
        Page.MaxWidth = 1040;
        temporaryPageVisible = true;
        // pageEpoch changes when another page is rendered. Comparing it after each await keeps a
        // slow refresh from drawing over a different page.
        long epoch = pageEpoch;
        Node? front = GuardedFront();
        string? active = temporaryLease;
        // The exit counts as live only when a lease exists, the tunnel is connected and the
        // running attempt uses the temporary node; a lease alone shows as recovering.
        bool exitLive = active != null && phase == ConnectionPhase.Connected && activeAttempt?.Node.Id == temporaryNode?.Id;
        SolidColorBrush pine = new(Color.FromRgb(19, 56, 48));
        SolidColorBrush chip = new(Color.FromRgb(198, 237, 209));
        StackPanel hero = Card();
        ((Border)hero.Parent).Background = pine;
        TextBlock guardLabel = Text("当前出口", 15, true);
        TextBlock state = Text(exitLive ? "临时 IP 使用中" : active != null || phase == ConnectionPhase.Reconnecting ? "恢复中" : front != null ? "守护已开启" : "未连接", 13, true);
        guardLabel.Foreground = chip;
        state.Foreground = chip;
        state.Margin = new Thickness(0);
        Border badge = new() { Child = state, CornerRadius = new CornerRadius(14), Padding = new Thickness(9, 3, 9, 3), Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)) };
        hero.Children.Add(Row(guardLabel, badge, 12));
        TextBlock headline = Text(exitLive ? temporaryNode!.Name : active != null ? "正在恢复临时出口" : front?.Name ?? "守护未连接", 24, true);
        headline.Foreground = Brushes.White;
        hero.Children.Add(headline);
        // The view renders each catalog snapshot into the page and keeps the latest one, so the
        // history button always shows the newest data. When the page is left, the visibility flag
        // is cleared so a later visit starts clean.
        var view = new TemporaryView { window = this, epoch = epoch, front = front!, active = active!, exitLive = exitLive, pine = pine, headline = headline };
        leavePage += view.Hide;
        Button history = Button("最近订单明细", view.ShowHistory, false);
        view.historyButton = history;
        history.HorizontalAlignment = HorizontalAlignment.Right;
        if (Page.Children[0] is Grid heading) heading.Children.Add(history);

        TextBlock loading = Caption("正在读取余额和 IP…");
        Page.Children.Add(loading);
        // Without a session no cache is read. The default element has ValueKind Undefined, which
        // the checks below treat as "no saved catalog".
        JsonElement saved = api.HasSession ? TemporaryCatalog.Read(storage, TemporaryOwner()) : default;
        // The pay button stays disabled on the first render while a refresh will follow.
        view.Render(saved, refreshCatalog);
        if (!refreshCatalog) { Page.Children.Remove(loading); return; }
        try
        {
            JsonElement data = await RefreshTemporaryCatalog();
            if (view.regionDialog != null) await view.regionDialog.Task;
            // If the user navigated away during the fetch, the result is discarded.
            if (pageEpoch != epoch) return;
            view.Render(data);
            Page.Children.Remove(loading);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            if (view.regionDialog != null) await view.regionDialog.Task;
            if (epoch != pageEpoch) return;
            // On failure the loading caption stays as an error notice. The page is redrawn from
            // the cache, or from the empty default when none exists.
            loading.Text = saved.ValueKind == JsonValueKind.Object ? "刷新失败，显示上次获取的余额和 IP。" : "暂时无法读取余额和临时 IP，已保留所选地区。";
            view.Render(saved);
        }
    }

    /// <summary>
    /// True while disconnected with an automatic connect still pending. It also needs auto-connect
    /// enabled, a session, and a selected route that is not a notice and whose transport is
    /// supported.
    /// </summary>
    private bool AwaitingAutomaticStartup => phase == ConnectionPhase.Disconnected && startupConnection.Pending && preferences.AutoConnect && api.HasSession && selected != null && !selected.Notice && TransportFactory.Unsupported(selected) == null;

    /// <summary>
    /// Maps the connection phase to status text. Reconnecting is split by cause: a startup backoff,
    /// a strict wait for the original route, or ordinary recovery.
    /// </summary>
    private string PhaseTitle() => phase switch
    {
        ConnectionPhase.Preparing => "准备线路",
        ConnectionPhase.Connecting => "正在连接",
        ConnectionPhase.Connected => "守护已开启",
        ConnectionPhase.Disconnecting => "正在断开",
        ConnectionPhase.Reconnecting => runtime?.StopReason == "STARTUP_BACKOFF" ? "正在自动重试连接" : preferences.Reconnect == ReconnectMode.OriginalLine ? "等待原线路恢复" : "正在自动恢复连接",
        ConnectionPhase.Failed => "连接未完成",
        _ => AwaitingAutomaticStartup ? "等待自动连接" : "尚未连接"
    };

    private FrameworkElement Spinner()
    {
        // The arc runs from the top to the left edge the long way round, a three-quarter circle.
        // The centered transform origin makes it spin in place.
        System.Windows.Shapes.Path arc = new() { Data = Geometry.Parse("M12 2 A10 10 0 1 1 2 12"), Stroke = Brushes.White, StrokeThickness = 2, Width = 24, Height = 24, RenderTransformOrigin = new Point(0.5, 0.5), Margin = new Thickness(0, 0, 12, 0) };
        RotateTransform rotation = new();
        arc.RenderTransform = rotation;
        // The spin runs only when Windows client-area animation is enabled and this is not a
        // preview. Otherwise the arc stays still.
        if (SystemParameters.ClientAreaAnimation && !preview)
            rotation.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        return arc;
    }

    /// <summary>
    /// Adds the reconnect-policy card. Its selector opens ChooseReconnect and shows the current
    /// policy title with a chevron.
    /// </summary>
    private void ConnectionPreferences()
    {
        StackPanel panel = Card();
        StackPanel title = Label("sliders", "连接偏好", 17, "PrimaryText");
        ((TextBlock)title.Children[1]).FontWeight = FontWeights.SemiBold;
        panel.Children.Add(title);
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        Border chip = new() { Child = Icon("reconnect", 20, "Accent"), Width = 32, Height = 32, CornerRadius = new CornerRadius(10) };
        chip.SetResourceReference(Border.BackgroundProperty, "AccentTint");
        row.Children.Add(chip);
        row.Children.Add(new TextBlock { Text = "节点故障策略", FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
        StackPanel choice = new() { Orientation = Orientation.Horizontal };
        TextBlock strategy = new() { Text = RecoveryPolicy.Title(preferences.Reconnect), FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        strategy.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        choice.Children.Add(strategy);
        FrameworkElement chevron = Icon("down", 10, "Accent");
        chevron.Margin = new Thickness(4, 0, 0, 0);
        choice.Children.Add(chevron);
        Button button = Plain(choice, ChooseReconnect);
        Grid selector = Row(row, button, 12);
        selector.Margin = new Thickness(0);
        // The policy can change only while no update runs and the connection is disconnected or
        // failed, never during an attempt or live session.
        selector.IsEnabled = !updateBusy && phase is ConnectionPhase.Disconnected or ConnectionPhase.Failed;
        PreferenceOptions(panel, selector);
    }

    private void UpdateGuardAvailability()
    {
        // The guard button stays enabled while an automatic start is pending or a tunnel is
        // requested, so the user can always cancel. Otherwise it needs a selected route, no busy
        // flag, and no disconnect in progress.
        if (guardButton != null) guardButton.IsEnabled = AwaitingAutomaticStartup || TunnelRequested || (selected != null && !busy && phase != ConnectionPhase.Disconnecting);
    }

    /// <summary>
    /// Returns the RouteAction tag of the focused control. RoutesPage receives it and re-focuses
    /// the matching control after a re-render.
    /// </summary>
    private static RouteAction? FocusedRouteControl() => (Keyboard.FocusedElement as FrameworkElement)?.Tag as RouteAction;

    /// <summary>
    /// Switches to the given route and starts connecting. Repeated clicks on the routes tab are
    /// ignored while a connection is preparing, connecting or disconnecting.
    /// </summary>
    private async Task ChooseRoute(Node node)
    {
        if (tab == 1 && phase is ConnectionPhase.Preparing or ConnectionPhase.Connecting or ConnectionPhase.Disconnecting) return;
        if (!preview && phase is ConnectionPhase.Connected or ConnectionPhase.Reconnecting)
        {
            Node? live = activeAttempt?.Node ?? selected;
            // Picking the route already running with the same tunnel settings only returns to the
            // home tab without reconnecting. Any other choice stops the live connection first.
            if (live?.Id == node.Id && live.SameTunnel(node)) { tab = 0; Render(); return; }
            await StopAsync();
        }
        // Temporary exit state is cleared so the new route is not treated as a temporary IP.
        temporaryParent = null;
        temporaryNode = null;
        temporaryLease = null;
        selected = node;
        preferences.SelectedId = node.Id;
        if (!preview) storage.Save(preferences);
        tab = 0;
        Render();
        if (!preview) await ConnectAsync();
    }

    /// <summary>
    /// Builds the route list page: search box, favourites filter, batch speed test and refresh
    /// tools, then the route rows. The focused argument restores keyboard focus after a re-render.
    /// </summary>
    private void RoutesPage(RouteAction? focused)
    {
        Heading("FIND YOUR WAY", "好线路，在这里。", "");
        ((FrameworkElement)Page.Children[^1]).Margin = new Thickness(0, 14, 0, 26);
        TextBox query = new() { Background = Brush("Surface"), Tag = "搜索城市、线路或分组", Text = search, BorderThickness = new Thickness(0), FontSize = 17, Padding = new Thickness(0), MinHeight = 28, Margin = new Thickness(10, 0, 0, 0) };
        AutomationProperties.SetName(query, "搜索城市、线路或分组");
        Grid searchBox = new();
        searchBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchBox.ColumnDefinitions.Add(new ColumnDefinition());
        searchBox.Children.Add(Icon("search", 20, "Muted"));
        Grid.SetColumn(query, 1);
        searchBox.Children.Add(query);
        Page.Children.Add(new Border { Child = searchBox, Padding = new Thickness(14), CornerRadius = new CornerRadius(16), Background = Brush("Surface"), Margin = new Thickness(0, 0, 0, 12) });
        RouteLists results = new();
        StackPanel list = results.Show(favoritesOnly);
        visibleRouteList = list;
        // The route search keeps the query, the visible list and the favourites filter; its methods
        // serve the search box and the tool buttons. Every keystroke stores the query in the
        // search field and rebuilds the visible list.
        var routes = new RouteSearch { window = this, query = query, list = list, results = results };
        query.TextChanged += routes.OnQueryChanged;
        Grid tools = new();
        tools.ColumnDefinitions.Add(new ColumnDefinition());
        tools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        tools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Toggling favourites also clears the search so the filtered list is not narrowed further
        // by an old query.
        Button favorites = Plain(Label("star", "收藏", 15, favoritesOnly ? "Amber" : "Accent"), routes.ToggleFavorites);
        routes.favorites = favorites;
        tools.Children.Add(favorites);
        Button speed = Button("", routes.RefreshLatenciesAsync, false);
        speed.SetResourceReference(StyleProperty, "RouteTool");
        speed.Content = Label("speed", "测速", 15, "Accent");
        speed.Padding = new Thickness(10, 0, 10, 0);
        speed.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(speed, 1);
        tools.Children.Add(speed);
        Button update = Button("", routes.SyncAsync, false);
        update.SetResourceReference(StyleProperty, "RouteTool");
        update.Content = Label("refresh", "更新", 15, "Accent");
        update.Padding = new Thickness(10, 0, 10, 0);
        update.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(update, 2);
        tools.Children.Add(update);
        Page.Children.Add(tools);
        Page.Children.Add(Caption("点选线路即可连接"));
        Page.Children.Add(results);
        RenderNodes(list, focused);
        // Each tool button is tagged with an empty id and its action name so FocusedRouteControl
        // can identify it. UpdateLayout runs before Focus so the new button is laid out when focus
        // moves to it.
        foreach ((Button button, string action) in new[] { (favorites, "filter"), (speed, "batch"), (update, "refresh") })
        {
            RouteAction route = new("", action);
            button.Tag = route;
            if (route == focused) { Page.UpdateLayout(); button.Focus(); }
        }
        // lastSync keeps its default until a sync has happened, so the caption appears only after
        // one. It shows the local short time.
        if (lastSync != default) Page.Children.Add(Caption("上次同步 " + lastSync.ToLocalTime().ToString("t")));
    }

    /// <summary>
    /// When the list sits inside a RouteLists, the other list is invalidated before this one is
    /// rebuilt.
    /// </summary>
    private void RenderNodes(StackPanel list, RouteAction? focused = null)
    {
        if (list.Parent is RouteLists lists) lists.InvalidateOther(list);
        BuildRouteRows(list, focused);
    }
}

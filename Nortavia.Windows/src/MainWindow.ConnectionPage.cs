/*
 * Builds the main connection page and runs the paid temporary-proxy flow, all driven by window
 * fields such as phase, preferences, temporaryLease and temporaryNode. ConnectionPage rebuilds the
 * page from those fields, and its click handlers change state and call Render to rebuild it again.
 * TemporaryAction checks that a connected front exists and shows a payment dialog. It then submits
 * an order under a storage-issued key and polls RefreshTemporaryCatalog until the order settles.
 * Exit switches go through SetTemporary, which the temporarySwitch semaphore serializes.
 * TemporaryOwner is compared before and after each await so that work for a previous account or
 * session stops.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using Nortavia.Core;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// The page is built from scratch on each call. Every handler below changes shared state and
    /// then calls Render, so the content always reflects the fields at build time.
    /// </summary>
    private void ConnectionPage()
    {
        var mark = new StackPanel { Width = 64, Margin = new Thickness(0, 14, 0, 0) };
        mark.Children.Add(DogMark(44));
        mark.Children.Add(new TextBlock { Text = "老狗", FontSize = 12, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
        FrameworkElement header = Header("YOUR DAILY COMPANION", "下一站，自由。", "");
        Grid top = Row(header, mark, 12);
        header.VerticalAlignment = mark.VerticalAlignment = VerticalAlignment.Top;
        top.Margin = new Thickness(0, 0, 0, 22);
        Page.Children.Add(top);

        StackPanel card = Card(null);
        var status = new StackPanel();
        status.Children.Add(Label("checkered", "连接状态", 13, "Muted"));
        TextBlock phaseText = Text(PhaseTitle(), 41, true);
        phaseText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        phaseText.Margin = new Thickness(0, 6, 0, 0);
        status.Children.Add(phaseText);
        card.Children.Add(Row(status, Woodcut(95), 12));
        card.Children.Add(Divider(12));

        var route = new StackPanel();
        route.Children.Add(Caption("当前线路"));
        route.Children.Add(Text(selected?.Name ?? "请选择可用线路", 17, true));
        Grid routeRow = Row(Row(Icon("location", 26, "Accent"), route, 12), Label("chevron", "切换", 13, "Muted"), 12);
        var routeInfo = (Grid)routeRow.Children[0];
        routeInfo.ColumnDefinitions[0].Width = GridLength.Auto;
        routeInfo.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        // Tapping the route row only sets tab to 1 and re-renders. It does not touch the
        // connection.
        var routeButton = Plain(routeRow, () =>
        {
            tab = 1;
            Render();
            return Task.CompletedTask;
        }, null);
        routeButton.MinHeight = 48;
        routeButton.Margin = new Thickness(0);
        card.Children.Add(routeButton);
        card.Children.Add(Divider(12));

        var modes = new Grid();
        string[] modeNames = { "智能分流", "全局守护" };
        for (int index = 0; index < modeNames.Length; index++)
        {
            modes.ColumnDefinitions.Add(new ColumnDefinition());
            // Copies the loop counter so each handler captures its own value. A C# for-loop
            // variable is shared, so capturing index directly would make both handlers see 2 after
            // the loop ends.
            int choice = index;
            // Compares by the enum's numeric value, so the order of modeNames must match
            // RoutingMode values 0 and 1.
            bool active = (int)preferences.Mode == index;
            var mode = Button(modeNames[index], () =>
            {
                // The new mode is saved at once, before the page is rebuilt.
                preferences.Mode = (RoutingMode)choice;
                storage.Save(preferences);
                Render();
                return Task.CompletedTask;
            }, false);
            mode.SetResourceReference(FrameworkElement.StyleProperty, "GuardModeSegment");
            mode.HorizontalContentAlignment = HorizontalAlignment.Center;
            mode.Foreground = active ? new SolidColorBrush(Color.FromRgb(26, 59, 51)) : Brush("Accent");
            mode.FontSize = 15;
            mode.FontWeight = active ? FontWeights.Bold : FontWeights.Medium;
            mode.MinHeight = 38;
            mode.Padding = new Thickness(12, 10, 12, 10);
            mode.Background = active ? new SolidColorBrush(Color.FromRgb(255, 228, 171)) : Brushes.Transparent;
            mode.BorderBrush = active ? mode.Foreground : Brushes.Transparent;
            mode.BorderThickness = new Thickness(1);
            // Mode buttons accept clicks only when phase is Disconnected or Failed.
            mode.IsEnabled = phase is ConnectionPhase.Disconnected or ConnectionPhase.Failed;
            AutomationProperties.SetItemStatus(mode, active ? "已选中" : "未选中");
            Grid.SetColumn(mode, index);
            modes.Children.Add(mode);
            // The paw image shares the active column. It is mirrored by a -1 ScaleTransform in the
            // right column and lifted 10 units. Hit testing is off so clicks reach the button
            // beneath.
            if (active)
            {
                var paw = new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/resources/woodcut-mode-paw.png")),
                    Width = 39,
                    Height = 25,
                    IsHitTestVisible = false,
                    HorizontalAlignment = index == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                var transform = new TransformGroup();
                transform.Children.Add(new ScaleTransform(index == 0 ? 1 : -1, 1));
                transform.Children.Add(new TranslateTransform(0, -10));
                paw.RenderTransform = transform;
                Grid.SetColumn(paw, index);
                modes.Children.Add(paw);
            }
        }
        card.Children.Add(new Border
        {
            Child = modes,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(24),
            Background = new SolidColorBrush(Color.FromArgb(25, 142, 142, 147))
        });

        // Snapshots phase and pending startup as drawn. The click handler compares against these
        // values so it can ignore a caption that no longer matches the current state.
        ConnectionPhase displayedPhase = phase;
        bool pendingStartup = AwaitingAutomaticStartup;
        // Disconnected and any other phase fall to the default arm, where a pending automatic startup
        // turns the action into cancelling it.
        string actionText = phase switch
        {
            ConnectionPhase.Preparing or ConnectionPhase.Connecting => "取消连接",
            ConnectionPhase.Disconnecting => "正在结束守护…",
            ConnectionPhase.Connected or ConnectionPhase.Reconnecting => "结束本次守护",
            ConnectionPhase.Failed => "重试连接",
            _ => pendingStartup ? "取消自动连接" : "开启守护"
        };
        var caption = new TextBlock { Text = actionText, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        // Preparing, Connecting and Disconnecting count as busy, and only those phases get a
        // spinner and the rotating border.
        bool busy = phase is ConnectionPhase.Preparing or ConnectionPhase.Connecting or ConnectionPhase.Disconnecting;
        FrameworkElement content = caption;
        if (busy)
        {
            var spinning = new StackPanel { Orientation = Orientation.Horizontal };
            spinning.Children.Add(Spinner());
            spinning.Children.Add(caption);
            content = spinning;
        }
        if (phase == ConnectionPhase.Connected)
        {
            var connected = new StackPanel { Orientation = Orientation.Horizontal };
            connected.Children.Add(new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = new SolidColorBrush(Color.FromRgb(161, 245, 196)),
                Margin = new Thickness(0, 0, 12, 0)
            });
            connected.Children.Add(caption);
            content = connected;
        }
        string icon = phase == ConnectionPhase.Connected ? "checkshield" : busy ? "shieldhalf" : "arrow";
        Grid actionRow = Row(content, Icon(icon, phase == ConnectionPhase.Connected ? 24 : 22, "White"), 12);
        // Declared before assignment so the handler can compare its own button against
        // guardButton.
        Button? button = null;
        button = Plain(actionRow, () =>
        {
            // Drops the click if a later build replaced this button, or if phase or pending
            // startup changed since drawing. For example, if phase moved from Connecting to
            // Connected before the page was rebuilt, a click on "cancel" does not end the new
            // connection.
            if (button != guardButton || phase != displayedPhase || pendingStartup != AwaitingAutomaticStartup)
                return Task.CompletedTask;
            // While an automatic startup is pending, the button cancels it instead of connecting.
            if (pendingStartup)
            {
                startupConnection.Cancel();
                Render();
                return Task.CompletedTask;
            }
            return ConnectAsync();
        }, new Thickness(20, 0, 20, 0));
        button.Tag = "connection-action";
        button.SetResourceReference(FrameworkElement.StyleProperty, "GuardConnection");
        button.Background = Brush("Ink");
        button.Margin = new Thickness(0, 28, 0, 0);
        // Marks this as the current action button, which the identity check in the handler relies
        // on.
        guardButton = button;
        UpdateGuardAvailability();
        if (phase == ConnectionPhase.Connected)
        {
            button.Background = new LinearGradientBrush(Color.FromRgb(31, 99, 74), Color.FromRgb(26, 59, 51), 45);
            button.BorderBrush = new SolidColorBrush(Color.FromArgb(160, 87, 212, 153));
            button.BorderThickness = new Thickness(1.5);
            button.Effect = new DropShadowEffect { Color = Color.FromRgb(87, 212, 153), BlurRadius = 11, Opacity = 0.2, ShadowDepth = 2 };
        }
        if (busy)
        {
            var ring = new LinearGradientBrush();
            ring.GradientStops.Add(new GradientStop(Color.FromArgb(26, 242, 168, 56), 0));
            ring.GradientStops.Add(new GradientStop(Color.FromRgb(242, 168, 56), 0.5));
            ring.GradientStops.Add(new GradientStop(Color.FromArgb(26, 242, 168, 56), 1));
            var rotation = new RotateTransform(0, 0.5, 0.5);
            ring.RelativeTransform = rotation;
            // The border rotates only when system client-area animation is on and the window is
            // not a preview. The animation is capped at 24 frames per second.
            if (SystemParameters.ClientAreaAnimation && !preview)
            {
                var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(3)) { RepeatBehavior = RepeatBehavior.Forever };
                Timeline.SetDesiredFrameRate(spin, 24);
                rotation.BeginAnimation(RotateTransform.AngleProperty, spin);
            }
            button.BorderBrush = ring;
            button.BorderThickness = new Thickness(1.5);
        }
        card.Children.Add(button);
        if (phase is ConnectionPhase.Preparing or ConnectionPhase.Connecting)
            ConnectionProgress(card);

        StackPanel temporary = Card(null);
        // A lease counts as in use only when connected through the temporary node's id. A lease
        // that exists but is not in use shows the restoring text.
        bool leaseActive = temporaryLease != null && phase == ConnectionPhase.Connected && activeAttempt?.Node.Id == temporaryNode?.Id;
        Entry(temporary, "route", "临时代理", TemporaryProxyPage, false,
            temporaryLease == null ? "未启用" : leaseActive ? temporaryExitLabel : "正在恢复临时出口",
            leaseActive ? LeaseBadge(Caption("使用中"), true) : null);
        if (leaseActive)
            HighlightLease((Border)temporary.Parent);
        ConnectionPreferences();
        PageColumns(1, 2);
    }

    /// <summary>
    /// With an account email, the account key is the owner. Otherwise the owner is "session-" plus
    /// the SHA-256 hex of the stored session secret, with a missing secret read as "".
    /// </summary>
    private string TemporaryOwner()
    {
        if (Bootstrap("account", "email").Trim().Length > 0)
            return ProcessAccountKey();
        string session = storage.Secret("session") ?? "";
        return "session-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(session)));
    }

    /// <summary>
    /// Returns null unless connected. When the active node is the temporary node, returns
    /// temporaryParent, so callers always get the front that temporary exits are attached to.
    /// </summary>
    private Node? GuardedFront()
    {
        if (phase != ConnectionPhase.Connected || activeAttempt?.Node is not { } front) return null;
        return temporaryNode?.Id == front.Id ? temporaryParent : front;
    }

    private async Task<JsonElement> RefreshTemporaryCatalog()
    {
        string owner = TemporaryOwner();
        // Only the newest request may return. If requests 3 and 4 are in flight, request 3 finds
        // catalogRequest at 4 and is cancelled.
        long request = ++catalogRequest;
        JsonElement catalog = await api.Request("/api/client/v1/temporary-proxies?localConnections=1", "GET", null, lifetime.Token);
        if (request != catalogRequest || !api.HasSession || closing || owner != TemporaryOwner())
            throw new OperationCanceledException();
        // The catalog is stored per owner, and the value Store returns is passed back to the
        // caller.
        return TemporaryCatalog.Store(storage, owner, catalog);
    }

    private async Task TemporaryAction(string action, string id, int quantity = 1, string region = "ANY", string regionName = "套餐预设地区", decimal unitPrice = 1.5m)
    {
        // Prevents overlapping actions and requires a connected front. The flag is cleared in
        // finally on every exit path.
        if (temporaryWorking || GuardedFront() is not { } front) return;
        temporaryWorking = true;
        string owner = TemporaryOwner();
        // Key name example: owner o renewing lease L1 once in region ANY gives
        // "temporary-order-o-renew-1-L1". A non-ANY region adds "-" plus the region.
        string keyName = "temporary-order-" + owner + "-" + action + "-" + quantity + "-" + id + (region == "ANY" ? "" : "-" + region);
        try
        {
            // Detach clears the temporary exit by passing a null target.
            if (action == "detach") { await SetTemporary(null, null, default, front); return; }
            if (action == "connect")
            {
                // Connect reads only the cached catalog. First throws if the lease id is absent,
                // and the outer catch reports it.
                JsonElement catalog = TemporaryCatalog.Read(storage, owner);
                if (catalog.ValueKind != JsonValueKind.Object) throw new InvalidDataException("TEMPORARY_DELIVERY");
                JsonElement lease = catalog.GetProperty("leases").EnumerateArray().First(item => item.GetProperty("id").GetString() == id);
                Node target = TemporaryCatalog.LocalNode(lease, front, DateTimeOffset.UtcNow);
                string label = lease.GetProperty("region").GetString() + " · " + target.Name;
                await SetTemporary(target, id, lease.GetProperty("expiresAt").GetDateTimeOffset(), front);
                // The label is set only after SetTemporary succeeds, so a failed switch keeps the
                // previous label.
                temporaryExitLabel = label;
                if (!temporaryPageVisible && tab == 0) Render();
                ShowGuardNotice("已验证订单出口，正在使用 " + target.Name);
                return;
            }
            // New orders and renewals are refused while a temporary lease is in use.
            if (temporaryLease != null) { Notice.Text = "请先停止使用临时 IP，再提交订单。"; return; }
            if (action == "renew")
            {
                var catalog = await RefreshTemporaryCatalog();
                // The price arrives in fen. For example, 150 becomes 1.5. The balance string is
                // parsed with invariant culture.
                unitPrice = catalog.GetProperty("unitPriceFen").GetDecimal() / 100;
                if (decimal.Parse(catalog.GetProperty("balanceCny").GetString()!, System.Globalization.CultureInfo.InvariantCulture) < unitPrice)
                { Notice.Text = $"余额不足，本次需要 ¥{unitPrice:F2}。"; return; }
            }
            var dialog = TemporaryPaymentDialog(action == "renew", regionName, quantity, unitPrice);
            dialog.Owner = this;
            if (dialog.ShowDialog() != true) return;
            // State may change while the modal dialog is open, so owner, lease and front
            // credential are checked again before paying.
            if (owner != TemporaryOwner() || temporaryLease != null || GuardedFront()?.Credential != front.Credential)
                return;
            // The key is finished only after the request returns. If TemporaryRequest throws,
            // FinishTemporaryOrder is skipped.
            string key = storage.BeginTemporaryOrder(keyName);
            await api.TemporaryRequest(front, new { action, key, quantity, region, leaseId = id, front = front.Credential }, lifetime.Token);
            storage.FinishTemporaryOrder(keyName, key);
            if (action == "renew") { Notice.Text = "续期申请已受理，可在订单中查看结果。"; return; }
            Notice.Text = "订单已受理，余额已预留，正在等待分配 IP。无需再次购买。";
            // Polls every two seconds for up to ten minutes. A changed owner or lost session ends
            // polling silently.
            Stopwatch deadline = Stopwatch.StartNew();
            while (deadline.Elapsed < TimeSpan.FromMinutes(10))
            {
                await Task.Delay(2000, lifetime.Token);
                if (owner != TemporaryOwner() || !api.HasSession) return;
                JsonElement catalog;
                // A failed refresh is retried only while the session, window lifetime and owner
                // still hold. Any other failure reaches the outer catch.
                try { catalog = await RefreshTemporaryCatalog(); }
                catch (Exception) when (api.HasSession && !lifetime.IsCancellationRequested && owner == TemporaryOwner())
                { Notice.Text = "订单已受理，暂时无法查询进度，正在重试。"; continue; }
                var states = catalog.GetProperty("operations").EnumerateArray()
                    .Where(op => op.GetProperty("requestKey").GetString() == key)
                    .Select(op => op.GetProperty("state").GetString()).ToArray();
                // Counts only operations carrying this order's key. REFUNDED and REVIEW both count
                // as settled without delivery. For quantity 3 with DELIVERED, DELIVERED, REFUNDED,
                // delivered is 2 and finished is 1, so 3 ≥ 3 and the mixed message is shown.
                int delivered = states.Count(state => state == "DELIVERED");
                int finished = states.Count(state => state is "REFUNDED" or "REVIEW");
                if (delivered + finished >= quantity)
                { Notice.Text = delivered == 0 ? "本次未交付 IP，费用已退回。" : finished == 0 ? $"购买完成，已交付 {delivered} 个 IP。可在「我的临时 IP」中使用。" : $"已交付 {delivered} 个 IP，另有 {finished} 个未交付，费用已退回。"; return; }
                Notice.Text = delivered > 0 ? $"已交付 {delivered}/{quantity} 个 IP，其余正在处理。" : "订单已受理，正在等待分配 IP。无需再次购买。";
            }
            // After ten minutes the loop only leaves a notice and raises no error.
            Notice.Text = "订单仍在处理，可在最近订单明细查看。";
        }
        catch (Exception ex) { Error(ex, "操作未完成，请刷新订单或重试。"); }
        finally { temporaryWorking = false; }
    }

    /// <summary>
    /// Waits on temporarySwitch so only one exit switch runs at a time. The semaphore is released
    /// in finally even when the switch throws.
    /// </summary>
    private async Task SetTemporary(Node? target, string? leaseId, DateTimeOffset end, Node front, Node? expiring = null)
    {
        await temporarySwitch.WaitAsync(lifetime.Token);
        try
        {
            // An expiry call proceeds only if its node is still the current temporary node and
            // temporaryEnd has passed. Otherwise the call is stale and is ignored.
            if (expiring != null && (expiring != temporaryNode || DateTimeOffset.UtcNow < temporaryEnd)) return;
            // A new target must be unexpired, and the guarded front must still have the same id it
            // had when the action began.
            if (target != null && (DateTimeOffset.UtcNow >= end || GuardedFront()?.Id != front.Id)) throw new InvalidDataException("TEMPORARY_EXPIRED");
            await ApplyTemporary(target, leaseId, end, front);
        }
        finally { temporarySwitch.Release(); }
    }
}

/*
 * Builds the temporary-address page from one catalog snapshot. Render turns the JSON into a
 * two-column grid, with a purchase card and one card per rented address, and BuyCard rechecks the
 * catalog before buying. Each Render creates a fresh TemporaryRender that holds the snapshot and
 * the parsed balance, price and term, shared by the buy card and every LeaseEntry. A non-object
 * snapshot means the catalog could not be read, so the page falls back to defaults, a bundled
 * region list and no leases. Purchases and region choices write back into MainWindow state, and
 * page epochs let late async results be dropped.
 */
using Nortavia.Core;
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    private sealed partial class TemporaryView
    {
        /// <summary>
        /// Rebuilds the page content for one snapshot. The reading flag keeps the pay button
        /// disabled while a fresh read is still pending.
        /// </summary>
        internal void Render(JsonElement data, bool reading = false)
        {
            var render = new TemporaryRender();
            render.view = this;
            render.data = data;
            render.reading = reading;
            // The previous render's grid is removed before the new one is added; without this each
            // refresh would stack another copy of the columns under the old one.
            if (visibleColumns != null)
                window.Page.Children.Remove(visibleColumns);
            // Anything other than a JSON object, such as an undefined element from a failed read,
            // counts as offline.
            render.online = render.data.ValueKind == JsonValueKind.Object;
            historyButton.IsEnabled = render.online;
            displayed = render.data;
            // balanceCny arrives as a string and is parsed with the invariant culture, so "12.50"
            // reads as 12.50 under any user locale. Offline, the balance is not parsed and the
            // card shows it as pending.
            render.balance = render.online
                ? decimal.Parse(render.data.GetProperty("balanceCny").GetString(), CultureInfo.InvariantCulture)
                : 0m;
            // The price arrives in fen and is divided by 100, so unitPriceFen 150 gives ¥1.50.
            // When offline or when the field is absent, ¥1.50 and 6 hours are used instead.
            render.unit = render.online && render.data.TryGetProperty("unitPriceFen", out JsonElement price)
                ? price.GetDecimal() / 100m
                : 1.5m;
            render.hours = render.online && render.data.TryGetProperty("termHours", out JsonElement term)
                ? term.GetInt32()
                : 6;
            // Newest purchases come first; ties on purchase date are broken by ordinal id
            // comparison so the order stays stable between refreshes.
            JsonElement[] leases = render.online
                ? render.data.GetProperty("leases").EnumerateArray()
                    .OrderByDescending(x => render.PurchaseDate(x))
                    .ThenBy(x => x.GetProperty("id").GetString(), StringComparer.Ordinal)
                    .ToArray()
                : Array.Empty<JsonElement>();

            // When the active lease is the one the window is routing through, a renewal visible in
            // the snapshot moves the local expiry forward and re-arms the expiry for the temporary
            // node.
            if (active != null && active == window.temporaryLease)
            {
                Node node = window.temporaryNode;
                if (node != null)
                {
                    // FirstOrDefault yields an undefined element when no lease matches, which the
                    // ValueKind check filters out.
                    JsonElement lease = leases.FirstOrDefault(IsActive);
                    if (lease.ValueKind == JsonValueKind.Object && lease.GetProperty("state").GetString() == "available")
                    {
                        DateTimeOffset expires = lease.GetProperty("expiresAt").GetDateTimeOffset();
                        // Only a later expiry is accepted, so an older snapshot can never shorten
                        // the local deadline.
                        if (expires > window.temporaryEnd)
                        {
                            window.temporaryEnd = expires;
                            _ = window.GuardTemporary(node, expires, window.lifetime.Token, window.TemporaryOwner());
                        }
                    }
                }
            }

            // Both columns live in one grid whose cell placement Arrange decides; the SizeChanged
            // hook keeps the layout in step as the window resizes.
            render.buyColumn = new StackPanel();
            render.ipColumn = new StackPanel();
            render.columns = new Grid();
            visibleColumns = render.columns;
            render.columns.ColumnDefinitions.Add(new ColumnDefinition());
            render.columns.ColumnDefinitions.Add(new ColumnDefinition());
            render.columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            render.columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            render.columns.Children.Add(render.buyColumn);
            render.columns.Children.Add(render.ipColumn);
            window.Page.Children.Add(render.columns);
            render.columns.SizeChanged += render.Columns_SizeChanged;
            // Arrange runs once with the page's current width because SizeChanged only reports
            // later size changes.
            render.Arrange(window.Page.ActualWidth);
            render.BuildBuyCard();

            render.ipColumn.Children.Add(Row(window.Text($"我的临时 IP   {leases.Length}", 17, true), window.Button("刷新", window.TemporaryProxyPage, false), 12));
            // The empty message distinguishes "no leases yet" from a snapshot that could not be
            // read.
            if (leases.Length == 0)
                render.ipColumn.Children.Add(window.Caption(render.online ? "还没有临时 IP。购买成功后会显示在这里。" : "暂时无法读取临时 IP，可点刷新重试。"));

            foreach (JsonElement lease in leases)
            {
                var entry = new LeaseEntry();
                entry.render = render;
                entry.id = lease.GetProperty("id").GetString();
                // current marks the lease the window is using now; it drives the status text,
                // highlight, headline and toggle label below.
                entry.current = entry.id == active;
                // Unknown states fall to the pending label. Later checks compare this label, not
                // the raw state, with "可用".
                string state = lease.GetProperty("state").GetString() switch
                {
                    "available" => "可用",
                    "offline" => "提前离线",
                    "expired" => "已到期",
                    _ => "待确认"
                };
                StackPanel card = CardIn(entry.render.ipColumn);
                // For the current lease, the status shows in use or recovering depending on
                // exitLive, instead of the server state.
                TextBlock status = window.Caption(entry.current ? exitLive ? "使用中" : "恢复中" : state);
                card.Children.Add(Row(window.Text(lease.GetProperty("region").GetString() ?? "临时出口", 14, true), LeaseBadge(status, entry.current && exitLive), 12));
                if (entry.current && exitLive)
                    HighlightLease((Border)card.Parent);

                string exit = lease.GetProperty("exitIp").GetString() ?? "出口待确认";
                // The page headline follows the exit address only while the current lease's exit
                // is live.
                if (entry.current && exitLive)
                    headline.Text = exit;
                TextBlock address = window.Text(exit, 21, true);
                address.FontFamily = new FontFamily("Consolas");
                card.Children.Add(address);

                DateTimeOffset expiresAt = lease.GetProperty("expiresAt").GetDateTimeOffset();
                // The clock counts toward expiresAt, measured from the issued time when the lease
                // has one and otherwise from its purchase date.
                card.Children.Add(window.LeaseClock(expiresAt, TemporaryCatalog.IssuedAt(lease) ?? TemporaryCatalog.PurchaseDate(lease, entry.render.data), status));

                entry.menu = new ContextMenu();
                // Renewal is offered only with a guard connection, no lease in use and an
                // available lease; deletion is always offered.
                if (front != null && active == null && state == "可用")
                    entry.AddMenuItem($"续用原 IP · ¥{entry.render.unit:F2}", () => window.RenewExit(entry.id, render.unit, epoch));
                entry.AddMenuItem("删除此 IP", () => window.DeleteExit(entry.id, epoch));
                Button more = window.Button("⋯", () => OpenExitMenu(entry.menu), false);
                AutomationProperties.SetName(more, "管理 " + exit);
                // The menu is anchored to the ⋯ button so it opens directly below it.
                entry.menu.PlacementTarget = more;
                entry.menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

                FrameworkElement action = new Grid();
                // && binds tighter than ||, so the toggle appears for the current lease, or for an
                // available lease when a guard connection exists. Otherwise an empty Grid holds
                // the action slot in the row.
                if (entry.current || state == "可用" && front != null)
                {
                    Button toggle = window.Button(entry.current ? "停止使用此 IP" : active == null ? "使用此 IP" : "切换到此 IP", () => window.SwitchExit(entry.id, entry.current, epoch), false);
                    toggle.SetResourceReference(FrameworkElement.StyleProperty, "Segment");
                    toggle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    toggle.Padding = new Thickness(14, 6, 14, 6);
                    toggle.MinHeight = 32;
                    toggle.FontWeight = FontWeights.SemiBold;
                    if (entry.current)
                    {
                        toggle.SetResourceReference(Control.BackgroundProperty, "AccentTint");
                        toggle.SetResourceReference(Control.ForegroundProperty, "Accent");
                    }
                    else
                    {
                        toggle.Background = pine;
                        toggle.Foreground = Brushes.White;
                    }

                    // The label is read before Content is replaced by the icon panel. It is then
                    // set as the automation name so screen readers still announce the text.
                    string label = (string)toggle.Content;
                    var content = new StackPanel { Orientation = Orientation.Horizontal };
                    var icon = new System.Windows.Shapes.Path
                    {
                        Width = 14,
                        Height = 14,
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(0, 0, 7, 0),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    // A filled square marks stopping the current lease; other leases get a stroked
                    // two-arrow switch glyph drawn in the button's foreground colour.
                    if (entry.current)
                    {
                        icon.Data = Geometry.Parse("M3,3 H13 V13 H3 Z");
                        icon.Fill = toggle.Foreground;
                    }
                    else
                    {
                        icon.Data = Geometry.Parse("M2 5 H14 M10 1 L14 5 L10 9 M14 12 H2 M6 8 L2 12 L6 16");
                        icon.Stroke = toggle.Foreground;
                        icon.StrokeThickness = 1.65;
                        icon.StrokeStartLineCap = icon.StrokeEndLineCap = PenLineCap.Round;
                    }
                    content.Children.Add(icon);
                    content.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                    toggle.Content = content;
                    AutomationProperties.SetName(toggle, label);
                    action = toggle;
                }
                card.Children.Add(Row(action, more, 12));
            }
        }

        /// <summary>
        /// True for the lease whose id equals the window's active lease id; Render uses it to find
        /// the lease being routed through.
        /// </summary>
        internal bool IsActive(JsonElement lease) => lease.GetProperty("id").GetString() == active;

        /// <summary>
        /// The frame that window.Card produces is taken off window.Page and put into target, so the card
        /// sits inside the given column; the inner panel is returned for content.
        /// </summary>
        internal StackPanel CardIn(StackPanel target)
        {
            StackPanel card = window.Card(null);
            var frame = (Border)card.Parent;
            window.Page.Children.Remove(frame);
            target.Children.Add(frame);
            return card;
        }
    }

    /// <summary>
    /// Holds one render's snapshot and derived values. The buy card and every lease entry reference
    /// it, so they see the same balance, price and term until the next Render replaces it.
    /// </summary>
    private sealed class TemporaryRender
    {
        public JsonElement data;
        public Grid columns;
        public StackPanel ipColumn;
        public StackPanel buyColumn;
        public bool online;
        public decimal balance;
        public decimal unit;
        public int hours;
        public bool reading;
        public TemporaryView view;

        internal DateTimeOffset PurchaseDate(JsonElement lease) => TemporaryCatalog.PurchaseDate(lease, data);

        /// <summary>
        /// Example: a width of 800 is wide, so column 1 gets min(336, 312) = 312 and the buy card
        /// sits beside the list. A width of 600 collapses column 1 to zero and stacks the buy card
        /// in row 1 below the addresses.
        /// </summary>
        internal void Arrange(double width)
        {
            bool wide = width >= 720;
            columns.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            columns.ColumnDefinitions[1].Width = new GridLength(wide ? Math.Min(336, width * 0.39) : 0);
            Grid.SetColumn(ipColumn, 0);
            Grid.SetRow(ipColumn, 0);
            Grid.SetColumn(buyColumn, wide ? 1 : 0);
            Grid.SetRow(buyColumn, wide ? 0 : 1);
            buyColumn.Margin = new Thickness(wide ? 16 : 0, 0, 0, 0);
        }

        internal void Columns_SizeChanged(object sender, SizeChangedEventArgs e) => Arrange(e.NewSize.Width);

        /// <summary>
        /// Builds the purchase card. guidance, count, minus, plus and pay must all exist before the
        /// first Update call, which writes to each of them.
        /// </summary>
        internal void BuildBuyCard()
        {
            var buy = new BuyCard();
            buy.render = this;
            StackPanel card = view.CardIn(buyColumn);
            card.Children.Add(Row(view.window.Text("购买临时 IP", 17, true), view.window.Caption(online ? $"余额 ¥{balance:F2}" : "余额待查询"), 12));
            card.Children.Add(view.window.Text($"¥{unit:F2} / 个", 24, true));
            card.Children.Add(view.window.Caption($"每个最长 {hours} 小时，可能提前离线。"));

            buy.regions = new Dictionary<string, string>();
            // Online, regions come from the snapshot; offline, a bundled JSON list is used. A
            // repeated code overwrites the earlier name.
            if (online && data.TryGetProperty("purchaseRegions", out JsonElement purchaseRegions))
            {
                foreach (JsonElement region in purchaseRegions.EnumerateArray())
                    buy.regions[region.GetProperty("code").GetString()] = region.GetProperty("name").GetString();
            }
            else
            {
                using Stream stream = Application.GetResourceStream(new Uri("resources/temporary-proxy-regions.json", UriKind.Relative))?.Stream;
                if (stream != null)
                {
                    using JsonDocument document = JsonDocument.Parse(stream);
                    foreach (JsonElement region in document.RootElement.EnumerateArray())
                        buy.regions[region.GetProperty("code").GetString()] = region.GetProperty("name").GetString();
                }
            }
            // A placeholder keeps the dictionary non-empty so the picker and the buy path always
            // have a key to look up.
            if (buy.regions.Count == 0)
                buy.regions["ANY"] = "套餐预设地区";
            // A saved region that is no longer offered is replaced by the first listed one, so the
            // regions lookups below cannot miss.
            if (!buy.regions.ContainsKey(view.window.temporaryRegion))
                view.window.temporaryRegion = buy.regions.Keys.First();

            // The picker is disabled when only one region is offered.
            buy.picker = new Button
            {
                Content = buy.regions[view.window.temporaryRegion] + "   ▾",
                MinWidth = 110,
                IsEnabled = buy.regions.Count > 1
            };
            AutomationProperties.SetName(buy.picker, "出口国家或地区");
            buy.picker.Click += buy.Picker_Click;
            card.Children.Add(Row(view.window.Text("出口国家或地区", 14, false), buy.picker, 12));

            var stepper = new StackPanel { Orientation = Orientation.Horizontal };
            buy.count = view.window.Text($"{view.window.temporaryQuantity} 个", 14, true);
            buy.count.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            buy.count.Margin = new Thickness(8, 0, 8, 0);
            buy.minus = StepButton("−", -1);
            buy.plus = StepButton("+", 1);
            stepper.Children.Add(buy.minus);
            stepper.Children.Add(buy.count);
            stepper.Children.Add(buy.plus);
            card.Children.Add(Row(view.window.Text("数量", 14, false), stepper, 12));

            buy.guidance = view.window.Caption("");
            buy.checking = false;
            buy.pay = view.window.Button("", buy.BuyAsync, true);
            buy.pay.Background = view.pine;
            buy.pay.Foreground = Brushes.White;
            buy.pay.MinHeight = 46;
            // Each step button's Tag is read as its int delta, and the result is clamped to 1
            // through 10, so pressing + at 10 stays at 10.
            foreach (Button step in new[] { buy.minus, buy.plus })
            {
                step.Click += (_, _) =>
                {
                    view.window.temporaryQuantity = Math.Clamp(view.window.temporaryQuantity + (int)step.Tag, 1, 10);
                    buy.Update();
                };
            }
            buy.Update();
            card.Children.Add(buy.pay);
            card.Children.Add(buy.guidance);
        }
    }

    private sealed class BuyCard
    {
        public Dictionary<string, string> regions;
        public Button picker;
        public bool checking;
        public TextBlock guidance;
        public TextBlock count;
        public Button minus;
        public Button plus;
        public Button pay;
        public TemporaryRender render;

        /// <summary>
        /// While the modal chooser is open, a task is published on view.regionDialog. It is
        /// completed in finally, so waiters resume even if the chooser throws, and
        /// RunContinuationsAsynchronously keeps their continuations off this click handler.
        /// </summary>
        internal void Picker_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            render.view.regionDialog = dialog;
            try
            {
                MainWindow window = render.view.window;
                string region = window.ChooseTemporaryRegion(regions);
                // A null choice leaves everything unchanged. Otherwise the region goes into
                // preferences, which are written to storage unless the window is in preview.
                if (region != null)
                {
                    window.temporaryRegion = region;
                    window.preferences.TemporaryRegion = region;
                    if (!window.preview)
                        window.storage.Save(window.preferences);
                    picker.Content = regions[region] + "   ▾";
                }
            }
            finally
            {
                render.view.regionDialog = null;
                dialog.TrySetResult();
            }
        }

        /// <summary>
        /// Refuses to start while a check or temporary action is running, while a lease is in use,
        /// or without a guard connection. It then refetches the catalog and rechecks selection,
        /// supply, region and balance before buying.
        /// </summary>
        internal async Task BuyAsync()
        {
            MainWindow window = render.view.window;
            if (checking || window.temporaryWorking)
                return;
            if (window.temporaryLease != null)
            {
                guidance.Text = "要再购买，请先返回守护节点。";
                return;
            }
            Node guard = window.GuardedFront();
            if (guard == null)
            {
                guidance.Text = "请先连接上方的守护节点。";
                return;
            }
            // Region and quantity are captured before the await so that changes made during the
            // catalog refresh can be detected.
            string selectedRegion = window.temporaryRegion;
            int quantity = window.temporaryQuantity;
            checking = true;
            try
            {
                guidance.Text = "正在核对余额与供应…";
                JsonElement catalog = await window.RefreshTemporaryCatalog();
                // A changed pageEpoch means another page was shown meanwhile; the stale purchase
                // then stops silently instead of writing into a page that is gone.
                if (render.view.epoch != window.pageEpoch)
                    return;
                // Comparing the guard credential also catches a guard connection that was switched
                // or dropped during the refresh.
                if (window.temporaryRegion != selectedRegion || window.temporaryQuantity != quantity || window.GuardedFront()?.Credential != guard.Credential)
                {
                    guidance.Text = "选择或守护线路已变化，请重新确认。";
                    return;
                }
                if (!catalog.GetProperty("supplyConfigured").GetBoolean())
                {
                    guidance.Text = "供应暂未开放，请稍后再来。";
                    return;
                }
                if (!catalog.GetProperty("purchaseRegions").EnumerateArray().Any(r => r.GetProperty("code").GetString() == selectedRegion))
                {
                    guidance.Text = "所选地区暂不可用，请重新选择。";
                    return;
                }
                // Example: unitPriceFen 150 with quantity 3 needs ¥4.50, so a balance of "4.00"
                // stops here and reports ¥4.50.
                decimal unitPrice = catalog.GetProperty("unitPriceFen").GetDecimal() / 100m;
                decimal available = decimal.Parse(catalog.GetProperty("balanceCny").GetString(), CultureInfo.InvariantCulture);
                if (available < unitPrice * quantity)
                {
                    guidance.Text = $"余额不足，本次需要 ¥{unitPrice * quantity:F2}。";
                    return;
                }
                await window.TemporaryAction("buy", null, quantity, selectedRegion, regions[selectedRegion], unitPrice);
                if (render.view.epoch != window.pageEpoch)
                    return;
                // Reloading the page fetches a fresh snapshot so the newly bought addresses
                // appear.
                await window.TemporaryProxyPage();
            }
            catch (OperationCanceledException) when (window.lifetime.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Any other failure, including a field missing from the catalog, ends with a retry
                // message.
                guidance.Text = "暂时无法读取购买服务，请重试。";
            }
            finally
            {
                // checking is reset on every exit path so a later click can try again.
                checking = false;
            }
        }

        /// <summary>
        /// Example: quantity 2 at ¥1.50 shows 购买 · ¥3.00. The guidance text takes the first
        /// matching case in order: lease in use, no guard, offline, supply closed, insufficient
        /// balance, otherwise ready.
        /// </summary>
        internal void Update()
        {
            MainWindow window = render.view.window;
            count.Text = $"{window.temporaryQuantity} 个";
            // Both steppers stay disabled while a temporary action is running.
            minus.IsEnabled = window.temporaryQuantity > 1 && !window.temporaryWorking;
            plus.IsEnabled = window.temporaryQuantity < 10 && !window.temporaryWorking;
            decimal total = window.temporaryQuantity * render.unit;
            pay.Content = $"购买 · ¥{total:F2}";
            // pay depends only on reading; the other blocking conditions are reported in guidance
            // and enforced again by BuyAsync.
            pay.IsEnabled = !render.reading;
            guidance.Text = render.view.active != null ? "要再购买，请先返回守护节点。"
                : render.view.front == null ? "购买前请先连接守护节点。"
                : !render.online ? "可先选地区，点击购买时重新查询余额与供应。"
                : !render.data.GetProperty("supplyConfigured").GetBoolean() ? "供应暂未开放，可稍后再试。"
                : render.balance < total ? "余额不足，请先充值。"
                : "交付后可在「我的临时 IP」中使用。";
        }
    }

    private sealed partial class LeaseEntry
    {
        public ContextMenu menu;
        public string id;
        public bool current;
        public TemporaryRender render;

        /// <summary>
        /// Each item's Click runs the given action through the window's ClickHandler, so its exceptions
        /// reach Error.
        /// </summary>
        internal void AddMenuItem(string title, Func<Task> action)
        {
            var item = new MenuItem { Header = title };
            item.Click += render.view.window.ClickHandler(action);
            menu.Items.Add(item);
        }
    }
}

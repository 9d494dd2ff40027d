/*
 * Builds the usage page from values returned by Bootstrap and the loaded usage data, and runs the
 * custom caption bar. UsagePage puts cards together from small builders. Progress draws a bar with
 * a percentage, UsageCollapse makes a toggling header whose state is kept in fields and reapplied
 * by re-rendering, and UsageItem and UsageSection lay out allowance entries. InitializeCaption
 * wires the caption buttons, the window events and a Win32 message hook. UpdateCaptionFrame pads
 * the frame while the window is maximised, and CaptionMessage answers hit tests on the maximise
 * button, driving its hover and press state by hand through ResetCaptionHover.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Parses both counts as BigInteger, so byte totals beyond the long range still parse. The
    /// ratio stays 0 when either string fails to parse or the total is not positive, and it is
    /// clamped to 0..1. Example: 536870912 used of 1073741824 gives 0.5, which the P0 format shows
    /// as 50 percent.
    /// </summary>
    private FrameworkElement Progress(string used, string total)
    {
        double ratio = 0;
        if (BigInteger.TryParse(used, out var usedBytes) && BigInteger.TryParse(total, out var totalBytes) && totalBytes > 0)
            ratio = Math.Clamp((double)usedBytes / (double)totalBytes, 0, 1);
        var track = new Border { Height = 4, CornerRadius = new CornerRadius(2), Margin = new(0, 8, 0, 0), Background = Brush("ProgressTrack"), HorizontalAlignment = HorizontalAlignment.Stretch };
        var fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Brush("Amber"), HorizontalAlignment = HorizontalAlignment.Left };
        track.Child = fill;
        // The fill width depends on the track's measured width, which is known only after layout,
        // so it is recomputed from the captured ratio each time the track changes size.
        track.SizeChanged += (_, _) => fill.Width = track.ActualWidth * ratio;
        var stack = new StackPanel();
        var caption = Caption($"已用 {ratio:P0}");
        caption.HorizontalAlignment = HorizontalAlignment.Right;
        caption.Margin = new(0);
        stack.Children.Add(caption);
        stack.Children.Add(track);
        return stack;
    }
    /// <summary>
    /// Replaces the child's whole margin with a top-only margin, so any left, right or bottom
    /// margin set earlier is lost.
    /// </summary>
    private static void Spaced(StackPanel panel, FrameworkElement child, double top = 16)
    {
        child.Margin = new(0, top, 0, 0);
        panel.Children.Add(child);
    }
    /// <summary>
    /// The expanded flag is captured when the page is built. Clicking the header passes the
    /// inverted flag to change, which must store it, and then calls Render so the page is rebuilt
    /// with the new state. The detail callback runs only when expanded, below a divider.
    /// </summary>
    private void UsageCollapse(StackPanel c, string title, FrameworkElement summary, bool expanded, Action<bool> change, Action<StackPanel> detail)
    {
        var header = new StackPanel();
        header.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
        header.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold });
        Spaced(header, summary, 12);
        c.Children.Add(Plain(Row(header, Icon(expanded ? "down" : "chevron", 15, "Muted"), 12), () => { change(!expanded); Render(); return Task.CompletedTask; }));
        if (!expanded) return;
        c.Children.Add(Divider(16));
        detail(c);
    }
    private void UsageItem(StackPanel panel, JsonElement item, bool package = false)
    {
        // An item counts as economy only when it is a package and its "standard" property is JSON
        // true. Economy items format their name and amounts through PackageAllowance instead of
        // Bytes.
        bool economy = package && item.TryGetProperty("standard", out var standard) && standard.ValueKind == JsonValueKind.True;
        string Amount(string field) => economy ? PackageAllowance.Amount(PropertyText(item, field)) : Bytes(PropertyText(item, field));
        var name = Text(economy ? PackageAllowance.Name(PropertyText(item, "name"), PropertyText(item, "totalBytes")) : PropertyText(item, "name"), 15, true);
        name.FontWeight = FontWeights.Bold;
        name.Margin = new(0);
        name.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(name);
        // The category line appears for every economy item; for other items it appears only when
        // the category text is non-empty.
        if (economy || PropertyText(item, "category").Length > 0)
        {
            var category = Caption(economy ? "套餐额度 · 以经济线路等值为准" : PropertyText(item, "category"));
            category.FontSize = 12;
            category.TextWrapping = TextWrapping.Wrap;
            Spaced(panel, category, 8);
        }
        panel.Children.Add(Progress(PropertyText(item, "usedBytes"), PropertyText(item, "totalBytes")));
        Spaced(panel, Row(new TextBlock { Text = economy ? "已扣套餐额度" : "已使用", FontSize = 13 }, new TextBlock { Text = Amount("usedBytes"), FontSize = 13 }, 12), 8);
        Spaced(panel, Row(new TextBlock { Text = "剩余 / 总额度", FontSize = 13 }, new TextBlock { Text = Amount("remainingBytes") + " / " + Amount("totalBytes"), FontSize = 13 }, 12), 8);
        // This check ignores the package flag, so a non-package item whose "standard" is true also
        // gets a rule note, with the package wording instead of the economy wording.
        if (item.TryGetProperty("standard", out var standardRule) && standardRule.ValueKind == JsonValueKind.True)
        {
            var rule = Caption(economy ? "所示为经济节点等值额度。" : "所示为套餐额度。");
            rule.FontSize = 12;
            rule.TextWrapping = TextWrapping.Wrap;
            Spaced(panel, rule, 8);
        }
        var expires = PropertyText(item, "expiresAt");
        if (expires.Length > 0)
        {
            // A "9999" prefix shows only the long-term label, with no date. Any other value shows
            // the part before 'T' behind an expired or valid-until prefix. Example:
            // "2020-01-01T00:00:00Z" lies in the past and renders as the expired prefix plus
            // 2020-01-01. A value that fails to parse gets the valid-until prefix.
            var date = Caption(expires.StartsWith("9999") ? "长期有效" : (DateTimeOffset.TryParse(expires, out var parsed) && parsed < DateTimeOffset.UtcNow ? "已到期 · " : "有效期至 ") + expires.Split('T')[0]);
            date.FontSize = 12;
            date.TextWrapping = TextWrapping.Wrap;
            Spaced(panel, date, 8);
        }
    }
    /// <summary>
    /// Shows a placeholder caption when the list is empty.
    /// </summary>
    private void UsageSection(string title, IReadOnlyList<JsonElement> items, bool package = false)
    {
        var c = Card(title);
        if (items.Count == 0) c.Children.Add(Caption("暂无有效额度"));
        foreach (var item in items)
        {
            // An item gets a divider before it unless its raw JSON text equals the first item's,
            // so the first entry has no divider above it.
            if (item.GetRawText() != items[0].GetRawText()) c.Children.Add(Divider(16));
            UsageItem(c, item, package);
        }
    }
    private void UsagePage()
    {
        Heading("EVERY BYTE COUNTS", "用量，明明白白。", "");
        var today = Card("今日计费流量");
        ((FrameworkElement)today.Children[0]).Margin = new(0);
        var title = today.Children[0];
        today.Children.RemoveAt(0);
        today.Children.Insert(0, Row((FrameworkElement)title, Button("进程用量", () => { ProcessUsagePage(); return Task.CompletedTask; }, false), 12));
        var value = Bytes(Bootstrap("todayTraffic", "usedBytes"));
        var traffic = Text("", 46, true);
        // The formatted amount is split at its first space. The part before the space is drawn at
        // 46 points and the rest at 16 points in normal weight, so a value such as "1.5 GB" shows
        // the number large and the unit small. A value without a space is drawn whole at the large
        // size.
        var parts = value.Split(' ', 2);
        traffic.Inlines.Add(new Run(parts[0]));
        if (parts.Length > 1) traffic.Inlines.Add(new Run(" " + parts[1]) { FontSize = 16, FontWeight = FontWeights.Normal });
        Spaced(today, traffic, 6);
        today.Children.Add(Divider(10));
        var balance = Caption("账户余额   ¥ " + Bootstrap("account", "serviceBalanceCny"));
        // Only the exact status "ACTIVE" reads as available; any other value, an empty one
        // included, shows the prompt to check the account.
        var status = Caption("订阅状态   " + (Bootstrap("subscription", "status") == "ACTIVE" ? "可用" : "请查看账户状态"));
        balance.Margin = status.Margin = new(0);
        balance.TextWrapping = status.TextWrapping = TextWrapping.Wrap;
        today.Children.Add(Row(balance, status, 12));
        var freeCard = Card();
        var freePanel = new StackPanel();
        var freeSummary = Caption("剩余 " + Bytes(Bootstrap("freeTraffic", "remainingBytes")) + " / " + Bytes(Bootstrap("freeTraffic", "limitBytes")));
        freeSummary.FontSize = 15;
        freeSummary.Margin = new(0);
        freePanel.Children.Add(freeSummary);
        freePanel.Children.Add(Progress(Bootstrap("freeTraffic", "usedBytes"), Bootstrap("freeTraffic", "limitBytes")));
        // The expansion state lives in freeExpanded and is written back by the change callback, so
        // it survives the rebuild that UsageCollapse triggers.
        UsageCollapse(freeCard, "今日免费额度", freePanel, freeExpanded, value => freeExpanded = value, c =>
        {
            foreach (var item in new[] { ("已使用", "usedBytes"), ("剩余额度", "remainingBytes"), ("总额度", "limitBytes") })
                Spaced(c, Row(Text(item.Item1, 15), Text(Bytes(Bootstrap("freeTraffic", item.Item2)), 15), 12), 12);
        });

        if (usage is not null)
        {
            // The gift tuple is read by position: Item1 is shown as the total, Item2 as used,
            // Item3 as the remaining amount and Item4 as the count of active rewards, all taken at
            // the current UTC time.
            var gift = usage.GiftSummary(DateTimeOffset.UtcNow);
            var rewardPanel = new StackPanel();
            var rewardSummary = Caption("有效剩余 " + Bytes(gift.Item3) + " / " + Bytes(gift.Item1));
            rewardSummary.FontSize = 15;
            rewardSummary.Margin = new(0);
            rewardPanel.Children.Add(rewardSummary);
            rewardPanel.Children.Add(Progress(gift.Item2, gift.Item1));
            freeCard.Children.Add(Divider(10));
            UsageCollapse(freeCard, "签到与农场赠送流量", rewardPanel, rewardsExpanded, value => rewardsExpanded = value, c =>
            {
                c.Children.Add(Caption("已使用 " + Bytes(gift.Item2)));
                c.Children.Add(Caption($"当前有效奖励 {gift.Item4} 笔"));
                c.Children.Add(Text($"最近 {usage.Recent.Count} 条赠送", 15, true));
                if (usage.Recent.Count == 0) c.Children.Add(Caption("暂无赠送记录"));
                foreach (var item in usage.Recent)
                {
                    // The gift time is shown in local time in the short general format when it
                    // parses, and otherwise as the date part before 'T'. Entries without createdAt
                    // show no time line. Every entry, the last included, is followed by a divider.
                    if (PropertyText(item, "createdAt").Length > 0)
                        c.Children.Add(Caption("赠送时间 " + (DateTimeOffset.TryParse(PropertyText(item, "createdAt"), out var parsed)
                            ? parsed.ToLocalTime().ToString("g") : PropertyText(item, "createdAt").Split('T')[0])));
                    // Recent gifts use the non-package layout, so economy formatting never applies
                    // to them.
                    UsageItem(c, item);
                    c.Children.Add(Divider(16));
                }
            });
            // Only the package section passes package as true.
            UsageSection("我的套餐", usage.Packages, true);
            UsageSection("我的独享节点", usage.Dedicated);
        }

        // Outside preview the refresh button goes in at position 3 of the page's children, and
        // index then moves past it, so PageColumns is passed the position after that button.
        int index = 3;
        if (!preview) { Page.Children.Insert(index, Button("刷新用量", () => LoadUsage(true), false)); index++; }
        PageColumns(1, index);
    }
    private void InitializeCaption()
    {
        // The caption buttons are marked hit-test visible so that clicks reach them instead of
        // being taken by the chrome as caption drags.
        WindowChrome.SetWindowChrome(this, captionChrome);
        CaptionLogo.Child = new Image { Source = base.Icon, Width = 26, Height = 26 };
        CaptionMinimize.Content = CaptionGlyph("M3 8H13");
        CaptionClose.Content = CaptionGlyph("M3 3L13 13M13 3L3 13");
        foreach (var button in new[] { CaptionMinimize, CaptionMaximize, CaptionClose })
            WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        CaptionMinimize.Click += (_, _) => SystemCommands.MinimizeWindow(this);
        CaptionMaximize.Click += (_, _) => ToggleCaptionMaximize();
        CaptionClose.Click += (_, _) => Close();
        // The message hook and the first frame update wait for SourceInitialized because the
        // window handle does not exist before then.
        SourceInitialized += (_, _) =>
        {
            captionSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            captionSource?.AddHook(CaptionMessage);
            UpdateCaptionFrame();
        };
        StateChanged += (_, _) =>
        {
            UpdateCaptionState();
            // The glyph changes at once, while the frame update is deferred to Loaded priority so
            // that it measures the window after the state change has been applied.
            Dispatcher.InvokeAsync(UpdateCaptionFrame, System.Windows.Threading.DispatcherPriority.Loaded);
        };
        SizeChanged += (_, _) => UpdateCaptionFrame();
        Activated += (_, _) => CaptionBrand.Opacity = 1;
        // Deactivation dims the brand and clears the maximise button's hover and press state.
        Deactivated += (_, _) => { CaptionBrand.Opacity = .65; ResetCaptionHover(); };
        Closed += (_, _) => { captionSource?.RemoveHook(CaptionMessage); captionSource = null; };
        // The artwork is measured and arranged at 64×64 before rendering because an element that
        // was never laid out renders nothing into the bitmap. The bitmap is frozen before it
        // becomes the window icon.
        var artwork = DogMark(64);
        artwork.Measure(new(64, 64));
        artwork.Arrange(new(0, 0, 64, 64));
        var bitmap = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(artwork);
        bitmap.Freeze();
        SetValue(IconProperty, bitmap);
        UpdateCaptionState();
    }
    private static FrameworkElement CaptionGlyph(string data)
    {
        var path = new Path { Data = Geometry.Parse(data), Width = 16, Height = 16, StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // The stroke is bound to the Foreground of the nearest ancestor Button, so each glyph
        // recolours with its button's foreground.
        path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        return path;
    }
    private void ToggleCaptionMaximize()
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }
    private void UpdateCaptionState()
    {
        var restore = WindowState == WindowState.Maximized;
        // While the window is maximised the button shows the two-square restore glyph and the
        // restore label. The same label goes to both the tooltip and the automation name.
        CaptionMaximize.Content = CaptionGlyph(restore ? "M5 3H13V11M3 5H11V13H3Z" : "M3 3H13V13H3Z");
        var label = restore ? "还原窗口" : "最大化";
        CaptionMaximize.ToolTip = label;
        AutomationProperties.SetName(CaptionMaximize, label);
    }
    private void UpdateCaptionFrame()
    {
        var padding = new Thickness(0);
        var handle = new WindowInteropHelper(this).Handle;
        // Padding is computed only for a maximised window that has a handle; in every other case
        // it stays zero.
        if (handle != IntPtr.Zero && WindowState == WindowState.Maximized && GetWindowRect(handle, out var window))
        {
            // GetMonitorInfo requires the structure's size field to be set before the call.
            var details = new MonitorDetails { Size = Marshal.SizeOf<MonitorDetails>() };
            if (GetMonitorInfo(MonitorFromWindow(handle, MonitorDefaultToNearest), ref details))
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                // Each side's padding is how far the window rectangle reaches past the monitor
                // work area, in device pixels, divided by the DPI scale to give device-independent
                // units. Overhangs below zero are clamped to zero. Example: a window left edge at
                // -8 with the work area starting at 0, at 150 percent scale, gives 8 / 1.5 ≈ 5.33.
                padding = new(Math.Max(0, details.Work.Left - window.Left) / dpi.DpiScaleX,
                    Math.Max(0, details.Work.Top - window.Top) / dpi.DpiScaleY,
                    Math.Max(0, window.Right - details.Work.Right) / dpi.DpiScaleX,
                    Math.Max(0, window.Bottom - details.Work.Bottom) / dpi.DpiScaleY);
            }
        }
        // The padding is assigned only when it changes, so layout is not invalidated when nothing
        // moved.
        if (WindowFrame.Padding != padding) WindowFrame.Padding = padding;
        WindowFrame.CornerRadius = new(WindowState == WindowState.Maximized ? 0 : 12);
        // The caption drag height grows by the top padding so that the draggable strip still
        // covers the visible 54-unit caption.
        captionChrome.CaptionHeight = 54 + padding.Top;
        if (handle != IntPtr.Zero)
        {
            int corner = 2;
            DwmSetWindowAttribute(handle, 33, ref corner, sizeof(int));
        }
    }
    private void ResetCaptionHover()
    {
        captionMaxPressed = false;
        CaptionMaximize.Background = Brushes.Transparent;
        CaptionMaximize.Opacity = 1;
    }
    private nint CaptionMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // GuiInstance.ActivateMessage is consumed here; RestoreFromTray is scheduled on the dispatcher
        // instead of running inside the hook.
        if (message == GuiInstance.ActivateMessage)
        {
            Dispatcher.InvokeAsync(RestoreFromTray);
            handled = true;
            return 0;
        }
        // sessionEnding is set when the system asks to end the session. It is cleared when
        // WM_ENDSESSION reports, through a zero wParam, that the session is not ending after all.
        if (message == WM_QUERYENDSESSION) sessionEnding = true;
        if (message == WM_ENDSESSION && wParam == IntPtr.Zero) sessionEnding = false;
        if (message == WM_NCHITTEST && CaptionMaximize.IsVisible && CaptionMaximize.IsEnabled)
        {
            // The screen point holds x in the low 16 bits and y in the next 16. The short casts
            // keep coordinates negative on monitors to the left of or above the primary one.
            var value = lParam.ToInt64();
            var point = CaptionMaximize.PointFromScreen(new(unchecked((short)value), unchecked((short)(value >> 16))));
            if (new Rect(0, 0, CaptionMaximize.ActualWidth, CaptionMaximize.ActualHeight).Contains(point))
            {
                handled = true;
                // Reporting HTMAXBUTTON makes the system treat this area as a maximise button,
                // which lets it offer its snap layouts. The WPF button then gets no ordinary mouse
                // input, so hover and click are handled by hand below.
                return new(HTMAXBUTTON);
            }
        }
        if (message == WM_NCMOUSEMOVE)
        {
            if (wParam.ToInt32() == HTMAXBUTTON)
            {
                CaptionMaximize.SetResourceReference(Control.BackgroundProperty, "AccentTint");
                var tracking = new CaptionTracking { Size = (uint)Marshal.SizeOf<CaptionTracking>(), Flags = TrackingMouseLeave | TrackingNonClient, Window = hwnd };
                // Non-client leave tracking makes the system post WM_NCMOUSELEAVE once the pointer
                // leaves, and that message clears the highlight.
                TrackMouseEvent(ref tracking);
            }
            else ResetCaptionHover();
        }
        // Presses are marked handled so the system does not run its own maximise action; the
        // button is dimmed while pressed.
        if ((message == WM_NCLBUTTONDOWN || message == WM_NCLBUTTONDBLCLK) && wParam.ToInt32() == HTMAXBUTTON)
        {
            captionMaxPressed = true; CaptionMaximize.Opacity = .65; handled = true;
        }
        if (message == WM_NCLBUTTONUP && wParam.ToInt32() == HTMAXBUTTON)
        {
            // The window toggles only when the press also began on the button; the pressed state
            // is cleared either way.
            var click = captionMaxPressed; ResetCaptionHover(); if (click) ToggleCaptionMaximize(); handled = true;
        }
        if (message == WM_NCMOUSELEAVE) ResetCaptionHover();
        // All other messages are left unhandled, so normal processing continues.
        return 0;
    }
}

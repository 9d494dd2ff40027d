/*
 * Builds the account page and the settings pages beneath it from Entry rows, each of which wraps a
 * label and a trailing mark in a Plain click target. Back clears Page and adds a header whose link
 * returns either to the account tab or to a given page. Each sub-page therefore calls Back first
 * and then appends its own cards. Preference changes are saved through storage at once, and the
 * page is rebuilt to show them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nortavia.Core;
using Media = System.Windows.Media;
using WpfControl = System.Windows.Controls.Control;

namespace Nortavia.Windows;
public partial class MainWindow
{
    private void AccountPage()
    {
        Heading("YOUR OWN SPACE", "你好，老朋友。");
        var profile = Card();
        var identity = new StackPanel(); identity.Children.Add(Caption("当前账户")); identity.Children.Add(Text(Bootstrap("account", "email"), 23, true));
        profile.Children.Add(Row(identity, Woodcut(68)));
        var account = Card("账户与通知"); Entry(account, "key", "账户安全", () => { SecurityPage(); return Task.CompletedTask; }); Entry(account, "bell", "公告与通知", Notifications, true);
        var support = Card("支持与设置"); Entry(support, "diagnostics", "连接诊断", () => { Diagnostics(); return Task.CompletedTask; }); Entry(support, "gear", "系统设置", () => { Settings(); return Task.CompletedTask; }); Entry(support, "hand", "隐私与安全", () => { Privacy(); return Task.CompletedTask; }); Entry(support, "info", "关于老狗", () => { About(); return Task.CompletedTask; }, false);
        var logout = Button("退出当前账户", LogoutCurrentAccount, false);
        logout.Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(154, 61, 52));
        logout.Margin = new Thickness(0, 20, 0, 0);
        // The index 3 position depends on how many children Heading and the Card calls have
        // already put on Page.
        Page.Children.Insert(3, logout);
        PageColumns(2, 4);
    }

    private void Entry(StackPanel card, string icon, string title, Func<Task> action, bool divider = true, string? detail = null, FrameworkElement? trailing = null)
    {
        FrameworkElement label = Label(icon, title, 17);
        // With a detail line, the row becomes a tinted icon tile beside a title and caption
        // instead of the plain label.
        if (detail is not null)
        {
            var text = new StackPanel(); text.SetResourceReference(WpfControl.ForegroundProperty, "PrimaryText"); text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 17 });
            var summary = Caption(detail); summary.Margin = new Thickness(0, 6, 0, 0); summary.FontSize = 12; text.Children.Add(summary);
            var mark = new Border { Child = Icon(icon, 20, "Accent"), Width = 42, Height = 42, CornerRadius = new CornerRadius(12) }; mark.SetResourceReference(Border.BackgroundProperty, "AccentTint");
            label = Row(mark, text, 14); ((Grid)label).ColumnDefinitions[0].Width = GridLength.Auto; ((Grid)label).ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        }
        // In preview, only the listed settings titles run their action; every other row does
        // nothing.
        var row = Plain(Row(label, trailing ?? Icon("chevron", 12, "Muted"), 12), () => preview && title is not ("系统设置" or "连接偏好" or "国内分流规则" or "线路自动更新" or "检测更新") ? Task.CompletedTask : action());
        row.MinHeight = detail is null ? 22 : 42;
        card.Children.Add(row); if (divider) card.Children.Add(Divider());
    }

    private void Back(string title, Action? returnTo = null)
    {
        Clear(); Page.MaxWidth = 572;
        // Without returnTo, the link switches to tab 3 and re-renders; otherwise returnTo rebuilds
        // the parent page.
        var back = Plain(Label("back", returnTo is null ? "我的" : "返回", 15, "Accent"), () => { if (returnTo is null) { tab = 3; Render(); } else returnTo(); return Task.CompletedTask; });
        back.HorizontalAlignment = HorizontalAlignment.Left;
        var header = new Grid { Margin = new Thickness(0, 0, 0, 22) }; header.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }); header.Children.Add(back);
        Page.Children.Add(header);
    }

    private void Settings()
    {
        Back("系统设置");
        var card = Card();
        StartupSettings(card);
        card.Children.Add(Divider());
        Entry(card, "list", "国内分流规则", () => { RulesPage(); return Task.CompletedTask; }, true, "本地规则状态与更新");
        Entry(card, "sliders", "连接偏好", () => { Back("连接偏好", Settings); ConnectionPreferences(); return Task.CompletedTask; }, true, "TUN 模式与自动重连");
        Entry(card, "refresh", "线路自动更新", () => { RefreshSettings(); return Task.CompletedTask; }, true, IntervalTitle(preferences.RefreshMinutes));
        // The update check is blocked in preview here, even though Entry lets this title through.
        Entry(card, "refresh", "检测更新", () => preview ? Task.CompletedTask : CheckUpdate(true), false, "当前版本 1.1.40");
    }

    /// <summary>
    /// Any value other than 360 or 60 shows as 24 hours, e.g. 30 gives "24 小时".
    /// </summary>
    private static string IntervalTitle(int minutes) => minutes switch { 360 => "6 小时", 60 => "60 分钟", _ => "24 小时" };
    private void RefreshSettings()
    {
        Back("线路自动更新", Settings);
        var card = Card();
        int[] values = [60, 360, 1440];
        foreach (var value in values)
        {
            // Choosing a value saves at once and rebuilds the page to move the check mark;
            // unselected rows get an 18-wide spacer so their text stays aligned.
            card.Children.Add(Plain(Row(new TextBlock { Text = IntervalTitle(value), FontSize = 17 }, preferences.RefreshMinutes == value ? Icon("check", 18, "Accent") : new Border { Width = 18 }), () => { preferences.RefreshMinutes = value; storage.Save(preferences); RefreshSettings(); return Task.CompletedTask; }, new Thickness(0, 18, 0, 18)));
            // Dividers go between items only, not after the last one.
            if (value != values[^1]) card.Children.Add(Divider(0));
        }
    }

    private void RulesPage()
    {
        Back("国内分流规则", Settings);
        Heading("SMART ROUTING", "让分流更从容。");
        Card("本地规则状态").Children.Add(Caption("智能分流启动时自动检查：完整规则直接使用；缺失或损坏时自动下载。"));
        var button = Button("下载国内分流规则", () => preview ? Task.CompletedTask : Work(async () => { await GeoRules.Prepare(api, Path.Combine(storage.DirectoryPath, "geo"), lifetime.Token, true); Notice.Text = "国内分流规则已准备。"; }), true);
        // Enabled only while idle or failed, and read once when the page is built.
        button.IsEnabled = phase is ConnectionPhase.Disconnected or ConnectionPhase.Failed;
        Page.Children.Add(button);
    }
}

/*
 * Shows connection progress and supplies the per-account connection journal. ConnectionProgress
 * adds a stage label, a progress bar and a detail line, then installs refreshConnectionProgress. A
 * one-second page timer calls that callback, which maps the phase, ruleProgress and runtime.Stage
 * into the bar and its texts. ConnectionLog and DiagnosticOwner key the
 * journal by a digest of the subscription id or the e-mail, so switching accounts opens a
 * different journal.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow
{
    private string BundledRuleDirectory() => null!;
    /// <summary>
    /// Connection rules are kept in a geo folder inside the storage directory.
    /// </summary>
    private string ConnectionRuleDirectory() => Path.Combine(storage.DirectoryPath, "geo");

    private void ConnectionProgress(StackPanel card)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 18, 0, 0), Tag = "connection-progress" };
        var stage = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        var detail = new TextBlock { FontSize = 12, Margin = new Thickness(0, 7, 0, 0), TextWrapping = TextWrapping.Wrap };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var bar = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 10, 0, 0) };
        bar.SetResourceReference(FrameworkElement.StyleProperty, "UpdateProgress");
        bar.SetResourceReference(Control.ForegroundProperty, "Accent");
        bar.SetResourceReference(Control.BackgroundProperty, "AccentTint");
        panel.Children.Add(stage);
        panel.Children.Add(bar);
        panel.Children.Add(detail);
        card.Children.Add(panel);
        // ConnectionProgressView maps the phase, rule progress and the tunnel's stage into the bar
        // and texts on every refresh.
        var view = new ConnectionProgressView { window = this, bar = bar, stage = stage, detail = detail };
        refreshConnectionProgress = view.Refresh;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (!IsCurrentPage(pageEpoch)) timer.Stop();
            else refreshConnectionProgress?.Invoke();
        };
        pageTimer = timer;
        timer.Start();
        // Leaving the page detaches the view, so nothing updates its controls afterwards.
        leavePage = view.Detach;
        // Paints the panel once right away instead of waiting for the first tick.
        refreshConnectionProgress();
    }

    /// <summary>
    /// The label shown for a tunnel stage while connecting; a stage with no label gives null.
    /// </summary>
    private static string? StageLabel(string? stage) => stage switch
        {
            "PHY" => "正在确认电脑可以上网",
            "CORE" => "正在准备专属线路服务",
            "CORE_GATE" => "服务正在限制例外流量",
            "RULES" => "规则文司频校验完成，正在继续接管",
            "STARTING" => "正在启动代理服务",
            "PORT" => "专属端口已确认",
            "ATTACHED" => "正在确认服务归属",
            "VERIFY" => "应用连接已验证，正在完成守护",
            "VPN_UNSAFE" => "正在安全移除其他 VPN 驱动",
            "ADAPTER_PROBE" => "正在检查虚拟网卡可用性",
            "ADAPTER_ABSENT" => "Wintun 驱动可用",
            "ADAPTER_PRESENT" or "ADAPTER" => "Wintun 虚拟网卡已就绪",
            "TUN_PREP" => "正在保护连接服务所需的直连路径",
            "TUN_OWNER" => "正在确认独占虚拟网卡归属",
            "TUN_CAPTURE" => "正在接管系统流量",
            "PROXY" => "正在设置系统代理",
            "TUN_DNS" => "正在确认 DNS 和代理设置",
            "WHITELIST" => "正在建立应用身份的连接记录",
            "VERBOSE" => "正在确认登录状态",
            "TUN_VERBOSE" or "ACTIVE" => "正在确认接管入口是否可用。约20秒后可重试",
            "RCPT" => "接管入口已达标，正在保存守护记录",
            "SAVED" => "接管记录已保存，守护已开启",
            _ => null
        };

    /// <summary>
    /// The cached journal is reused until DiagnosticOwner returns a different digest, at which
    /// point a new one is opened in the storage directory.
    /// </summary>
    private ConnectionJournal ConnectionLog
    {
        get
        {
            var owner = DiagnosticOwner();
            if (connectionJournal == null || connectionJournalOwner != owner)
            {
                connectionJournal = new ConnectionJournal(storage.DirectoryPath, owner);
                connectionJournalOwner = owner;
            }
            return connectionJournal;
        }
    }

    private string DiagnosticOwner()
    {
        // Preview uses a fixed owner; otherwise a non-empty subscription id wins, and the e-mail
        // is trimmed and lower-cased so that differences in case or spacing map to the same
        // digest.
        var account = preview ? "preview" : Bootstrap("subscription", "id") is { Length: > 0 } subscription
            ? "subscription:" + subscription : "email:" + Bootstrap("account", "email").Trim().ToLowerInvariant();
        return DiagnosticDraft.Digest(account);
    }

    /// <summary>
    /// A new DiagnosticJournal over storage is created on every access.
    /// </summary>
    private DiagnosticJournal DiagnosticHistory => new(storage);
}

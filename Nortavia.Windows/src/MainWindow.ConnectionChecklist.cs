/*
 * Turns connection failures into user-facing advice and builds the manual connection checklist
 * card. CheckProblem and GuardCheckProblem map exceptions and tunnel status to messages.
 * AddConnectionChecklist creates the result rows through a DiagnosticPage, which keeps them and
 * runs the check round (RunDiagnosticChecksAsync) from the start button; the cancel button, the
 * page timer and the frame's Loaded and Unloaded events are handed to the same helper, so a
 * stale result is marked and a running round cancelled when the page changes.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Null never matches, even when both sides are null; two nodes match only when their Id,
    /// LineKey and tunnel all agree.
    /// </summary>
    private static bool SameCheckNode(Node? left, Node? right) =>
        left is not null && right is not null && left.Id == right.Id && left.LineKey == right.LineKey && left.SameTunnel(right);

    /// <summary>
    /// Walks from the outer exception through each InnerException and returns the first rule that
    /// fits, so an outer AuthenticationException wrapping a SocketException yields the TLS message.
    /// Within one exception the rules are tried in the order written.
    /// </summary>
    private static string CheckProblem(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            // A PathCheckException's own message is shown unchanged.
            if (current is PathCheckException) return current.Message;
            // The three native codes listed here are reported as missing permission, ahead of the
            // generic Win32 rule below.
            if (current is UnauthorizedAccessException
                || current is Win32Exception { NativeErrorCode: 5 or 740 or 1223 })
                return "未获得所需权限。请允许本次 Windows 授权；受管理设备请联系管理员。";
            if (current.Message == "TUN_DRIVER_UNAVAILABLE") return "Wintun 文件缺失或摘要不匹配。请从完整客户端包重新安装后复查。";
            if (current.Message is "PHYSICAL_ROUTE_UNAVAILABLE" or "PHYSICAL_ADAPTER_UNAVAILABLE")
                return "Windows 未找到可用物理出口。请连接 Wi-Fi 或网线、完成网络登录后复查。";
            if (current is AuthenticationException)
                return "TLS 证书或握手验证失败。请校准系统时间并检查 HTTPS 检查软件。";
            // SocketException derives from Win32Exception, so it must be tested before the general
            // native-error rule.
            if (current is SocketException socket) return $"网络套接字返回 {socket.SocketErrorCode}。请检查 DNS、网络登录和防火墙后复查。";
            if (current is Win32Exception native) return $"Windows 返回错误 {native.NativeErrorCode}。请检查网络策略并重新开启相应模式。";
            if (current is HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError })
                return "应用的 HTTPS 代理隧道未能建立。请检查当前线路和代理设置；必要时选择其他线路并重新检查。";
            if (current is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError })
                return "系统未能解析目标名称。请检查 DNS 及当前网络的登录状态后复查。";
            // Any other HttpRequestException carrying a status code reports that code, after the
            // proxy-tunnel and name-resolution cases.
            if (current is HttpRequestException { StatusCode: { } status })
                return $"服务返回 HTTP {(int)status}。请刷新订阅并确认账户可用。";
            if (current is InvalidDataException && current.Message == "SESSION_EXPIRED")
                return "登录已过期。请重新登录并刷新线路。";
        }
        // The fallback names only the outermost exception type, not the inner ones.
        return "未能取得有效结果（" + error.GetType().Name + "）。请检查网络并重新检查；持续失败时可预览并发送下方日志。";
    }

    /// <summary>
    /// Checks the tunnel status first and falls back to the supplied notice, then to a generic
    /// message.
    /// </summary>
    private static string GuardCheckProblem(TunnelStatus? status, string? notice)
    {
        if (status?.NativeError is 5 or 740 or 1223)
            return $"Windows 授权未完成（{status.NativeError}）。请允许本次管理员授权或改用系统代理后复查。";
        if (status?.Stage is "TUN_CREATE" or "TUN_CONFIGURE" or "TUN_CAPTURE" or "TUN_SESSION")
        {
            var stage = status.Stage switch
            {
                "TUN_CREATE" => "创建 Wintun 适配器",
                "TUN_CONFIGURE" when status.Operation is "ipv6_INTERFACE" => "设置虚拟网卡 IPv6 接口参数",
                "TUN_CONFIGURE" when status.Operation is "ipv4_INTERFACE" => "设置虚拟网卡 IPv4 接口参数",
                "TUN_CONFIGURE" => "配置虚拟网卡",
                "TUN_CAPTURE" => "安装接管路由",
                _ => "启动 Wintun 会话"
            };
            // NativeError is preferred over ExitCode, and the label says which one was shown: a
            // status at TUN_CONFIGURE with Operation ipv4_INTERFACE, no NativeError and ExitCode 1
            // yields the IPv4 interface message followed by netsh exit code 1.
            var code = status.NativeError ?? status.ExitCode;
            var detail = code is null
                ? "。"
                : $"（{(status.NativeError is null ? "netsh 退出码" : "Windows 错误")} {code}）。";
            return stage + "失败" + detail + "请检查管理员权限及其他 VPN 的适配器和路由，再重新开启 TUN。";
        }
        return notice ?? "守护启动未完成。请检查系统权限、线路配置和下方诊断日志。";
    }

    /// <summary>
    /// diagnosticVisible is set first; the seven fixed rows are numbered 1 to 7 and the coexistence
    /// row follows them.
    /// </summary>
    private void AddConnectionChecklist()
    {
        diagnosticVisible = true;
        var card = Card("连接检查");
        var headline = Text("待检查", 20, true);
        headline.Margin = new Thickness(0, 0, 0, 4);
        headline.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetLiveSetting(headline, AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(headline, "ChecklistConclusion");
        var conclusionGlyph = new CheckGlyph { Margin = new Thickness(0, 4, 12, 0) };
        var conclusionRow = new DockPanel();
        DockPanel.SetDock(conclusionGlyph, Dock.Left);
        conclusionRow.Children.Add(conclusionGlyph);
        conclusionRow.Children.Add(headline);
        card.Children.Add(conclusionRow);
        conclusionGlyph.Apply(CheckState.Waiting, headline);
        var frame = (Border)card.Parent;
        // Teardown is hooked to the frame's Unloaded event and to leavePage, so it runs on
        // whichever comes first.
        frame.Loaded += CheckFrame;
        frame.Unloaded += FinishCheckFrame;
        var summary = Caption("按当前设置启动或复用守护，分别验证已开启的应用入口；TUN 另检查仅有 AAAA 的 IPv6 出口回显。成功后保持连接；取消或失败时停止本次检查新开的守护。");
        summary.TextWrapping = TextWrapping.Wrap;
        card.Children.Add(summary);
        var names = new[]
        {
            "账户与订阅线路",
            "接管模式与物理网络",
            "Windows 组件与权限",
            "当前线路守护",
            "接管入口与 DNS 路由",
            "应用请求与线路归属",
            "TUN 纯 IPv6 请求与线路归属"
        };
        // The page helper numbers and keeps the rows, follows the high-contrast brushes while the
        // frame is loaded, marks results stale when its validate callback reports a change, and
        // runs the check round.
        var page = new DiagnosticPage { window = this, frame = frame, card = card, headline = headline, conclusionGlyph = conclusionGlyph, summary = summary, names = names };
        diagnosticPage = page;
        page.rows = names.Select(page.Row).ToArray();
        page.environmentRow = page.Row("系统代理与虚拟网卡并存检查", names.Length);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            // The page timer stops when the page changes or when the diagnostic owner changes, for
            // example after an account switch.
            if (!IsCurrentPage(pageEpoch) || !Equals(diagnosticPageOwner, DiagnosticOwner())) timer.Stop();
        };
        timer.Tick += page.ClassifyInvalidation;
        page.timer = timer;
        pageTimer = timer;
        timer.Start();
        leavePage = FinishCheckFrame;
        var cancel = Button("取消检查", page.Cancel, false);
        cancel.Visibility = Visibility.Collapsed;
        var start = Button("开始检查", page.RunDiagnosticChecksAsync, true);
        page.cancel = cancel;
        page.start = start;
        card.Children.Add(start);
        card.Children.Add(cancel);
    }
}

/*
 * Turns connection failures into user-facing advice and builds the manual connection checklist
 * page. CheckProblem and GuardCheckProblem map exceptions and tunnel status to messages.
 * AddConnectionChecklist creates the result rows and starts DesktopChecker.Run, whose callbacks
 * update the rows as checks progress and record outcomes in the connection journal. A run is
 * tracked through a local CancellationTokenSource shared by the start and cancel buttons and
 * mirrored into the checkRunning and checkCancel fields. cancellationSettled releases that source
 * and restores the buttons, but only while the page is still current. After a run that yields a
 * route-validation receipt, the receipt starts an IP baseline, is disposed through the chained
 * accountCleanup task, and the catalogue and home route panel are refreshed.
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
            if ((current is UnauthorizedAccessException
                || current is Win32Exception { NativeErrorCode: 5 or 740 or 1223 }))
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
    /// diagnosticVisible is set first; the seven fixed rows take indexes 0 to 6, the coexistence
    /// row takes index 8, and rows added later by ordinary use the requirement's enum value as
    /// their index.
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
        // Each row's index equals its position in rows; the progress callback relies on this when
        // it indexes rows[index].
        var rows = names.Select((name, index) => new ChecklistRow(name, index)).ToArray();
        foreach (var row in rows) card.Children.Add(row);
        var environmentRow = new ChecklistRow("系统代理与虚拟网卡并存检查", 8);
        card.Children.Add(environmentRow);
        ChecklistRow ordinary(ConnectionRequirement requirement)
        {
            var row = new ChecklistRow(RequirementName(requirement), (int)requirement);
            card.Children.Add(row);
            return row;
        }
        CancellationTokenSource? running = null;
        Nortavia.Core.RouteValidationReceipt? validate = null;
        var invalidated = false;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            // The page timer stops when the page changes or when the diagnostic owner changes, for
            // example after an account switch.
            if (!IsCurrentPage(pageEpoch) || !Equals(diagnosticPageOwner, DiagnosticOwner())) timer.Stop();
        };
        pageTimer = timer;
        timer.Start();
        leavePage = FinishCheckFrame;
        var cancelRequested = false;
        Button? cancel = null;
        cancel = Button("取消检查", async () =>
        {
            // The button disables itself at once, and cancelRequested makes a second click a
            // no-op; a cancelled receipt is recorded, and the journal is flushed only when a
            // connection exists.
            cancel!.IsEnabled = false;
            if (!cancelRequested)
            {
                cancelRequested = true;
                running?.Cancel();
                diagnosticReceipt = diagnosticDraft?.Receipt(TimedOutcome.Cancelled, "用户取消", showLog: false);
                if (diagnosticReceipt is not null) ConnectionLog.Record(ConnectionEvent.Failure, "用户取消", receipt: diagnosticReceipt);
                if (connection is null) return;
                await ConnectionLog.Flush();
            }
        }, false);
        cancel.Visibility = Visibility.Collapsed;
        Button? start = null;
        start = Button("开始检查", async () =>
        {
            // Guards against a second start while a run is active.
            if (running is not null) return;
            running = new CancellationTokenSource();
            invalidated = false;
            checkRunning = running;
            checkInvalidated = false;
            validate = null;
            start!.IsEnabled = false;
            cancelRequested = false;
            cancel!.Visibility = Visibility.Visible;
            cancel.IsEnabled = true;
            conclusionGlyph.Apply(CheckState.Running, headline);
            summary.Text = "如需公开出口信息，会依次访问 https://api64.ipify.org 和 https://api6.ipify.org；不会上传线路凭据或诊断日志。";
            // isCurrent is bound to this frame, so callbacks that arrive after navigating away are
            // ignored.
            var isCurrent = CurrentPageToken(frame);
            // Disposes and clears the run's source, then bumps checkRevision and restores the
            // buttons only if the page is still current; the start button stays disabled after
            // invalidation.
            void cancellationSettled()
            {
                running?.Dispose();
                running = null;
                if (checkRunning == running) { checkRunning = null; checkInvalidated = false; }
                if (isCurrent())
                {
                    ++checkRevision;
                    start.IsEnabled = !invalidated;
                    cancel.Visibility = Visibility.Collapsed;
                }
            }
            foreach (var row in rows)
            {
                row.State = CheckState.Waiting;
                row.PropertyChanged += (sender, changed) =>
                {
                    if (changed.PropertyName == nameof(ChecklistRow.State))
                        ChecklistRow.AnnounceChange(headline, sender);
                };
            }
            foreach (var row in rows) row.Apply();
            if (!isCurrent()) { cancellationSettled(); return; }
            try
            {
                diagnosticDraft = new DiagnosticDraft(DiagnosticOwner(), "手动检查");
                diagnosticReceipt = null;
                checkCancel = running;
                diagnosticReceipt = await DesktopChecker.Run(storage, api, (index, state) =>
                {
                    // Unknown indexes are dropped; a failure on any row shows the guard problem
                    // text, and only a pass on the last row (index 6) marks the whole check as
                    // passed.
                    if (!isCurrent() || !rows.Any(row => row.Index == index)) return;
                    rows[index].State = state;
                    rows[index].Apply();
                    if (state == CheckState.Failed)
                    {
                        conclusionGlyph.Apply(CheckState.Failed, headline);
                        summary.Text = GuardCheckProblem(guardStatus?.Copy(), guardNotice);
                    }
                    else if (state == CheckState.Passed && index == rows.Length - 1)
                    {
                        conclusionGlyph.Apply(CheckState.Passed, headline);
                        summary.Text = "测试未修改系统设置，并已取得应用入口与客户端 DNS 归属证明。TUN 另检查 AAAA 入口；如需保持接管，可回到首页点击左下角按钮。";
                    }
                }, (diagnosticRow, status) =>
                {
                    // Mismatched fails the row. For Matched or Unavailable on row 5, row 5 passes
                    // only if row 4 has passed and row 6 is already settled as passed or failed;
                    // otherwise it returns to Waiting.
                    if (!isCurrent() || !rows.Any(row => row.Index == diagnosticRow)) return;
                    switch (status)
                    {
                        case RouteHealthStatus.Mismatched:
                            rows[diagnosticRow].State = CheckState.Failed;
                            conclusionGlyph.Apply(CheckState.Failed, headline);
                            summary.Text = "官方 IP 或 DNS 归属与当前线路不一致；应用流量可能走向其他出口。";
                            rows[diagnosticRow].Description = summary.Text;
                            break;
                        case RouteHealthStatus.Unavailable:
                            rows[diagnosticRow].Description = "当前网络的账户兼容检查不可用，您仍可继续访问目标。";
                            if (diagnosticRow == 5 && rows[4].State == CheckState.Passed)
                                rows[5].State = rows[6].State is CheckState.Passed or CheckState.Failed ? CheckState.Passed : CheckState.Waiting;
                            break;
                        case RouteHealthStatus.Matched:
                            if (diagnosticRow == 5 && rows[4].State == CheckState.Passed)
                                rows[5].State = rows[6].State is CheckState.Passed or CheckState.Failed ? CheckState.Passed : CheckState.Waiting;
                            break;
                        case RouteHealthStatus.Checking:
                            rows[diagnosticRow].Description = "正在复核客户端是否建立本机 DNS 解析归属证明。";
                            break;
                    }
                    rows[diagnosticRow].Apply();
                }, () => ordinary(PeerRequirement), () => ordinary(RouteRequirement), () => ordinary(DnsRequirement),
                    receipt => validate = receipt, () => environmentRow,
                    retryRoute: true, retryDns: true, timeoutSeconds: 15, cancellation: running.Token, settled: cancellationSettled);
            }
            catch (Exception error) when (!isCurrent())
            {
                // Records a cancelled or failed receipt and a matching journal entry; a
                // cancellation is reported as a user cancel rather than as the exception's text.
                diagnosticReceipt = diagnosticDraft?.Receipt(cancelRequested ? TimedOutcome.Cancelled : TimedOutcome.Failed, cancelRequested ? "用户取消" : CheckProblem(error), showLog: false);
                if (diagnosticReceipt is not null)
                    ConnectionLog.Record(cancelRequested ? ConnectionEvent.Failure : ConnectionEvent.Failure, cancelRequested ? "用户取消" : CheckProblem(error), receipt: diagnosticReceipt);
                if (cancelRequested || running?.Token.IsCancellationRequested == true)
                {
                    if (CurrentPageToken(frame)())
                    {
                        conclusionGlyph.Apply(CheckState.Cancelled, headline);
                        summary.Text = "已取消检查。诊断日志已自动收好，仅保留最近 8 个文件、总计 20 MiB；客户端版本、线路标识、接管模式和分校区基准都会附带在报告中。";
                    }
                    ConnectionLog.Record(ConnectionEvent.Cancelled, "用户取消");
                }
                conclusionGlyph.Apply(CheckState.Failed, headline);
                summary.Text = CheckProblem(error) + "诊断日志已自动收好，仅保留最近 8 个文件、总计 20 MiB；客户端版本、线路标识、接管模式和分校区基准都会附带在报告中。";
                ConnectionLog.Record(ConnectionEvent.Failure, CheckProblem(error));
                if (conclusionGlyph.Outcome == TerminalOutcome.Unset) conclusionGlyph.Apply(CheckState.Failed, headline);
                cancellationSettled();
                return;
            }
            // A cancellation of this run during the flush is ignored.
            try { await ConnectionLog.Flush(); }
            catch (OperationCanceledException) when (running?.Token.IsCancellationRequested == true) { }
            // The token is read before the validation step so the cancellation checks below all
            // use this run's token.
            var token = running.Token;
            try
            {
                // Only a run that produced a receipt, and was not cancelled, starts a 10-second IP
                // baseline, disposes the receipt, refreshes a loaded catalogue and refills the
                // home route panel.
                if (validate != null && !token.IsCancellationRequested)
                {
                    validate!.StartIpBaseline(TimeSpan.FromSeconds(10), token);
                    summary.Text = "测试未修改系统设置，并已取得应用入口与客户端 DNS 归属证明。接受后会关闭分校区核对，TUN 另检查 AAAA 入口；如需保持接管，可回到首页点击左下角按钮。";
                    headline.Text = "正在整理官方分校区线路…";
                    // If an earlier cleanup is still pending, this disposal runs after it
                    // finishes; Unwrap makes the await wait for the disposal itself, not just for
                    // its scheduling.
                    accountCleanup = accountCleanup == null ? validate.DisposeAsync().AsTask() : accountCleanup.ContinueWith(_ => validate.DisposeAsync().AsTask(), TaskScheduler.Default).Unwrap();
                    await accountCleanup;
                    if (catalogue != null) await RefreshCatalogueAsync(Bootstrap("subscription", "id"), lifetime.Token);
                    token.ThrowIfCancellationRequested();
                    FillHomeRoutePanel(true);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                // A failure here is reported as not affecting the check result that has already
                // succeeded.
                summary.Text = CheckProblem(error) + "系统未开启代理；此失败不影响已经成功的当前检查结果。";
                ConnectionLog.Record(ConnectionEvent.Failure, CheckProblem(error));
            }
            // When the run was cancelled, the receipt is disposed through the same chain before
            // the run settles.
            if (validate != null && token.IsCancellationRequested)
            {
                accountCleanup = accountCleanup == null ? validate.DisposeAsync().AsTask() : accountCleanup.ContinueWith(_ => validate.DisposeAsync().AsTask(), TaskScheduler.Default).Unwrap();
                await accountCleanup;
            }
            validate = null;
            cancellationSettled();
        }, true);
        card.Children.Add(start);
        card.Children.Add(cancel);
    }
}

/*
 * Runs one diagnostic round for the page as seven ordered steps: subscription, physical exit,
 * components, guard, route, real requests and IPv6. Each step marks its row and is timed. One
 * linked cancellation token drives every await. Sampled account, node, capture and routing values
 * are compared again and again, and the round ends as stale as soon as any of them changes.
 * Problems either throw PathCheckException or collect into CheckNotes. The finally block then
 * closes the timings, skips later rows, writes per-step trace records, stops a connection this
 * round started if the round did not pass, and stores a validate predicate.
 */
using Nortavia.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    private sealed partial class DiagnosticPage
    {
        /// <summary>
        /// Drives the whole round; the page's rows, start and cancel controls, and the window's
        /// connection state are read and written here, so it is meant to run on the UI thread.
        /// </summary>
        internal async Task RunDiagnosticChecksAsync()
        {
            // Only one round at a time: running stays non-null until the finally block clears it.
            if (running != null) return;
            // Linking to the window lifetime means closing the window cancels the round; the
            // source is disposed when the method returns, after running has been cleared.
            using var source = CancellationTokenSource.CreateLinkedTokenSource(window.lifetime.Token);
            running = source;
            // Overall ceiling; the guard wait adds its own 48-second limit and each IPv6 probe a
            // 15-second limit, all linked to this token.
            source.CancelAfter(TimeSpan.FromSeconds(150));
            var ct = source.Token;
            var passed = false;
            CancellationTokenSource? connection = null;
            // Clears the stale flag and the previous predicate; validate is later set to
            // SameRuntime, GuardStillExact or a failure snapshot.
            invalidated = false; validate = null; round = null; pathCheck = null;
            start.IsEnabled = false; cancel.Visibility = Visibility.Visible;
            foreach (var r in rows) r.Set(CheckState.Waiting);
            // Without a real session and catalogue, journal and check stay null, so every
            // check?.Record call below does nothing.
            var journal = !window.preview && window.api.HasSession && window.catalogue != null ? window.ConnectionLog : null;
            // The id is the first 8 hex characters of a GUID without dashes; it is also handed to
            // ConnectAsync so that a connection started here shares it.
            var traceId = Guid.NewGuid().ToString("N")[..8]; var check = journal == null ? null : new ConnectionTrace(traceId, null, journal.Add);
            // Node and session are sampled before any await, so later comparisons catch changes
            // made during the environment snapshot.
            CaptureEnvironment? before = null; var sampledNode = window.selected; var sampledSession = window.api.SessionIdentity;
            var traced = false; var requestedFlow = false; var receivedFlow = false;
            // Indexes match rows and the started and elapsed arrays; the names are the trace
            // record keys.
            var steps = new[] { "CHECK_SUBSCRIPTION", "CHECK_PHYSICAL", "CHECK_COMPONENTS", "CHECK_GUARD", "CHECK_ROUTE", "CHECK_REQUEST", "CHECK_IPV6" };
            // A null start means the step never began and is traced as SKIP; current is -1 until
            // step 0 begins.
            var started = new long?[steps.Length]; var elapsed = new int[steps.Length]; var current = -1;
            // i is the step blamed on failure; it can differ from current after the step-5 result
            // is re-attributed near the end.
            string? terminal = null; CheckNotes? terminalNotes = null; var i = 0;

            // Called at each BeginStep and again in finally, so the last active step's time runs
            // until cleanup.
            void CloseStep()
            {
                if (current >= 0 && started[current] is long at) elapsed[current] = (int)Stopwatch.GetElapsedTime(at).TotalMilliseconds;
            }
            void BeginStep(int step)
            {
                CloseStep();
                i = step; current = step; started[step] = Stopwatch.GetTimestamp();
                rows[step].Set(CheckState.Running);
                // The conclusion shows the step under way, and the trace records its start.
                Outcome($"检查中 · {step + 1}/{rows.Length}", names[step], CheckState.Running); check?.Record(steps[step], "START");
            }
            // Uses i, so it always marks the step most recently begun.
            void PassStep(string text) => rows[i].Set(CheckState.Passed, text);
            // Only the before snapshot is kept; the after snapshot only goes through check.
            async Task CaptureAsync(bool after)
            {
                var snapshot = await CaptureEnvironmentAsync(after, check, ct);
                if (!after) before = snapshot;
            }

            try
            {
                try
                {
                    // In preview no snapshot is taken and step 0 then fails at once.
                    environmentRow.Set(window.preview ? CheckState.NotApplicable : CheckState.Running);
                    if (!window.preview) await CaptureAsync(false);
                    BeginStep(0);
                    if (window.preview) throw new PathCheckException("界面预览未运行真实守护。请在已登录的 Windows 客户端检查。");
                    if (!window.api.HasSession || window.catalogue == null) throw new PathCheckException("缺少有效登录。请重新登录。");
                    var node = window.selected;
                    if (node == null || node.Notice) throw new PathCheckException("没有可连接的所选线路。请刷新订阅并选择一条可用线路。");
                    var owner = window.DiagnosticOwner();
                    var sessionIdentity = window.api.SessionIdentity;
                    // Baseline values that SameRound and SameRuntime compare against; network is a
                    // change counter, not a state.
                    var capture = window.guardCapture; var routing = window.preferences.Mode; var network = NetworkGeneration.Changed;
                    var parent = window.temporaryParent;
                    // The fresh list must still be this account's and subscription's and hold the
                    // selected line.
                    var fresh = await new PathCheck { run = round!, node = node, parent = parent }.LoadFreshCatalogueAsync();
                    // Any change to catalogue, node identity, owner, session, capture or routing
                    // ends the round through Stale instead of as a failure.
                    bool SameRound() => window.api.OwnsCatalogue(fresh) && window.selected is { } now && sampledNode?.SameTunnel(now) == true && owner == window.DiagnosticOwner() && sessionIdentity == window.api.SessionIdentity && capture == window.guardCapture && routing == window.preferences.Mode;
                    if (!SameRound() || NetworkGeneration.Changed != network)
                    { Invalidate(); return; }
                    // A null result means the node's transport is supported; otherwise it is the
                    // problem text.
                    var routeProblem = TransportFactory.Unsupported(node);
                    if (routeProblem != null) throw new PathCheckException(routeProblem + " 请更新客户端或选择支持的线路。");
                    PassStep($"当前登录会话已取得订阅，线路「{node.Name}」的连接参数匹配。");
                    BeginStep(1);
                    if (!capture.Enabled) throw new PathCheckException("两种接管方式均已关闭。请在连接页开启系统代理或 TUN。");
                    // Task.Run keeps the lookup off the UI thread; the token only stops it from
                    // starting, not a lookup already under way.
                    var path = await Task.Run(PhysicalPath.OnDemand.ForNewFlow, ct);
                    var mode = capture.SystemProxy && capture.Tun ? "系统代理和 TUN" : capture.Tun ? "TUN" : "系统代理";
                    PassStep($"{mode} · {(routing == RoutingMode.Global ? "全局" : "规则分流")}；Windows 有可用物理出口。");
                    BeginStep(2);
                    if (capture.Tun)
                    {
                        WintunAdapter.VerifyDriver(Path.Combine(AppContext.BaseDirectory, "native"));
                        rows[i].Set(CheckState.Unverified, "Wintun 文件与随包摘要一致。管理员权限等待守护确认。", "请等待守护就绪；如 Windows 显示本次授权提示，请核对程序后允许连接。");
                    }
                    else PassStep("系统代理由当前用户的原生进程承载，此模式无需 Wintun 或提权工作进程。");
                    BeginStep(3);
                    // Checked again before any connection state is touched, because the earlier
                    // steps awaited.
                    if (!SameRound() || NetworkGeneration.Changed != network)
                    { Invalidate(); return; }
                    if (window.phase == ConnectionPhase.Disconnecting || window.changingMode || window.stoppingConnection || window.updateBusy || window.temporaryWorking) throw new PathCheckException("客户端正在切换状态。请等待停止、切换或更新完成后复查。");
                    // runtimeBefore lets the failure message include a runtime only if one appeared
                    // during the wait; reused means an existing tunnel request is verified instead
                    // of a new one started.
                    var runtimeBefore = window.runtime; traced = true; var reused = window.TunnelRequested;
                    // Only a connection started here is remembered, so cleanup never stops a
                    // connection the user started.
                    if (!reused) { window.ConnectAsync(traceId); connection = window.connection; }
                    if (reused) check?.Record($"CHECK_REUSE_{window.connectionTraceId}", "OK");
                    using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // If this limit expires, source is not cancelled, so with i at 3 the catch
                        // marks the row NotReady ("guard not ready in time").
                        limit.CancelAfter(TimeSpan.FromSeconds(48));
                        // Polls every 150 ms; a withdrawn tunnel request fails the step, and a
                        // changed round ends it as stale.
                        while (window.phase != ConnectionPhase.Connected)
                        {
                            if (!SameRound()) { Invalidate(); return; }
                            if (!window.TunnelRequested) throw new PathCheckException(GuardCheckProblem(runtimeBefore == window.runtime ? null : window.runtime, window.guardNotice));
                            await Task.Delay(150, limit.Token);
                        }
                        var attempt = window.activeAttempt;
                        // Runtime identity is sampled once after Connected; SameRuntime then
                        // requires all of it to stay unchanged.
                        var proxy = window.diagnosticProxy; var adapter = window.broker.DiagnosticAdapter; var revision = window.diagnosticRevision; var runtimeNetwork = NetworkGeneration.Changed;
                        bool SameRuntime() => ExactRuntime(owner, node, capture, routing, sampledSession, attempt, proxy, adapter, revision, parent);
                        // The physical exit is queried again and must be the same route found in
                        // step 1.
                        if (!SameRuntime() || !path.IsSameRoute(await Task.Run(PhysicalPath.OnDemand.ForNewFlow, ct)))
                            throw new PathCheckException("当前守护与本轮账户、网络、模式或线路不一致。请确认连接页所选线路后复查。");
                        pathCheck!.path = path;
                        validate = SameRuntime;
                        // If the network changed while connecting, the catalogue is fetched again
                        // and the runtime checked again before going on.
                        if (runtimeNetwork != network)
                        {
                            fresh = await pathCheck!.LoadFreshCatalogueAsync();
                            if (!SameRuntime()) { Invalidate(); return; }
                        }
                        // TUN needs an authenticated receipt from the elevated process; without an
                        // adapter the guard step fails.
                        if (capture.Tun && adapter == null) throw new PathCheckException("未取得经身份验证的提权进程回执。请重新开启 TUN 并允许 Windows 授权。");
                        if (capture.Tun) rows[2].Set(CheckState.Passed, "Wintun 文件摘要匹配，已验证身份的工作进程完成了管理员权限检查。");
                        PassStep((reused ? "已复用" : "已启动") + (capture.Tun ? "所选线路的原生守护，提权工作进程已确认接管。" : "所选线路的当前用户代理守护。"));
                        BeginStep(4);
                        // The port stays 0 when system proxy is off or no diagnostic proxy exists.
                        var port = capture.SystemProxy ? proxy?.DiagnosticPort ?? 0 : 0;
                        string? systemProblem = null, tunProblem = null;
                        var adapterIndex = 0;
                        // Entry problems are caught and recorded rather than thrown, so both
                        // entries are checked and shown together.
                        if (capture.SystemProxy)
                        {
                            try { ProtectedRequestCheck.CheckProxy(port); } catch (Exception e) { check?.Record("CHECK_PROXY_SETTINGS", "FAIL", e); systemProblem = CheckProblem(e); }
                        }
                        if (capture.Tun)
                        {
                            try
                            {
                                adapterIndex = ProtectedRequestCheck.CheckAdapter(adapter);
                            }
                            catch (Exception e) { check?.Record("CHECK_ADAPTER_ROUTE", "FAIL", e); tunProblem = CheckProblem(e); }
                        }
                        // One note per failing entry type; ShowNotes uses the notes' combined
                        // failure state.
                        if (systemProblem != null || tunProblem != null)
                        {
                            var notes = new CheckNotes();
                            if (systemProblem != null) notes.Problem(systemProblem, "系统代理");
                            if (tunProblem != null) notes.Problem(tunProblem, "TUN");
                            rows[i].ShowNotes(notes.Failure, notes);
                        }
                        else PassStep(string.Join(" ", new[] { capture.SystemProxy ? "WinINet 已启用当前守护监听器，检测目标有可用代理路径；只有遵循系统代理的应用适用。" : "", capture.Tun ? "本次 Wintun 接口在线，虚拟 DNS 已配置，其最佳 IPv4 路由指向该接口。" : "代理目标由上游解析，此模式不接管系统 DNS。" }.Where(s => s.Length > 0)));
                        BeginStep(5);
                        // The helpers fill the target lists; an entry that failed step 4 is noted
                        // as not run.
                        var detail = pathCheck!.detail = new CheckNotes(); var proxyTargets = new List<Uri>(); var httpTargets = new List<IPAddress>();
                        var success = true;
                        if (capture.SystemProxy)
                        {
                            detail.Add("系统代理应用");
                            // With &= any failing entry fails the step while the other entry is
                            // still probed.
                            if (systemProblem is null) success &= await ProxyEntryAsync(port, proxyTargets, runtimeNetwork, adapter, traced);
                            else { detail.Add("未执行 · 系统代理入口检查未通过"); success = false; }
                        }
                        if (capture.Tun)
                        {
                            detail.Add("无显式代理的 IPv4 应用");
                            if (tunProblem is null) success &= await DirectIpv4Async(adapterIndex, httpTargets, runtimeNetwork, adapter, traced);
                            else { detail.Add("未执行 · IPv4 适配器检查未通过"); success = false; }
                        }
                        ct.ThrowIfCancellationRequested();
                        // If the step failed, the notes' worst state is only Skipped and some
                        // target was reached, the row is shown as Unverified instead of failed.
                        if (!success && detail.Failure == CheckState.Skipped && (proxyTargets.Count > 0 || httpTargets.Count > 0)) rows[i].Set(CheckState.Unverified, detail.Detail, "请先处理上一项中未就绪的入口，再重新检查。");
                        else rows[i].ShowNotes(success ? CheckState.Passed : detail.Failure, detail);
                        // A failed step 5 does not stop the round: IPv6 still runs and i is
                        // re-attributed afterwards.
                        if (!SameRuntime()) { Invalidate(); return; } BeginStep(6);
                        var v6 = pathCheck!.verifiedV6 = new List<IPAddress>(); var ipv6Index = 0;
                        if (!capture.Tun)
                        { rows[i].Set(CheckState.NotApplicable, "仅系统代理模式未启用 TUN。"); }
                        else
                        {
                            ipv6Index = pathCheck.v6Index = PureIpv6Check.AdapterIndex(adapter);
                            var pv6 = new CheckNotes();
                            // The when filters tell a probe's own 15-second timeout apart from
                            // round cancellation, which propagates to the outer catch.
                            foreach (var (id, label) in PureIpv6Check.Targets)
                            {
                                if (!SameRuntime()) { Invalidate(); return; }
                                using var probeLimit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                probeLimit.CancelAfter(TimeSpan.FromSeconds(15));
                                try
                                {
                                    requestedFlow = round!.requestedFlow = true;
                                    var address = await PureIpv6Check.Probe(id, node.Id, ipv6Index, window.broker.CheckFlow, probeLimit.Token);
                                    v6.Add(address); receivedFlow = round.receivedFlow = true;
                                    pv6.Add($"{label} · 仅 AAAA；Wintun IPv6 套接字、TLS、HTTP 200 公网 IPv6 回显与所选线路逐连接回包均已核对");
                                }
                                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                                { check?.Record("CHECK_IPV6_HTTP", "TIMEOUT"); pv6.Problem("查询或请求超时，请检查 DNS 和线路后复查。", label); }
                                catch (Exception e) when (!ct.IsCancellationRequested) { check?.Record("CHECK_IPV6_HTTP", "FAIL", e); pv6.Problem(CheckProblem(e), label); }
                            }
                            ct.ThrowIfCancellationRequested();
                            if (!SameRuntime()) { Invalidate(); return; }
                            // One answering target is enough for Passed.
                            rows[i].ShowNotes(v6.Count == 0 ? pv6.Failure : CheckState.Passed, pv6);
                            // Storing the notes lets the catch show them as they are instead of
                            // building a note from the exception.
                            if (v6.Count == 0) { terminalNotes = pv6; throw new PathCheckException(pv6.Detail); }
                        }
                        // Blames the earlier step: for example, a system proxy problem sets i to
                        // 4, and a request failure alone sets it to 5.
                        if (!success) { i = systemProblem is not null || tunProblem is not null ? 4 : 5; }
                        else
                        {
                            if (!SameRuntime()) { Invalidate(); return; }
                            if (!GuardStillExact()) { Invalidate(); return; }
                            validate = GuardStillExact;
                            Outcome("检查通过", "每种已开启的入口均取得本次所选线路的真实应用响应。可在下方日志中查看本轮记录。", CheckState.Passed);
                            passed = true; if (round != null) round.passed = true;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Stale beats cancellation; cancelled means a user cancel, a hidden page or a
                    // closing window; anything else is the 150-second timeout or the guard wait
                    // limit.
                    terminal = invalidated ? "STALE" : cancelRequested || !window.diagnosticVisible || window.lifetime.IsCancellationRequested ? "CANCELLED" : "TIMEOUT";
                    if (!invalidated)
                    {
                        if (cancelRequested) rows[i].Set(CheckState.Cancelled, "本轮检查已取消。", "可重新检查。");
                        else if (source.IsCancellationRequested) rows[i].Set(CheckState.Unverified, "检查超时或页面已关闭。", "请确认网络与系统授权后复查。");
                        else if (i == 0) rows[i].Set(CheckState.Unverified, "账户请求中断或超时。", "请检查网络后复查。");
                        else rows[i].Set(CheckState.NotReady, "守护未在规定时间内就绪。", "请检查授权窗口和线路后复查。");
                    }
                }
                catch (Exception e)
                {
                    // The failure is traced under the step name blamed by i.
                    check?.Record(steps[i], "FAIL", e);
                    if (!invalidated)
                    {
                        var detail = terminalNotes ?? new CheckNotes();
                        if (terminalNotes is null) detail.Problem(CheckProblem(e));
                        rows[i].ShowNotes(detail.Failure, detail);
                    }
                    if (!window.preview && !window.api.HasSession && window.catalogue != null) window.Error(e);
                }
            }
            finally
            {
                CloseStep();
                // A snapshot still running when the round ended is marked Cancelled or NotReady so
                // the row never stays spinning.
                if (before == null && environmentRow.State == CheckState.Running) environmentRow.Set(ct.IsCancellationRequested ? CheckState.Cancelled : CheckState.NotReady, "本轮未能取得接管快照。");
                if (!passed && !invalidated)
                {
                    // Only rows still Waiting after the blamed step are marked Skipped; rows
                    // already shown keep their result.
                    for (var k = i + 1; k < rows.Length; k++) if (rows[k].State == CheckState.Waiting) rows[k].Set(CheckState.Skipped, "前项尚未通过。");
                    var row = rows[i];
                    var title = row.State == CheckState.Failed ? "检查未通过" : row.State == CheckState.Cancelled ? "检查已取消" : "本轮未完成验证";
                    Outcome(title, $"第 {i + 1} 项 · {row.Label} · {row.ShortStatus}。{(cancelRequested ? "可重新检查。" : "处理后可重新检查。")}", row.State);
                }
                for (var k = 0; k < steps.Length; k++)
                {
                    // Never-started steps are SKIP; the active step takes the terminal or stale
                    // label; all others use their row state in upper case.
                    var state = started[k] is null ? "SKIP"
                        : terminal != null && k == current ? terminal
                        : invalidated && k == current ? "STALE" : rows[k].State.ToString().ToUpperInvariant();
                    check?.Record(steps[k], state, null, elapsed[k]);
                }
                // The after snapshot is taken only for rounds that reached the guard step and
                // ended neither cancelled nor stale.
                if (traced && !ct.IsCancellationRequested && !invalidated && window.diagnosticVisible)
                    try { await CaptureAsync(true); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                // Stops the connection only if this round started it and it is still the window's
                // current connection. That stop changes neither network nor guard, so the round's
                // runtime predicate is dropped first; the failure snapshot below takes its place.
                if (!passed && connection != null && ReferenceEquals(window.connection, connection) && !window.closing) try { validate = null; await window.StopAsync(); } catch (Exception e) { check?.Record("CHECK_GUARD_STOP", "FAIL", e); summary.Text += " 自动停止未能确认，请返回连接页检查守护状态。"; }
                // A failure result stays valid only while owner, network generation, node, capture
                // and routing match their values at failure time.
                if (!passed && !invalidated)
                {
                    validate = new FailureSnapshot
                    {
                        failedNetwork = NetworkGeneration.Changed,
                        failedOwner = window.DiagnosticOwner(),
                        failedNode = window.selected,
                        failedCapture = window.guardCapture,
                        failedRouting = window.preferences.Mode,
                        run = round ?? new DiagnosticRun { scope = this },
                    }.Unchanged;
                }
                // The page is refreshed only if it is still visible, still uses the same journal,
                // and its receipt and owner still match.
                if (window.diagnosticVisible && ReferenceEquals(journal, window.connectionJournal) && window.diagnosticReceipt?.State == DiagnosticState.Local && window.diagnosticPageOwner == window.DiagnosticOwner())
                {
                    window.diagnosticDraft = null;
                    window.Diagnostics();
                }
                // Clearing running here re-enables a new round even after an early return.
                running = null;
                start.Content = "重新检查"; start.IsEnabled = true; cancel.Visibility = Visibility.Collapsed; cancelRequested = false;
            }
        }
    }
}

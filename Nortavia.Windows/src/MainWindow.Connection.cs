/*
 * Handles capture-mode switching, connection start-up and temporary-node expiry for the main
 * window. GuardCapture stops a running tunnel before flipping the system-proxy or TUN flag,
 * persists the choice and reconnects through ConnectAsync if a capture mode remains on.
 * ConnectAsync checks the selected node and capture settings, creates a connection token linked to
 * the window lifetime, prepares rules in Rule mode and then hands off to RunSelectedAsync, recording
 * each outcome in a ConnectionTrace. GuardTemporary waits for a lease end time and, if nothing has
 * replaced that lease, restores the parent node. The preview flag replaces real work with phase
 * changes throughout.
 */
using System.ComponentModel;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow
{
    async Task GuardCapture(bool tunnel, bool enabled)
    {
        // The changingMode flag blocks re-entry until the finally block clears it, and no switch
        // is allowed while a temporary IP is active.
        if (changingMode || phase is ConnectionPhase.TemporaryIp) return;
        changingMode = true;
        startupConnection.Cancel();
        // TunnelRequested is read once here because EndGuard changes the state it reflects.
        var tunnelRequested = TunnelRequested;
        try
        {
            if (tunnelRequested) { if (preview) phase = ConnectionPhase.Disconnected; else await EndGuard(); }
            // If stopping did not reach Disconnected, the flag is left unchanged and nothing is saved.
            if (tunnelRequested && phase != ConnectionPhase.Disconnected) return;
            guardCapture = tunnel ? guardCapture with { Tun = enabled } : guardCapture with { SystemProxy = enabled };
            preferences.Capture = guardCapture;
            if (!preview) storage.Save(preferences);
            // It reconnects only if a tunnel was running before and at least one capture mode is
            // still enabled.
            if (tunnelRequested && guardCapture.Enabled) { if (preview) phase = ConnectionPhase.Connected; else _ = ConnectAsync(); }
            ShowGuardNotice(!guardCapture.Enabled ? "系统代理和 TUN 均已关闭，连接已停止。" : guardCapture.SystemProxy ? "系统代理模式已开启。" : "使用 TUN 模式，系统代理已关闭。");
        }
        finally { changingMode = false; Render(); }
    }
    async Task ConnectAsync(string? diagnosticId = null)
    {
        startupConnection?.Cancel();
        if (preview)
        {
            Notice.Text = "界面预览 · 示例数据 · 不执行 VPN 操作";
            return;
        }
        if (phase is ConnectionPhase.TemporaryIp) return;
        if (TunnelRequested) { await EndGuard(); return; }
        // A fresh trace id is the first 8 of the 32 hex characters of a dashless GUID.
        connectionTraceId = diagnosticId ?? Guid.NewGuid().ToString("N")[..8];
        var trace = new ConnectionTrace(connectionTraceId, selected, ConnectionLog.Add);
        trace.Record("CONNECT_REQUEST", "START");
        if (selected is null)
        {
            trace.Record("SELECT_NODE", "SKIP_NO_NODE");
            return;
        }
        if (selected.Notice)
        {
            trace.Record("SELECT_NODE", "SKIP_UNAVAILABLE");
            ShowGuardNotice("当前账户暂不可用，请选择其他线路。");
            return;
        }
        var reason = TransportFactory.Unsupported(selected);
        if (reason is not null) { trace.Record("SELECT_NODE", "SKIP_UNSUPPORTED"); ShowGuardNotice(reason); return; }
        ClearGuardNotice();
        if (!guardCapture.Enabled)
        {
            trace.Record("CAPTURE_MODE", "SKIP_DISABLED");
            ShowGuardNotice("请先开启系统代理或 TUN 模式。");
            return;
        }
        // The node is captured so a later change to selected does not affect this attempt.
        var started = Environment.TickCount64; var node = selected;
        // The previous attempt's source is disposed, and owner keeps a reference so callbacks can
        // tell whether their attempt has since been replaced.
        connection?.Dispose(); connection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = connection.Token; var owner = connection;
        connectionStarted = DateTimeOffset.UtcNow; ruleProgress = null; ruleProgressAt = connectionStarted.Value;
        var preparingRules = preferences.Mode == RoutingMode.Rule;
        try
        {
            phase = ConnectionPhase.Preparing; Redraw();
            string? geo = null;
            if (preparingRules)
            {
                geo = ConnectionRuleDirectory();
                var progress = new Progress<RulePreparationProgress>(report =>
                {
                    // Progress reports from an attempt that has since been replaced are ignored.
                    if (!ReferenceEquals(connection, owner)) return;
                    // A new stage or file redraws the page; byte counts only refresh the progress
                    // panel. Each report marks the time of the last progress.
                    var changed = ruleProgress?.Stage != report.Stage || ruleProgress?.FileNumber != report.FileNumber;
                    ruleProgress = report; ruleProgressAt = DateTimeOffset.UtcNow;
                    if (changed) Redraw(); else refreshConnectionProgress?.Invoke();
                });
                await GeoRules.Prepare(api, geo, token, progress: progress, bundledDirectory: BundledRuleDirectory());
            }
            trace.Record("RULE_PREPARATION", preparingRules ? "OK" : "SKIP", elapsedMs: (int)(Environment.TickCount64 - started));
            // Once rules are ready, the flag is cleared so a later failure is logged as
            // CONNECT_END rather than RULE_PREPARATION.
            preparingRules = false;
            token.ThrowIfCancellationRequested();
            // The attempt records who started it and with which settings; statuses of a replaced
            // attempt are ignored, and traffic is queued under the account it started for.
            activeAttempt = new ActiveAttempt(node, owner) { Owner = DiagnosticOwner(), SessionIdentity = api.SessionIdentity, Capture = guardCapture, Routing = preferences.Mode };
            recoveryOrigin = new RecoveryOrigin(node, token);
            var account = ProcessAccountKey();
            phase = ConnectionPhase.Connecting; Redraw();
            // StopAsync awaits the run, so a stop returns only once the session is released.
            await (modeConnection = RunSelectedAsync(node, geo, token, status => ConnectionStatus(status, owner, account), connectionTraceId, ConnectionLog.Add));
            geo = null;
            // A run that ends without a stop or a failure, such as a worker that finished, leaves
            // the window disconnected.
            if (ReferenceEquals(connection, owner) && !stoppingConnection && phase != ConnectionPhase.Failed)
            {
                phase = ConnectionPhase.Disconnected; Redraw();
            }
        }
        catch (Exception exception)
        {
            // Token cancellation or native error code 1223 is recorded as CANCELLED. Elapsed time
            // is capped at int.MaxValue so the cast cannot overflow.
            trace.Record(preparingRules ? "RULE_PREPARATION" : "CONNECT_END", token.IsCancellationRequested || exception is Win32Exception { NativeErrorCode: 1223 } ? "CANCELLED"
                : exception is TimeoutException ? "TIMEOUT" : "FAIL", exception, elapsedMs: (int)Math.Min(int.MaxValue, Environment.TickCount64 - started));
            // Only the current, uncancelled attempt moves the window to the Failed phase.
            if (!token.IsCancellationRequested && ReferenceEquals(connection, owner))
            {
                phase = ConnectionPhase.Failed;
                if (preparingRules) Error(exception, exception is TimeoutException ? "分流规则准备超时，请重试。" : "分流规则加载失败，请在国内分流规则中检查状态。");
                else Error(exception, GuardStartMessage(exception, guardCapture.Tun));
                if (api.HasSession) guardNotice = Notice.Text;
                Redraw();
            }
        }
        finally
        {
            if (activeAttempt is { } attempt && ReferenceEquals(attempt.Cancellation, owner)) attempt.Revoked = true;
        }
    }
    async Task GuardTemporary(Node node, DateTimeOffset end, CancellationToken ct, string? owner)
    {
        try
        {
            await PowerNotifications.WaitUntil(end, TimeProvider.System, lifetime.Token);
            // The timer is stale if the node, end time or owner has changed since it was
            // scheduled, so it exits without acting.
            if (!ReferenceEquals(temporaryNode, node) || temporaryEnd != end || owner != TemporaryOwner()) return;
            var parent = temporaryParent;
            if (parent is null) return;
            // With no tunnel running, temporary state is cleared and selection returns to the
            // catalogue parent that matches name, location and country, or null if none matches.
            if (!TunnelRequested)
            {
                temporaryParent = null; temporaryNode = null; temporaryLease = null;
                selected = catalogue?.Nodes.FirstOrDefault(new ParentMatch { parent = parent }.Matches);
                return;
            }
            try
            {
                await SetTemporary(null, null, default, parent, node);
                // The notice is shown only when SetTemporary left no lease.
                if (temporaryLease is null) ShowGuardNotice("临时 IP 已到期，已恢复原守护节点。");
                if (temporaryPageVisible) await TemporaryProxyPage(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception exception)
            {
                Error(exception, "临时 IP 已到期，原守护恢复失败，正在停止连接。");
                await EndGuard();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }
}

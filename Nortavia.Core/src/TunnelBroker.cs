/*
 * Runs one elevated helper process per tunnel session and talks to it over a named pipe. Run tears
 * down any earlier session, starts the helper, checks the client on the pipe, sends the plan and
 * rules, then reads status messages until a terminal phase or cancellation. All other public
 * methods act on whichever session is in current, if one exists: they send commands through the
 * shared Writing semaphore, and some wait for ticketed replies that Run's read loop completes.
 * Only the session whose plan and rules have been sent accepts usage and automatic-mode messages.
 * Disposal is shared and idempotent, so it always ends with a stop request and a bounded wait for
 * the helper to exit.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;

namespace Nortavia.Core;

public sealed class TunnelBroker : IAsyncDisposable {
    /// <summary>
    /// Per-generation state shared between Run's read loop and the public senders; a new instance
    /// is created for every Run call.
    /// </summary>
    private sealed class Session {
        public readonly CancellationTokenSource Lifetime;
        public readonly SemaphoreSlim Writing;
        public readonly SemaphoreSlim UsageFlushGate;
        /// <summary>
        /// Replaced for each flush under UsageFlushGate, and completed by Run's loop when the
        /// worker reports PROCESS_USAGE_FLUSHED.
        /// </summary>
        public TaskCompletionSource UsageFlush;
        public bool UsageReady;
        /// <summary>
        /// Pending CheckFlow and VerifyCandidate waiters, keyed by the ticket sent to the worker
        /// and echoed back in a CANDIDATE_ or FLOW_ status code.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentDictionary<long, TaskCompletionSource<bool>> Checks;
        public long NextCheck;
        public volatile string? Adapter;
        /// <summary>
        /// Not volatile because C# forbids volatile on ulong; reads and writes go through Volatile
        /// instead.
        /// </summary>
        public ulong AdapterLuid;
        public NamedPipeServerStream? Pipe;
        public Process? Worker;
        public int? WorkerExit;
        /// <summary>
        /// Set when the worker did not exit within the 15 second drain window, so Run can trace the
        /// drain timeout instead of an exit code.
        /// </summary>
        public bool DrainTimedOut;
        private Task? disposal;
        private readonly object gate;

        public Session(CancellationToken ct) {
            Lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Writing = new SemaphoreSlim(1);
            UsageFlushGate = new SemaphoreSlim(1);
            Checks = new();
            gate = new();
        }

        /// Idempotent: every caller awaits the same cleanup.
        public Task Dispose() {
            // The lock and ??= make sure Cleanup starts only once; later callers await the same
            // task.
            lock (gate) return disposal ??= Cleanup();
        }

        private async Task Cleanup() {
            // Cancelling first aborts every pending read, write and waiter that is linked to the
            // session before the pipe goes away.
            Lifetime.Cancel();
            // A stop command is sent only while the pipe is connected, and only for up to 2
            // seconds; failures are ignored so that disposal always continues.
            if (Pipe is { IsConnected: true } stream) try {
                using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await PipeProtocol.Write(stream, "stop", Writing, stop.Token);
            } catch (Exception exception) when (exception is IOException
                or OperationCanceledException or ObjectDisposedException) { }
            Pipe?.Dispose();
            // The worker gets up to 15 seconds to exit. Its exit code is kept only if it has
            // actually exited, and the Process is disposed in every case.
            if (Worker is { } process) try {
                using var exit = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await process.WaitForExitAsync(exit.Token);
            } catch (OperationCanceledException) {
                DrainTimedOut = true;
            } finally {
                if (process.HasExited) WorkerExit = process.ExitCode;
                process.Dispose();
            }
        }
    }

    private Session? current;

    /// Windows adapter LUID of the current session; 0 when no session runs.
    public ulong DiagnosticAdapterLuid {
        get {
            var instance = current;
            // The local copy keeps the null check and the read on the same session even if current
            // changes in between.
            return instance is null ? 0 : Volatile.Read(ref instance.AdapterLuid);
        }
    }

    public string? DiagnosticAdapter => current?.Adapter;

    /// Asks the worker to decide one flow. False when no tunnel adapter is up.
    public async Task<bool> CheckFlow(DiagnosticFlow flow, bool finish, CancellationToken ct) {
        var instance = current;
        // Needs both a connected pipe and an adapter name, which Run's loop sets from a
        // CAPTURE_READY or CONNECTED status.
        if (instance?.Pipe is not { IsConnected: true } || instance.Adapter is null) return false;
        // Shares its counter with VerifyCandidate, so tickets in one session never collide.
        var ticket = Interlocked.Increment(ref instance.NextCheck);
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so that a fast reply already finds its waiter.
        instance.Checks[ticket] = done;
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct, instance.Lifetime.Token);
        try {
            // The write uses only the session token, so a caller cancelling partway through does
            // not leave a half-written message on the shared pipe.
            var write = PipeProtocol.Write(instance.Pipe, "flow:" + JsonSerializer.Serialize(
                new FlowQuery(ticket, flow, finish)), instance.Writing, instance.Lifetime.Token);
            try { await write.WaitAsync(wait.Token); } catch (OperationCanceledException) {
                // When the caller stops waiting, the write keeps running; this continuation
                // observes any later fault so it does not go unobserved.
                write.ContinueWith(task => _ = task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                throw;
            }
            // True only when the worker answered the ticket with operation READY; the finally
            // removes the ticket on every path.
            return await done.Task.WaitAsync(wait.Token);
        } finally { instance.Checks.TryRemove(ticket, out _); }
    }

    /// Runs one service generation. Completion means the worker process has
    /// been stopped and disposed.
    public Task Run(Node node, RoutingMode mode, string? geo, Action<TunnelStatus> status,
        CancellationToken ct, string traceId = "", Action<ConnectionEvent>? diagnostic = null)
        => Run(node, mode, geo, status, ct, traceId, diagnostic, null);

    /// Run with an optional pre-connection step: status is acknowledged only
    /// after the broker has finished <paramref name="beforeConnected"/>, so a
    /// system route is fully present by the time it reports ready.
    public Task Run(Node node, RoutingMode mode, string? geo, Action<TunnelStatus> status,
        CancellationToken ct, string traceId, Action<ConnectionEvent>? diagnostic,
        Func<CancellationToken, Task>? beforeConnected)
        => Run(node, mode, geo, status, ct, traceId, diagnostic, beforeConnected, false);

    /// <summary>
    /// Only one session is live at a time: the previous one is disposed before a new Session
    /// replaces current.
    /// </summary>
    public async Task Run(Node node, RoutingMode mode, string? geo, Action<TunnelStatus> status,
        CancellationToken ct, string traceId, Action<ConnectionEvent>? diagnostic,
        Func<CancellationToken, Task>? beforeConnected, bool onDemand, bool automatic = false) {
        ct.ThrowIfCancellationRequested();
        await DisposeAsync();
        // Checked again because disposing the previous session can take up to about 17 seconds.
        ct.ThrowIfCancellationRequested();
        var instance = new Session(ct);
        current = instance;
        var stop = instance.Lifetime.Token;
        var tracer = diagnostic is null ? null : new ConnectionTrace(traceId, node, diagnostic);
        // A fresh random pipe name per generation, so a new helper never connects to an older
        // session's pipe.
        var pipeName = "nortavia-native-" + Guid.NewGuid().ToString("N");
        try {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            string? stage = "BROKER_START";
            var stageStarted = Environment.TickCount64;
            try {
                var caller = TunnelPipe.CurrentIdentity();
                // Rules are loaded only in Rule mode, and that mode requires a geo directory.
                var rules = mode == RoutingMode.Rule
                    ? await TunnelRules.Load(geo ?? throw new InvalidDataException("GEO_DIRECTORY"), stop)
                    : null;
                instance.Pipe = TunnelPipe.Create(pipeName);
                // The broker re-elevates itself and carries the caller identity
                // across on the command line.
                var startInfo = new ProcessStartInfo(Environment.ProcessPath
                    ?? throw new IOException("EXECUTABLE_PATH")) {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                startInfo.ArgumentList.Add("--tunnel");
                startInfo.ArgumentList.Add(pipeName);
                // Numbers are formatted with the invariant culture so the command line does not
                // depend on the user's locale.
                startInfo.ArgumentList.Add(caller.Pid.ToString(CultureInfo.InvariantCulture));
                startInfo.ArgumentList.Add(caller.Created.ToString(CultureInfo.InvariantCulture));
                startInfo.ArgumentList.Add(caller.UserSid);
                // UseShellExecute owns redirected output, so result text comes
                // back through this authenticated pipe instead.
                instance.Worker = Process.Start(startInfo)
                    ?? throw new IOException("WORKER_START");
                tracer?.Record("WORKER_PID_" + instance.Worker.Id, "STARTED");
                stage = "BROKER_AUTH";
                stageStarted = Environment.TickCount64;
                // The worker is checked before any plan or rule bytes are written to the pipe.
                await AuthenticateWorker(instance.Pipe, instance.Worker, stop);
                tracer?.Record(stage, "OK", elapsedMs: (int)(Environment.TickCount64 - stageStarted));
                stage = "RULE_TRANSFER";
                stageStarted = Environment.TickCount64;
                // The plan message always goes first, and the rule data follows it on the same
                // pipe.
                await PipeProtocol.Write(instance.Pipe, new TunnelPlanMessage(
                    node.WorkerPlan(), mode, rules?.Manifest, traceId, node.Id) {
                    OnDemand = onDemand, Automatic = automatic,
                }, instance.Writing, stop);
                if (rules is not null) await rules.Write(instance.Pipe, instance.Writing, stop);
                // From here on, ReportOutcomes, SetAutomatic, ReportProxyActivity and
                // FlushProcessUsage may send messages.
                instance.UsageReady = true;
                tracer?.Record(stage, "OK", elapsedMs: (int)(Environment.TickCount64 - stageStarted));
                // Emptying stage turns off the tracing catch below, so errors in the read loop
                // propagate without a stage record.
                stage = "";
                while (!stop.IsCancellationRequested) {
                    var next = await PipeProtocol.Read<TunnelStatus>(instance.Pipe, stop);
                    // Ticket replies are answered here and not passed to status. For example,
                    // "CANDIDATE_42" splits after its first underscore into 42; a code whose
                    // suffix does not parse falls through and is handled as a normal status.
                    if ((next.Code.StartsWith("CANDIDATE_", StringComparison.Ordinal) ||
                        next.Code.StartsWith("FLOW_", StringComparison.Ordinal)) &&
                        long.TryParse(next.Code.AsSpan(next.Code.IndexOf('_') + 1), out var answered)) {
                        if (instance.Checks.TryGetValue(answered, out var waiter))
                            waiter.TrySetResult(next.Operation == "READY");
                        continue;
                    }
                    if (next.Code is "CAPTURE_READY" or "CONNECTED")
                        if (next.AdapterName is not null) {
                            instance.Adapter = next.AdapterName;
                            Volatile.Write(ref instance.AdapterLuid, next.AdapterLuid);
                        }
                    // Acknowledge the status only after the pre-connection
                    // step: a system route must be present before "connected".
                    if (beforeConnected is not null && next.Code is "CONNECTED" or "CAPTURE_READY") {
                        // Runs at most once, on the first matching status, and before status sees
                        // it, so a caller seeing that status knows the step has finished.
                        await beforeConnected(stop);
                        beforeConnected = null;
                    }
                    if (next.Code == "PROCESS_USAGE_FLUSHED")
                        instance.UsageFlush?.TrySetResult();
                    status(next);
                    // A Disconnected or Failed phase ends the loop and leads to disposal in the
                    // finally.
                    if (next.Phase is ConnectionPhase.Disconnected or ConnectionPhase.Failed) break;
                }
            } catch (Exception exception) when (stage.Length != 0) {
                // A cancellation counts as CANCELLED when the session itself was stopped, and
                // otherwise as TIMEOUT, for example the 60 second startup limit. Native error 1223
                // from the launch is also treated as CANCELLED, and anything else as FAIL. Elapsed
                // time is clamped so the cast cannot overflow.
                tracer?.Record(stage, exception is OperationCanceledException
                    ? stop.IsCancellationRequested ? "CANCELLED" : "TIMEOUT"
                    : exception is Win32Exception { NativeErrorCode: 1223 } ? "CANCELLED" : "FAIL",
                    exception, (int)Math.Min(int.MaxValue, Environment.TickCount64 - stageStarted));
                throw;
            }
        } finally {
            // Clears current only if it still holds this session, so a newer generation is never
            // unset.
            Interlocked.CompareExchange(ref current, null, instance);
            await instance.Dispose();
            // Negative codes are widened before negation so that int.MinValue still formats; an
            // exit code of -1 is recorded as EXIT_NEG_1.
            if (instance.WorkerExit is { } exit) tracer?.Record("WORKER_EXIT",
                exit < 0 ? "EXIT_NEG_" + -(long)exit : "EXIT_" + exit);
            else if (instance.DrainTimedOut) tracer?.Record("WORKER_DRAIN", "TIMEOUT");
        }
    }

    /// Connectivity-verifies one candidate without touching the live tunnel.
    /// Null when no pipe is connected or the worker rejects the candidate.
    public async Task<VerifiedChoice?> VerifyCandidate(Node node, int epoch, CancellationToken ct) {
        var instance = current;
        if (instance?.Pipe is not { IsConnected: true } pipe) return null;
        // Shares the ticket counter with CheckFlow, and the reply is matched in Run's loop the
        // same way.
        var ticket = Interlocked.Increment(ref instance.NextCheck);
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        instance.Checks[ticket] = done;
        // Unless a successful choice is returned, the finally releases the worker-side candidate
        // right away, including after a rejection, a cancellation or a failed write.
        var keep = false;
        try {
            await PipeProtocol.Write(pipe, "verify:" + JsonSerializer.Serialize(new CandidateCheck(
                ticket, node.WorkerPlan(), node.Id, epoch)), instance.Writing, instance.Lifetime.Token);
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct, instance.Lifetime.Token);
            if (!await done.Task.WaitAsync(waiting.Token)) return null;
            keep = true;
            // The Discard callback travels with the result, so the holder can release the
            // candidate later by the same ticket.
            return new(node, null, ticket, Discard);
        } finally {
            instance.Checks.TryRemove(ticket, out _);
            if (!keep) await Discard();
        }

        async Task Discard() {
            // Failures are swallowed because the pipe may already be gone during teardown.
            try { await PipeProtocol.Write(pipe, "discard:" + ticket, instance.Writing, instance.Lifetime.Token); }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException) { }
        }
    }

    /// Rolls the tunnel onto another node. Does nothing when no tunnel is
    /// running or the pipe died.
    public async Task SwitchNode(Node node, int faultEpoch, CancellationToken ct,
        long ticket = 0, string? expectedActive = null, long deadline = 0) {
        var instance = current;
        if (instance?.Pipe is not { IsConnected: true } pipe) return;
        // Unlike SetAutomatic, write failures and cancellation of ct reach the caller.
        await PipeProtocol.Write(pipe, "switch:" + JsonSerializer.Serialize(
            new TunnelSwitch(node.WorkerPlan(), node.Id, faultEpoch, ticket, expectedActive, deadline)),
            instance.Writing, ct);
    }

    /// Reports one exact process-turn interval. The caller passes a snapshot so
    /// later proxy mutations cannot accidentally change accounting semantics.
    public async Task<bool> ReportOutcomes(AttachedOutcomes snapshot, CancellationToken ct) {
        var instance = current;
        // Returns false, and sends nothing, until the session has sent its plan and rules.
        if (instance?.Pipe is not { IsConnected: true } pipe || !instance.UsageReady) return false;
        await PipeProtocol.Write(pipe, "outcomes:" +
            JsonSerializer.Serialize(snapshot), instance.Writing, ct);
        return true;
    }

    /// Tells the worker over the existing pipe whether automatic routing is on.
    public async Task SetAutomatic(bool enabled) {
        var instance = current;
        if (instance?.Pipe is not { IsConnected: true } pipe || !instance.UsageReady) return;
        // Best effort: pipe and cancellation errors are ignored.
        try {
            await PipeProtocol.Write(pipe, enabled ? "automatic:on" : "automatic:off",
                instance.Writing, instance.Lifetime.Token);
        } catch (Exception exception) when (exception is OperationCanceledException
            or ObjectDisposedException or IOException) { }
    }

    public async Task ReportProxyActivity(CancellationToken ct) {
        var instance = current;
        if (instance?.Pipe is not { IsConnected: true } pipe || !instance.UsageReady) return;
        await PipeProtocol.Write(pipe, "proxy-activity", instance.Writing, ct);
    }

    /// The worker connects first and is checked before it receives rules, so
    /// the broker accepts no imposter pipe bytes.
    [SupportedOSPlatform("windows")]
    internal static async Task AuthenticateWorker(NamedPipeServerStream pipe, Process worker,
        CancellationToken ct) {
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 60 second budget covers every connection attempt, including retries after a rejected
        // client.
        startup.CancelAfter(TimeSpan.FromSeconds(60));
        Task exited = worker.WaitForExitAsync(startup.Token);
        try {
            while (true) {
                Task connected = pipe.WaitForConnectionAsync(startup.Token);
                // If the worker exits, or the deadline passes, before a client connects, this
                // throws a cancellation when the token fired and WORKER_EXITED otherwise.
                if (await Task.WhenAny(connected, exited) == exited) {
                    startup.Token.ThrowIfCancellationRequested();
                    throw new IOException("WORKER_EXITED");
                }
                await connected;
                try {
                    // A rejected client is disconnected and the loop waits for another one. A
                    // client is also refused if the worker has exited by the time it is checked.
                    TunnelPipe.VerifyClient(pipe, worker.Id);
                    if (worker.HasExited) throw new IOException("WORKER_EXITED");
                    break;
                } catch (UnauthorizedAccessException) {
                    pipe.Disconnect();
                }
            }
        } finally {
            // Stops the exit wait; awaiting it while suppressing errors keeps its cancellation
            // from going unobserved.
            startup.Cancel();
            await exited.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    /// Requests the owner's aggregate usage snapshot without stopping routing.
    public async Task FlushProcessUsage() {
        var session = current;
        if (session is null || session.Lifetime.IsCancellationRequested || !session.UsageReady) return;
        // One 2 second budget covers the gate wait, the write and the worker's reply; on timeout
        // the flush is silently given up.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var entered = false;
        try {
            if (session.Pipe is not { IsConnected: true } pipe) return;
            // The gate allows only one flush at a time, so UsageFlush always refers to the request
            // that is actually in progress.
            await session.UsageFlushGate.WaitAsync(timeout.Token);
            entered = true;
            session.UsageFlush = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await PipeProtocol.Write(session.Pipe!, "process-usage-flush", session.Writing, timeout.Token);
            await session.UsageFlush.Task.WaitAsync(timeout.Token);
        } catch (Exception exception) when (exception is IOException
            or OperationCanceledException or ObjectDisposedException) { }
        finally { if (entered) session.UsageFlushGate.Release(); }
    }

    public async ValueTask DisposeAsync() {
        // The exchange detaches the session before awaiting its cleanup, so no new call can pick
        // it up while it is being disposed.
        if (Interlocked.Exchange(ref current, null) is { } instance) await instance.Dispose();
    }
}

/*
 * The elevated TUN helper that TunnelBroker starts as "--tunnel <pipe> <pid> <created> <sid>". Run
 * connects to the broker's pipe and, before it reads a byte, checks that this process is elevated
 * and that the pipe's server is the window process named on the command line, still the same
 * process, in this session and for this user. Serve reads the rule data a plan announces and
 * builds the session in the order of its stages: adapter, routes, verified transport, capture and
 * packet session. It reports CAPTURE_READY, starts the engine and its adapter read loop, reports
 * CONNECTED and then watches the active node until the session ends. Commands answers the
 * broker's messages meanwhile. Whatever ends the session, the routes are undone and the adapter
 * closed before the last status goes back: Disconnected after a stop, Failed otherwise.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Nortavia.Core.ProcessUsage;

namespace Nortavia.Core;

public sealed partial class TunnelWorker
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GetNamedPipeServerSessionId(SafePipeHandle pipe, out uint sessionId);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int processId);
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    /// <summary>
    /// One drain of the meter; a batch whose message would pass the pipe's 32 KiB cap is halved
    /// until each part fits.
    /// </summary>
    const int UsageBatch = 256;

    readonly Stream pipe;
    readonly TunnelPlanMessage plan;
    readonly SemaphoreSlim writing = new(1);
    readonly CancellationTokenSource lifetime = new();
    readonly TunnelTermination termination;
    readonly WorkerEventBuffer events = new();
    readonly ConnectionTrace trace;
    readonly WorkerChecks checks;
    readonly DiagnosticFlowWitness witness = new();
    internal readonly ProcessTrafficMeter Meter = new(new WindowsProcessOwner().Resolve);
    GeoRules? rules;
    /// <summary>
    /// Names the step the session is in, for the failure it may end with and for TunnelOutput.
    /// </summary>
    volatile string stage = "RULE_TRANSFER";
    /// <summary>
    /// Guards the active node and its transport, the session's parts and the fault report, so a
    /// switch, a flow check and a health observation each see one consistent node.
    /// </summary>
    readonly object gate = new();
    Node node;
    string activeId;
    ConnectionPhase phase = ConnectionPhase.Connecting;
    WintunAdapter? adapter;
    ProxyReadActivity? activity;
    PacketEngine? engine;
    bool automatic;
    long proxyActivity;
    AttachedOutcomes? attached;
    /// <summary>
    /// The open fault report: its epoch, the read count it was made at, and the oldest unanswered
    /// request it saw or, when there was none, the moment it found the node idle.
    /// </summary>
    int faultEpoch;
    bool faultOpen;
    long faultReads, requestSince, idleSince;
    /// <summary>Switches run one after another, away from the command loop.</summary>
    Task switching = Task.CompletedTask;

    internal TunnelWorker(Stream pipe, TunnelPlanMessage plan)
    {
        this.pipe = pipe;
        this.plan = plan;
        node = Node.FromWorkerPlan(plan.Link);
        activeId = plan.NodeId ?? node.Id;
        automatic = plan.Automatic;
        termination = new(lifetime);
        trace = new(plan.TraceId, node, events.Add);
        checks = new(lifetime.Token, (ticket, passed) => Post(Reply("CANDIDATE_" + ticket, passed)));
    }

    /// <summary>
    /// args are the four arguments after --tunnel. Exit code 0 follows a stop, 1 a failure the
    /// broker was told about, and 2 bad arguments or a pipe this helper does not trust, where
    /// nothing is reported.
    /// </summary>
    public static async Task<int> Run(string[] args)
    {
        if (args.Length != 4
            || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
            || !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var created))
            return 2;
        NamedPipeClientStream pipe;
        try { pipe = await Connect(args[0], pid, created, args[3]); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or Win32Exception or OperationCanceledException or TimeoutException) { return 2; }
        await using (pipe)
            return await Accept(pipe, Path.Combine(AppContext.BaseDirectory, "native"));
    }

    /// <summary>
    /// The broker waits 60 seconds for this connection, so the connect has the same budget.
    /// </summary>
    static async Task<NamedPipeClientStream> Connect(string name, int pid, long created, string userSid)
    {
        if (!TunnelPipe.PipeName().IsMatch(name)) throw new ArgumentException("PIPE_NAME");
        using (var self = WindowsIdentity.GetCurrent())
            if (!new WindowsPrincipal(self).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("WORKER_ELEVATION");
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            using var connect = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await pipe.ConnectAsync(connect.Token);
            VerifyServer(pipe, pid, created, userSid);
            return pipe;
        }
        catch { pipe.Dispose(); throw; }
    }

    /// <summary>
    /// The other half of TunnelPipe.VerifyClient: the server must be the window process that
    /// started this helper, identified by pid and start ticks as in ProxyLease, in this helper's
    /// session and running as the user the window named.
    /// </summary>
    static void VerifyServer(NamedPipeClientStream pipe, int pid, long created, string userSid)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if (server != (uint)pid) throw new UnauthorizedAccessException("PIPE_SERVER_IDENTITY");
        using (var process = Process.GetProcessById(pid))
            if (process.StartTime.ToUniversalTime().Ticks != created)
                throw new UnauthorizedAccessException("PIPE_SERVER_GENERATION");
        if (!GetNamedPipeServerSessionId(pipe.SafePipeHandle, out var session))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (var self = Process.GetCurrentProcess())
            if (session != (uint)self.SessionId) throw new UnauthorizedAccessException("PIPE_SERVER_SESSION");
        // PROCESS_QUERY_LIMITED_INFORMATION and TOKEN_QUERY are all the user check needs.
        using var handle = OpenProcess(0x1000, false, pid);
        if (handle.IsInvalid || !OpenProcessToken(handle, 0x0008, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
            if (identity.User?.Value != userSid) throw new UnauthorizedAccessException("PIPE_SERVER_USER");
    }

    /// <summary>
    /// The plan always comes first. Without one nothing can be built or reported, and the broker
    /// sees the pipe close.
    /// </summary>
    internal static async Task<int> Accept(Stream pipe, string directory)
    {
        TunnelWorker worker;
        try { worker = new(pipe, await PipeProtocol.Read<TunnelPlanMessage>(pipe, CancellationToken.None)); }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or ArgumentException) { return 2; }
        return await worker.Serve(directory);
    }

    /// <summary>
    /// Runs the session until a stop, the pipe's end or a failure, then tears it down and sends
    /// the last status. directory holds wintun.dll and wintun.sha256.
    /// </summary>
    internal async Task<int> Serve(string directory)
    {
        var token = lifetime.Token;
        Task commands = Task.CompletedTask, reader = Task.CompletedTask;
        TunnelRoutes? routes = null;
        SelectedNodeHealth? health = null;
        try
        {
            trace.Record("WORKER_PLAN", plan.OnDemand ? "ON_DEMAND" : "MANUAL");
            // Rule data follows the plan only when the plan carries its manifest, and commands
            // only come after it.
            if (plan.Rules is not null) rules = (await TunnelRules.Read(pipe, plan.Rules, token)).Parse(token);
            commands = Commands();
            stage = "TUN_CREATE";
            var created = new WintunAdapter(directory, false);
            lock (gate) adapter = created;
            stage = "TUN_CONFIGURE";
            routes = new TunnelRoutes(created, PhysicalPath.OnDemand, null, trace);
            await routes.Configure(token);
            // The transport is proven over the physical network before the capture routes take
            // all traffic into the adapter.
            stage = "PROXY_HEALTH";
            var proxy = new ProxyReadActivity(await VerifiedTransport(node, PhysicalPath.OnDemand, token, trace));
            lock (gate) activity = proxy;
            stage = "TUN_CAPTURE";
            await routes.Capture(token);
            stage = "TUN_SESSION";
            created.StartForCapture();
            // A reopen while the session starts is recorded and accepted; the first packet, if
            // one came, waits for the engine.
            var restarts = created.StartupReopens;
            byte[]? first;
            while (!created.TryMarkConnected(restarts, out first, token))
            {
                trace.Record("TUN_SESSION", "REOPENED");
                restarts = created.StartupReopens;
            }
            await Send(Status("CAPTURE_READY", ConnectionPhase.Connecting, true) with
                { AdapterName = created.Name, AdapterLuid = created.DiagnosticLuid }, token);
            var output = new TunnelOutput(termination, () => stage, token, created.Write,
                error => trace.Record("TUN_WRITE", "FAIL", error));
            var running = new PacketEngine(proxy, PhysicalPath.OnDemand, rules!, output.Send, Console.Error.WriteLine,
                (step, error) => trace.Record(step, "FAIL", error), Meter) { DiagnosticWitness = witness };
            lock (gate) engine = running;
            if (first is not null) running.Accept(first);
            reader = Task.Factory.StartNew(() => Read(created, running, token), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            lock (gate) phase = ConnectionPhase.Connected;
            await Send(Status("CONNECTED", null, true) with
                { AdapterName = created.Name, AdapterLuid = created.DiagnosticLuid }, token);
            health = new SelectedNodeHealth(node, trace, token);
            await Watch(health, routes, token);
        }
        catch (Exception error)
        {
            // A stop or an earlier fault has already named the cause; Fail keeps the first one.
            if (!token.IsCancellationRequested) trace.Record(stage, "FAIL", error);
            termination.Fail(error, stage == "PROXY_HEALTH" ? null : FailureKind.LocalRuntime, stage);
        }
        finally
        {
            await reader;
            Task pending;
            lock (gate) pending = switching;
            await pending.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            if (health is not null) await health.DisposeAsync();
            // Routes go first, so the machine's traffic leaves the adapter before it closes.
            if (routes is not null) await routes.DisposeAsync();
            PacketEngine? running;
            ProxyReadActivity? proxy;
            WintunAdapter? created;
            lock (gate) (running, proxy, created) = (engine, activity, adapter);
            // The engine disposes the transport it was given.
            if (running is not null) await running.DisposeAsync().AsTask().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            else if (proxy is not null) await proxy.DisposeAsync().AsTask().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            created?.Dispose();
            await checks.DisposeAsync().AsTask().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
        var failure = termination.Result(new OperationCanceledException(), FailureKind.Cancelled, stage);
        var stopped = failure.Kind == FailureKind.Cancelled;
        // After a stop the broker may already have closed the pipe, so the last status is best
        // effort and bounded.
        using (var last = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            await Post(Status(ClientFailure.Code(failure.Kind), stopped ? ConnectionPhase.Disconnected : ConnectionPhase.Failed, true) with
            {
                Stage = failure.Stage, StopReason = failure.Reason, NativeError = failure.NativeError,
                Operation = failure.Operation, ExitCode = failure.ExitCode,
            }, last.Token);
        await commands.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        return stopped ? 0 : 1;
    }

    /// <summary>
    /// Feeds the engine until the session is cancelled. Read returns null on cancellation,
    /// disposal or a closed session; the last of these, like any error, ends a running session.
    /// </summary>
    void Read(WintunAdapter source, PacketEngine target, CancellationToken token)
    {
        try
        {
            while (source.Read(token) is { } packet) target.Accept(packet);
            if (!token.IsCancellationRequested) throw new IOException("TUN_READ_ENDED");
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            trace.Record("TUN_READ", "FAIL", error);
            termination.Fail(error, FailureKind.LocalRuntime, "TUN_SESSION", "TUN_READ");
        }
        catch (Exception) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Once a second, asks SelectedNodeHealth about the active node and reports each change, and
    /// puts the routes back after a power reopen. A fault opens a new epoch and remembers what an
    /// automatic switch for it must still find.
    /// </summary>
    async Task Watch(SelectedNodeHealth health, TunnelRoutes routes, CancellationToken token)
    {
        int reopens = adapter!.PowerReopens;
        while (true)
        {
            await Task.Delay(1000, token);
            // A session reopened after sleep may have lost the adapter's addresses and routes.
            if (adapter.PowerReopens != reopens)
            {
                reopens = adapter.PowerReopens;
                await routes.RestoreAfterResume(token);
            }
            string? changed;
            lock (gate)
            {
                var now = Stopwatch.GetTimestamp();
                var local = activity!.Outcomes.Snapshot();
                changed = health.Observe(node, activity.Sequence + Interlocked.Read(ref proxyActivity), local,
                    attached?.NodeId == activeId ? attached.Outcomes : null);
                if (changed == "NODE_FAULT")
                {
                    faultEpoch++;
                    faultOpen = true;
                    faultReads = activity.Sequence;
                    (requestSince, idleSince) = local.Demand != 0 ? (local.Demand, 0L) : (0L, now);
                }
                else if (changed is not null)
                {
                    faultOpen = false;
                    requestSince = idleSince = 0;
                }
                if (changed is not null)
                    phase = changed == "CONNECTED" ? ConnectionPhase.Connected : ConnectionPhase.Reconnecting;
            }
            if (changed is not null) await Post(Status(changed, null, true));
        }
    }

    /// <summary>
    /// Reads the broker's commands until "stop" or the pipe's end, which both stop the session. A
    /// command whose argument does not parse is traced and skipped; a broken frame fails the
    /// session.
    /// </summary>
    internal async Task Commands()
    {
        var token = lifetime.Token;
        try
        {
            while (true)
            {
                var command = await PipeProtocol.Read<string>(pipe, token);
                if (command == "stop")
                {
                    termination.Stop(stage, "STOP");
                    return;
                }
                try { await Dispatch(command); }
                catch (Exception error) when (error is JsonException or InvalidDataException or ArgumentException
                    or FormatException or OverflowException)
                { trace.Record("PIPE_COMMAND", "FAIL", error); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (IOException) { termination.Stop(stage, "PIPE_CLOSED"); }
        catch (Exception error) when (error is InvalidDataException or JsonException or ObjectDisposedException)
        { termination.Fail(error, FailureKind.LocalRuntime, stage, "PIPE"); }
    }

    async Task Dispatch(string command)
    {
        var colon = command.IndexOf(':');
        var (verb, argument) = colon < 0 ? (command, "") : (command[..colon], command[(colon + 1)..]);
        switch (verb)
        {
            case "automatic":
                lock (gate) automatic = argument == "on";
                break;
            case "proxy-activity":
                Interlocked.Increment(ref proxyActivity);
                break;
            case "process-usage-flush":
                await FlushUsage();
                break;
            case "flow":
                await Flow(Parse<FlowQuery>(argument));
                break;
            case "verify":
                checks.Start(argument);
                break;
            case "discard":
                checks.Release(long.Parse(argument, NumberStyles.None, CultureInfo.InvariantCulture));
                break;
            case "switch":
                var pick = Parse<TunnelSwitch>(argument);
                lock (gate) switching = Switch(switching, pick);
                break;
            case "outcomes":
                var outcomes = Parse<AttachedOutcomes>(argument);
                lock (gate) attached = outcomes;
                break;
            default:
                trace.Record("PIPE_COMMAND", "UNKNOWN");
                break;
        }
    }

    static T Parse<T>(string json) => JsonSerializer.Deserialize<T>(json) ?? throw new InvalidDataException("PIPE_MESSAGE");

    /// <summary>
    /// As DesktopProxySession.CheckFlow: only a flow of the active node arms or finishes the
    /// witness, and the gate keeps a switch from resetting it in between.
    /// </summary>
    async Task Flow(FlowQuery query)
    {
        bool ready;
        lock (gate)
            ready = activeId == query.Flow.NodeId &&
                (query.Finish ? witness.Finish(query.Flow) : witness.Arm(query.Flow));
        await Send(Reply("FLOW_" + query.Sequence, ready), lifetime.Token);
    }

    /// <summary>
    /// A ticketed switch takes the transport WorkerChecks verified for the open fault, and only
    /// while automatic recovery is on; it replaces the active transport only if no read and no new
    /// request came since the fault. A manual switch must name the active node and arrive before
    /// its deadline, which also bounds the verification of its node.
    /// </summary>
    async Task Switch(Task previous, TunnelSwitch pick)
    {
        await previous.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        IProxyTransport? next = null;
        Node? target = null;
        long? reads = null, idle = null;
        try
        {
            target = Node.FromWorkerPlan(pick.Link);
            if (pick.Ticket != 0)
            {
                lock (gate)
                    if (automatic && faultOpen && pick.FaultEpoch == faultEpoch)
                    {
                        next = checks.Take(pick.Ticket, pick);
                        reads = faultReads;
                        idle = idleSince == 0 ? null : idleSince;
                    }
            }
            else
            {
                string active;
                lock (gate) active = activeId;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (pick.AllowsManualSwitch(active, target.Id, now))
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    deadline.CancelAfter(TimeSpan.FromMilliseconds(Math.Min(pick.Deadline - now, int.MaxValue)));
                    next = await VerifiedTransport(target, PhysicalPath.OnDemand, deadline.Token, trace.ForNode(target));
                }
            }
        }
        catch (Exception error) when (IsProbeFailure(error))
        {
            if (!lifetime.IsCancellationRequested) trace.Record("NODE_SWITCH", "FAIL", error);
        }
        IProxyTransport? old = null;
        if (next is not null)
            lock (gate)
                if (activity is { } current && !lifetime.IsCancellationRequested)
                {
                    try { old = current.TryReplace(next, reads, idle); }
                    catch (ObjectDisposedException) { }
                    if (old is not null)
                    {
                        // As DesktopProxySession's replacement: flows armed for the old transport
                        // do not carry over.
                        witness.Reset();
                        node = target!;
                        activeId = pick.NodeId;
                        faultOpen = false;
                        requestSince = idleSince = 0;
                        phase = ConnectionPhase.Connected;
                    }
                }
        if (old is null)
        {
            if (next is not null) await next.DisposeAsync();
            await Post(Status("SWITCH_REJECTED"));
            return;
        }
        await old.DisposeAsync();
        trace.ForNode(target!).Record("NODE_SWITCH", "OK");
        await Post(Status("NODE_SWITCHED", null, true));
    }

    /// <summary>
    /// Drains the meter within the broker's 2 second wait and then marks the flush done. Each
    /// message goes out whole under the session's token, so a late flush never leaves half a
    /// frame on the pipe.
    /// </summary>
    async Task FlushUsage()
    {
        var deadline = Environment.TickCount64 + 2000;
        ProcessTrafficDelta[] batch;
        do
        {
            batch = Meter.Drain(UsageBatch);
            if (batch.Length != 0) await SendUsage(batch);
        }
        while (batch.Length == UsageBatch && Environment.TickCount64 < deadline);
        await Send(Status("PROCESS_USAGE_FLUSHED"), lifetime.Token);
    }

    /// <summary>
    /// PipeProtocol refuses a body over 32 KiB before writing anything, so an oversized batch is
    /// halved and sent again.
    /// </summary>
    async Task SendUsage(ProcessTrafficDelta[] deltas)
    {
        try { await Send(Status("PROCESS_USAGE") with { ProcessTraffic = deltas }, lifetime.Token); }
        catch (InvalidDataException error) when (error.Message == "PIPE_SIZE" && deltas.Length > 1)
        {
            await SendUsage(deltas[..(deltas.Length / 2)]);
            await SendUsage(deltas[(deltas.Length / 2)..]);
        }
    }

    /// <summary>
    /// Every status carries the engine's counters, the adapter's reopens and the active node's
    /// fault report; drain adds the trace events since the last drained status.
    /// </summary>
    TunnelStatus Status(string code, ConnectionPhase? at = null, bool drain = false)
    {
        lock (gate)
            return new(at ?? phase, code, engine?.Received ?? 0, engine?.Sent ?? 0,
                SessionRestarts: adapter is null ? 0 : adapter.StartupReopens + adapter.PowerReopens,
                Events: drain ? events.Drain() : null, ActiveNodeId: activeId, FaultEpoch: faultEpoch,
                RequestSince: requestSince, IdleSince: idleSince);
    }

    /// <summary>The broker reads a ticket's answer as true only when Operation is READY.</summary>
    TunnelStatus Reply(string code, bool ready) => Status(code) with { Operation = ready ? "READY" : null };

    Task Send(TunnelStatus status, CancellationToken ct) => PipeProtocol.Write(pipe, status, writing, ct);

    /// <summary>
    /// For statuses sent from background work: a broken pipe is the command loop's to notice.
    /// </summary>
    async Task Post(TunnelStatus status, CancellationToken ct = default)
    {
        try { await Send(status, ct); }
        catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException) { }
    }
}

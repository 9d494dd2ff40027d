/*
 * Chooses and probes replacement nodes when the current one fails, keeping per-endpoint back-off,
 * recent-success times and a record of endpoints already tried. Candidates filters a node list by
 * scope and readiness and orders it, Probe tests up to six of them through FirstHealthy, and each
 * failed probe calls Failed so that endpoint backs off. A round with no winner goes to
 * RememberRound, so the next Candidates call moves on to untried endpoints. Connected and Stable
 * clear that record and rank working endpoints first. All mutable state is guarded by locking the
 * instance.
 */
using System.Text.Json;
namespace Nortavia.Core;

/// <summary>
/// All stored times are milliseconds from this clock, which defaults to Environment.TickCount64
/// when none is supplied.
/// </summary>
public sealed class RecoveryPolicy(Func<long>? clock = null)
{
    public static readonly TimeSpan NodeProbeTimeout = ConnectionHealthPolicy.ProbeTimeout;
    private const int ConcurrentProbes = 3;
    private const int RoundCandidates = 6;
    private readonly Func<long> now = clock ?? (() => Environment.TickCount64);
    /// <summary>
    /// Count is capped at 5; Until is the clock time at which the endpoint becomes Ready again.
    /// </summary>
    private readonly Dictionary<string, (int Count, long Until)> failures = new();
    private readonly Dictionary<string, long> successful = new();
    /// <summary>
    /// Endpoints tried in a round with no winner; Candidates skips them until every in-scope
    /// endpoint has been tried.
    /// </summary>
    private readonly HashSet<string> checkedEndpoints = new();
    public static string Title(ReconnectMode mode) => mode switch
    {
        ReconnectMode.Off => "固定当前节点", ReconnectMode.LowestLatency => "全局最低延迟", ReconnectMode.SameGroup => "自动选择同一分组",
        ReconnectMode.OriginalLine => "仅原线路", ReconnectMode.SameRegion => "仅同地区", _ => "固定当前节点"
    };
    public static string Detail(ReconnectMode mode) => mode switch
    {
        ReconnectMode.LowestLatency => "在所有可用分组中并行验证，使用最先通过的节点",
        ReconnectMode.SameGroup => "仅在当前节点分组内寻找可用节点",
        ReconnectMode.OriginalLine => "仅重试当前入口，不保证其公网出口固定",
        ReconnectMode.SameRegion => "按线路地区资料恢复；地区不明确时仅重试原线路",
        _ => "持续使用当前节点，节点恢复后新请求可直接通过"
    };
    /// <summary>
    /// Rounds run in batches of three: 5 nodes gives (5+2)/3 = 2 probe timeouts plus one second, 10
    /// nodes is clamped to 6 and also gives 2, and 0 nodes gives one second.
    /// </summary>
    public static TimeSpan RoundTimeout(int count) => NodeProbeTimeout * ((Math.Clamp(count, 0, RoundCandidates) + ConcurrentProbes - 1) / ConcurrentProbes) + TimeSpan.FromSeconds(1);

    private static string Key(Node n) => n.EndpointKey;
    public void Failed(Node node)
    {
        lock (this)
        {
            var key = Key(node); var count = Math.Min(failures.GetValueOrDefault(key).Count + 1, 5);
            // Back-off doubles from 30 s: failures 1 to 4 give 30, 60, 120 and 240 s, and the
            // fifth would give 480 s but is capped at 300 s.
            failures[key] = (count, now() + Math.Min(300_000L, 30_000L << (count - 1)));
            // Over 512 entries, the entry whose back-off ends soonest is dropped.
            if (failures.Count > 512) failures.Remove(failures.MinBy(p => p.Value.Until).Key);
        }
    }
    public void Connected(Node node) { lock (this) { var key = Key(node); checkedEndpoints.Remove(key); successful[key] = now(); if (successful.Count > 512) successful.Remove(successful.MinBy(p => p.Value).Key); } }
    /// <summary>
    /// Clears the failure count as well as recording success; the nested lock in Connected
    /// re-enters the same monitor.
    /// </summary>
    public void Stable(Node node) { lock (this) { failures.Remove(Key(node)); Connected(node); } }
    /// <summary>
    /// A node is ready if it never failed or its back-off has elapsed.
    /// </summary>
    public bool Ready(Node node) { lock (this) return !failures.TryGetValue(Key(node), out var f) || now() >= f.Until; }
    public static bool InScope(Node original, Node candidate, ReconnectMode mode) => mode switch
    {
        ReconnectMode.LowestLatency => true,
        ReconnectMode.SameGroup => candidate.RecoveryKey == original.RecoveryKey,
        ReconnectMode.OriginalLine => candidate.LineKey == original.LineKey,
        ReconnectMode.SameRegion => original.RegionCode is null ? candidate.LineKey == original.LineKey : candidate.RegionCode == original.RegionCode,
        _ => false
    };
    public void RememberRound(IEnumerable<Node> nodes)
    { lock (this) { foreach (var n in nodes.Take(RoundCandidates)) checkedEndpoints.Add(Key(n)); if (checkedEndpoints.Count > 512) checkedEndpoints.Clear(); } }
    public IReadOnlyList<Node> Candidates(Node original, IReadOnlyList<Node> nodes, ReconnectMode mode)
    {
        lock (this)
        {
            // Same-line nodes come first, then the most recent success; never-connected nodes sort
            // last through long.MinValue.
            var all = nodes.Where(n => n.Automatic && TransportFactory.Unsupported(n) is null && Ready(n) && InScope(original, n, mode)).DistinctBy(Key)
                .OrderByDescending(n => n.LineKey == original.LineKey).ThenByDescending(n => successful.GetValueOrDefault(Key(n), long.MinValue)).ToArray();
            // Once every candidate has been tried, the record resets so a new cycle starts instead
            // of returning nothing.
            if (all.Length > 0 && all.All(n => checkedEndpoints.Contains(Key(n)))) checkedEndpoints.Clear();
            return all.Where(n => !checkedEndpoints.Contains(Key(n))).Take(128).ToArray();
        }
    }
    public static async Task<Node?> Probe(IReadOnlyList<Node> nodes, PhysicalPath path, RecoveryPolicy policy, CancellationToken ct, Action<ConnectionEvent>? diagnostic = null, string traceId = "")
    {
        var selected = await FirstHealthy(nodes, async (node, token) =>
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each probe gets its own timeout and also stops when the round is cancelled.
            attempt.CancelAfter(NodeProbeTimeout);
            var trace = diagnostic is null ? null : new ConnectionTrace(traceId, node, diagnostic);
            trace?.Record("RECOVERY_PROBE", "START");
            await using var transport = TransportFactory.Create(node, path);
            // ROUND_CANCEL marks probes stopped because the round ended rather than failing on
            // their own; the rethrow lets FirstHealthy classify the failure.
            try { await TunnelWorker.Health(transport, attempt.Token, trace, ct); trace?.Record("RECOVERY_PROBE", "OK"); } catch (Exception ex) { trace?.Record("RECOVERY_PROBE", token.IsCancellationRequested ? "ROUND_CANCEL" : "FAIL", ex); throw; }
        }, policy.Failed, ct, budget: null);
        // Only the first six nodes were probed, matching the count RememberRound marks.
        if (selected is null) policy.RememberRound(nodes);
        return selected;
    }
    public static async Task<T?> WaitForPath<T>(Func<CancellationToken, Task<T>> detect, CancellationToken ct, Func<CancellationToken, Task>? pause = null)
    {
        while (true)
        {
            // Transient I/O, parse and timeout errors cause a retry; cancellation of ct still ends
            // the loop.
            ct.ThrowIfCancellationRequested(); try { return await detect(ct); } catch (IOException) { } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { } catch (JsonException) { }
            try { await (pause?.Invoke(ct) ?? Task.Delay(TimeSpan.FromSeconds(3), ct)); } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
    }
    public static async Task<Node?> FirstHealthy(IReadOnlyList<Node> nodes, Func<Node, CancellationToken, Task> probe, Action<Node> failed, CancellationToken ct, TimeSpan? budget = null)
    {
        using var round = CancellationTokenSource.CreateLinkedTokenSource(ct);
        round.CancelAfter(budget ?? RoundTimeout(nodes.Count));
        async Task<Node?> Run(Node node)
        {
            // A probe that finishes after the round was cancelled returns null, so a late success
            // is not chosen.
            try { await probe(node, round.Token); return round.IsCancellationRequested ? null : node; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Net.Sockets.SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException or System.Security.Cryptography.CryptographicException)
            { if (!round.IsCancellationRequested && ClientFailure.Penalize(ClientFailure.Classify(ex))) failed(node); return null; }
        }
        var pending = new List<Task<Node?>>(); var batch = nodes.Take(RoundCandidates).ToArray(); var next = 0;
        void Fill() { while (next < batch.Length && pending.Count < ConcurrentProbes && !round.IsCancellationRequested) pending.Add(Run(batch[next++])); }
        Node? selected = null;
        try
        {
            ct.ThrowIfCancellationRequested(); Fill();
            while (pending.Count > 0 && !round.IsCancellationRequested)
            {
                // WaitAsync lets the budget end the wait even if a probe ignores its token; the
                // resulting cancellation is caught below.
                var done = await Task.WhenAny(pending).WaitAsync(round.Token); pending.Remove(done);
                var n = await done; ct.ThrowIfCancellationRequested(); if (n is not null) { selected = n; break; }
                Fill();
            }
            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { selected = null; }
        finally { round.Cancel(); await Task.WhenAll(pending); }
        return selected;
    }
}

/*
 * Records connection events and keeps a bounded seven-day history of them for each owner, from
 * which a size-limited text report is built. ConnectionTrace stamps each captured stage with the
 * session and a shortened endpoint digest and hands valid rows to a sink. ConnectionJournal loads
 * snapshot and rotated line files when constructed, and Add, the usual sink, appends to them. It holds recent events in a queue plus pinned
 * incident, environment and video-transfer sets, and under one lock ranks them so failures,
 * environment checks and video transfers claim report space before plain history.
 */
using System.Text.RegularExpressions;

namespace Nortavia.Core;

/// <summary>Captures allowlisted sequential events for one connection operation.</summary>
public sealed partial class ConnectionTrace
{
    /// <summary>
    /// Shared with the ForNode copies, which write to the same sink; it is also their lock.
    /// </summary>
    private Dictionary<string, (long Window, int Count)> rate = new();
    private string session;
    private readonly string endpoint;
    private Action<ConnectionEvent>? sink;
    public ConnectionTrace(string session, Node? node, Action<ConnectionEvent>? sink)
    {
        this.session = session;
        this.sink = sink;
        // Only the first 12 characters of the digest form the endpoint tag; with no node the tag
        // is NONE.
        endpoint = node is null ? "NONE" :
            DiagnosticDraft.Digest(node.EndpointKey)[..12];
    }
    /// <summary>
    /// The new trace keeps the same session, sink and rate limit, so events for several nodes group
    /// under one session.
    /// </summary>
    public ConnectionTrace ForNode(Node target) => new(session, target, sink) { rate = this.rate };
    /// <summary>
    /// Each stage is prefixed with the target name, e.g. target DNS and stage START give stage
    /// DNS_START.
    /// </summary>
    public Action<string, string, Exception?, int> Probe(string target) => (stage, outcome, error, ms) =>
        Record(target + "_" + stage, outcome, error, ms);
    /// <summary>
    /// A stage records at most 20 rows a second, so a failing loop cannot flood the journal; the
    /// error is kept only as its DiagnosticErrors description.
    /// </summary>
    public void Record(string stage, string outcome, Exception? error = null, int elapsedMs = 0, long rx = 0,
        long tx = 0, NetshEvidence? command = null, ProxyTransferSample? usage = null, TunLoadSample? load = null)
    {
        long window = Environment.TickCount64 / 1000;
        lock (rate)
        {
            rate.TryGetValue(stage, out var seen);
            seen = seen.Window == window ? (window, seen.Count + 1) : (window, 1);
            rate[stage] = seen;
            if (seen.Count > 20) return;
        }
        var row = new ConnectionEvent(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), session, endpoint, stage, outcome,
            elapsedMs, error is null ? "" : DiagnosticErrors.Describe(error), rx, tx)
        { Command = command, Transfer = usage, TunLoad = load };
        if (row.Valid()) sink?.Invoke(row);
    }
    public void Captured(string stage, string outcome, string? error)
    {
        var row = new ConnectionEvent(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), session,
            endpoint, stage, outcome, 0, error ?? "", 0, 0);
        // Rows that fail Valid are dropped rather than passed to the sink.
        if (row.Valid()) sink?.Invoke(row);
    }
}

/// <summary>Bounded connection history for one owner.</summary>
public sealed class ConnectionJournal
{
    /// <summary>
    /// FileLimit is the largest line file read back, in bytes; MemoryLimit caps the queue, and the
    /// oldest events are dropped first.
    /// </summary>
    public const int FileLimit = 131072, MemoryLimit = 256;
    private readonly string path;
    public bool StorageFailed { get; private set; }
    private readonly object gate = new();
    private readonly Queue<ConnectionEvent> events = new();
    /// <summary>
    /// These pinned sets live apart from the rolling queue, so the rows that explain a failure, the
    /// environment checks and the video transfers stay reportable after the queue has moved on.
    /// </summary>
    private ConnectionEvent[] incident = Array.Empty<ConnectionEvent>();
    private ConnectionEvent[] environment = Array.Empty<ConnectionEvent>();
    private ConnectionEvent[] mediaHistory = Array.Empty<ConnectionEvent>();

    public ConnectionJournal(string directory, string owner)
    {
        // Requiring exactly 64 lowercase hex characters keeps path separators and dots out of the
        // file name built from the owner.
        if (!Regex.IsMatch(owner, "^[a-f0-9]{64}$")) throw new ArgumentException("DIAGNOSTIC_OWNER");
        path = Path.Combine(directory, "connection-" + owner + ".jsonl");
        // Each snapshot is capped at 6 transfer rows, of which only video rows are kept, 16
        // incident rows and 6 environment rows.
        mediaHistory = LoadSnapshot(".transfer", 6).Where(e => e.Transfer?.HasVideo == true).ToArray();
        incident = LoadSnapshot(".incident", 16);
        environment = LoadSnapshot(".environment", 6).Where(IsEnvironment).ToArray();
        ConnectionEvent[] LoadSnapshot(string suffix, int max)
        {
            try
            {
                var snapshot = path + suffix;
                if (File.Exists(snapshot) && new FileInfo(snapshot).Length <= 16384)
                {
                    var rows = System.Text.Json.JsonSerializer
                        .Deserialize<ConnectionEvent[]>(File.ReadAllBytes(snapshot));
                    // The whole snapshot is rejected if it has too many rows, a null or invalid
                    // row, or any row older than seven days; a partly stale file is not trimmed.
                    if (rows is not null && rows.Length <= max && rows.All(e => e?.Valid() == true &&
                        e.At >= DateTimeOffset.UtcNow.AddDays(-7).ToUnixTimeMilliseconds())) return rows;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            { StorageFailed = true; }
            return Array.Empty<ConnectionEvent>();
        }
        // The rotated .1 file is read before the current one, so events enter the queue oldest
        // first and trimming keeps the newest.
        lock (gate) foreach (var file in new[] { path + ".1", path })
        {
            try
            {
                if (!File.Exists(file)) continue;
                if (new FileInfo(file).Length > FileLimit) { StorageFailed = true; continue; }
                foreach (var line in File.ReadLines(file))
                {
                    // Overlong or unparsable lines are skipped one at a time without flagging
                    // storage, so one bad line does not discard the rest of the file.
                    if (line.Length > 4096) continue;
                    try
                    {
                        var row = System.Text.Json.JsonSerializer.Deserialize<ConnectionEvent>(line);
                        if (row?.Valid() == true && row.At >= DateTimeOffset.UtcNow.AddDays(-7).ToUnixTimeMilliseconds()) Remember(row);
                    }
                    catch (System.Text.Json.JsonException) { }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { StorageFailed = true; }
        }
    }

    private void Remember(ConnectionEvent e)
    {
        events.Enqueue(e);
        while (events.Count > MemoryLimit) events.Dequeue();
    }
    /// <summary>
    /// The sink that traces write to: a valid event joins the queue, is pinned when it explains a
    /// failure, is an environment check (the newest per stage) or a video transfer (the newest six),
    /// and is appended to the line file, which moves to .1 once the next line would pass FileLimit.
    /// A failed write only marks StorageFailed; the event stays in memory.
    /// </summary>
    public void Add(ConnectionEvent e)
    {
        if (!e.Valid()) return;
        lock (gate)
        {
            // The incident is rebuilt from the rows queued before this one, so the trigger stays
            // its last row, the one Report anchors on.
            var pinned = UpdateIncident(e);
            Remember(e);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (pinned) SaveSnapshot(".incident", incident);
                if (IsEnvironment(e))
                {
                    environment = environment.Where(x => x.Stage != e.Stage).Append(e).ToArray();
                    SaveSnapshot(".environment", environment);
                }
                if (e.Transfer?.HasVideo == true)
                {
                    mediaHistory = mediaHistory.Append(e).TakeLast(6).ToArray();
                    SaveSnapshot(".transfer", mediaHistory);
                }
                var line = System.Text.Json.JsonSerializer.Serialize(e);
                if (File.Exists(path) && new FileInfo(path).Length + line.Length + 1 > FileLimit) File.Move(path, path + ".1", true);
                File.AppendAllText(path, line + "\n");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { StorageFailed = true; }
        }
    }
    private static bool CommandFailure(ConnectionEvent e)
        => e.Stage.StartsWith("NETSH_", StringComparison.Ordinal) &&
           e.Outcome is "FAIL" or "TIMEOUT" or "EXIT_ONLY";
    /// <summary>
    /// Returns false when the event neither fails nor disconnects, or would not replace the current
    /// root cause; otherwise it rebuilds the incident from this session's queued rows.
    /// </summary>
    private bool UpdateIncident(ConnectionEvent e)
    {
        bool disconnect = e.Stage == "DISCONNECTED" && e.Outcome == "FAIL";
        bool failure = CommandFailure(e) || e.Stage is "RULE_TRANSFER" or "RULE_PREPARATION" or
            "BROKER_START" or "BROKER_AUTH" or "CONNECT_END" && e.Outcome is "FAIL" or "TIMEOUT";
        if (!disconnect && !failure) return false;
        var active = incident.FirstOrDefault(x => CommandFailure(x) || x.Outcome is "FAIL" or "TIMEOUT");
        // Sessions that share the text before the first underscore count as one sequence, e.g.
        // 17_a and 17_b.
        bool sameSequence = active is not null &&
            active.Session.Split('_')[0] == e.Session.Split('_')[0];
        // Within one sequence, a disconnect replaces the incident only if its session already has
        // a pinned command failure, and a failure only if it is itself a command failure.
        if (sameSequence && disconnect && !incident.Any(x => x.Session == e.Session && CommandFailure(x))) return false;
        if (sameSequence && failure && !CommandFailure(e)) return false;
        var sessionRows = events.Where(x => x.Session == e.Session).ToArray();
        var selected = new List<ConnectionEvent>(16);
        if (sameSequence)
            selected.Add(incident.FirstOrDefault(CommandFailure) ?? active!);
        if (disconnect)
        {
            selected.AddRange(sessionRows.Where(CommandFailure).TakeLast(1));
            selected.AddRange(sessionRows.Where(x => x.Stage.StartsWith("UNDO_") && x.Outcome != "OK").Take(1));
        }
        selected.AddRange(sessionRows.Where(x => x.Stage is "CONNECTED" or "TRAFFIC").TakeLast(2));
        selected.AddRange(sessionRows.Where(x => x.Stage == "PERIODIC_HEALTH" && x.Outcome == "FAIL").Take(1));
        selected.AddRange(sessionRows.Where(x => x.Outcome == "FAIL" && x.Command is null).Take(1));
        selected.AddRange(sessionRows.Where(x => x.Command is null).TakeLast(8));
        // The trigger comes last and Distinct keeps first copies, so a row picked by several rules
        // appears once; the rules add at most 16 rows.
        selected.Add(e);
        incident = selected.Distinct().ToArray();
        return true;
    }
    private static bool IsEnvironment(ConnectionEvent e)
        => e.Stage is "ENV_BEFORE_PROXY" or "ENV_BEFORE_ROUTE" or "ENV_BEFORE_LINE" or
           "ENV_AFTER_PROXY" or "ENV_AFTER_ROUTE" or "ENV_AFTER_LINE";
    private void SaveSnapshot(string suffix, ConnectionEvent[] rows)
    {
        var snapshot = path + suffix;
        var temp = snapshot + ".tmp";
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous snapshot in place.
        File.WriteAllBytes(temp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(rows));
        File.Move(temp, snapshot, true);
    }
    public IReadOnlyList<ConnectionEvent> Snapshot()
    {
        lock (gate) return events.ToArray();
    }
    public string Report(int budget)
    {
        lock (gate)
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-7).ToUnixTimeMilliseconds();
            var all = incident
                .Concat(environment)
                .Concat(mediaHistory)
                .Concat(events)
                .Where(e => e.At >= cutoff)
                .Distinct()
                .OrderBy(e => e.At)
                .ToArray();
            var selected = new SortedDictionary<int, string>();
            // 100 characters are reserved for the header; each included line costs its length plus
            // one newline.
            int used = 100;
            void Add(int i)
            {
                if (selected.ContainsKey(i)) return;
                var line = all[i].Line();
                // A line that does not fit is skipped, not truncated, so a later shorter line may
                // still fit.
                if (used + line.Length + 1 > budget) return;
                selected[i] = line;
                used += line.Length + 1;
            }
            // With no pinned incident, the anchor is the last failed disconnect; otherwise it is
            // the incident's final row, and the index is -1 if that row has aged out.
            int failure = incident.Length == 0
                ? Array.FindLastIndex(all, e => e.Stage == "DISCONNECTED" && e.Outcome == "FAIL")
                : Array.FindIndex(all, e => e == incident[^1]);
            if (failure >= 0)
            {
                // Budget goes first to command and timeout evidence, then the failure, environment
                // checks, the last two sessions' video rows, incident context, the failure's
                // neighbours, recent video rows, and finally everything else, newest first.
                foreach (var evidence in incident.Where(x => x.Command is not null || x.Outcome == "TIMEOUT"))
                {
                    int idx = Array.IndexOf(all, evidence);
                    if (idx >= 0) Add(idx);
                }
                Add(failure);
            }
            foreach (var item in environment)
            {
                int idx = Array.IndexOf(all, item);
                if (idx >= 0) Add(idx);
            }
            int media = Array.FindLastIndex(all, e => e.Transfer?.HasVideo == true);
            if (media >= 0)
            {
                // Searches backward from the latest video row for one from a different session, so
                // two sessions can be compared.
                int previous = Array.FindLastIndex(all, media,
                    e => (e.Transfer?.HasVideo == true) && e.Session != all[media].Session);
                if (previous >= 0) Add(previous);
                Add(media);
            }
            if (failure >= 0)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    bool sequence = incident.Contains(all[i]) &&
                        all[i].Stage is "CONNECTED" or "TRAFFIC" or "PERIODIC_HEALTH";
                    if (sequence) Add(i);
                }
                foreach (var item in incident)
                {
                    int idx = Array.IndexOf(all, item);
                    if (idx >= 0) Add(idx);
                }
                // Adds up to five rows before and two after the failure, clamped to the array
                // bounds.
                for (int i = Math.Max(0, failure - 5); i <= Math.Min(all.Length - 1, failure + 2); i++)
                    Add(i);
            }
            if (media >= 0)
            {
                int tunLoad = Array.FindLastIndex(all, media,
                    e => e.TunLoad is not null && e.Session == all[media].Session);
                if (tunLoad >= 0) Add(tunLoad);
                for (int i = media - 1; i >= 0 && i >= media - 12; i--)
                    if (all[i].Transfer?.HasVideo == true) Add(i);
            }
            // The remaining budget is filled newest first; because the dictionary is keyed by
            // index, the chosen lines still print in time order.
            for (int i = all.Length - 1; i >= 0; i--) Add(i);
            return "timelineV=1 stored=" + all.Length + " included=" + selected.Count +
                " storage=" + (StorageFailed ? "FAILED" : "OK") + "\n" + string.Join('\n', selected.Values) + "\n";
        }
    }
}

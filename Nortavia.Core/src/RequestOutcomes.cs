/*
 * Records request admissions, failures and first received bytes under one lock, and hands out a
 * snapshot for health evaluation. Begin issues unique Stopwatch stamps. End, Acknowledge or a
 * later Read removes them. Fail appends a bounded failure record, and Read clears every pending
 * demand and failure at once. Each change that affects the snapshot moves Revision and raises
 * Changed after the gate is released, so handlers never run while the lock is held.
 */
using System.Diagnostics;

namespace Nortavia.Core;

// A request is first admitted and, only after the tunnel opens, either fails at its original monotonic stamp
// or produces its first received byte. Every admission remains a dense interval between demand and response
// so a renewed fault cannot fall into a read that began earlier. The normal path needs no polling at all.
internal sealed class RequestOutcomes {
    /// <summary>
    /// Failures keeps at most this many entries, and Fail drops the oldest when the queue is full:
    /// with 10 queued, an eleventh removes the first.
    /// </summary>
    internal const int SnapshotLimit = 10;

    private readonly object gate = new();
    private readonly Queue<(long, long)> failures = new();          // (original start, publication)
    /// <summary>
    /// Stamps of unanswered requests, kept sorted so that Min gives the oldest one for Demand and
    /// for End.
    /// </summary>
    private readonly SortedSet<long> demands = new();
    private long success, revision;
    private bool awaitingRead;
    private long latestFailure;

    /// <summary>
    /// Drops every demand stamped at or before through, without moving revision or raising Changed.
    /// </summary>
    public void Acknowledge(long through) {
        lock (gate) demands.RemoveWhere(t => t <= through);
    }

    public long Begin()
    {
        long stamp; var first = false;
        lock (gate) {
            // Preserve a unique original identity even if the platform reappears with an earlier tick.
            stamp = Stopwatch.GetTimestamp(); while (!demands.Add(stamp)) stamp++;
            // Only the step from idle to one demand moves Revision and LatestFailure to the new
            // stamp and raises Changed; later admissions are silent.
            first = demands.Count == 1;
            if (first) { revision = stamp; Interlocked.Exchange(ref latestFailure, stamp); }
        }
        if (first) Changed?.Invoke();
        return stamp;
    }

    public void End(long stamp)
    {
        // Removing the oldest demand changes the snapshot's Demand, so only that case bumps
        // Revision and notifies; an unknown stamp returns without any effect.
        bool oldest; lock (gate) { oldest = demands.Count > 0 && demands.Min == stamp; if (!demands.Remove(stamp)) return; if (oldest) revision = Stopwatch.GetTimestamp(); }
        if (oldest) Changed?.Invoke();
    }

    public long LatestFailure => Interlocked.Read(ref latestFailure);

    // If some runnable transfer's read already started before this failure, its completion can only publish
    // that older read. Mark one future read to carry the failure to full, bounded host validation.
    public void WakeOnRead(long since)
    {
        // When the last read came before since, no event fires now; the flag makes the next Read
        // raise Changed even if nothing else is pending.
        lock (gate) { if (success < since) { awaitingRead = true; return; } }
        Changed?.Invoke();
    }

    public event Action? Changed;
    public event Action? Responded;

    // One evaluation deliberately keeps the two counters, oldest blocked start and publication revision from
    // different facts; a host health observation must be interpreted as one coherent activity state.
    public RequestSnapshot Snapshot() { lock (gate) return new RequestSnapshot(success, failures.Select(f => f.Item2).ToArray()) { Demand = demands.Count == 0 ? 0 : demands.Min, Revision = revision, Started = failures.Select(f => f.Item1).ToArray() }; }

    public void Read()
    {
        // Sets success and Revision to now and clears demands, failures and the wake flag
        // together. Responded always fires, but Changed fires only when something was pending.
        bool publish; lock (gate) { success = Stopwatch.GetTimestamp(); revision = success; publish = demands.Count > 0 || failures.Count > 0 || awaitingRead; demands.Clear(); awaitingRead = false; failures.Clear(); } Responded?.Invoke(); if (publish) Changed?.Invoke();
    }

    public void Fail(long started)
    {
        // The publication time, not started, becomes Revision and LatestFailure.
        lock (gate) { if (failures.Count == SnapshotLimit) failures.Dequeue(); var publication = Stopwatch.GetTimestamp(); failures.Enqueue((started, publication)); revision = publication; Interlocked.Exchange(ref latestFailure, publication); }
        Changed?.Invoke();
    }

    public void Reset()
    {
        // Clears all state and moves success to now, but raises no event.
        lock (gate) { awaitingRead = false; demands.Clear(); failures.Clear(); revision = success = Stopwatch.GetTimestamp(); }
    }
}

public sealed record RequestSnapshot(long Success, long[] Failures)
{
    public long Demand { get; init; }      // oldest unanswered request; 0 = idle
    public long Revision { get; init; }    // monotonic request/outcome publication in this run
    public long[] Started { get; init; }
}

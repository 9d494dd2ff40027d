/*
 * Runs background checks of candidate servers. Start parses a JSON check and verifies it on a
 * worker task, which reports pass or fail through the result callback. Take hands a verified
 * transport over once, Release cancels a check and queues its cleanup, and DisposeAsync releases
 * every entry and awaits all cleanups. One lock on entries guards the dictionary, each entry's
 * Transport and the cleanup set.
 */
using System.Text.Json;

namespace Nortavia.Core;

internal sealed record CandidateCheck(long Ticket, string Link, string NodeId, int Epoch);

internal sealed class WorkerChecks(CancellationToken lifetime, Func<long, bool, Task> result) : IAsyncDisposable
{
    private CancellationToken lifetime = lifetime;
    private Func<long, bool, Task> result = result;
    private readonly Dictionary<long, Entry> entries = [];
    private readonly HashSet<Task> cleanup = [];
    private sealed class Entry(CandidateCheck check, CancellationToken lifetime)
    {
        public readonly CandidateCheck Check = check;
        public readonly CancellationTokenSource Stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        public Task Task = Task.CompletedTask;
        public IProxyTransport? Transport;
    }
    public bool HasEpoch(int epoch) { lock (entries) return entries.Values.Any(entry => entry.Check.Epoch == epoch); }
    public void Start(string json)
    {
        CandidateCheck value = JsonSerializer.Deserialize<CandidateCheck>(json)
            ?? throw new InvalidDataException("CANDIDATE_CHECK");
        Entry entry = new(value, lifetime);
        lock (entries)
        {
            // Add throws on a duplicate ticket before any task starts, so the earlier check keeps
            // running and the new entry's token source is released.
            try { entries.Add(value.Ticket, entry); }
            catch (ArgumentException) { entry.Stop.Dispose(); throw; }
            // Task is assigned inside the lock, so the Close that Release starts under the same
            // lock always awaits the real check.
            entry.Task = Task.Run(() => Verify(entry));
        }
    }
    private async Task Verify(Entry entry)
    {
        bool passed = false;
        try
        {
            IProxyTransport verified = await TunnelWorker.VerifiedTransport(
                Node.FromWorkerPlan(entry.Check.Link), PhysicalPath.OnDemand, entry.Stop.Token);
            lock (entries)
            {
                entry.Transport = verified;
                // The transport is stored even when the check was cancelled, so Close still
                // disposes it, but that case reports failure.
                passed = !entry.Stop.IsCancellationRequested;
            }
        }
        catch (Exception error) when (TunnelWorker.IsProbeFailure(error)) { }
        // Once the lifetime token is cancelled, no result is reported.
        if (!lifetime.IsCancellationRequested) await result(entry.Check.Ticket, passed);
    }
    public IProxyTransport? Take(long ticket, TunnelSwitch pick)
    {
        lock (entries)
        {
            // A transport is handed over only when epoch, node id and link all match the pick;
            // otherwise the result is null.
            if (!entries.TryGetValue(ticket, out Entry? entry)
                || entry.Check.Epoch != pick.FaultEpoch
                || entry.Check.NodeId != pick.NodeId
                || entry.Check.Link != pick.Link) return null;
            return Interlocked.Exchange(ref entry.Transport, null);
        }
    }
    public void Release(long ticket)
    {
        lock (entries)
        {
            if (!entries.Remove(ticket, out Entry? entry)) return;
            // Completed cleanups are pruned; faulted ones stay, so the WhenAll in DisposeAsync
            // rethrows their errors.
            cleanup.RemoveWhere(task => task.IsCompletedSuccessfully);
            cleanup.Add(Close(entry));
        }
    }
    private static async Task Close(Entry entry)
    {
        try
        {
            await entry.Stop.CancelAsync();
            // Verify must finish first, with its errors ignored, so that a transport it stores
            // late is still disposed.
            await entry.Task.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            IProxyTransport? value = Interlocked.Exchange(ref entry.Transport, null);
            if (value != null) await value.DisposeAsync();
        }
        finally { entry.Stop.Dispose(); }
    }
    public async ValueTask DisposeAsync()
    {
        long[] values;
        // Keys are copied first, because Release changes the dictionary.
        lock (entries) values = [.. entries.Keys];
        foreach (long ticket in values) Release(ticket);
        Task[] all;
        lock (entries) all = [.. cleanup];
        await Task.WhenAll(all);
    }
}

/*
 * Opens a verified proxy transport at startup. It first probes the original node. On a proxy-path
 * failure it waits 350 ms and probes that node once more, but only if the catalog still holds it.
 * If the failure persists and the reconnect mode allows penalizing it, other automatic in-scope
 * nodes are probed three at a time and a verified transport is kept. The snapshot callback is read
 * again at each stage, so a catalog or mode change during probing can stop the search or reject
 * its result. Every transport that is not returned is disposed, so the caller owns only the one
 * inside the returned Verified.
 */
using System.Diagnostics;

namespace Nortavia.Core;

internal static class StartupProxyRecovery
{
    /// <summary>
    /// Elapsed is measured in Stopwatch timestamp ticks, not milliseconds, and is only ever
    /// compared with other Elapsed values.
    /// </summary>
    internal sealed record Verified(
        Node Node,
        IProxyTransport Transport,
        long Elapsed);

    public static async Task<Verified> Open(
        Node original,
        PhysicalPath path,
        ConnectionTrace trace,
        Func<(ReconnectMode Mode, IReadOnlyList<Node> Catalog)> snapshot,
        CancellationToken ct)
    {
        // The filter lets cancellation and non-probe errors propagate unchanged, so only probe
        // failures enter recovery.
        try { return await Probe(original, trace, ct); }
        catch (Exception error)
        when (!ct.IsCancellationRequested && TunnelWorker.IsProbeFailure(error))
        {
            trace.Record("STARTUP_PATH", "FAIL", error);
            if (ClientFailure.Classify(error, true) == FailureKind.ProxyPath)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(350), ct);
                ct.ThrowIfCancellationRequested();
                // The retry uses the catalog's current copy of the node, so a node removed during
                // the delay is not retried.
                var authorizedOriginal = CatalogueContinuity.Retained(original, snapshot().Catalog);
                if (authorizedOriginal is not null)
                {
                    trace.Record("STARTUP_RETRY", "START");
                    try
                    {
                        var retried = await Probe(authorizedOriginal, trace, ct);
                        // The catalog is checked again because it can change while the probe runs.
                        // If the node was removed meanwhile, its working transport is disposed and
                        // recovery continues with other nodes.
                        if (CatalogueContinuity.Retained(authorizedOriginal, snapshot().Catalog) is { } node)
                        {
                            trace.Record("STARTUP_RETRY", "OK");
                            return retried with { Node = node };
                        }
                        await retried.Transport.DisposeAsync();
                        trace.Record("STARTUP_RETRY", "REMOVED");
                    }
                    catch (Exception retryError)
                        when (!ct.IsCancellationRequested
                           && TunnelWorker.IsProbeFailure(retryError))
                    {
                        trace.Record("STARTUP_RETRY", "FAIL", retryError);
                        // From here on, classification and any StartupProxyFailure use the retry's
                        // error instead of the first one.
                        error = retryError;
                    }
                }
            }
            var (mode, catalog) = snapshot();
            // Off mode, or a failure kind that Penalize rejects, ends startup here without trying
            // other nodes.
            if (mode is ReconnectMode.Off
             || !ClientFailure.Penalize(ClientFailure.Classify(error, true)))
                throw new StartupProxyFailure(error, mode);
            // Candidates exclude the original endpoint and nodes the factory cannot build.
            // DistinctBy keeps the first node per endpoint, so no endpoint is probed twice.
            var candidates = catalog.Where(node =>
                    node.Automatic
                    && node.EndpointKey != original.EndpointKey
                    && RecoveryPolicy.InScope(original, node, mode)
                    && TransportFactory.Unsupported(node) is null)
                .DistinctBy(node => node.EndpointKey);
            Verified? best = null;
            try
            {
                // Each batch of three is probed concurrently, and a mode change between batches
                // stops the search.
                foreach (var batch in candidates.Chunk(3))
                {
                    ct.ThrowIfCancellationRequested();
                    if (snapshot().Mode != mode) break;
                    // Each probe returns null on a probe failure instead of throwing, so one bad
                    // node does not fault WhenAll for the whole batch.
                    var tasks = batch.Select(async node =>
                    {
                        var log = trace.ForNode(node);
                        log.Record("RECOVERY_PROBE", "START");
                        try
                        {
                            var verified = await Probe(node, log, ct);
                            log.Record("RECOVERY_PROBE", "OK");
                            return verified;
                        }
                        catch (Exception failure)
                            when (!ct.IsCancellationRequested
                               && TunnelWorker.IsProbeFailure(failure))
                        {
                            log.Record("RECOVERY_PROBE", "FAIL", failure);
                            return null;
                        }
                    }).ToArray();
                    try
                    {
                        await Task.WhenAll(tasks);
                        ct.ThrowIfCancellationRequested();
                        var successes = tasks.Select(task => task.Result).OfType<Verified>();
                        // Example: with best at 100 ticks, batch timings of 120 and 80 pick 80 and
                        // dispose the old best, while a batch best of 150 leaves the 100 in place.
                        var batchBest = successes.MinBy(value => value.Elapsed);
                        if (batchBest is not null
                         && (best is null || batchBest.Elapsed < best.Elapsed))
                        {
                            var previous = best;
                            best = batchBest;
                            if (previous is not null) await previous.Transport.DisposeAsync();
                        }
                    }
                    finally
                    {
                        // This runs even when WhenAll or the cancellation check throws. It
                        // disposes every successful probe except the kept best, so no transport
                        // from the batch is left open.
                        foreach (var task in tasks)
                            if (task.IsCompletedSuccessfully
                                && task.Result is { } value
                                && !ReferenceEquals(
                                    value.Transport,
                                    best?.Transport))
                                await value.Transport.DisposeAsync();
                    }
                    // Only LowestLatency keeps scanning batches after a success; other modes take
                    // the fastest node of the first batch that has a working one.
                    if (best is not null && mode is not ReconnectMode.LowestLatency) break;
                }
                ct.ThrowIfCancellationRequested();
                var current = snapshot();
                // The winner is accepted only if the mode is unchanged, the catalog still holds it
                // as automatic, and it is in scope of the current original, or of the old original
                // if that one was removed.
                if (best is { } selected
                    && current.Mode == mode
                    && CatalogueContinuity.Retained(selected.Node, current.Catalog)
                        is { Automatic: true } replacement
                    && RecoveryPolicy.InScope(
                        CatalogueContinuity.Retained(original, current.Catalog)
                            ?? original,
                        replacement,
                        mode))
                {
                    trace.Record("STARTUP_RECOVERED", "OK", error);
                    trace.ForNode(replacement).Record("RECOVERY_SELECTED", "OK");
                    // Clearing best hands ownership of the transport to the caller, so the finally
                    // block does not dispose the returned transport.
                    best = null;
                    return selected with { Node = replacement };
                }
                throw new StartupProxyFailure(error, current.Mode);
            }
            finally
            {
                if (best is not null) await best.Transport.DisposeAsync();
            }
        }

        // Probe owns the transport it creates until it returns it, and disposes it on any
        // exception, including a timeout.
        async Task<Verified> Probe(Node node, ConnectionTrace log, CancellationToken token)
        {
            var start = Stopwatch.GetTimestamp();
            var transport = TransportFactory.Create(node, path, null);
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The linked deadline cancels the health check after ProbeTimeout, while the outer
                // token alone decides whether the caller cancelled.
                deadline.CancelAfter(ConnectionHealthPolicy.ProbeTimeout);
                await TunnelWorker.Health(transport, deadline.Token, log, token);
                token.ThrowIfCancellationRequested();
                return new Verified(node, transport, Stopwatch.GetTimestamp() - start);
            }
            catch
            {
                await transport.DisposeAsync();
                throw;
            }
        }
    }
}

/*
 * Wraps a proxy transport so that every stream it opens is watched. Writes mark a reply as
 * pending, data read afterwards counts as the reply, and qualifying failures are recorded once per
 * stream in RequestOutcomes. All opens go through OpenObserved, which snapshots the current
 * transport and discards any result from a transport that was replaced or disposed in the
 * meantime. The gate lock guards the transport, the tracked streams and the outcome calls.
 * TryReplace and DisposeAsync detach the streams under that lock and dispose them after releasing
 * it.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Channels;

namespace Nortavia.Core;

public sealed class ProxyReadActivity : IProxyTransport, IAsyncDisposable {
    readonly object gate = new();
    /// <summary>
    /// Holds the still-open streams of the current transport. Replacement and disposal close them,
    /// and each stream removes itself through Forget when disposed.
    /// </summary>
    readonly HashSet<Observed> streams = [];
    IProxyTransport inner;
    bool disposed;
    /// <summary>
    /// sequence counts reads that returned data on the current transport's streams. failures counts
    /// opens that threw a probe failure while their transport was still current. Replacement resets
    /// neither, because it resets only Outcomes.
    /// </summary>
    long sequence, failures;

    public ProxyReadActivity(IProxyTransport initial) {
        inner = initial;
        Outcomes = new RequestOutcomes();
    }

    internal RequestOutcomes Outcomes { get; }
    public long Sequence => Interlocked.Read(in sequence);
    public long Failures => Interlocked.Read(in failures);
    public bool WaitingForReply { get { lock (gate) return streams.Any(s => s.WaitingForReply); } }

    /// <summary>
    /// This is read without taking gate, so the transport can be replaced right after it is
    /// returned. OpenObserved rechecks identity under gate before keeping a stream.
    /// </summary>
    public IProxyTransport Current => Volatile.Read(in inner);
    public bool UdpEnabled => Current.UdpEnabled;

    /// <summary>
    /// This swap checks no snapshot, so only disposal can stop it.
    /// </summary>
    public IProxyTransport Replace(IProxyTransport next) => TryReplace(next, null);

    // A replacement is refused when reads or failures were recorded after the caller's snapshot.
    internal IProxyTransport TryReplace(IProxyTransport next, long? expectedReads, long? idleSince = null) {
        IProxyTransport old;
        Observed[] retired;
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Example: a caller snapshots Sequence as 5, and one data read lands before this runs.
            // Sequence is now 6, so the call returns null and the transport stays in place.
            if (expectedReads is { } read && Sequence != read) return null;
            if (idleSince is { } since && Outcomes.LatestFailure > since) return null;
            old = inner;
            Outcomes.Reset();
            // Outcomes are reset before the new transport becomes visible, so counts from the old
            // route never carry over. The old transport is returned to the caller undisposed.
            Volatile.Write(ref inner, next);
            retired = streams.ToArray();
            streams.Clear();
        }
        // Streams are disposed after the lock is released. Each dispose calls back into Forget and
        // EndDemand.
        foreach (var stream in retired) stream.Dispose();
        return old;
    }

    public Task<Stream> Open(string host, int port, bool udp, CancellationToken ct)
        => OpenObserved((owner, _) => owner.Open(host, port, udp, ct), udp, ct);

    public Task<Stream> OpenDiagnosed(string host, int port, bool udp, CancellationToken ct,
        Action<string, string, Exception, int>? trace)
        => OpenObserved((owner, _) => owner.OpenDiagnosed(host, port, udp, ct, trace), udp, ct);

    public Task<Stream> OpenPipelined(string host, int port, bool udp, CancellationToken ct,
        Action<string, string, Exception, int>? trace, Func<byte[]?> initialUpload)
        => OpenObserved((owner, watch) => owner.OpenPipelined(host, port, udp, ct, trace, () => {
            var bytes = initialUpload();
            if (bytes is not null) watch.Write(bytes);
            return bytes;
        }), udp, ct);

    // stopped is the supervised client's teardown authority; only business streams pass it.
    internal Task<Stream> OpenBusiness(string host, int port, bool udp, CancellationToken deadline, Func<bool> stopped,
        Action<string, string, Exception, int>? trace = null, Func<byte[]?>? initialUpload = null)
        => OpenObserved((owner, watch) => initialUpload is null
            ? owner.OpenDiagnosed(host, port, udp, deadline, trace)
            : owner.OpenPipelined(host, port, udp, deadline, trace, () => {
                // With no initial upload this falls back to a diagnosed open; with one, the bytes
                // are recorded as in OpenPipelined. Passing stopped is what lets these streams
                // take demand tokens, and Failed uses stopped instead of ct when filtering.
                var bytes = initialUpload();
                if (bytes is not null) watch.Write(bytes);
                return bytes;
            }), udp, deadline, stopped);

    /// <summary>
    /// Wrappers from other sources are ignored, and an Observed with no reply pending reports
    /// nothing.
    /// </summary>
    internal static void Deadline(Stream stream) {
        if (stream is Observed observed) observed.Deadline();
    }

    async Task<Stream> OpenObserved(
        Func<IProxyTransport, FirstReply, Task<Stream>> open, bool udp, CancellationToken ct,
        Func<bool>? stopped = null) {
        IProxyTransport original;
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            original = inner;
        }
        // Start time of this open, handed to Outcomes.Fail if a failure is recorded.
        var started = Stopwatch.GetTimestamp();
        long demand = 0;
        int failed = 0;
        // Takes a demand token only when all of these hold: the stream was opened with stopped,
        // the object is not disposed, the snapshot transport is still current and no token is
        // already held.
        void BeginDemand() {
            lock (gate) if (stopped is not null && !disposed && ReferenceEquals(original, inner)
                            && demand == 0) demand = Outcomes.Begin();
        }
        // Returns the held token, which may be 0, and clears it so a later BeginDemand can take a
        // new one.
        void EndDemand() {
            lock (gate) {
                Outcomes.End(demand);
                demand = 0;
            }
        }
        void Failed(Exception error) {
            // Teardown, cancellation and replacement are not network evidence.
            if (Volatile.Read(in failed) != 0 || (stopped?.Invoke() ?? ct.IsCancellationRequested) ||
                error is ObjectDisposedException || error.GetBaseException() is SocketException {
                    SocketErrorCode: SocketError.AccessDenied or SocketError.NetworkDown
                } || error.Message is "UDP_DISABLED" or "PROXY_SESSION_REPLACED") return;
            // Precedence groups this as (not a probe failure and not a timeout) or not a path
            // fault. Only probe failures or timeouts that ClientFailure classifies as a path fault
            // go on.
            if (!TunnelWorker.IsProbeFailure(error) && error is not TimeoutException ||
                IdleProxyHealth.IsPathFault(ClientFailure.Classify(error, tunnelAlive: true)) is not true) return;
            // On Windows, an IOException from ForNewFlow drops the failure without recording it.
            try {
                if (OperatingSystem.IsWindows()) PhysicalPath.OnDemand.ForNewFlow();
            } catch (IOException) {
                return;
            }
            lock (gate) {
                // The exchange on failed allows at most one Outcomes.Fail per opened stream, and
                // only for the transport that opened it.
                if (disposed || !ReferenceEquals(original, inner) ||
                    Interlocked.Exchange(ref failed, 1) != 0) return;
                Outcomes.Fail(started);
            }
        }
        BeginDemand();
        FirstReply reply = new(!udp);
        failed = 0;
        Stream stream;
        try { stream = await open(original, reply); } catch (Exception error) {
            Failed(error);
            EndDemand();
            // This count is kept apart from Outcomes. A probe failure from the open counts
            // whenever it was not cancelled and the transport is unchanged, even if Failed
            // filtered it out.
            if (!ct.IsCancellationRequested && ReferenceEquals(original, Current) && TunnelWorker.IsProbeFailure(error))
                Interlocked.Increment(ref failures);
            throw;
        }
        // A data read on the current transport bumps Sequence and clears demand without calling
        // End, so the next nonempty write takes a fresh token.
        var observed = new Observed(stream, reply, () => {
            lock (gate) if (!disposed && ReferenceEquals(original, inner)) {
                Interlocked.Increment(ref sequence);
                demand = 0;
                Outcomes.Read();
            }
        }, BeginDemand, Failed, closed => { EndDemand(); Forget(closed); });
        lock (gate) {
            if (!disposed && ReferenceEquals(original, inner)) {
                streams.Add(observed);
                return observed;
            }
        }
        // The transport was replaced or disposed during the open, so the fresh stream is closed.
        // The thrown message matches one that Failed treats as non-network.
        await observed.DisposeAsync();
        throw new IOException("PROXY_SESSION_REPLACED");
    }

    void Forget(Observed stream) { lock (gate) streams.Remove(stream); }

    /// <summary>
    /// Passes stream calls through to the opened stream. It reports nonempty writes, data reads and
    /// failures to the callbacks that OpenObserved supplied.
    /// </summary>
    sealed class Observed : Stream, IHalfClose, IUpstreamTcpSocket {
        Stream inner;
        FirstReply reply;
        Action received, beginDemand;
        Action<Exception> failure;
        Action<Observed> changed;
        int disposed;
        // Nonzero while an upload is waiting for its first reply byte.
        int pending;

        public Observed(Stream inner, FirstReply reply, Action received,
            Action beginDemand, Action<Exception> failure, Action<Observed> changed) {
            this.inner = inner;
            this.reply = reply; this.received = received;
            this.beginDemand = beginDemand; this.failure = failure; this.changed = changed;
            // A pipelined open that already sent an initial upload starts with a reply pending.
            pending = reply.Wrote ? 1 : 0;
        }
        public Socket? UpstreamSocket => (inner as IUpstreamTcpSocket)?.UpstreamSocket;
        public void Deadline() {
            if (Volatile.Read(in pending) != 0 && Volatile.Read(in disposed) == 0)
                failure(new TimeoutException("BUSINESS_REPLY_TIMEOUT"));
        }

        void Failed(Exception e) {
            // Teardown and cancellation with no reply pending are not evidence about the tunnel.
            if (Volatile.Read(in disposed) == 0 && (e is not OperationCanceledException ||
                Volatile.Read(in pending) != 0)) failure(e);
        }

        void Wrote(ReadOnlySpan<byte> bytes) {
            // Only the 0-to-1 transition begins demand, so a burst of writes before any reply
            // takes one token. Empty writes still reach reply.Write.
            if (bytes.Length != 0 && Interlocked.Exchange(ref pending, 1) == 0) beginDemand();
            reply.Write(bytes);
        }
        public bool WaitingForReply => reply.Waiting;

        void ReadBytes(int n) {
            if (n > 0 && Volatile.Read(in disposed) == 0) {
                // Any data read counts as the reply and clears pending, so Deadline stays quiet
                // until the next nonempty write.
                Volatile.Write(ref pending, 0);
                reply.Finish();
                received();
            }
        }

        // Zero returns are successful but uninformative probes, not progress.
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) {
            try {
                var n = await inner.ReadAsync(buffer, ct);
                ReadBytes(n);
                return n;
            } catch (Exception e) {
                Failed(e);
                throw;
            }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            try {
                int n = inner.Read(buffer, offset, count);
                ReadBytes(n);
                return n;
            } catch (Exception e) {
                Failed(e);
                throw;
            }
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) {
            Wrote(buffer.Span);
            try {
                await inner.WriteAsync(buffer, ct);
            } catch (Exception e) {
                Failed(e);
                throw;
            }
        }

        public override void Write(byte[] buffer, int offset, int count) {
            Wrote(buffer.AsSpan(offset, count));
            try {
                inner.Write(buffer, offset, count);
            } catch (Exception e) {
                Failed(e);
                throw;
            }
        }

        /// <summary>
        /// Half-closes the send side where the stream supports it. Otherwise it only flushes, and
        /// the send side stays open.
        /// </summary>
        public async Task EndWrite(CancellationToken ct) {
            try {
                if (inner is IHalfClose half) await half.EndWrite(ct);
                else if (inner is NetworkStream network) network.Socket.Shutdown(SocketShutdown.Send);
                else await inner.FlushAsync(ct);
            } catch (Exception e) {
                Failed(e);
                throw;
            }
        }

        /// <summary>
        /// Flush errors pass straight through without reaching Failed.
        /// </summary>
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);

        public override bool CanRead => inner.CanRead;
        public override bool CanWrite => inner.CanWrite;
        public override bool CanSeek => inner.CanSeek;
        public override long Length => inner.Length;
        public override long Position {
            get => inner.Position;
            set => inner.Position = value;
        }

        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);

        protected override void Dispose(bool disposing) {
            // The exchange makes Dispose and DisposeAsync share one teardown, so the callback and
            // the inner dispose run once, whichever is called first.
            if (disposing && Interlocked.Exchange(ref disposed, 1) == 0) {
                changed(this);
                inner.Dispose();
            }

            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync() {
            if (Interlocked.Exchange(ref disposed, 1) == 0) {
                changed(this);
                await inner.DisposeAsync();
            }

            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Disposal is marked first, so OpenObserved keeps no new stream. The finally disposes the
    /// transport even if a stream's Dispose throws.
    /// </summary>
    public async ValueTask DisposeAsync() {
        IProxyTransport old;
        Observed[] retired;
        lock (gate) {
            if (disposed) return;
            disposed = true;
            old = inner;
            retired = streams.ToArray();
            streams.Clear();
        }
        try {
            foreach (var stream in retired) stream.Dispose();
        } finally {
            await old.DisposeAsync();
        }
    }
}

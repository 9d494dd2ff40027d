/*
 * Times proxied flows to googlevideo.com hosts and rolls them into interval samples. Open
 * registers a Flow, the caller reports phase changes and delivered bytes through Move, and Close
 * folds the flow's totals into the closed counts. Sample merges the closed and still-active flows,
 * resets the interval and adds TCP details for up to four upstream sockets. The monitor lock is
 * always taken before a flow's own lock, never the other way round.
 */
using System.Net.Sockets;

namespace Nortavia.Core;

internal sealed class ProxyTransferMonitor
{
    internal enum Phase { Opening, Idle, Reading, Writing, Finished }

    internal struct Counts
    {
        public long Bytes, OpenMs, ReadMs, WriteMs, PostUploadMs;
        public int Failed;
        /// <summary>
        /// Bytes and failures add up, but each duration keeps the longest value seen, so a sample
        /// reports the worst single wait rather than a sum.
        /// </summary>
        public void Merge(Counts other)
        {
            Bytes += other.Bytes; Failed += other.Failed;
            PostUploadMs = Math.Max(PostUploadMs, other.PostUploadMs);
            OpenMs = Math.Max(OpenMs, other.OpenMs);
            ReadMs = Math.Max(ReadMs, other.ReadMs);
            WriteMs = Math.Max(WriteMs, other.WriteMs);
        }
    }

    private long previous;
    private Counts closed;
    private int opened;
    private readonly object gate = new();
    private readonly HashSet<Flow> active = [];
    private readonly long started = Environment.TickCount64;

    public ProxyTransferMonitor() => previous = started;

    internal Flow? Open(string host)
    {
        // A trailing root dot is dropped so "x.googlevideo.com." still matches; any other host
        // returns null and is never tracked.
        if (host.EndsWith('.')) host = host.TrimEnd('.');
        if (!host.Equals("googlevideo.com", StringComparison.OrdinalIgnoreCase) &&
            !host.EndsWith(".googlevideo.com", StringComparison.OrdinalIgnoreCase)) return null;
        lock (gate)
        {
            var flow = new Flow();
            active.Add(flow);
            opened++;
            return flow;
        }
    }

    internal void Close(Flow flow)
    {
        lock (gate)
        {
            flow.Move(Phase.Finished);
            closed.Merge(flow.Take());
            active.Remove(flow);
        }
    }

    internal ProxyTransferSample Sample(long received, int clients, long refused)
    {
        var process = ProcessResources.Read();
        Socket[] sockets;
        ProxyTransferSample sample;
        lock (gate)
        {
            sockets = [.. active.Select(flow => flow.Socket).OfType<Socket>().Take(4)];
            var now = Environment.TickCount64;
            // Counts is a struct, so this copy lets live flows be merged in without changing the
            // closed totals, which are reset below.
            var counts = closed;
            foreach (var flow in active) counts.Merge(flow.Take());
            sample = new(now - started, now - previous, received, counts.Bytes, opened,
                         counts.Failed, active.Count, counts.OpenMs, counts.ReadMs, counts.WriteMs, clients, refused, process)
            {
                PostUploadWaitMs = counts.PostUploadMs
            };
            previous = now;
            closed = new();
            opened = 0;
        }
        // Socket details are read after the lock is released; with no attached socket the sample
        // keeps Tcp as constructed.
        return sockets.Length == 0 ? sample : sample with { Tcp = VideoTcpSample.Read(sockets) };
    }

    internal sealed class Flow
    {
        private readonly object gate = new();
        private Socket? upstream;
        private Phase phase;
        private Counts counts;
        private long since = Environment.TickCount64;
        private long? waitingAfterUpload;

        internal Socket? Socket => Volatile.Read(ref upstream);
        internal void Attach(Socket socket) => Volatile.Write(ref upstream, socket);
        /// <summary>
        /// Only the first upload since the last move to Writing or Finished sets the start, so
        /// PostUploadMs covers the whole wait after that first upload.
        /// </summary>
        internal void Uploaded()
        {
            lock (gate) waitingAfterUpload ??= Environment.TickCount64;
        }
        private void Elapsed(long now)
        {
            if (waitingAfterUpload is { } upload) counts.PostUploadMs = Math.Max(counts.PostUploadMs, now - upload);
            var elapsed = now - since;
            switch (phase)
            {
                case Phase.Opening: counts.OpenMs = Math.Max(counts.OpenMs, elapsed); break;
                case Phase.Reading: counts.ReadMs = Math.Max(counts.ReadMs, elapsed); break;
                case Phase.Writing: counts.WriteMs = Math.Max(counts.WriteMs, elapsed); break;
            }
        }
        internal void Move(Phase next, int delivered = 0)
        {
            lock (gate)
            {
                var now = Environment.TickCount64;
                Elapsed(now);
                // A flow that closes while still opening counts as one failed open.
                if (phase == Phase.Opening && next == Phase.Finished) counts.Failed++;
                if (next is Phase.Writing or Phase.Finished) waitingAfterUpload = null;
                phase = next;
                since = now;
                counts.Bytes += delivered;
            }
        }
        /// <summary>
        /// Elapsed runs first, so a phase still in progress reports its time so far; phase and
        /// since are kept, so a long read is measured again in later samples from its original
        /// start.
        /// </summary>
        internal Counts Take()
        {
            lock (gate)
            {
                Elapsed(Environment.TickCount64);
                var taken = counts;
                counts = new();
                return taken;
            }
        }
    }
}

/*
 * Transfer snapshots are built as records, filtered through Valid, and rendered with Line, which
 * chains the process line and the optional TCP line onto the relay counters. Read folds per-socket
 * kernel TCP statistics into worst-case figures: the highest round-trip time, retransmit and
 * reorder counts, and the lowest receive window. Sockets that fail or return too few bytes are
 * skipped, and null comes back when none succeeded, which leaves Tcp unset.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Nortavia.Core;

/// What the local proxy sees of its video flows, plus THIS
/// process's own cost. Only counters and timings are carried here; no
/// payload bytes are inspected.
public sealed record ProxyTransferSample(
    long AgeMs,
    long WindowMs,
    // Total UPSTREAM bytes received. An upper bound on the video the browser gets.
    long HttpRx,
    // The bytes the browser was actually served.
    long VideoBytes,
    int Opened,
    int OpenFailed,
    int ActiveVideo,
    long OpenMs,
    long UpReadMs,
    long LocalWriteMs,
    int Clients,
    long Refused,
    ProcessResources Process)
{
    // Omitted from the JSON when no socket could be sampled.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public VideoTcpSample? Tcp { get; init; }

    // An absent value reads as 0.
    public int AccountingOwners { get; init; }
    public long MaxDrainUs { get; init; }
    public long PostUploadWaitMs { get; init; }

    /// Every field must be a bounded, non-negative number. A sample that fails
    /// is dropped rather than repaired.
    public bool Valid() =>
        (Tcp is not { Sockets: < 1 or > 4 })
        && AccountingOwners >= 0 && MaxDrainUs >= 0 && PostUploadWaitMs >= 0
        && AgeMs >= WindowMs && WindowMs >= 0 && HttpRx >= 0 && VideoBytes >= 0
        && Opened >= 0 && OpenFailed >= 0
        && ActiveVideo is >= 0 and <= 512
        && OpenMs >= 0 && UpReadMs >= 0 && LocalWriteMs >= 0
        && Clients is >= 0 and <= 512 && Refused >= 0
        && Process is { } p && p.Valid();

    /// <summary>
    /// Excluded from serialization. HttpRx, Clients and Refused do not count, so a sample with
    /// upstream traffic but no video opens, bytes or timings reports false.
    /// </summary>
    [JsonIgnore]
    public bool HasVideo => Opened != 0 || OpenFailed != 0 || ActiveVideo != 0
        || VideoBytes != 0 || OpenMs != 0 || UpReadMs != 0 || LocalWriteMs != 0;

    /// <summary>
    /// Tcp?.Line() yields null when there is no TCP block, and concatenation treats that as empty;
    /// the TCP line brings its own leading space.
    /// </summary>
    internal string Line() =>
        $"ageMs={AgeMs} winMs={WindowMs} httpRxTotal={HttpRx} videoBytes={VideoBytes}"
        + $" opens={Opened} openFail={OpenFailed} liveVideo={ActiveVideo} maxOpenMs={OpenMs}"
        + $" maxUpReadMs={UpReadMs} postUploadWaitMs={PostUploadWaitMs}"
        + $" maxBrowserWriteMs={LocalWriteMs} clients={Clients} refused={Refused}"
        + $" owners={AccountingOwners} maxDrainUs={MaxDrainUs} {Process.Line()}"
        + Tcp?.Line();
}

/// Reads ONLY the counters the kernel already keeps for each socket: the
/// round-trip time, the advertised receive window and the lifetime
/// reordered/retransmitted byte counts.
public sealed record VideoTcpSample(
    int Sockets,
    uint MaxRttUs,
    uint MinRcvWnd,
    // Lifetime counters; the largest value across the sampled sockets is kept.
    uint MaxTxRetransTotal,     // bytes retransmitted
    uint MaxRxReorderedTotal)   // bytes received out of order
{
    internal string Line() =>
        $" tcpSampled={Sockets} maxRttUs={MaxRttUs} minRcvWnd={MinRcvWnd}"
        + $" maxTxRetransTotal={MaxTxRetransTotal} maxRxReorderedTotal={MaxRxReorderedTotal}";

    /// <summary>
    /// Valid accepts a non-null result only if it reports 1 to 4 sampled sockets.
    /// </summary>
    internal static VideoTcpSample? Read(IEnumerable<Socket> sockets)
    {
        // Windows only (SIO_TCP_INFO needs Windows 10 1703); on any other host
        // this reader returns null and the tcp block is omitted. The input is
        // version 0, the output an 88-byte TCP_INFO_v0.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063))
            return null;
        // The buffers are reused across sockets, so each read overwrites the previous socket's
        // values.
        var control = new byte[4];
        var info = new byte[88];
        uint U32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(offset));
        // minWnd starts at uint.MaxValue so the first sampled socket always sets it; with windows
        // of 64000 and 32000 it ends at 32000.
        var n = 0; uint maxRtt = 0, minWnd = uint.MaxValue;
        uint maxTx = 0, maxRx = 0;
        foreach (var s in sockets)
        {
            try
            {
                // A socket whose reply is shorter than 88 bytes is skipped before n is
                // incremented, so it affects neither the count nor the extremes.
                if (s.IOControl(unchecked((int)0xD8000027), control, info) < 88)
                    continue;
                n++;
                // RttUs (offset 20) and RcvWnd (offset 40).
                maxRtt = Math.Max(maxRtt, U32(20));
                minWnd = Math.Min(minWnd, U32(40));
                // BytesReordered (offset 64).
                maxRx = Math.Max(maxRx, U32(64));
                // BytesRetrans (offset 68).
                maxTx = Math.Max(maxTx, U32(68));
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException
                or NotSupportedException) { }
        }
        // Returning null when nothing was sampled keeps the uint.MaxValue placeholder out of the
        // result.
        return n == 0 ? null : new VideoTcpSample(n, maxRtt, minWnd, maxTx, maxRx);
    }
}

/*
 * Holds one tunnel load snapshot, checks that its values are plausible and writes it as a single
 * key=value log line.
 */
namespace Nortavia.Core;

public sealed record TunLoadSample(
    int Tcp, int Udp, int ObservedProxyTcp, int FullDownloadBuffers,
    long LiveLocalRetrans, int Expanded, long TcpRejected, long UdpRejected,
    long UdpQueueDrops, long ProxyUdp443Rx, ProcessResources Process)
{
    /// <summary>
    /// Counts must not be negative, full download buffers may not exceed sampled proxy TCP,
    /// Expanded stays within 0 to 4, and a null Process fails.
    /// </summary>
    internal bool Valid() => Tcp >= 0 && Udp >= 0 && ObservedProxyTcp >= FullDownloadBuffers &&
        FullDownloadBuffers >= 0 && LiveLocalRetrans >= 0 && Expanded is >= 0 and <= 4 &&
        TcpRejected >= 0 && UdpRejected >= 0 && UdpQueueDrops >= 0 && ProxyUdp443Rx >= 0 && Process?.Valid() == true;

    internal string Line() =>
        $"tunTcp={Tcp} tunUdp={Udp} sampledProxyTcp={ObservedProxyTcp} fullDownloadBuffers={FullDownloadBuffers} liveLocalRetransTotal={LiveLocalRetrans} expanded={Expanded} tcpRejectedTotal={TcpRejected} udpRejectedTotal={UdpRejected} udpQueueDropsTotal={UdpQueueDrops} proxyUdp443RxTotal={ProxyUdp443Rx} {Process.Line()}";
}

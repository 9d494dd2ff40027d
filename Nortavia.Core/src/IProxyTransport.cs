/*
 * Defines how outbound TCP or UDP streams to a host and port are opened, with default members so
 * an implementation only has to supply Open.
 */
using System.IO;
using System.Security.Cryptography;

namespace Nortavia.Core;

/// <summary>Established outbound stream abstraction.</summary>
public interface IProxyTransport : IAsyncDisposable
{
    Task<Stream> Open(string host, int port, bool udp, CancellationToken ct);
    bool UdpEnabled => true;
    Task<Stream> OpenDiagnosed(string host, int port, bool udp, CancellationToken ct, Action<string, string, Exception?, int> trace)
    {
        return Open(host, port, udp, ct);
    }
    /// <summary>
    /// By default the trace is ignored and the initial upload callback is never invoked.
    /// </summary>
    Task<Stream> OpenPipelined(string host, int port, bool udp, CancellationToken ct, Action<string, string, Exception?, int> trace, Func<byte[]> initialUpload)
    {
        _ = initialUpload; return OpenDiagnosed(host, port, udp, ct, trace);
    }
}

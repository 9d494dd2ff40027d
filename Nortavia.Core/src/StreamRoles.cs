/*
 * Optional roles of a transport stream: ending the write side alone, and exposing the socket it
 * runs over.
 */
using System.Net.Sockets;

namespace Nortavia.Core;

public interface IHalfClose
{
    Task EndWrite(CancellationToken ct);
}

public interface IUpstreamTcpSocket
{
    Socket? UpstreamSocket { get; }
}

/*
 * Builds the transport for a node: a node with both a gateway and a front becomes a
 * temporary-gateway wrapper around the front's own transport, and other nodes are checked for
 * support first and become VLESS or Hysteria2 transports. Hysteria2 gets a lease callback that
 * resolves the server over a physical path and returns the server address, the bind address and
 * the interface index to use.
 */
using System.Net;
using System.Net.Sockets;

namespace Nortavia.Core;

public static class TransportFactory
{
    public static string? Unsupported(Node node) => node.Protocol == "hysteria2" ? HysteriaTransport.Unsupported(node) : VlessTransport.Unsupported(node);

    public static IProxyTransport Create(Node node, PhysicalPath path, Action<Exception>? failure = null)
    {
        // The front is built by a recursive call with the same path and failure callback, so the
        // front's own support check and protocol choice apply to it.
        if (node.Gateway is { } gateway && node.Front is { } front) return new TemporaryGatewayTransport(gateway, Create(front, path, failure));
        var unsupported = Unsupported(node);
        if (unsupported != null) throw new InvalidDataException(unsupported);
        if (node.Protocol != "hysteria2") return new VlessTransport(node, path.Connect, path.ConnectDiagnosed);
        // Takes the route as a parameter so the same logic serves both the fixed path and whatever
        // route is current when ResolveOnCurrentRoute is called.
        async Task<(string Server, string Bind, int Interface)> Lease(PhysicalPath route, CancellationToken ct)
        {
            var address = (await route.Resolve(node.Host, ct)).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? throw new IOException("PHYSICAL_ADDRESS");
            // A non-loopback IPv4 address needs a real interface; route index 0 is accepted only
            // for loopback targets.
            if (route.InterfaceIndex == 0 && !IPAddress.IsLoopback(address)) throw new IOException("PHYSICAL_ADDRESS");
            return IPAddress.IsLoopback(address) ? (address.ToString(), address.ToString(), 0) : (address.ToString(), route.Address!, route.InterfaceIndex);
        }
        // Re-resolving on the current route is enabled only for the on-demand path; fixed paths
        // keep only the initial lease.
        return new HysteriaTransport(node, ct => Lease(path, ct), failure) { ResolveOnCurrentRoute = path == PhysicalPath.OnDemand ? Lease : null };
    }
}

/*
 * Sorts a failed connection, probe or tunnel step into a FailureKind, names each kind with the
 * status code the window and the diagnostics show, and says which kinds count against the node
 * itself, so recovery moves away from it.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace Nortavia.Core;

public static class ClientFailure
{
    /// <summary>
    /// Walks the error and its inner errors, outer first. tunnelAlive false means the local tunnel
    /// itself is gone, so an error without a more specific cause is a local runtime fault; probe
    /// false means the error did not come from a health probe, so health-target errors count
    /// against the proxy path instead.
    /// </summary>
    public static FailureKind Classify(Exception? error, bool tunnelAlive = true, bool probe = true)
    {
        for (var e = error; e is not null; e = e is AggregateException { InnerExceptions.Count: > 0 } all ? all.InnerExceptions[0] : e.InnerException)
        {
            if (e is OperationCanceledException) return FailureKind.Cancelled;
            if (e is AuthenticationException || e.Message is "REALITY_SERVER_AUTH" or "HY2_AUTH_REJECTED" or "HY2_AUTH_STATUS"
                or "TLS_CERT_AUTH" or "TLS_CERTIFICATE_VERIFY" or "VLESS_UUID") return FailureKind.Authentication;
            // PHYSICAL_CONNECT wraps the line's own connect error, which is judged below instead.
            if (e.Message.StartsWith("PHYSICAL_", StringComparison.Ordinal) && e.Message != "PHYSICAL_CONNECT") return FailureKind.PhysicalNetwork;
            if (e is SocketException socket)
                return socket.SocketErrorCode switch
                {
                    SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => FailureKind.PhysicalNetwork,
                    SocketError.ConnectionReset or SocketError.ConnectionAborted or SocketError.ConnectionRefused => FailureKind.PeerReset,
                    SocketError.TimedOut => FailureKind.PathStalled,
                    _ => FailureKind.ProxyPath,
                };
            if (e is TimeoutException) return FailureKind.PathStalled;
            if (e.Message.StartsWith("HEALTH_", StringComparison.Ordinal)) return probe ? FailureKind.HealthTarget : FailureKind.ProxyPath;
            if (e.Message.StartsWith("TUN_", StringComparison.Ordinal) || e is NetworkCommandException
                || e is System.ComponentModel.Win32Exception and not SocketException) return FailureKind.LocalRuntime;
        }
        return tunnelAlive ? FailureKind.ProxyPath : FailureKind.LocalRuntime;
    }

    public static string Code(FailureKind kind) => kind switch
    {
        FailureKind.HealthTarget => "HEALTH_TARGET_UNAVAILABLE",
        FailureKind.PhysicalNetwork => "PHYSICAL_NETWORK_UNAVAILABLE",
        FailureKind.Authentication => "PROXY_AUTHENTICATION_FAILED",
        FailureKind.LocalRuntime => "LOCAL_RUNTIME_FAILED",
        FailureKind.Cancelled => "CANCELLED",
        FailureKind.PathStalled => "PROXY_PATH_STALLED",
        FailureKind.PeerReset => "PROXY_PEER_RESET",
        _ => "PROXY_PATH_UNVERIFIED",
    };

    /// <summary>
    /// Only faults of the node's own path count against it; the health target, the local network,
    /// the local runtime and a cancellation say nothing about the node.
    /// </summary>
    public static bool Penalize(FailureKind kind) =>
        kind is FailureKind.ProxyPath or FailureKind.Authentication or FailureKind.PathStalled or FailureKind.PeerReset;
}

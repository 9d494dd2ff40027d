/*
 * The TUN helper's transport checks. VerifiedTransport builds a node's transport and hands it on
 * only after a health probe has passed through it and, for a temporary exit, after the gateway's
 * exit address was found to be the leased one. Health asks the health target, a public DNS
 * resolver reached through the transport, for the root zone's name servers over TCP and checks
 * the referral with HealthDns. IsProbeFailure groups the errors such a probe can end with.
 */
using System.Security.Authentication;
using System.Security.Cryptography;

namespace Nortavia.Core;

public sealed partial class TunnelWorker
{
    public const string HealthHost = "1.1.1.1";
    public const int HealthPort = 53;

    public static async Task<IProxyTransport> VerifiedTransport(Node node, PhysicalPath path, CancellationToken ct, ConnectionTrace? trace = null)
    {
        var transport = TransportFactory.Create(node, path);
        try
        {
            await Health(transport, ct, trace, ct);
            // A temporary exit is used only while the gateway still leaves from its leased address.
            if (transport is TemporaryGatewayTransport gateway) await gateway.VerifyExit(ct);
            return transport;
        }
        catch
        {
            await transport.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// probe bounds this one check; stop is the caller's own end, and only it surfaces as a
    /// cancellation when both have fired.
    /// </summary>
    public static async Task Health(IProxyTransport transport, CancellationToken probe, ConnectionTrace? trace, CancellationToken stop)
    {
        var start = Environment.TickCount64;
        trace?.Record("HEALTH_PROBE", "START");
        try
        {
            await using var stream = trace is null
                ? await transport.Open(HealthHost, HealthPort, false, probe)
                : await transport.OpenDiagnosed(HealthHost, HealthPort, false, probe, trace.Probe("HEALTH"));
            if (!await HealthDns.Ask(stream, probe)) throw new InvalidDataException("HEALTH_TARGET_UNAVAILABLE");
            trace?.Record("HEALTH_PROBE", "OK", null, (int)(Environment.TickCount64 - start));
        }
        catch (Exception error)
        {
            trace?.Record("HEALTH_PROBE", probe.IsCancellationRequested ? "TIMEOUT" : "FAIL", error, (int)(Environment.TickCount64 - start));
            stop.ThrowIfCancellationRequested();
            throw;
        }
    }

    /// <summary>ControlClock's probe errors, plus the transports' own TLS and crypto failures.</summary>
    public static bool IsProbeFailure(Exception error) =>
        ControlClock.IsProbeFailure(error) || error is AuthenticationException or CryptographicException or TimeoutException;
}

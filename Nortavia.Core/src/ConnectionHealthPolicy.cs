/*
 * Turns each health-probe failure into a degraded, retry or disconnect decision by counting
 * consecutive failures, and doubles the next probe timeout while a proxy-path failure awaits
 * confirmation.
 */
namespace Nortavia.Core;

public sealed class ConnectionHealthPolicy {
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(12);
    bool confirmingPath;

    public int ConsecutiveFailures { get; private set; }
    // A proxy-path confirmation gets twice the ordinary probe time.
    public TimeSpan PeriodicProbeTimeout => confirmingPath ? ProbeTimeout + ProbeTimeout : ProbeTimeout;

    public void Healthy() {
        ConsecutiveFailures = 0;
        confirmingPath = false;
    }

    public HealthDecision Failed(FailureKind kind, bool proxyReadDuringProbe) {
        if (kind == FailureKind.HealthTarget || kind == FailureKind.ProxyPath && proxyReadDuringProbe) {
            Healthy();
            return HealthDecision.ProbeDegraded;
        }

        // Example: a ProxyPath failure with no proxy read arms confirmation and returns Retry, so
        // the next probe gets 24 seconds; a second failure in a row returns Disconnect.
        // PhysicalNetwork disconnects without counting.
        confirmingPath = kind == FailureKind.ProxyPath;
        if (kind == FailureKind.PhysicalNetwork) return HealthDecision.Disconnect;
        if (++ConsecutiveFailures < 2) return HealthDecision.Retry;
        return HealthDecision.Disconnect;
    }
}

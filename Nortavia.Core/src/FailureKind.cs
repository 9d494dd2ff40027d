/*
 * The cause that ClientFailure.Classify gives a failed connection or probe; a null FailureKind?
 * means the path is healthy.
 */
namespace Nortavia.Core;

public enum FailureKind
{
    HealthTarget, ProxyPath, PhysicalNetwork, Authentication, LocalRuntime, Cancelled, PathStalled, PeerReset,
}

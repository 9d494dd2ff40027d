/*
 * What ConnectionHealthPolicy decides after a failed health probe.
 */
namespace Nortavia.Core;

public enum HealthDecision { ProbeDegraded, Disconnect, Retry }

/*
 * Records the port and adapter owning traffic capture, plus startup flags.
 */
namespace Nortavia.Core;

public readonly record struct CaptureOwner(int BoundPort, ulong AdapterLuid, bool ProxyStarting, bool TunStarting);

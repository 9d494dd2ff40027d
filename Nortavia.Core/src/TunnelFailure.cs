/*
 * Why the TUN helper ended: its cause, the stage it was in, and the native details of the step
 * that failed.
 */
namespace Nortavia.Core;

public sealed record TunnelFailure(FailureKind Kind, string Stage, string Reason, int? NativeError, string? Operation,
    int? ExitCode, string Detail);

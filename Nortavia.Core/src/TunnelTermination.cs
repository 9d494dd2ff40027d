/*
 * Records the first cause that ends a tunnel session and cancels its shared token source; Stop and
 * Fail race under one lock to set a single TunnelFailure, and Result returns that cause or one
 * built from the given exception.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nortavia.Core.ProcessUsage;
using Microsoft.Win32.SafeHandles;

namespace Nortavia.Core;

/// <summary>Keeps the first terminal cause of a tunnel session and cancels its lifetime.</summary>
internal sealed class TunnelTermination
{
    readonly CancellationTokenSource lifetime;
    readonly object gate = new();
    TunnelFailure? first;

    public TunnelTermination(CancellationTokenSource lifetime) => this.lifetime = lifetime;

    public void Stop(string stage, string reason)
    {
        // The lock makes the null check and the assignment one step, so concurrent callers cannot
        // overwrite the cause that arrived first.
        lock (gate)
            first ??= new TunnelFailure(FailureKind.Cancelled, stage, reason, null, null, null, "");
        // Cancel runs outside the lock and on every call, even when a cause was already stored.
        lifetime.Cancel();
    }

    /// <summary>The first session fault selects the user-visible terminal cause before cancelling admission.</summary>
    public void Fail(Exception error, FailureKind? context, string stage, string reason = "FAULT")
    {
        lock (gate)
            first ??= Describe(error, context, stage, reason);
        lifetime.Cancel();
    }

    /// <summary>A supervisor cancellation may outlive the fault that selected its terminal owner.</summary>
    public TunnelFailure Result(Exception error, FailureKind? context, string stage)
    {
        // Result never stores what it builds, so a later Stop or Fail can still set the first
        // cause.
        lock (gate)
            return first ?? Describe(error, context, stage, "FAULT");
    }

    static TunnelFailure Describe(Exception error, FailureKind? context, string stage, string reason) =>
        new(context ?? ClientFailure.Classify(error, true, false), stage, reason,
            (error as System.ComponentModel.Win32Exception)?.NativeErrorCode,
            (error as NetworkCommandException)?.Operation,
            (error as NetworkCommandException)?.ExitCode,
            DiagnosticErrors.Describe(error));
}

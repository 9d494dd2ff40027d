/*
 * Writes tunnel packets until the tunnel's lifetime is cancelled, and turns the first write
 * failure into a single local-runtime termination for the current stage.
 */
using System.ComponentModel;
using System.IO;

namespace Nortavia.Core;

sealed class TunnelOutput(TunnelTermination termination, Func<string> stage, CancellationToken lifetime, Action<byte[]> write, Action<Exception>? failure = null)
{
    int failed;
    public void Send(byte[] packet)
    {
        if (lifetime.IsCancellationRequested) return;
        try { write(packet); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is IOException or Win32Exception or ObjectDisposedException or OperationCanceledException)
        {
            // The interlocked flag lets only the first failing write report, even if writes race;
            // later failures return silently.
            if (lifetime.IsCancellationRequested || Interlocked.Exchange(ref failed, 1) != 0) return;
            // The termination still runs if the failure callback throws.
            try { failure?.Invoke(ex); }
            finally { termination.Fail(ex, FailureKind.LocalRuntime, stage(), "TUN_WRITE"); }
        }
    }
}

/*
 * Wakes one waiter. The semaphore holds at most one permit, so many pulses before a wait collapse
 * into one, and Wait returns false on timeout.
 */
namespace Nortavia.Core;

// No disconnect-threshold sleep here: a request arrival/completion or short traffic report interrupts the wait.
internal sealed class ActivityWake
{
    private readonly SemaphoreSlim signal = new(0, 1);
    public event Action? Pulsed;
    public void Pulse() { lock (signal) if (signal.CurrentCount == 0) signal.Release(); Pulsed?.Invoke(); }
    public Task<bool> Wait(int ms, CancellationToken ct) => signal.WaitAsync(ms, ct);
}

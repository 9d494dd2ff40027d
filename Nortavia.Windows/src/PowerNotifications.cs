/*
 * Runs a hidden zero-size window registered for suspend and resume broadcasts and reports each to
 * NetworkGeneration. Every resume completes the shared TaskCompletionSource and swaps in a fresh
 * one, so WaitUntil callers wake and re-check their deadline.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Nortavia.Core;

namespace Nortavia.Windows;

/// <summary>Hidden message window that forwards suspend and resume broadcasts.</summary>
internal sealed class PowerNotifications : IDisposable {
private const int WmPowerBroadcast = 0x0218;
private const int Suspend = 4;
private const int ResumeCritical = 6;
private const int ResumeSuspend = 7;
private const int ResumeAutomatic = 18;
private readonly HwndSource source;
private readonly nint registration;
private static TaskCompletionSource nextResume = new(TaskCreationOptions.RunContinuationsAsynchronously);

[DllImport("user32.dll")]
private static extern nint RegisterSuspendResumeNotification(nint recipient, uint flags);
[DllImport("user32.dll")]
private static extern bool UnregisterSuspendResumeNotification(nint registration);

public PowerNotifications() {
source = new HwndSource(new HwndSourceParameters("NortaVia Power Notifications") {
WindowStyle = 0, Width = 0, Height = 0, HwndSourceHook = OnMessage
});
registration = RegisterSuspendResumeNotification(source.Handle, 0u);
}

private static nint OnMessage(nint window, int message, nint kind, nint data, ref bool handled) {
if (message != WmPowerBroadcast) return nint.Zero;
switch (kind.ToInt32()) {
case Suspend:
NetworkGeneration.PowerChanged(true);
break;
case ResumeCritical:
case ResumeSuspend:
case ResumeAutomatic:
NotifyResume();
break;
default:
return nint.Zero;
}
handled = true;
return 1;
}

internal static void NotifyResume() {
NetworkGeneration.PowerChanged(false);
var next = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
// The fresh source is installed before the old one completes, so a woken waiter rereading
// nextResume blocks on the new task instead of spinning; asynchronous continuations keep waiters
// off the message thread.
Interlocked.Exchange(ref nextResume, next).TrySetResult();
}

internal static async Task WaitUntil(DateTimeOffset deadline, TimeProvider clock, CancellationToken token) {
while (true) {
Task resumed = Volatile.Read(ref nextResume).Task;
// Recomputed after every wake, so a deadline passed during sleep returns at once; a timeout just
// loops back here, while cancellation escapes as an exception.
TimeSpan remaining = deadline - clock.GetUtcNow();
if (remaining <= TimeSpan.Zero) return;
try {
await resumed.WaitAsync(remaining, token);
} catch (TimeoutException) {
}
}
}

public void Dispose() {
if (registration != nint.Zero) UnregisterSuspendResumeNotification(registration);
source.Dispose();
}
}

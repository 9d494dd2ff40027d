/*
 * Claims a named mutex keyed by user SID in the session-local namespace, so one GUI runs per user
 * per session, and lets a second launch wake the running one by posting ActivateMessage to its
 * windows.
 */
using System.ComponentModel;
using System.Security.Principal;

namespace Nortavia.Windows;

/// <summary>Per-user GUI owner; released on normal or crash exit by the OS.</summary>
internal sealed class GuiInstance : IDisposable {
private readonly Mutex mutex;
private bool owned;

internal GuiInstance() {
var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("GUI_USER_SID_MISSING");
mutex = new Mutex(false, $"Local\\NortaViaNativeGui-{sid}");
// WaitOne(0) tries once without blocking; an abandoned mutex means the previous owner exited
// without releasing it, and ownership passes here.
try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
}

internal bool Owned => owned;
internal const int ActivateMessage = 0x828D;

[System.Runtime.InteropServices.DllImport("user32.dll")]
private static extern bool EnumWindows(EnumWindowCallback callback, nint parameter);
[System.Runtime.InteropServices.DllImport("user32.dll")]
private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
[System.Runtime.InteropServices.DllImport("user32.dll")]
private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);
private delegate bool EnumWindowCallback(nint window, nint parameter);

internal static void ActivateExisting() {
using var current = System.Diagnostics.Process.GetCurrentProcess();
foreach (var process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName)) {
using (process) {
try {
// A same-SID process can be in another Windows session.
if (process.Id == current.Id || process.SessionId != current.SessionId ||
!string.Equals(process.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) continue;
EnumWindows((window, _) => {
GetWindowThreadProcessId(window, out uint owner);
if (owner == process.Id) PostMessage(window, ActivateMessage, nint.Zero, nint.Zero);
return true;
}, nint.Zero);
// Every top-level window of the first matching process gets the message, then the search stops.
return;
} catch (Exception error) when (error is InvalidOperationException or Win32Exception) { continue; }
}
}
}

public void Dispose() {
// Mutex ownership is tied to the acquiring thread, so this must run on the thread that constructed
// the instance.
if (owned) { mutex.ReleaseMutex(); owned = false; }
mutex.Dispose();
}
}

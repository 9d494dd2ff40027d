/*
 * Keeps process-wide timestamps of the last network address change and the last power transition,
 * plus whether the system is suspended. All of these are read and written atomically, so any
 * thread can poll them. The static constructor hooks address changes once, while power events
 * arrive only through PowerChanged.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Nortavia.Core;

public static class NetworkGeneration
{
    private static long changed;
    private static long powerTransition;
    private static int suspended;

    static NetworkGeneration()
    {
        NetworkChange.NetworkAddressChanged += (_, _) => MarkChanged();
    }

    internal static bool Suspended => Volatile.Read(ref suspended) != 0;

    internal static long PowerTransition => Interlocked.Read(ref powerTransition);

    internal static bool DuringPowerTransition
    {
        get
        {
            long transition = PowerTransition;
            // A zero transition means none has been recorded. Otherwise the window lasts one
            // minute: a resume 40 s ago still counts, but one 70 s ago does not.
            return Suspended || transition != 0 && Stopwatch.GetElapsedTime(transition) < TimeSpan.FromMinutes(1);
        }
    }

    public static void PowerChanged(bool suspending)
    {
        Volatile.Write(ref suspended, suspending ? 1 : 0);
        Interlocked.Exchange(ref powerTransition, Stopwatch.GetTimestamp());
        MarkChanged();
    }

    private static void MarkChanged() => Interlocked.Exchange(ref changed, Stopwatch.GetTimestamp());

    public static long Changed => Interlocked.Read(ref changed);
}

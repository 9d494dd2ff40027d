/*
 * Captures this process's private memory, handle count, CPU time and total GC pause, and formats
 * them as one log line.
 */
using System.Diagnostics;
using System.Runtime;

namespace Nortavia.Core;

public sealed record ProcessResources(long PrivateMiB, int Handles, long CpuMs, long GcPauseMs) {
    internal static ProcessResources Read() {
        // -1 marks a value the process query could not supply. Fields read before an exception
        // keep their values, and the GC pause is always read, which is why Valid allows -1 only
        // for the other three.
        long miB = -1; long cpu = -1; int handles = -1;
        try {
            using var current = Process.GetCurrentProcess();
            miB = current.PrivateMemorySize64 / (1024 * 1024);
            handles = current.HandleCount;
            cpu = (long)current.TotalProcessorTime.TotalMilliseconds;
        } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
        return new(miB, handles, cpu, (long)GC.GetTotalPauseDuration().TotalMilliseconds);
    }

    internal bool Valid() => PrivateMiB >= -1 && Handles >= -1 && CpuMs >= -1 && GcPauseMs >= 0;
    internal string Line() => $"privateMiB={PrivateMiB} handles={Handles} cpuMsTotal={CpuMs} gcPauseMsTotal={GcPauseMs}";
}

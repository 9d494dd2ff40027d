/*
 * Finds the owning process of one connection in the cached owner tables. A key missing from a
 * table read more than 200 ms ago reads the tables again, so a new connection is found without
 * reading them for every lookup. The process name becomes the owner; any pid that cannot be named
 * counts as the shared unknown owner.
 */
using System.Diagnostics;

namespace Nortavia.Core.ProcessUsage;

public sealed partial class WindowsProcessOwner
{
    private static readonly (string Id, string Name) unknown = ("unknown", "未识别进程");

    /// <summary>
    /// TCP rows are matched with their remote endpoint; UDP rows carry only the local one, bound
    /// either to the exact address or to the wildcard of its family. Pid 0 is also the mark of a
    /// duplicate key with differing owners.
    /// </summary>
    private (string Id, string Name) ResolveKey(int protocol, byte[] source, int sourcePort, byte[] destination, int destinationPort)
    {
        string[] keys = protocol == 6
            ? [Key(6, source, sourcePort, destination, destinationPort)]
            : [Key(protocol, source, sourcePort), Key(protocol, new byte[source.Length], sourcePort)];
        uint pid;
        lock (gate)
        {
            if (!Find(keys, out pid) && Environment.TickCount64 - refreshed > 200)
            {
                rows = ReadTables();
                refreshed = Environment.TickCount64;
                Find(keys, out pid);
            }
        }
        if (pid == 0) return unknown;
        if (pid == 4) return ("system", "System");
        try
        {
            using var process = Process.GetProcessById((int)pid);
            var name = process.ProcessName;
            return name.Length is 0 or > 160 ? unknown : (name.ToLowerInvariant(), name);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { return unknown; }
    }

    private bool Find(string[] keys, out uint pid)
    {
        foreach (var key in keys)
            if (rows.TryGetValue(key, out pid)) return true;
        pid = 0;
        return false;
    }
}

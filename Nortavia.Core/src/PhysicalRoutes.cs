/*
 * Finds the physical network uplink and classifies routes by reading the Windows IP Helper tables
 * into native row structs that declare only the fields this code reads. Read wraps Find. Find
 * scans the IPv4 forwarding table for default routes that have a gateway and tries them through
 * ReadInterface, lowest metric first. If none works, it calls IPv6InterfaceFor with no
 * destination, which chooses using per-interface default metrics from IPv6Defaults. IsUplink
 * filters every candidate interface. EffectiveRoute asks Windows for the best route to one
 * address, and SelectedRoute classifies the chosen interface only if its LUID still matches.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Nortavia.Core;

internal static class PhysicalRoutes
{
    /// <summary>
    /// Interface facts that SelectedRoute checks and forwards; Up is true only when the native
    /// operational status is 1.
    /// </summary>
    internal readonly record struct InterfaceEvidence(ulong Luid, uint Type,
        uint Tunnel, byte Flags, bool Up);

    /// <summary>
    /// Size must equal the full native row, because GetIfEntry2Ex writes the whole row into this
    /// struct; only the fields read here are declared.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1352)]
    private unsafe struct InterfaceRow
    {
        [FieldOffset(0)] public ulong Luid;
        [FieldOffset(8)] public uint Index;
        [FieldOffset(28)] public fixed char Alias[257];
        [FieldOffset(1128)] public uint Type;
        [FieldOffset(1132)] public uint TunnelType;
        [FieldOffset(1152)] public byte InterfaceFlags;
        [FieldOffset(1156)] public uint OperStatus;
    }

    /// <summary>
    /// The 104-byte size is also the stride used to step through the route table in IPv6Defaults.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    private struct RouteRow
    {
        [FieldOffset(0)] public ulong Luid;
        [FieldOffset(8)] public uint Index;
        [FieldOffset(40)] public byte PrefixLength;
        [FieldOffset(84)] public uint Metric;
    }

    /// <summary>
    /// The 168-byte size is the stride used to step through the interface table in
    /// IPv6InterfaceFor.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 168)]
    private struct IpInterfaceRow
    {
        [FieldOffset(16)] public uint Index;
        [FieldOffset(148)] public uint Metric;
        [FieldOffset(156)] public byte Connected;
    }

    // 28-byte SOCKADDR_INET shared by IPv4 and IPv6; Scope belongs to IPv6.
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    private unsafe struct SocketAddress
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(4)] public uint Address;
        [FieldOffset(8)] public fixed byte IPv6[16];
        [FieldOffset(24)] public uint Scope;
    }

    [DllImport("iphlpapi.dll")] private static extern uint GetIpInterfaceTable(
        ushort family, out nint table);
    [DllImport("iphlpapi.dll")] private static extern uint GetIpForwardTable2(
        ushort family, out nint table);
    [DllImport("iphlpapi.dll")] private static extern void FreeMibTable(nint table);
    [DllImport("iphlpapi.dll")] private static extern unsafe uint GetIfEntry2Ex(
        int level, InterfaceRow* row);
    [DllImport("iphlpapi.dll")] private static extern uint GetBestRoute2(nint luid,
        uint index, nint source, ref SocketAddress destination, uint options,
        out RouteRow route, out SocketAddress bestSource);
    [DllImport("iphlpapi.dll")] private static extern uint GetIpForwardTable(
        [Out] byte[] table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order);

    /// <summary>
    /// Maps each IPv6 interface index to the lowest metric among its zero-length-prefix routes. For
    /// example, routes on index 5 with metrics 256 and 10 leave 5 → 10. The table begins with a
    /// count, and its rows start 8 bytes in.
    /// </summary>
    private static unsafe Dictionary<uint, uint> IPv6Defaults()
    {
        uint status = GetIpForwardTable2(23, out nint table);
        if (status != 0) throw new IOException("PHYSICAL_ROUTE_TABLE", new Win32Exception((int)status));
        try
        {
            var defaults = new Dictionary<uint, uint>();
            var row = (RouteRow*)(table + 8);
            for (int count = Marshal.ReadInt32(table), index = 0; index < count; index++)
                if (row[index].PrefixLength == 0 &&
                    (!defaults.TryGetValue(row[index].Index, out uint metric) ||
                    row[index].Metric < metric))
                    defaults[row[index].Index] = row[index].Metric;
            return defaults;
        }
        finally { FreeMibTable(table); }
    }

    // More specific prefix, then lower interface+route metric, then lower
    // index. Never create a route.
    internal static unsafe int IPv6InterfaceFor(IPAddress? destination)
    {
        // checked throws OverflowException if ScopeId exceeds uint. A nonzero scope limits
        // candidates to the interface whose index equals it.
        var to = new SocketAddress { Family = 23, Scope = checked((uint)(destination?.ScopeId ?? 0)) };
        if (destination != null) destination.TryWriteBytes(new Span<byte>(to.IPv6, 16), out _);
        // With no destination, stored default metrics replace per-interface lookups. The prefix
        // length then stays 0 for every candidate, so only cost and index decide.
        var defaults = destination == null ? IPv6Defaults() : null;
        uint status = GetIpInterfaceTable(23, out nint table);
        if (status != 0) throw new IOException("PHYSICAL_ROUTE_TABLE", new Win32Exception((int)status));
        try
        {
            int count = Marshal.ReadInt32(table); var row = (IpInterfaceRow*)(table + 8);
            int bestPrefix = -1; ulong bestCost = ulong.MaxValue; uint selected = 0;
            for (int i = 0; i < count; i++)
            {
                if (row[i].Connected == 0 || (to.Scope != 0 &&
                    to.Scope != row[i].Index) || !IsUplink(row[i].Index)) continue;
                RouteRow route = default;
                // TryGetValue writes the default metric straight into route.Metric. Otherwise the
                // interface-restricted lookup must succeed, stay on this index and return an IPv6
                // source.
                if (defaults != null && !defaults.TryGetValue(row[i].Index,
                    out route.Metric)) continue;
                else if (defaults == null &&
                    (GetBestRoute2(nint.Zero, row[i].Index, nint.Zero,
                    ref to, 0, out route, out SocketAddress source) != 0 ||
                    route.Index != row[i].Index || source.Family != 23)) continue;
                // Summing in ulong keeps two large uint metrics from wrapping; for example, 25 +
                // 256 = 281.
                ulong cost = (ulong)row[i].Metric + route.Metric;
                // bestPrefix starts at -1, so the first passing row always wins. At equal prefix
                // and cost the lower index wins: indexes 12 and 7, both costing 281, leave 7.
                if (route.PrefixLength > bestPrefix || (route.PrefixLength ==
                    bestPrefix && (cost < bestCost || (cost == bestCost &&
                    row[i].Index < selected))))
                {
                    selected = row[i].Index;
                    bestPrefix = route.PrefixLength; bestCost = cost;
                }
            }
            // Index 0 means no row passed, which throws instead of returning.
            return selected == 0 ? throw new IOException("PHYSICAL_ROUTE_UNAVAILABLE") :
                checked((int)selected);
        }
        finally { FreeMibTable(table); }
    }

    /// <summary>
    /// Returns NoRoute for the three listed results and Unknown for any other failure or for a
    /// source family differing from the destination's. Otherwise it returns the classification of
    /// the interface Windows chose.
    /// </summary>
    internal static unsafe RouteUse EffectiveRoute(IPAddress target, CaptureOwner owner)
    {
        bool ipv6 = target.AddressFamily == AddressFamily.InterNetworkV6;
        var destination = new SocketAddress { Family = (ushort)(ipv6 ? 23 : 2) };
        if (ipv6)
        {
            target.TryWriteBytes(new Span<byte>(destination.IPv6, 16), out _);
            destination.Scope = (uint)target.ScopeId;
        }
        else destination.Address = BitConverter.ToUInt32(target.GetAddressBytes());
        // Passing index 0 and a zero LUID leaves the choice of interface to Windows.
        uint result = GetBestRoute2(nint.Zero, 0, nint.Zero, ref destination, 0,
            out RouteRow route, out SocketAddress source);
        if (result == 1168 || result is 1231 or 1232) return RouteUse.NoRoute;
        if (result != 0 || source.Family != destination.Family) return RouteUse.Unknown;
        return SelectedRoute(owner, route.Index, route.Luid, ReadSelectedInterface);
    }

    /// <summary>
    /// Returns null when the lookup fails, which makes SelectedRoute report Unknown.
    /// </summary>
    private static unsafe InterfaceEvidence? ReadSelectedInterface(uint index)
    {
        InterfaceRow row = new() { Index = index };
        return GetIfEntry2Ex(2, &row) == 0 ? new(row.Luid, row.Type,
            row.TunnelType, row.InterfaceFlags, row.OperStatus == 1) : null;
    }

    /// <summary>
    /// Returns true only if the lookup succeeds, the status is 1, the type is not 24, and the alias
    /// does not start with the product prefix, compared case-insensitively.
    /// </summary>
    private static unsafe bool IsUplink(uint index)
    {
        InterfaceRow row = new() { Index = index };
        return GetIfEntry2Ex(2, &row) == 0 && row.OperStatus == 1 && row.Type != 24 &&
            !new ReadOnlySpan<char>(row.Alias, 257).StartsWith("NortaVia Native ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Classifies only when the row read for the index is up and carries the LUID the route
    /// reported. A missing row, a down interface or a different LUID gives Unknown.
    /// </summary>
    internal static RouteUse SelectedRoute(CaptureOwner owner, uint index, ulong luid,
        Func<uint, InterfaceEvidence?> read)
    {
        InterfaceEvidence? row = read(index);
        return row is { Up: true } present && present.Luid == luid ?
            CaptureEnvironment.ClassifyRoute(owner, present.Luid, present.Type,
                present.Tunnel, present.Flags) :
            RouteUse.Unknown;
    }

    // Physical uplinks only; excludes Loopback=24 and NortaVia virtual adapters.
    private static PhysicalPath? ReadInterface(int index, uint gateway)
    {
        // Rejects the candidate if the interface-restricted route to the gateway fails or yields a
        // non-IPv4 or zero source; otherwise it returns both addresses as text.
        if (!IsUplink((uint)index)) return null;
        var destination = new SocketAddress { Family = 2, Address = gateway };
        return GetBestRoute2(0, (uint)index, 0, ref destination, 0, out _,
            out SocketAddress source) != 0 || source.Family != 2 || source.Address == 0 ? null :
            new(index, new IPAddress(gateway).ToString(), new IPAddress(source.Address).ToString());
    }

    internal static PhysicalPath Read()
    {
        // Only NetworkInformationException is rewrapped; IOException and
        // PlatformNotSupportedException from Find pass through unchanged.
        try { return Find(); }
        catch (NetworkInformationException exception)
        {
            throw new IOException("PHYSICAL_ADAPTER_UNAVAILABLE", exception);
        }
    }

    private static PhysicalPath Find()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Starts with 4096 bytes. It retries with the size the call reports while the result is
        // 122 and more space is asked for; any other nonzero result throws.
        int size = 4096; byte[] bytes;
        uint Word(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4));
        uint result;
        do { bytes = new byte[size]; result = GetIpForwardTable(bytes, ref size, false); }
        while (result == 122 && size > bytes.Length);
        if (result != 0) throw new IOException("PHYSICAL_ROUTE_TABLE", new Win32Exception((int)result));
        var candidates = new List<(int Index, uint Gateway, uint Metric)>();
        // Each 56-byte row follows a 4-byte count. A row qualifies when its first two words are
        // zero (destination and mask of the default route), the gateway at +12 is nonzero, and the
        // type word at +20 is not 2.
        for (int i = 0; i < Word(0); i++)
        {
            int row = 4 + i * 56;
            if (Word(row) == 0 && Word(row + 4) == 0 && Word(row + 12) != 0 && Word(row + 20) != 2)
                candidates.Add(((int)Word(row + 16), Word(row + 12), Word(row + 36)));
        }
        // OrderBy is stable, so equal metrics keep table order, and the first candidate
        // ReadInterface accepts is returned.
        foreach ((int Index, uint Gateway, uint Metric) candidate in candidates
            .OrderBy(row => row.Metric)) if (ReadInterface(candidate.Index,
            candidate.Gateway) is { } selected) return selected;
        // With no usable IPv4 gateway, index and addresses stay empty and only the IPv6 interface
        // is set; IPv6InterfaceFor throws if it finds none.
        return new(0, "", "") { IPv6InterfaceIndex = IPv6InterfaceFor(null) };
    }
}

/*
 * Classifies a manual proxy setting for one target. The server string is read as Windows reads
 * it: "host:port" serves every scheme, "scheme=host:port" entries serve their scheme, and an
 * https target without its own entry falls back to a socks entry. Each local address the chosen
 * proxy host stands for is matched with the machine's TCP listeners: this session's loopback
 * listener is Self, any other listener External, none Inactive. Names such as localhost that
 * stand for several addresses combine their findings into the family flags.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Nortavia.Core;

internal static partial class TargetSystemProxy
{
    /// <summary>
    /// listeners and resolve default to the live TCP listeners and system DNS. evaluated marks a
    /// WinHTTP answer for this very target: its entries form a failover list, so all of them are
    /// classified, while a manual setting uses only the one entry for the target's scheme.
    /// </summary>
    internal static ProxyUse Manual(ProxySettings policy, Uri target, CaptureOwner owner,
        IPEndPoint[]? listeners, Func<string, IPAddress[]>? resolve, bool evaluated)
    {
        // Flag 2 marks a manual server; without one, or for a bypassed target, the target goes
        // direct.
        if ((policy.Flags & 2) == 0 || ProtectedRequestCheck.Excluded(policy.Bypass, target)) return ProxyUse.Direct;
        var entries = policy.Server.Split([';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Split('=', 2) is [var scheme, var value] ? (Scheme: scheme.Trim().ToLowerInvariant(), Value: value.Trim()) : (Scheme: "", Value: item.Trim()))
            .Where(item => item.Value.Length != 0).ToArray();
        var chosen = evaluated ? entries.Where(e => e.Scheme.Length == 0 || e.Scheme == target.Scheme).ToArray()
            : entries.Any(e => e.Scheme.Length == 0) ? entries.Where(e => e.Scheme.Length == 0).Take(1).ToArray()
            : entries.Where(e => e.Scheme == target.Scheme).Concat(entries.Where(e => e.Scheme == "socks")).Take(1).ToArray();
        if (chosen.Length == 0) return ProxyUse.Direct;
        listeners ??= IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        resolve ??= Dns.GetHostAddresses;
        ProxyUse result = 0;
        foreach (var (scheme, value) in chosen) result |= Endpoint(scheme == "socks" ? "socks" : null, value, owner, listeners, resolve);
        return result;
    }

    private static ProxyUse Endpoint(string? protocol, string value, CaptureOwner owner, IPEndPoint[] listeners, Func<string, IPAddress[]> resolve)
    {
        // An explicit "scheme://" prefix names the proxy's own protocol; without one it is HTTP.
        var split = value.IndexOf("://", StringComparison.Ordinal);
        if (split >= 0) { protocol = value[..split].ToLowerInvariant(); value = value[(split + 3)..]; }
        protocol ??= "http";
        string host;
        int port;
        try { (host, port) = LocalHttpProxy.Authority(value.TrimEnd('/')); }
        catch (InvalidDataException) { return ProxyUse.Unknown; }
        IPAddress[] addresses;
        try { addresses = IPAddress.TryParse(host, out var literal) ? [literal] : resolve(host); }
        catch (SocketException) { return ProxyUse.Unknown; }
        if (addresses.Length == 0) return ProxyUse.Unknown;
        var local = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address).ToHashSet();
        if (addresses.Any(a => !IPAddress.IsLoopback(a) && !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any) && !local.Contains(a)))
            return ProxyUse.External;
        var found = addresses.Select(a => Owner(a, port, owner, listeners)).ToHashSet();
        var result = found.Count == 1 ? found.Single()
            : found.Contains(ProxyUse.Self) && found.Contains(ProxyUse.External) ? ProxyUse.MixedOwner
            : found.Contains(ProxyUse.External) ? ProxyUse.FamilyExternal
            : found.Contains(ProxyUse.Self) ? ProxyUse.FamilySelf
            : ProxyUse.Unknown;
        // This session's listener speaks only HTTP, so another protocol aimed at it cannot work.
        if (protocol != "http" && (result & (ProxyUse.Self | ProxyUse.FamilySelf | ProxyUse.MixedOwner)) != 0)
            result = (result & ~ProxyUse.Self) | ProxyUse.ProtocolMismatch;
        return result;
    }

    /// <summary>
    /// The session's listener binds 127.0.0.1 only, so just that address on the bound port is
    /// Self. While the proxy is starting and has no port yet, a listener may still be its own and
    /// reads as Unknown.
    /// </summary>
    private static ProxyUse Owner(IPAddress address, int port, CaptureOwner owner, IPEndPoint[] listeners)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return Listening(address, port, listeners) switch
        {
            null => ProxyUse.Unknown,
            false => ProxyUse.Inactive,
            true when owner.BoundPort != 0 && port == owner.BoundPort && address.Equals(IPAddress.Loopback) => ProxyUse.Self,
            true when owner.ProxyStarting && owner.BoundPort == 0 => ProxyUse.Unknown,
            true => ProxyUse.External,
        };
    }
}

/*
 * Works out how the protected targets would be reached right now. For each target URL it finds the
 * proxy chosen under the live Windows settings, and for each target address it finds the interface
 * carrying the best route. It then turns the combined flags into Chinese conclusions, advice and
 * trace codes. Inspect runs the proxy and route lookups at the same time and always starts with an
 * unverified line check. TargetSystemProxy lets only one proxy resolution run at a time, so an
 * overlapping inspection reports Unknown instead of queueing.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Nortavia.Core;

public sealed record CaptureEnvironment(ProxyUse Proxy, RouteUse Route, LineCheck Line)
{
    /// <summary>
    /// Only positive evidence counts here: a proxy flag or a virtual route. Family-only or
    /// unverifiable findings are left to Incomplete.
    /// </summary>
    public bool External => Proxy.HasFlag(ProxyUse.External) || Route.HasFlag(RouteUse.Virtual);
    /// <summary>
    /// Any flag meaning something could not be confirmed, including partial address-family evidence
    /// or a protocol mismatch, makes the result incomplete, even when External is also true.
    /// </summary>
    public bool Incomplete => (Proxy & (ProxyUse.Unknown | ProxyUse.PacPending | ProxyUse.Inactive |
        ProxyUse.FamilyExternal | ProxyUse.FamilySelf | ProxyUse.MixedOwner | ProxyUse.ProtocolMismatch)) != 0 ||
        (Route & (RouteUse.Unknown | RouteUse.NoRoute | RouteUse.PointToPoint)) != 0;

    /// <summary>
    /// Checked in priority order: External first, then FamilyExternal gets its own wording.
    /// FamilyExternal is also part of Incomplete, so it must be tested before the generic
    /// incomplete message.
    /// </summary>
    public string Conclusion => External ? "目标命中外部代理或虚拟接口" : Proxy.HasFlag(ProxyUse.FamilyExternal) ? "仅部分地址族观察到外部代理监听" : Incomplete ? "部分无法验证" : "所测目标未见额外接管";
    /// <summary>
    /// A protocol mismatch is reported before family or ownership conflicts, and those come before
    /// the external and incomplete cases.
    /// </summary>
    public string Advice => Proxy.HasFlag(ProxyUse.ProtocolMismatch) ? "请核对代理协议。本次老狗监听器接受 HTTP 代理连接。" : (Proxy & (ProxyUse.FamilyExternal | ProxyUse.FamilySelf | ProxyUse.MixedOwner)) != 0 ? "请核对本地代理绑定的 IPv4、IPv6 地址及协议，再重新检查。" : External ? "如需排查影响，请核对 Windows 代理和 VPN 设置，在允许的情况下暂停其他接管后复查。" : Incomplete ? "可在网络稳定、自动代理配置可用后重新检查。" : "如连接异常，请结合线路与守护检查结果排查。";

    public string Detail()
    {
        var p = new List<string>();
        // Each set flag adds one phrase in a fixed order. With no proxy flags the list is empty
        // and the sentence ends right after the colon.
        if (Proxy.HasFlag(ProxyUse.Direct)) p.Add("直连或绕过"); if (Proxy.HasFlag(ProxyUse.Self)) p.Add("本次老狗监听器"); if (Proxy.HasFlag(ProxyUse.External)) p.Add("目标选中外部代理，转发能力未核实");
        if (Proxy.HasFlag(ProxyUse.PacPending)) p.Add("自动配置无法验证"); if (Proxy.HasFlag(ProxyUse.FamilyExternal)) p.Add("部分本机地址族有外部监听，实际连接地址族未确认"); if (Proxy.HasFlag(ProxyUse.FamilySelf)) p.Add("部分本机地址族指向本次老狗，其他地址族未确认可用"); if (Proxy.HasFlag(ProxyUse.MixedOwner)) p.Add("同一本机名称的地址族对应不同监听归属，实际去向未确认"); if (Proxy.HasFlag(ProxyUse.ProtocolMismatch)) p.Add("代理协议与本次老狗 HTTP 监听器不匹配"); if (Proxy.HasFlag(ProxyUse.Inactive)) p.Add("目标指向未监听的本地代理"); if (Proxy.HasFlag(ProxyUse.Unknown)) p.Add("无法验证");
        var r = new List<string>();
        if (Route.HasFlag(RouteUse.Physical)) r.Add("物理接口"); if (Route.HasFlag(RouteUse.Self)) r.Add("本次老狗接口");
        if (Route.HasFlag(RouteUse.Virtual)) r.Add("外部虚拟接口承载目标路由，具体用途未核实");
        if (Route.HasFlag(RouteUse.PointToPoint)) r.Add("点对点接口，VPN 归属无法验证");
        if (Route.HasFlag(RouteUse.NoRoute)) r.Add("无可用路由"); if (Route.HasFlag(RouteUse.Unknown)) r.Add("部分路由或归属无法验证");
        // Any value not named here, including the Unverified that Inspect produces, reads as
        // unverifiable.
        string line = Line switch { LineCheck.ApplicationReply => "已验证应用响应归属", LineCheck.TransportReply => "已取得线路代理响应", LineCheck.NoReply => "本轮未取得有效响应", LineCheck.Partial => "部分请求已验证", _ => "无法验证" };
        return $"所选线路{line}。HTTPS 目标代理：{string.Join("、", p)}。目标 IP 最佳路由：{string.Join("、", r)}。";
    }
    public void Record(ConnectionTrace? trace, bool after)
    {
        // Before and after snapshots write the same codes and differ only by this prefix. A null
        // trace records nothing.
        string pre = after ? "ENV_AFTER_" : "ENV_BEFORE_";
        string p = (Proxy.HasFlag(ProxyUse.Direct) ? "DIR_" : "") + (Proxy.HasFlag(ProxyUse.Self) ? "OWN_" : "") + (Proxy.HasFlag(ProxyUse.External) ? "EXT_" : "") + (Proxy.HasFlag(ProxyUse.Unknown) ? "UNK_" : "") + (Proxy.HasFlag(ProxyUse.PacPending) ? "PAC_" : "") + (Proxy.HasFlag(ProxyUse.Inactive) ? "OFF_" : "") + (Proxy.HasFlag(ProxyUse.FamilyExternal) ? "FAMILY_EXT_" : "") + (Proxy.HasFlag(ProxyUse.FamilySelf) ? "FAMILY_OWN_" : "") + (Proxy.HasFlag(ProxyUse.MixedOwner) ? "MIXED_OWNER_" : "") + (Proxy.HasFlag(ProxyUse.ProtocolMismatch) ? "BAD_PROTOCOL_" : "");
        string r = (Route.HasFlag(RouteUse.Physical) ? "HW_" : "") + (Route.HasFlag(RouteUse.Self) ? "OWN_" : "") + (Route.HasFlag(RouteUse.Virtual) ? "VIRT_" : "") + (Route.HasFlag(RouteUse.Unknown) ? "UNK_" : "") + (Route.HasFlag(RouteUse.NoRoute) ? "NONE_" : "") + (Route.HasFlag(RouteUse.PointToPoint) ? "PPP" : "");
        // The proxy code is capped at 24 characters. For example, DIR_OWN_EXT (11) is kept, but
        // several family flags together fall back to FLAGS_ plus the hex flag value. Route codes
        // have no cap.
        p = p.TrimEnd('_'); trace?.Record(pre + "PROXY", p.Length <= 24 ? p : "FLAGS_" + ((int)Proxy).ToString("X"));
        trace?.Record(pre + "ROUTE", r.TrimEnd('_')); trace?.Record(pre + "LINE", Line.ToString().ToUpperInvariant());
    }
    internal static RouteUse ClassifyRoute(CaptureOwner owner, ulong luid, uint type, uint tunnelType, byte flags)
    {
        // A zero LUID or interface type 24 cannot be attributed, so it is Unknown before any
        // ownership check.
        if (luid == 0 || type == 24) return RouteUse.Unknown;
        // The owner's adapter is checked before the virtual rules, so the tool's own interface is
        // never reported as external.
        if (luid == owner.AdapterLuid) return RouteUse.Self;
        bool connected = (flags & 0x1) != 0; bool disabled = (flags & 0x2) != 0;
        // Types 131 and 53, any nonzero tunnel type, and a disconnected type 6 count as virtual.
        // While the owner's tunnel is starting and its LUID is still 0, such an interface could be
        // the tool's own, so it is Unknown instead.
        if (type == 131 || tunnelType != 0 || type == 53 || (!connected && type == 6)) return owner.TunStarting && owner.AdapterLuid == 0 ? RouteUse.Unknown : RouteUse.Virtual;
        // Any remaining interface that is disconnected or disabled is Unknown. Only a connected,
        // enabled interface of another type is Physical.
        if (type == /*PPP*/23) return RouteUse.PointToPoint; if (!connected || disabled) return RouteUse.Unknown; return RouteUse.Physical;
    }
    public static async Task<CaptureEnvironment> Inspect(CaptureOwner owner, string? selectedHost, CancellationToken ct)
    {
        var targets = ProtectedRequestCheck.Targets.Select(t => t.Url).ToArray();
        var proxyTask = TargetSystemProxy.Observe(targets, owner, ct);
        var routeTask = Task.Run(async () =>
        {
            // Two literal addresses are always probed besides the resolved targets. The result
            // starts with no flags and ORs in every classification.
            var ips = new HashSet<IPAddress> { IPAddress.Parse("1.1.1.1"), IPAddress.Parse("8.8.8.8") }; RouteUse result = 0;
            // Protected targets resolve as IPv4 only and pure-IPv6 targets as IPv6 only. The
            // selected server host, if any, resolves for both families.
            var names = targets.Select(t => (t.IdnHost, AddressFamily.InterNetwork))
                .Concat(PureIpv6Check.Targets.Select(t => (t.Uri.IdnHost, AddressFamily.InterNetworkV6)));
            if (selectedHost is not null) names = names.Append((selectedHost, AddressFamily.Unspecified));
            // All lookups share one three-second budget linked to the caller's token, so slow DNS
            // yields empty results instead of stalling the check.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct); budget.CancelAfter(TimeSpan.FromSeconds(3));
            var resolutions = await Task.WhenAll(names.Select(async item =>
            {
                // A failure or timeout returns an empty array, which is flagged below as Unknown
                // without aborting the other lookups.
                try { return await Dns.GetHostAddressesAsync(item.Item1, item.Item2, budget.Token); }
                catch (Exception e) when (e is SocketException or OperationCanceledException) { return Array.Empty<IPAddress>(); }
            }));
            foreach (var found in resolutions)
            {
                // A name with no addresses, or more than 16, is not fully checked. For example, 20
                // addresses give Unknown plus routes for the first 16.
                if (found.Length == 0 || found.Length > 16) result |= RouteUse.Unknown;
                ips.UnionWith(found.Take(16));
            }
            // Only the caller's cancellation stops here; expiry of the DNS budget alone does not.
            ct.ThrowIfCancellationRequested();
            // A failing native route lookup marks Unknown for that address and the loop continues.
            foreach (var ip in ips) { try { result |= PhysicalRoutes.EffectiveRoute(ip, owner); } catch (Exception e) when (e is System.ComponentModel.Win32Exception or UnauthorizedAccessException or EntryPointNotFoundException or PlatformNotSupportedException) { result |= RouteUse.Unknown; } }
            return result;
        }, ct);
        await Task.WhenAll(proxyTask, routeTask);
        return new(await proxyTask, await routeTask, LineCheck.Unverified);
    }
}

internal static partial class TargetSystemProxy
{
    [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint WinHttpOpen(string agent, uint access, string? proxy, string? bypass, uint flags);
    [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WinHttpGetProxyForUrl(nint session, string url, ref AutoOptions options, out Info info);
    [DllImport("winhttp.dll")] private static extern bool WinHttpCloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);
    /// <summary>
    /// This single slot is shared by every Observe call. The worker releases it, not the awaiting
    /// caller, so it stays held while a timed-out resolution is still running.
    /// </summary>
    private static readonly SemaphoreSlim resolver = new(1);
    /// <summary>
    /// Access 1 is direct, and 3 hands the returned proxy and bypass lists to the manual
    /// classifier. Any other value stays PacPending.
    /// </summary>
    internal static ProxyUse AutoResult(uint access, string proxy, string bypass, Uri target, CaptureOwner owner) => access switch { 1 => ProxyUse.Direct, 3 => Manual(new(3, proxy, bypass, ""), target, owner, null, null, true), _ => ProxyUse.PacPending };
    private static ProxyUse ResolveAuto(ProxySettings policy, Uri target, CaptureOwner owner)
    {
        // 凭据为空的临时句柄能解析 URL 规则，而不向企业凭据或 autologon 策略提供凭据。
        var session = WinHttpOpen("Windows connection check", 1, null, null, 0); if (session == 0) return ProxyUse.PacPending;
        try
        {
            // Policy bit 8 enables discovery and bit 4 supplies the configured script URL. Each
            // maps to its own options bit, so both can be requested together.
            var options = new AutoOptions { Flags = (uint)((policy.Flags & 8) == 0 ? 0 : 1) | ((policy.Flags & 4) == 0 ? 0u : 2), Discovery = (policy.Flags & 8) == 0 ? 0u : 3, Url = (policy.Flags & 4) == 0 ? null : policy.AutoUrl };
            if (!WinHttpGetProxyForUrl(session, target.AbsoluteUri, ref options, out var info)) return ProxyUse.PacPending;
            // The native strings are copied into managed strings before the finally block frees
            // their buffers.
            try { return AutoResult(info.Access, Marshal.PtrToStringUni(info.Proxy) ?? "", Marshal.PtrToStringUni(info.Bypass) ?? "", target, owner); }
            finally { if (info.Proxy != 0) GlobalFree(info.Proxy); if (info.Bypass != 0) GlobalFree(info.Bypass); }
        }
        finally { WinHttpCloseHandle(session); }
    }
    internal static async Task<ProxyUse> Observe(Uri[] targets, CaptureOwner owner, CancellationToken ct)
    {
        // If another resolution still holds the slot, this call returns Unknown at once instead of
        // waiting.
        if (!resolver.Wait(0)) return ProxyUse.Unknown;
        int evaluatingPac = 0;
        var work = Task.Run(() =>
        {
            try
            {
                var policy = ProtectedRequestCheck.LiveProxySettings();
                // This is set before any WinHTTP call, so a timeout during script evaluation
                // reports PacPending. The value 12 covers bits 4 and 8.
                if ((policy.Flags & 12) != 0) Volatile.Write(ref evaluatingPac, 1);
                ProxyUse result = 0;
                foreach (var target in targets)
                {
                    // Cancellation between targets keeps the flags gathered so far and adds
                    // Unknown.
                    if (ct.IsCancellationRequested) return result | ProxyUse.Unknown;
                    result |= (policy.Flags & 12) == 0 ? Manual(policy, target, owner, null, null, false) : ResolveAuto(policy, target, owner);
                }
                return result;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or UnauthorizedAccessException or EntryPointNotFoundException) { return ProxyUse.Unknown; }
            finally { resolver.Release(); }
        });
        // A timeout does not stop the worker; it keeps the semaphore until it finishes. Cancelling
        // ct surfaces as an OperationCanceledException.
        try { return await work.WaitAsync(TimeSpan.FromSeconds(3), ct); }
        catch (TimeoutException) { return Volatile.Read(ref evaluatingPac) != 0 ? ProxyUse.PacPending : ProxyUse.Unknown; }
    }
    // 精确的非回环地址才能完整区分本机其他地址族的归属；通配监听只能作为另一地址族已有监听的证据。
    private static bool? Listening(IPAddress address, int port, IPEndPoint[] endpoints)
    {
        var any = address.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any;
        // A listener on this port, on either the exact address or the same family's wildcard,
        // counts as listening.
        if (endpoints.Any(ep => ep.Port == port && (ep.Address.Equals(address) || ep.Address.Equals(any)))) return true;
        // Only for IPv4, an IPv6 wildcard listener on the port returns null, meaning undecided
        // rather than yes or no. IPv6 addresses never get null.
        return address.AddressFamily == AddressFamily.InterNetwork && endpoints.Any(ep => ep.Port == port && ep.Address.Equals(IPAddress.IPv6Any)) ? null : false;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct AutoOptions { public uint Flags, Discovery; public string? Url; public nint Reserved; public uint ReservedFlags; public int AutoLogin; }
    private struct Info { public uint Access; public nint Proxy, Bypass; }
}

using System;
using System.Collections.Generic;
using System.IO.Enumeration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Nortavia.Core
{
    public static class ProtectedRequestCheck
    {
        /// <summary>
        /// Fixed probe endpoints, each expected to answer with an empty 204; CheckProxy needs only
        /// one of them to pass through the listener, while CheckTargets needs every target it is
        /// given.
        /// </summary>
        public static IReadOnlyList<(Uri Url, string Label)> Targets { get; } = Array.AsReadOnly(new[]
        {
            (new Uri("https://connectivitycheck.gstatic.com/generate_204"), "Google"),
            (new Uri("https://cp.cloudflare.com/generate_204"), "Cloudflare")
        });

        /// <summary>
        /// Matches the adapter by exact, case-sensitive Name; a missing adapter gives a null status
        /// and so fails the same way as one that is down.
        /// </summary>
        public static int CheckAdapter(string name)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Name == name);
            if (nic?.OperationalStatus != OperationalStatus.Up)
            {
                throw new PathCheckException("本次守护的 Wintun 适配器未就绪。请重新开启 TUN 并允许管理员授权。");
            }
            var props = nic.GetIPProperties();
            // The address must be listed among the adapter's DNS servers and then routed through
            // this same adapter before the index is returned for later CheckRoute calls.
            if (!props.DnsAddresses.Contains(IPAddress.Parse(TunnelRoutes.VirtualDns)))
            {
                throw new PathCheckException("本次适配器缺少守护 DNS。请检查其他 VPN 或 DNS 管理工具，再重新开启 TUN。");
            }
            var index = props.GetIPv4Properties().Index;
            CheckRoute(IPAddress.Parse(TunnelRoutes.VirtualDns), index);
            return index;
        }

        [DllImport("iphlpapi.dll")]
        private static extern uint GetBestInterface(uint destination, out uint index);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetBestInterfaceEx(byte[] destination, out uint index);

        /// <summary>
        /// Compares the interface Windows picks for ip against index. An IPv6 lookup error is
        /// folded into the tool's own message, while an IPv4 lookup error surfaces as a
        /// Win32Exception.
        /// </summary>
        public static void CheckRoute(IPAddress ip, int index)
        {
            uint resolved;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Serialize produces the socket-address bytes, with port 443, that
                // GetBestInterfaceEx takes.
                var error = GetBestInterfaceEx(new IPEndPoint(ip, 443).Serialize().Buffer.ToArray(), out resolved);
                if (error != 0 || resolved != index)
                {
                    throw new PathCheckException("IPv6 最佳路由" + (error != 0 ? "查询失败（Windows " + error + "）" : "未指向本次 Wintun") + "。请检查其他 VPN 的路由并重新开启 TUN。");
                }
                return;
            }
            uint address = BitConverter.ToUInt32(ip.GetAddressBytes());
            var failure = GetBestInterface(address, out resolved);
            if (failure != 0)
            {
                throw new System.ComponentModel.Win32Exception((int)failure);
            }
            if (resolved != index)
            {
                throw new PathCheckException("Windows 为检测目标选择了其他接口。请检查优先路由和其他 VPN，再复查。");
            }
        }

        internal static bool UsesListener(IWebProxy proxy, Uri target, int port)
        {
            if (proxy.IsBypassed(target))
            {
                return false;
            }
            var used = proxy.GetProxy(target);
            return used != null && used.Scheme == Uri.UriSchemeHttp && used.Host == "127.0.0.1" && used.Port == port;
        }

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(out CurrentProxyConfig config);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr memory);

        /// <summary>
        /// Filled by value from native code, so the field order must match the WinHTTP layout; the
        /// three strings belong to the caller and are released with GlobalFree.
        /// </summary>
        private struct CurrentProxyConfig
        {
            public int AutoDetect;
            public IntPtr AutoUrl;
            public IntPtr Server;
            public IntPtr Bypass;
        }

        internal static ProxySettings LiveProxySettings()
        {
            if (!WinHttpGetIEProxyConfigForCurrentUser(out var config))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Bit 1 is always set; 2, 4 and 8 mark a manual server, a script URL and
                // auto-detect. For example a manual server with auto-detect on gives 1|2|8 = 11.
                int flags = 1 | (config.Server != IntPtr.Zero ? 2 : 0) | (config.AutoUrl != IntPtr.Zero ? 4 : 0) | (config.AutoDetect != 0 ? 8 : 0);
                return new ProxySettings(flags, Marshal.PtrToStringUni(config.Server) ?? "", Marshal.PtrToStringUni(config.Bypass) ?? "", Marshal.PtrToStringUni(config.AutoUrl) ?? "");
            }
            finally
            {
                // Freeing in finally releases the native strings even when building ProxySettings
                // throws.
                if (config.AutoUrl != IntPtr.Zero) GlobalFree(config.AutoUrl);
                if (config.Server != IntPtr.Zero) GlobalFree(config.Server);
                if (config.Bypass != IntPtr.Zero) GlobalFree(config.Bypass);
            }
        }

        /// <summary>
        /// Requires the stored preferences to match the listener first, then the live WinHTTP
        /// server string, and only then returns the live bypass list; a port of zero or less always
        /// fails.
        /// </summary>
        private static string LiveBypass(int port)
        {
            if (port <= 0 || !MatchesProxy(WindowsProxyPreferences.Read(), port))
            {
                throw new PathCheckException("系统代理的开关、地址或自动配置与当前守护不一致。请检查其他代理软件或组织策略，再重新开启系统代理后复查。");
            }
            var settings = LiveProxySettings();
            if (settings.Server != ProxySettings.Local(port).Server)
            {
                throw new PathCheckException("当前 Windows 应用代理地址已改变。请重新开启系统代理后复查。");
            }
            return settings.Bypass;
        }

        /// <summary>
        /// Every target must go through the listener, so a single excluded or differently proxied
        /// target fails the whole call.
        /// </summary>
        public static void CheckTargets(int port, IEnumerable<Uri> targets)
        {
            var bypass = LiveBypass(port);
            var proxy = WebRequest.GetSystemWebProxy();
            if (targets.Any(target => Excluded(bypass, target) || !UsesListener(proxy, target, port)))
            {
                throw new PathCheckException("检测目标未使用当前守护监听器。请从系统代理例外中移除检测目标，再重新检查。");
            }
        }

        /// <summary>
        /// Passes when at least one fixed target reaches the listener, so a bypass entry covering
        /// only one of them still passes.
        /// </summary>
        public static void CheckProxy(int port)
        {
            var bypass = LiveBypass(port);
            var proxy = WebRequest.GetSystemWebProxy();
            if (!Targets.Any(target => !Excluded(bypass, target.Url) && UsesListener(proxy, target.Url, port)))
            {
                throw new PathCheckException("两个检测目标均未使用当前守护监听器。请从系统代理例外中移除检测目标，或重新开启系统代理后复查。");
            }
        }

        /// <summary>
        /// Only the low four flag bits are compared, so other bits in settings never cause a
        /// mismatch.
        /// </summary>
        internal static bool MatchesProxy(ProxySettings settings, int port)
        {
            var local = ProxySettings.Local(port);
            return (settings.Flags & 15) == local.Flags && settings.Server == local.Server;
        }

        internal static bool Excluded(string bypass, Uri target)
        {
            var expressions = bypass.Split(new[] { ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var expression in expressions)
            {
                bool Matches(string text) => FileSystemName.MatchesSimpleExpression(expression, text, true);
                // The <local> entry excludes only host names without a dot.
                if (expression.Equals("<local>", StringComparison.OrdinalIgnoreCase) && !target.IdnHost.Contains('.'))
                {
                    return true;
                }
                var host = target.IdnHost;
                // Uri.Port supplies the scheme default, so an https target is tested as host:443
                // even when the URL gives no port.
                var authority = host + ":" + target.Port;
                if (Matches(host)
                    || Matches(authority)
                    || Matches(target.Scheme + "://" + host)
                    || Matches(target.Scheme + "://" + authority)) return true;
            }
            return false;
        }

        /// <summary>
        /// A positive proxyPort selects the system-proxy path and is checked before and after the
        /// request, so a proxy change during the probe still fails; otherwise the handler connects
        /// directly with no proxy.
        /// </summary>
        public static async Task<IPAddress?> Probe(Uri target, string nodeId, int proxyPort, int adapterIndex, Func<DiagnosticFlow, bool, CancellationToken, Task<bool>> check, CancellationToken ct)
        {
            bool system = proxyPort > 0;
            if (system)
            {
                CheckTargets(proxyPort, new[] { target });
            }
            using var handler = new SocketsHttpHandler { UseProxy = system, Proxy = system ? WebRequest.GetSystemWebProxy() : null };
            var address = await Request(target, nodeId, proxyPort, adapterIndex, handler, check, ct);
            if (system)
            {
                CheckTargets(proxyPort, new[] { target });
            }
            return address;
        }

        /// <summary>
        /// Sends one HEAD request (a GET to an IPv6 echo target when pureV6 is given) while pinning
        /// its connection through ConnectCallback, finishes the flow once the reply passes, and
        /// returns the direct destination address, which stays null on the proxy path.
        /// </summary>
        internal static async Task<IPAddress?> Request(Uri target, string nodeId, int proxyPort, int adapterIndex, SocketsHttpHandler handler, Func<DiagnosticFlow, bool, CancellationToken, Task<bool>> check, CancellationToken ct, IPAddress? pureV6 = null)
        {
            bool system = proxyPort > 0;
            DiagnosticFlow? flow = null;
            IPAddress? destination = null;
            handler.ConnectCallback = async (context, token) =>
            {
                // flow is captured by the callback, so a second connection for the same request is
                // refused rather than attributed to the registered flow.
                if (flow != null)
                {
                    throw new PathCheckException("应用重试时更换了连接，无法归属本次响应。请重新检查。");
                }
                IPAddress address;
                if (system)
                {
                    // On the proxy path the handler must dial the listener itself; any other
                    // endpoint means proxy resolution sent the request elsewhere.
                    if (context.DnsEndPoint.Host != "127.0.0.1" || context.DnsEndPoint.Port != proxyPort)
                    {
                        throw new PathCheckException("此应用的系统代理解析绕过了当前监听器。请检查代理例外与自动配置。");
                    }
                    address = IPAddress.Loopback;
                }
                else
                {
                    if (context.DnsEndPoint.Host != target.IdnHost || context.DnsEndPoint.Port != 443)
                    {
                        throw new PathCheckException("请求目标发生变化。请重新检查网络。");
                    }
                    // Direct mode uses pureV6 when given, otherwise the first IPv4 answer from
                    // system DNS, and then requires Windows to route it through the adapter.
                    address = pureV6 ?? (await Dns.GetHostAddressesAsync(target.IdnHost, AddressFamily.InterNetwork, token)).FirstOrDefault()
                        ?? throw new PathCheckException("系统 DNS 没有返回 IPv4 地址。请检查网络 DNS 后复查。");
                    CheckRoute(address, adapterIndex);
                    destination = address;
                }
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { ExclusiveAddressUse = true };
                try
                {
                    if (pureV6 != null) socket.DualMode = false;
                    // Binding to port 0 before connecting fixes the ephemeral local port, which
                    // identifies the flow handed to check before any traffic is sent.
                    socket.Bind(new IPEndPoint(pureV6 == null ? IPAddress.Any : IPAddress.IPv6Any, 0));
                    flow = new DiagnosticFlow(Guid.NewGuid(), nodeId, ((IPEndPoint)socket.LocalEndPoint!).Port, system ? target.IdnHost : address.ToString());
                    if (!await check(flow, false, token))
                    {
                        throw new PathCheckException("守护无法登记本次连接。请确认线路仍在使用后复查。");
                    }
                    await socket.ConnectAsync(address, context.DnsEndPoint.Port, token);
                    // After connecting, the IPv6 peer must equal pureV6 and the local address must
                    // satisfy PureIpv6Check.IsTunnelSource.
                    if (pureV6 != null && ((socket.RemoteEndPoint as IPEndPoint)?.Address.Equals(pureV6) != true
                        || socket.LocalEndPoint is not IPEndPoint source || !PureIpv6Check.IsTunnelSource(source.Address)))
                    {
                        throw new PathCheckException("IPv6 套接字的对端或源地址与本次 Wintun 不符。请检查路由后复查。");
                    }
                    // The stream takes ownership of the socket; the catch disposes it only when a
                    // step before this one fails.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            };
            if (system)
            {
                CheckTargets(proxyPort, new[] { target });
            }
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(pureV6 == null ? HttpMethod.Head : HttpMethod.Get, target);
            // Connection: close keeps the handler from holding the connection for reuse, and only
            // the headers are awaited.
            request.Headers.ConnectionClose = true;
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (pureV6 != null)
            {
                await PureIpv6Check.CheckEcho(response, ct);
            }
            else if (!Expected(response))
            {
                throw new PathCheckException("返回内容与预期不一致，请使用另一条线路后复查");
            }
            // The guard must have seen this very connection; the finish answers once per flow.
            if (!await check(flow!, true, ct))
            {
                throw new PathCheckException("守护未能确认本次连接经过所选线路。请确认线路仍在使用后复查。");
            }
            if (system)
            {
                // The proxy is checked again after the reply, so a change made during the request
                // still fails the probe.
                CheckProxy(proxyPort);
            }
            return destination;
        }

        /// <summary>
        /// Accepts only a 204 with no Location header and an absent or zero Content-Length.
        /// </summary>
        internal static bool Expected(HttpResponseMessage response)
            => response.StatusCode == HttpStatusCode.NoContent && response.Headers.Location == null && response.Content.Headers.ContentLength is null or 0;
    }
}

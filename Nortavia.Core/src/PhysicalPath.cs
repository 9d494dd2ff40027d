/*
 * Describes the machine's physical default route as an interface index, gateway and local IPv4
 * address, plus an IPv6 interface index, and opens TCP connections pinned to that route. Detect
 * builds a value by running a PowerShell query and cross-checking it against NetworkInterface
 * data. ConnectDiagnosed resolves the host, orders the addresses, and binds each socket through
 * BindOutbound before connecting. The shared OnDemand instance, recognised by reference, asks
 * PhysicalRoutes for a route on every new flow instead of holding fixed values.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace Nortavia.Core;

public sealed record PhysicalPath(
    int InterfaceIndex,string Gateway,string Address)
{
    /// <summary>
    /// Per-instance DNS cache; record equality compares fields, including this dictionary, which is
    /// why IsSameRoute compares the route values directly.
    /// </summary>
    private readonly ConcurrentDictionary<string,IPAddress[]> resolved=new();
    public int IPv6InterfaceIndex{get;init;}
    /// <summary>
    /// Matched only by ReferenceEquals, so another instance with the same zero values, such as an
    /// IPv6-only result from Detect, is not treated as on-demand.
    /// </summary>
    public static readonly PhysicalPath OnDemand=new(0,"","");

    public PhysicalPath ForNewFlow()
    {
        if(!ReferenceEquals(this,OnDemand))return this;
        return PhysicalRoutes.Read();
    }

    /// <summary>
    /// Two instances with the same route but separate caches match here even though record equality
    /// tells them apart.
    /// </summary>
    public bool IsSameRoute(PhysicalPath other)
        =>other!=null&&InterfaceIndex==other.InterfaceIndex&&Gateway==other.Gateway
            &&Address==other.Address&&IPv6InterfaceIndex==other.IPv6InterfaceIndex;

    public static async Task<PhysicalPath> Detect(CancellationToken ct)
    {
        var json=await Run("powershell.exe",new[]
        {
            "-NoProfile","-NonInteractive","-Command",
            """
            $ErrorActionPreference='Stop'
            $up=Get-NetIPInterface | Where-Object { $_.ConnectionState -eq 'Connected' -and $_.InterfaceAlias -notlike 'NortaVia Native *' }
            function DefaultRoute($family,$prefix) {
                $indices=@($up | Where-Object AddressFamily -eq $family | Select-Object -ExpandProperty InterfaceIndex)
                Get-NetRoute -AddressFamily $family -DestinationPrefix $prefix -ErrorAction SilentlyContinue |
                    Where-Object { $indices -contains $_.InterfaceIndex -and $_.NextHop -ne '0.0.0.0' } |
                    Sort-Object @{Expression={$_.RouteMetric+$_.InterfaceMetric}},InterfaceIndex | Select-Object -First 1
            }
            $v4=DefaultRoute IPv4 '0.0.0.0/0'
            $v6=DefaultRoute IPv6 '::/0'
            if ($v4 -or $v6) {
                @{InterfaceIndex=[int]$v4.InterfaceIndex; NextHop=[string]$v4.NextHop; IPv6InterfaceIndex=[int]$v6.InterfaceIndex} | ConvertTo-Json -Compress
            }
            """
        },ct);
        // Empty output means neither family had a default route.
        if(string.IsNullOrWhiteSpace(json)||json.Trim()=="null")
            throw new IOException("PHYSICAL_ROUTE_UNAVAILABLE");
        using var document=JsonDocument.Parse(json);
        int index=document.RootElement.GetProperty("InterfaceIndex").GetInt32();
        string gw=document.RootElement.GetProperty("NextHop").GetString()!;
        int v6=document.RootElement.GetProperty("IPv6InterfaceIndex").GetInt32();
        // With no IPv4 route the script's casts give index 0, so an IPv6-only route yields a path
        // with only IPv6InterfaceIndex set, which BindOutbound can use only for IPv6 destinations.
        if(index==0&&v6>0)
            return new PhysicalPath(0,string.Empty,string.Empty)
            {IPv6InterfaceIndex=v6};
        if(!IPAddress.TryParse(gw,out _)||index<1)
            throw new InvalidDataException("PHYSICAL_ROUTE");
        // The route's IPv4 index is matched against NetworkInterface data to confirm the adapter
        // still exists and is up, and its first IPv4 unicast address becomes the bind address.
        var adapter=NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>
                    n.Supports(NetworkInterfaceComponent.IPv4)
                    &&n.GetIPProperties().GetIPv4Properties() is{}r
                    &&r.Index==index)??throw new IOException("PHYSICAL_ADAPTER_UNAVAILABLE");
        if(adapter.OperationalStatus!=OperationalStatus.Up)
            throw new IOException("PHYSICAL_ADAPTER_UNAVAILABLE");
        var properties=adapter.GetIPProperties();
        var localAddress=properties.UnicastAddresses.FirstOrDefault(x=>
            x.Address.AddressFamily==AddressFamily.InterNetwork)?.Address.ToString()
            ??throw new IOException("PHYSICAL_ADDRESS_UNAVAILABLE");
        // When only IPv4 had a default route, the same adapter's IPv6 index is used.
        if(v6==0&&adapter.Supports(NetworkInterfaceComponent.IPv6))
            v6=properties.GetIPv6Properties().Index;
        return new PhysicalPath(index,gw,localAddress){IPv6InterfaceIndex=v6};
    }

    /// <summary>
    /// Must run before connecting, since it binds the socket; loopback destinations bind to the
    /// matching loopback address and skip route pinning.
    /// </summary>
    internal void BindOutbound(Socket socket,IPAddress destination)
    {
        // For IPv4 flows, OnDemand resolves a concrete route and delegates to it; IPv6 flows stay
        // here and ask PhysicalRoutes per destination.
        if(ReferenceEquals(this,OnDemand)&&destination.AddressFamily==AddressFamily.InterNetwork)
        {
            ForNewFlow().BindOutbound(socket,destination);
            return;
        }
        if(IPAddress.IsLoopback(destination))
        {
            var loopback=destination.AddressFamily==AddressFamily.InterNetworkV6
                ?IPAddress.IPv6Loopback:IPAddress.Loopback;
            socket.Bind(new IPEndPoint(loopback,0));
            return;
        }
        if(destination.AddressFamily==AddressFamily.InterNetworkV6)
        {
            var iface=ReferenceEquals(this,OnDemand)
                ?PhysicalRoutes.IPv6InterfaceFor(destination)
                :IPv6InterfaceIndex;
            if(iface<=0)throw new IOException("PHYSICAL_ROUTE_UNAVAILABLE");
            // For IPv6 the interface index is passed as given, and the socket binds to any address
            // on an ephemeral port.
            socket.SetSocketOption(SocketOptionLevel.IPv6,NodeProbe.UnicastInterface,iface);
            socket.Bind(new IPEndPoint(IPAddress.IPv6Any,0));
            return;
        }
        if(InterfaceIndex<=0)throw new IOException("PHYSICAL_ROUTE_UNAVAILABLE");
        // For IPv4 the index goes through HostToNetworkOrder, so on a little-endian host index 12
        // is passed as 0x0C000000; the socket is then bound to the detected local address.
        socket.SetSocketOption(SocketOptionLevel.IP,NodeProbe.UnicastInterface,IPAddress.HostToNetworkOrder(InterfaceIndex));
        socket.Bind(new IPEndPoint(IPAddress.Parse(Address),0));
    }

    /// <summary>
    /// IP literals skip DNS. OnDemand always queries afresh, while a fixed path caches each host's
    /// answer for its lifetime. A failed lookup throws before anything is stored, and two
    /// concurrent first lookups may both query, with the later result kept.
    /// </summary>
    public async Task<IPAddress[]> Resolve(string host,CancellationToken ct)
    {
        if(IPAddress.TryParse(host,out var literal))return[literal];
        if(ReferenceEquals(this,OnDemand))return await Dns.GetHostAddressesAsync(host,ct);
        if(resolved.TryGetValue(host,out var cached))return cached;
        var addresses=await Dns.GetHostAddressesAsync(host,ct);
        resolved[host]=addresses;
        return addresses;
    }

    public Task<Socket> Connect(string host,int port,CancellationToken ct)
        =>ConnectDiagnosed(host,port,ct,null);

    /// <summary>
    /// trace receives a stage name, OK or FAIL, the exception if any, and the milliseconds elapsed
    /// since the call began; only the DNS stage is reported.
    /// </summary>
    public async Task<Socket> ConnectDiagnosed(string host,int port,CancellationToken ct,
        Action<string,string,Exception?,int>? trace)
    {
        var watch=Stopwatch.StartNew();
        IPAddress[] addresses;
        try
        {
            addresses=await Resolve(host,ct);
            trace?.Invoke("ENDPOINT_DNS","OK",null,(int)watch.ElapsedMilliseconds);
        }
        catch(Exception dns)
        {
            trace?.Invoke("ENDPOINT_DNS","FAIL",dns,(int)watch.ElapsedMilliseconds);
            throw;
        }
        Exception? last=null;
        // IPv4 addresses come first because false sorts before true, and OrderBy is stable, so DNS
        // order is kept within each family.
        var ordered=addresses.OrderBy(ip=>ip.AddressFamily!=AddressFamily.InterNetwork)
            .ToArray();
        foreach(var address in ordered)
        {
            ct.ThrowIfCancellationRequested();
            // IPv4-mapped IPv6 addresses are unwrapped so they take the IPv4 binding path.
            var destination=address.IsIPv4MappedToIPv6?address.MapToIPv4():address;
            Socket? socket=null;
            try
            {
                socket=new Socket(destination.AddressFamily,SocketType.Stream,ProtocolType.Tcp)
                    {NoDelay=true};
                BindOutbound(socket,destination);
                await socket.ConnectAsync(destination,port,ct);
                return socket;
            }
            catch(Exception error)
            {
                // A failed socket is disposed before the next address is tried; cancellation ends
                // the loop at once instead of trying later addresses.
                socket?.Dispose();
                ct.ThrowIfCancellationRequested();
                last=error;
            }
        }
        // Carries the last attempt's error; an empty address list throws with no inner exception.
        throw new IOException("PHYSICAL_CONNECT",last);
    }

    /// <summary>
    /// Arguments go through ArgumentList, so each is passed separately without manual quoting.
    /// </summary>
    public static async Task<string> Run(string file,IEnumerable<string> args,CancellationToken ct)
    {
        var start=new ProcessStartInfo(file)
        {
            UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,
            RedirectStandardOutput=true,RedirectStandardError=true
        };
        foreach(var arg in args)start.ArgumentList.Add(arg);
        using var p=Process.Start(start)??throw new IOException("PROCESS_START");
        // Both streams are read concurrently so a full stderr pipe cannot block the child while
        // stdout is being read; stderr is only drained, never returned.
        var output=p.StandardOutput.ReadToEndAsync(ct);
        var error=p.StandardError.ReadToEndAsync(ct);
        try{await p.WaitForExitAsync(ct);}
        catch{if(!p.HasExited)p.Kill();throw;}
        await error;
        // A non-zero exit raises NetworkCommandException with the exit code and discards any
        // output.
        if(p.ExitCode!=0)throw new NetworkCommandException(
            "PROCESS",p.ExitCode);
        return await output;
    }
}

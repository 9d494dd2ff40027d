/*
 * Maps connection endpoints to owning process IDs by reading the Windows IP Helper owner tables
 * for TCP and UDP over IPv4 and IPv6. ReadTables sizes and then fills an unmanaged buffer for each
 * table, parses every fixed-size row by byte offset and builds keys with Key. Resolve and
 * ResolveTcp forward a packet's or connection's protocol, addresses and ports to ResolveKey.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace Nortavia.Core.ProcessUsage;

public sealed partial class WindowsProcessOwner
{
    [StructLayout(LayoutKind.Auto)]private struct FamilySelector{public int family;}
    [StructLayout(LayoutKind.Auto)]private struct ProtocolSelector{public int protocol;}
    [DllImport("iphlpapi.dll"),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint GetExtendedTcpTable(nint table,ref int size,[MarshalAs(UnmanagedType.Bool)]bool order,int family,int kind,uint reserved);
    [DllImport("iphlpapi.dll"),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint GetExtendedUdpTable(nint table,ref int size,[MarshalAs(UnmanagedType.Bool)]bool order,int family,int kind,uint reserved);
    private readonly object gate=new();private Dictionary<string,uint> rows=new();private long refreshed;
    // Listening and connected TCP rows may share a local port: the remote endpoint is part of the key so
    // both stay distinct. Different protocol/local-address/local-port/remote combinations stay distinct;
    // only an exact duplicate with a different owning PID is suppressed.
    private static string Key(int protocol,byte[] address,int port,byte[]? remote=null,int remotePort=0)
        =>$"{protocol}/{Convert.ToHexString(address)}/{port}/{(remote==null?"":Convert.ToHexString(remote))}/{remotePort}";

    public (string Id,string Name) Resolve(IpPacket p)=>ResolveKey(p.Protocol,p.Source,p.SourcePort,p.Destination,p.DestinationPort);
    public (string Id,string Name) ResolveTcp(IPAddress source,int port,IPAddress target,int targetPort)=>ResolveKey(6,source.GetAddressBytes(),port,target.GetAddressBytes(),targetPort);

    /// <summary>
    /// A TCP flow is matched on both endpoints; a UDP socket has only its local endpoint, which may
    /// be bound to the any address of its family or to IPv6's for a dual-mode socket. The tables
    /// are re-read when they are over 5 s old, or on a miss at most every 200 ms. An unknown or
    /// ambiguous owner is the shared unknown owner; a known one is keyed by its executable path
    /// where that can be read, by its name otherwise.
    /// </summary>
    private (string Id,string Name) ResolveKey(int protocol,byte[] source,int sourcePort,byte[] destination,int destinationPort)
    {
        string[] keys=protocol==6?[Key(6,source,sourcePort,destination,destinationPort)]
            :[Key(protocol,source,sourcePort),Key(protocol,new byte[source.Length],sourcePort),Key(protocol,new byte[16],sourcePort)];
        uint pid=0;
        lock(gate)
        {
            bool Find(out uint id){foreach(var key in keys)if(rows.TryGetValue(key,out id))return true;id=0;return false;}
            long now=Environment.TickCount64;
            if(!(now-refreshed<5000&&Find(out pid))&&now-refreshed>=200){rows=ReadTables();refreshed=now;Find(out pid);}
        }
        if(pid==0)return("unknown","未识别进程");
        try
        {
            using var process=System.Diagnostics.Process.GetProcessById((int)pid);
            var name=process.ProcessName;
            string? file=null;
            try{file=process.MainModule?.FileName;}catch(Exception error)when(error is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException){}
            return((file??name).ToLowerInvariant(),name);
        }
        // The process may have exited since the table was read.
        catch(Exception error)when(error is ArgumentException or InvalidOperationException){return("unknown","未识别进程");}
    }

    private static Dictionary<string,uint> ReadTables()
    {
        var rows=new Dictionary<string,uint>();
        // 2 and 23 are AF_INET and AF_INET6; 6 and 17 are the TCP and UDP protocol numbers.
        foreach(int family in new[]{2,23})foreach(int protocol in new[]{6,17})
        {
            int size=0;var a=new FamilySelector{family=family};var t=new ProtocolSelector{protocol=protocol};
            // The sizing call must report 122, insufficient buffer, along with the needed size.
            // Any other result, or a size below the 4-byte count or above 8 MiB, skips this table.
            if(Get(nint.Zero,ref size,ref a,ref t)!=122||size<4||size>8*1024*1024)continue;
            var table=Marshal.AllocHGlobal(size);
            try
            {
                // The allocated size is kept because the second call may rewrite size. A failed
                // fill skips the table, and the finally block still frees the buffer.
                int allocated=size;if(Get(table,ref size,ref a,ref t)!=0)continue;
                // Fixed row sizes per family and protocol; the row count is checked against the allocated
                // buffer before any row is read.
                int row=family==2?(protocol==6?24:12):(protocol==6?56:28);
                int count=Marshal.ReadInt32(table);
                // For 24-byte IPv4 TCP rows, a 244-byte buffer allows at most 10 rows.
                if(count<0||count>(allocated-4)/row)continue;
                for(int i=0;i<count;i++)
                {
                    // IPv4 TCP rows start with the connection state, so the local address sits at
                    // offset 4; all other rows start with the address.
                    var row0=table+4+i*row;int local=family==2?(protocol==6?4:0):0;
                    var address=new byte[family==2?4:16];Marshal.Copy(row0+local,address,0,address.Length);
                    int portOffset=family==2?(protocol==6?8:4):20;
                    // The port is stored in network byte order in the first two bytes of its
                    // DWORD, so bytes 0x01 and 0xBB read as 443.
                    int lp=(Marshal.ReadByte(row0+portOffset)<<8)|Marshal.ReadByte(row0+portOffset+1);
                    byte[]? remote=null;int rp=0;
                    // Only TCP rows carry a remote endpoint; UDP keys get an empty remote and port
                    // 0.
                    if(protocol==6){remote=new byte[address.Length];int remoteAddr=family==2?12:24;Marshal.Copy(row0+remoteAddr,remote,0,remote.Length);int remotePortOffset=family==2?16:44;rp=(Marshal.ReadByte(row0+remotePortOffset)<<8)|Marshal.ReadByte(row0+remotePortOffset+1);}
                    // The owning-PID offset is the row's trailing DWORD. Same-type duplicates with different
                    // PIDs cannot be disambiguated from the table contract, so drop them instead of crediting
                    // one process with another's traffic.
                    uint pid=unchecked((uint)Marshal.ReadInt32(row0+row-4));var key=Key(protocol,address,lp,remote,rp);
                    // A key seen first with PID 100 and then with 200 is set to 0, and it stays 0
                    // for any later row.
                    if(rows.TryGetValue(key,out uint previous)&&previous!=pid)rows[key]=0;
                    else rows[key]=pid;
                }
            }finally{Marshal.FreeHGlobal(table);}
        }
        return rows;
    }
    /// <summary>
    /// Kind 5 requests all TCP rows with owning PIDs, both listening and connected, and kind 1
    /// requests UDP rows with owning PIDs; neither table is sorted.
    /// </summary>
    private static uint Get(nint p,ref int n,ref FamilySelector a,ref ProtocolSelector b)=>b.protocol==6?GetExtendedTcpTable(p,ref n,false,a.family,5,0):GetExtendedUdpTable(p,ref n,false,a.family,1,0);
}

/*
 * Loads wintun.dll from a given folder only after its SHA-256 matches the companion wintun.sha256
 * text. It then binds the native exports to delegates, creates a uniquely named adapter and opens
 * a packet session on it. One lock, gate, guards session, readEvent, disposed and the power-reopen
 * flag, and every native session call runs under it, so Read, Write, TryMarkConnected,
 * StartForCapture and Dispose can be called from different threads. A session opens either in the
 * constructor or later through StartForCapture, and only StartForCapture installs a
 * TunSessionRecovery; without one, errors it would otherwise absorb are thrown as Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Nortavia.Core;

public sealed class WintunAdapter : IDisposable
{
    /// <summary>
    /// library is the module handle from NativeLibrary.Load and adapter the handle from
    /// WintunCreateAdapter; both live until Dispose, which releases the adapter before the library.
    /// </summary>
    readonly nint library, adapter;
    /// <summary>
    /// Zero whenever no session is open: before StartForCapture in deferred mode, after Dispose,
    /// and briefly inside ReopenSession.
    /// </summary>
    nint session;
    readonly CloseDelegate close,end;
    readonly ReceiveDelegate receive;
    readonly ReleaseDelegate release;
    readonly AllocateDelegate allocate;
    readonly SendDelegate send;
    readonly StartDelegate start;
    readonly EventDelegate getEvent;
    /// <summary>
    /// Wait handle of the current session; a reopen replaces it, so Read copies it under the lock
    /// before waiting.
    /// </summary>
    nint readEvent;
    bool disposed;
    TunSessionRecovery? recovery;
    readonly object gate=new();
    /// <summary>
    /// Set when recovery classifies an error as a power reset; while set, Read reopens the session
    /// instead of receiving, and Write drops packets.
    /// </summary>
    bool needsPowerReopen;
    /// <summary>
    /// Counts completed power reopens; written with Interlocked and read with Volatile.Read through
    /// PowerReopens.
    /// </summary>
    int powerReopens;
    [DllImport("kernel32.dll", SetLastError=true)]static extern uint WaitForSingleObject(nint handle,uint timeout);
    internal int PowerReopens=>Volatile.Read(ref powerReopens);
    public ulong DiagnosticLuid{get;}
    public string Name{get;}
    /// <summary>
    /// Reports reopens recorded by the recovery object, or 0 when no capture session was started;
    /// the lock is reentrant, so TryMarkConnected can read this while already holding gate.
    /// </summary>
    public int StartupReopens{get{lock(gate)return recovery?.Used??0;}}
    /// <summary>
    /// Missing files and a mismatched digest raise the same exception. The DLL's digest is rendered
    /// as lowercase hex and compared with the trimmed hash file, so that file must hold exactly
    /// those lowercase hex digits, with optional surrounding whitespace.
    /// </summary>
    public static void VerifyDriver(string directory)
    {
        var dll=Path.Combine(directory,"wintun.dll");
        var hash=Path.Combine(directory,"wintun.sha256");
        if(!File.Exists(dll)||!File.Exists(hash)
            ||Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dll))).ToLowerInvariant()!=File.ReadAllText(hash).Trim())
            throw new InvalidDataException("TUN_DRIVER_UNAVAILABLE");
    }
    public WintunAdapter(string directory,bool startImmediately=true)
    {
        // The first eight hex characters of a fresh GUID are appended, so adapters created in one
        // run almost surely get different names.
        Name="NortaVia Native "+Guid.NewGuid().ToString("N")[..8];
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        VerifyDriver(directory);
        var dll=Path.Combine(directory,"wintun.dll");
        library=NativeLibrary.Load(Path.GetFullPath(dll));
        close=Get<CloseDelegate>("WintunCloseAdapter");
        end=Get<CloseDelegate>("WintunEndSession");
        receive=Get<ReceiveDelegate>("WintunReceivePacket");
        release=Get<ReleaseDelegate>("WintunReleaseReceivePacket");
        allocate=Get<AllocateDelegate>("WintunAllocateSendPacket");
        send=Get<SendDelegate>("WintunSendPacket");
        var create=Get<CreateDelegate>("WintunCreateAdapter");
        var guid=Guid.NewGuid();adapter=create(Name,"NortaVia Native",ref guid);
        // The error code is captured right after the failed create, and the library is freed
        // before throwing because no adapter exists to close.
        if(adapter==nint.Zero){var native=Marshal.GetLastWin32Error();NativeLibrary.Free(library);throw new Win32Exception(native);}
        // The LUID export is optional; when it is absent, DiagnosticLuid stays 0.
        if(NativeLibrary.TryGetExport(library,"WintunGetAdapterLUID",out var luidPointer))
        {
            var get=Marshal.GetDelegateForFunctionPointer<GetLuid>(luidPointer);
            get(adapter,out var luid);DiagnosticLuid=luid;
        }
        start=Get<StartDelegate>("WintunStartSession");
        getEvent=Get<EventDelegate>("WintunGetReadWaitEvent");
        if(!startImmediately)return;
        // With deferred start, the caller must call StartForCapture before Read or
        // TryMarkConnected; a failed immediate start closes the adapter and frees the library
        // before rethrowing.
        try{OpenSession();}catch{close(adapter);NativeLibrary.Free(library);throw;}
    }
    void OpenSession()
    {
        // On failure this throws with session still zero, so ReopenSession and Dispose never end a
        // handle that was not opened.
        session=start(adapter,0x400000);
        if(session==nint.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
        readEvent=getEvent(session);
    }
    /// <summary>
    /// Ends the old session before starting a new one; if OpenSession then throws, session stays
    /// zero and later calls report TUN_SESSION_CLOSED or return null.
    /// </summary>
    void ReopenSession()
    {
        if(session!=nint.Zero)
        {
            end(session);
            session=nint.Zero;
        }
        OpenSession();
    }
    public void StartForCapture()
    {
        lock(gate)
        {
            if(disposed)
                throw new ObjectDisposedException(nameof(WintunAdapter));
            if(session!=nint.Zero)
                throw new InvalidOperationException("TUN_SESSION_STARTED");
            // The recovery object is installed only here; adapters started from the constructor
            // keep recovery null.
            recovery=new TunSessionRecovery();
            OpenSession();
        }
    }
    /// <summary>
    /// Returns false without reading when the recovery's reopen count differs from
    /// configuredRestarts, for example 1 recorded against 2 configured. Otherwise it takes at most
    /// one packet: a packet or error 259 counts as connected and returns true, with bytes holding
    /// the packet or null. Any other error goes to recovery.Recover with ReopenSession; a true
    /// result yields false, and anything else is thrown.
    /// </summary>
    public bool TryMarkConnected(int configuredRestarts,out byte[]? bytes,CancellationToken ct=default)
    {
        lock(gate)
        {
            bytes=null;ct.ThrowIfCancellationRequested();
            if(disposed||session==nint.Zero)
                throw new IOException("TUN_SESSION_CLOSED");
            if(StartupReopens!=configuredRestarts)
                return false;
            var packet=receive(session,out var size);
            var error=packet==nint.Zero?Marshal.GetLastWin32Error():0;
            if(packet!=nint.Zero)
            {
                try
                {
                    if(size>ushort.MaxValue)
                        throw new InvalidDataException("TUN_PACKET_SIZE");
                    // The packet is copied into managed memory before the finally releases the
                    // native buffer, so the returned array stays valid; oversized packets are
                    // released as well.
                    bytes=new byte[(int)size];Marshal.Copy(packet,bytes,0,bytes.Length);
                    recovery?.Connected();return true;
                }
                finally{release(session,packet);}
            }
            if(error==259)
            {
                recovery?.Connected();
                return true;
            }
            if(recovery?.Recover(error,ct,ReopenSession)==true)
                return false;
            throw new Win32Exception(error);
        }
    }
    /// <summary>
    /// Blocks until a packet arrives and returns null on cancellation, disposal or a closed
    /// session. Native receives run inside gate, but the wait happens outside it, so Write and
    /// Dispose are not locked out meanwhile.
    /// </summary>
    public byte[]? Read(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested)
        {
            nint wait;
            lock(gate)
            {
                if(disposed)return null;
                if(!needsPowerReopen)
                {
                    if(session==nint.Zero)return null;
                    var packet=receive(session,out var size);
                    var error=packet==nint.Zero?Marshal.GetLastWin32Error():0;
                    if(packet!=nint.Zero)
                    {
                        try
                        {
                            if(size>ushort.MaxValue)throw new InvalidDataException("TUN_PACKET_SIZE");
                            var bytes=new byte[(int)size];Marshal.Copy(packet,bytes,0,bytes.Length);
                            return bytes;
                        }
                        finally{release(session,packet);}
                    }
                    // Error 259 is not treated as a failure and leads straight to the wait; any
                    // other error is flagged as a power reset, retried at once after a successful
                    // recovery, or thrown.
                    if(error!=259)
                    {
                        if(recovery?.PowerReset(error)==true)
                            needsPowerReopen=true;
                        else if(recovery?.Recover(error,ct,ReopenSession)==true)continue;
                        else throw new Win32Exception(error);
                    }
                }
                // A zero handle selects the power-reopen branch below; the event is copied here
                // because a reopen replaces it.
                wait=needsPowerReopen?0:readEvent;
            }
            // The 100 ms timeout bounds how long cancellation or disposal goes unnoticed; the wait
            // result is ignored because the loop simply tries to receive again.
            if(wait!=nint.Zero)WaitForSingleObject(wait,100);
            else TunSessionRecovery.ReopenAfterPower(()=>
                {
                    // Takes gate again and rechecks cancellation and disposal; the flag is cleared
                    // and the reopen counted only after ReopenSession succeeds.
                    lock(gate)
                    {
                        ct.ThrowIfCancellationRequested();
                        if(disposed)return;
                        ReopenSession();
                        needsPowerReopen=false;
                        Interlocked.Increment(ref powerReopens);
                    }
                },ct);
        }
        return null;
    }
    public void Write(byte[] bytes)=>Write(bytes,CancellationToken.None);
    /// <summary>
    /// Buffers shorter than 20 bytes or longer than 65535 are dropped silently, so a 19-byte array
    /// never reaches the driver.
    /// </summary>
    public void Write(byte[] bytes,CancellationToken ct)
    {
        if(bytes.Length<20||bytes.Length>ushort.MaxValue)return;
        // The callback returns false only when allocation fails with error 111. A completed send,
        // a pending power reopen and a newly detected power reset all return true, so those
        // packets count as handled even when dropped.
        TunWriteBackpressure.Send(()=>
        {
            lock(gate)
            {
                if(needsPowerReopen)return true;
                if(session==nint.Zero)
                    throw new IOException("TUN_SESSION_CLOSED");
                var packet=allocate(session,(uint)bytes.Length);
                if(packet==nint.Zero)
                {
                    var native=Marshal.GetLastWin32Error();
                    if(native==111)return false;
                    if(recovery?.PowerReset(native)==true){needsPowerReopen=true;return true;}
                    throw new Win32Exception(native);
                }
                Marshal.Copy(bytes,0,packet,bytes.Length);
                send(session,packet);
                return true;
            }
        },ct,1000);
    }
    /// <summary>
    /// Repeat calls do nothing. The session ends before the adapter closes and the library is
    /// freed, because every delegate points into that library; afterwards Read returns null.
    /// </summary>
    public void Dispose()
    {
        lock(gate)
        {
            if(disposed)return;
            disposed=true;
            if(session!=nint.Zero)
            {
                end(session);
                session=nint.Zero;
            }
            close(adapter);
            NativeLibrary.Free(library);
        }
    }
    /// <summary>
    /// Throws when the export is missing, which aborts construction.
    /// </summary>
    T Get<T>(string name)where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library,name));
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]delegate void CloseDelegate(nint adapter);
    /// <summary>
    /// SetLastError on the create, receive, start and allocate delegates is what lets
    /// Marshal.GetLastWin32Error report their failures.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi,CharSet=CharSet.Unicode,SetLastError=true)]delegate nint CreateDelegate(string name,string kind,ref Guid guid);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]delegate nint EventDelegate(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]delegate void GetLuid(nint adapter,out ulong luid);
    [UnmanagedFunctionPointer(CallingConvention.Winapi,SetLastError=true)]delegate nint ReceiveDelegate(nint session,out uint size);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]delegate void ReleaseDelegate(nint session,nint packet);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]delegate void SendDelegate(nint session,nint packet);
    [UnmanagedFunctionPointer(CallingConvention.Winapi,SetLastError=true)]delegate nint StartDelegate(nint adapter,uint capacity);
    [UnmanagedFunctionPointer(CallingConvention.Winapi,SetLastError=true)]delegate nint AllocateDelegate(nint session,uint size);
}

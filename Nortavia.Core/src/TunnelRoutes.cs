/*
 * Configures the adapter named adapterName through netsh. Run times and traces each command and
 * turns a nonzero exit code into a NetworkCommandException. Every address or route that is added
 * records a matching delete command, and DisposeAsync replays those deletes newest first.
 * Configure must come before Capture, and a failure in either one rolls back all recorded changes
 * before rethrowing. WorkerEventBuffer keeps a bounded window of trace events that always keeps
 * the first netsh failure, and X25519Key builds CNG curve25519 keys and derives 32-byte shared
 * secrets.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace Nortavia.Core;

/// <summary>
/// Configure and Capture share one undo list, so a single rollback removes the changes made by
/// both.
/// </summary>
public sealed class TunnelRoutes : IAsyncDisposable
{
    private readonly WintunAdapter adapter;
    private readonly string adapterName;
    private readonly ConnectionTrace? trace;
    private readonly Func<string[], CancellationToken, Task<(int Code, string Stdout, string Stderr)>> execute;
    private readonly Func<string, AdapterEvidence> inspect;
    /// <summary>
    /// Holds the delete command for each add that succeeded, in the order the adds ran;
    /// DisposeAsync walks it backwards.
    /// </summary>
    private readonly List<string[]> undo = [];
    /// <summary>
    /// Configure assigns this address as a /128, and the restore script looks it up by this exact
    /// text.
    /// </summary>
    internal const string TranslatedSource = "64:ff9b:1:6c67::c612:1";
    public const string VirtualDns = "198.18.0.53";
    public TunnelRoutes(WintunAdapter adapter, PhysicalPath physical, Action<Exception>? cleanupFailure = null, ConnectionTrace? trace = null)
        : this(adapter.Name, NetshCommand.Execute, AdapterEvidence.Read, trace)
    { this.adapter = adapter; this.cleanupFailure = cleanupFailure; }

    private readonly Action<Exception>? cleanupFailure;
    internal TunnelRoutes(string name, Func<string[], CancellationToken, Task<(int Code, string Stdout, string Stderr)>> execute, Func<string, AdapterEvidence> inspect, ConnectionTrace? trace)
    { adapterName = name; this.execute = execute; this.inspect = inspect; this.trace = trace; }

    /// <summary>
    /// Each command is traced under NETSH_ or UNDO_ plus the operation name. Cleanup commands also
    /// get a 5-second limit on top of the caller's token.
    /// </summary>
    private async Task Run(string operation, string[] args, CancellationToken ct, bool cleanup = false)
    {
        var started = Environment.TickCount64;
        string stage = (cleanup ? "UNDO_" : "NETSH_") + operation;
        using var command = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (cleanup) command.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            var result = await execute(args, command.Token);
            if (result.Code != 0)
            {
                // A nonzero exit code is wrapped together with the output and adapter evidence.
                // NetworkCommandException is an IOException, so the second catch below records it
                // as FAIL before it propagates.
                var evidence = inspect(adapterName);
                throw new NetworkCommandException(operation, result.Code, new NetshEvidence(result.Stdout, result.Stderr, evidence, NetshEvidence.DescribeCommand(args)));
            }
            trace?.Record(stage, "OK", null, Elapsed(started), 0, 0);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request, such as the 5-second cleanup limit
            // firing, becomes a TimeoutException traced as TIMEOUT.
            var timeout = new TimeoutException("NETSH_TIMEOUT", ex);
            trace?.Record(stage, "TIMEOUT", timeout, Elapsed(started), 0, 0);
            throw timeout;
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or OperationCanceledException)
        {
            // Adapter evidence is gathered only for a Win32Exception and only when tracing is on.
            // A caller cancellation is traced as CANCELLED and any other failure as FAIL.
            NetshEvidence? evidence = (ex is Win32Exception && trace is not null) ? new NetshEvidence("UNAVAILABLE", "UNAVAILABLE", inspect(adapterName), NetshEvidence.DescribeCommand(args)) : null;
            trace?.Record(stage, ex is OperationCanceledException ? "CANCELLED" : "FAIL", ex, Elapsed(started), 0, 0, evidence);
            throw;
        }
    }

    /// <summary>
    /// The stage name comes from arguments 1-3, so ["interface","ipv4","add","route",...] gives
    /// "ipv4_add_route". The remove command is recorded only after the add succeeds, so a failed
    /// add is never undone.
    /// </summary>
    private async Task Command(string[] add, string[] remove, CancellationToken ct)
    { await Run(add[1] + "_" + add[2] + "_" + add[3], add, ct); undo.Add(remove); }

    /// <summary>
    /// After both steps succeed, the undo list holds eight delete commands: four from Configure and
    /// four from Capture.
    /// </summary>
    public async Task Install(CancellationToken ct)
    {
        await Configure(ct);
        await Capture(ct);
    }

    public async Task Configure(CancellationToken ct)
    {
        var name = adapterName;
        // On any failure, every change recorded so far is rolled back and then the exception is
        // rethrown.
        try
        {
            // These interface settings, like the DNS server set last, go through Run rather than
            // Command, so DisposeAsync does not revert them.
            foreach (var family in new[] { "ipv4", "ipv6" })
                await Run(family + "_INTERFACE", ["interface", family, "set", "interface", name, "dadtransmits=0", "mtu=9000", "store=active"], ct);
            await Command(["interface","ipv4","set","address","name=" + name,"source=static","address=198.18.0.1","mask=255.255.255.252","store=active"],
                ["interface","ipv4","delete","address","name=" + name,"address=198.18.0.1","store=active"], ct);
            await Command(["interface","ipv6","add","address",name,"fd42:6c67::1/126","store=active"],
                ["interface","ipv6","delete","address",name,"fd42:6c67::1","store=active"], ct);
            await Command(["interface","ipv6","add","address",name,TranslatedSource + "/128","store=active"],
                ["interface","ipv6","delete","address",name,TranslatedSource,"store=active"], ct);
            // Host route to the virtual DNS address through this adapter, with metric 1.
            await Command(["interface","ipv4","add","route",VirtualDns + "/32",name,"0.0.0.0","metric=1","store=active"],
                ["interface","ipv4","delete","route",VirtualDns + "/32",name,"store=active"], ct);
            await Run("IPV4_DNS", ["interface","ipv4","set","dnsservers","name=" + name,"source=static","address=" + VirtualDns,"validate=no"], ct);
        }
        catch { await DisposeAsync(); throw; }
    }

    /// <summary>
    /// Reapplies the same state through PowerShell, writing each interface setting, address, route
    /// and the DNS server only when it is missing or different. Single quotes in the adapter name
    /// are doubled so the name stays one PowerShell literal. Setting ErrorActionPreference to Stop
    /// makes any cmdlet error end the script.
    /// </summary>
    internal async Task RestoreAfterResume(CancellationToken ct)
    {
        var script = $$"""
$ErrorActionPreference='Stop'
$nic=Get-NetAdapter -IncludeHidden -Name '{{adapterName.Replace("'", "''")}}'
$i=$nic.ifIndex
foreach($family in 'IPv4','IPv6'){
    $iface=Get-NetIPInterface -InterfaceIndex $i -AddressFamily $family -PolicyStore ActiveStore
    if($iface.DadTransmits -ne 0 -or $iface.NlMtuBytes -ne 9000){
        Set-NetIPInterface -InterfaceIndex $i -AddressFamily $family -DadTransmits 0 -NlMtuBytes 9000 -PolicyStore ActiveStore
    }
}
$addresses=@(Get-NetIPAddress -InterfaceIndex $i -PolicyStore ActiveStore | Select-Object -ExpandProperty IPAddress)
foreach($ip in '198.18.0.1','fd42:6c67::1','{{TranslatedSource}}'){
    if($addresses -notcontains $ip){
        $prefix=if($ip -eq '{{TranslatedSource}}'){128}elseif($ip -like '*:*'){126}else{30}
        New-NetIPAddress -InterfaceIndex $i -IPAddress $ip -PrefixLength $prefix -PolicyStore ActiveStore | Out-Null
    }
}
$routes=@(Get-NetRoute -InterfaceIndex $i -PolicyStore ActiveStore | Select-Object -ExpandProperty DestinationPrefix)
foreach($prefix in '{{VirtualDns}}/32','0.0.0.0/1','128.0.0.0/1','::/1','8000::/1'){
    if($routes -notcontains $prefix){
        $hop=if($prefix -like '*:*'){'::'}else{'0.0.0.0'}
        New-NetRoute -InterfaceIndex $i -DestinationPrefix $prefix -NextHop $hop -RouteMetric 1 -PolicyStore ActiveStore | Out-Null
    }
}
$dns=(Get-DnsClientServerAddress -InterfaceIndex $i -AddressFamily IPv4).ServerAddresses
if(($dns -join ',') -ne '{{VirtualDns}}'){
    Set-DnsClientServerAddress -InterfaceIndex $i -ServerAddresses '{{VirtualDns}}'
}
""";
        await PhysicalPath.Run("powershell.exe", ["-NoProfile","-NonInteractive","-Command",script], ct);
    }

    /// <summary>
    /// Two /1 halves per address family cover the whole address space. Being more specific than a
    /// /0 default route, they take precedence over it. A failure here also rolls back everything
    /// Configure recorded.
    /// </summary>
    public async Task Capture(CancellationToken ct)
    {
        var name = adapterName;
        try
        {
            foreach (var prefix in new[] { "0.0.0.0/1", "128.0.0.0/1" })
                await Command(["interface","ipv4","add","route",prefix,name,"0.0.0.0","metric=1","store=active"],
                    ["interface","ipv4","delete","route",prefix,name,"store=active"], ct);
            foreach (var prefix in new[] { "::/1", "8000::/1" })
                await Command(["interface","ipv6","add","route",prefix,name,"::","metric=1","store=active"],
                    ["interface","ipv6","delete","route",prefix,name,"store=active"], ct);
        }
        catch { await DisposeAsync(); throw; }
    }

    /// <summary>
    /// Undo commands run newest first with no caller token, each bounded by the 5-second limit. IO,
    /// Win32 and timeout failures go to cleanupFailure and the loop continues, so one stuck delete
    /// does not block the rest. Clearing the list makes a second call do nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var command in undo.AsEnumerable().Reverse()) try { await Run(command[1] + "_" + command[2] + "_" + command[3], command, CancellationToken.None, true); } catch (Exception ex) when (ex is IOException or Win32Exception or TimeoutException)
            {
                cleanupFailure?.Invoke(ex);
            }
        undo.Clear();
    }

    /// <summary>
    /// Gives the milliseconds since start, clamped so a span above int.MaxValue stays at
    /// int.MaxValue instead of wrapping negative.
    /// </summary>
    private static int Elapsed(long start) => (int)Math.Min(int.MaxValue, Environment.TickCount64 - start);
}

/// <summary>
/// Carries the failing operation, its exit code and the netsh evidence. The message is the fixed
/// code passed through RedactedTransportDiagnostics.Safe.
/// </summary>
public sealed class NetworkCommandException(string operation, int exitCode, NetshEvidence? evidence = null) : IOException(RedactedTransportDiagnostics.Safe("NETWORK_CONFIGURATION_FAILED"))
{ public NetshEvidence? Evidence { get; } = evidence; public string Operation { get; } = operation; public int ExitCode { get; } = exitCode; }
/// <summary>
/// Keeps, under a lock, the last 24 events plus the first netsh FAIL or TIMEOUT seen since the last
/// Drain.
/// </summary>
internal sealed class WorkerEventBuffer
{
    private readonly Queue<ConnectionEvent> recent = [];
    private ConnectionEvent? first;

    public void Add(ConnectionEvent item)
    {
        lock (recent)
        {
            // Only NETSH_ stages count, so UNDO_ failures and cancellations never take the kept
            // slot.
            if (item.Stage.StartsWith("NETSH_", StringComparison.Ordinal) && item.Outcome is "FAIL" or "TIMEOUT" && first is null) first = item;
            recent.Enqueue(item);
            while (recent.Count > 24) recent.Dequeue();
        }
    }

    public ConnectionEvent[] Drain()
    {
        lock (recent)
        {
            // If the kept failure has scrolled out of the queue, it is put in front of the newest
            // 23 events so the result stays at 24. For example, after 30 events with the failure
            // as event 2, the queue holds events 7-30, and Drain returns event 2 followed by
            // events 8-30.
            var result = first is not null && !recent.Contains(first) ? new List<ConnectionEvent> { first }.Concat(recent.Skip(Math.Max(0, recent.Count - 23))).ToArray() : recent.ToArray();
            // Draining empties both the queue and the kept slot, so the next window starts empty.
            first = null; recent.Clear(); return result;
        }
    }
}

/// <summary>
/// Windows-only X25519 built on CNG ECDH over curve25519, with an optional fixed key pair.
/// </summary>
public sealed class X25519Key : IDisposable
{
    private readonly ECDiffieHellmanCng key;
    private readonly byte[] publicTemplate;
    public X25519Key(byte[]? fixturePrivate = null, byte[]? fixturePublic = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // A fresh key is always generated, and its exported full public blob serves as the
        // template for importing other keys. The blob must be 289 bytes long and hold 32 as the
        // int at offset 16.
        using (var fresh = new ECDiffieHellmanCng(ECCurve.CreateFromFriendlyName("curve25519")))
        {
            publicTemplate = fresh.Key.Export(CngKeyBlobFormat.EccFullPublicBlob);
            if (publicTemplate.Length != 289 || BitConverter.ToInt32(publicTemplate, 16) != 32)
                throw new CryptographicException("X25519_BLOB");
            if (fixturePrivate is null) key = new ECDiffieHellmanCng(fresh.Key);
            else
            {
                // The fixture private key and public key must both be 32 bytes.
                if (fixturePrivate.Length != 32 || fixturePublic is not { Length: 32 })
                    throw new ArgumentException("X25519_FIXTURE");
                // The private blob is the template followed by 32 private bytes, with its first
                // four bytes replaced by a constant and the fixture public key written in.
                var raw = new byte[289 + 32]; publicTemplate.CopyTo(raw, 0);
                BitConverter.GetBytes(1447772997u).CopyTo(raw, 0); WritePublic(raw, fixturePublic);
                // Standard X25519 clamping: clears the low three bits of byte 0, clears the top
                // bit of byte 31 and sets bit 6 of byte 31.
                var clamped = (byte[])fixturePrivate.Clone(); clamped[0] &= 0xf8; clamped[31] &= 0x7f; clamped[31] |= 0x40;
                clamped.CopyTo(raw, 289);
                try
                {
                    using var imported = CngKey.Import(raw, CngKeyBlobFormat.EccFullPrivateBlob);
                    key = new ECDiffieHellmanCng(imported);
                }
                finally
                {
                    // Zeroes both the clamped copy and the blob holding the private bytes, even
                    // when the import fails.
                    CryptographicOperations.ZeroMemory(clamped); CryptographicOperations.ZeroMemory(raw);
                }
            }
            // Bytes 8..40 of the exported public blob are taken as the 32-byte public key.
            PublicKey = key.Key.Export(CngKeyBlobFormat.EccPublicBlob)[8..40];
        }
    }
    public byte[] PublicKey { get; }
    /// <summary>
    /// Writes the 32 bytes of raw at offset 225 of data and zeroes the next 32 bytes, starting at
    /// offset 257.
    /// </summary>
    private static void WritePublic(byte[] data, byte[] raw)
    { raw.CopyTo(data, 225); Array.Clear(data, 257, 32); }
    /// <summary>
    /// The peer key is written into a clone of the template, so the stored template is never
    /// altered.
    /// </summary>
    public byte[] Shared(byte[] remote)
    {
        if (remote.Length != 32) throw new CryptographicException("X25519_PUBLIC");
        var publicBlob = (byte[])publicTemplate.Clone(); WritePublic(publicBlob, remote);
        using var peer = CngKey.Import(publicBlob, CngKeyBlobFormat.EccFullPublicBlob); using var other = new ECDiffieHellmanCng(peer);
        var shared = key.DeriveRawSecretAgreement(other.PublicKey);
        // Throws on a result that is not 32 bytes long or that is all zeros.
        if (shared.Length != 32 || shared.All(x => x == 0)) throw new CryptographicException("X25519_ZERO");
        return shared;
    }
    public void Dispose() => key.Dispose();
}

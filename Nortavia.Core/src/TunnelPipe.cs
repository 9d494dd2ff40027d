/*
 * The window's end of the named pipe to its elevated TUN helper. CurrentIdentity gives the pid,
 * start ticks and user SID that travel on the helper's command line. Create makes the one server
 * instance of a fresh pipe name, open to this user and to elevated administrators on this machine
 * and closed to network logons. VerifyClient asks Windows for the pid of the connected client and
 * refuses any process but the helper the broker started.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Nortavia.Core;

[SupportedOSPlatform("windows")]
internal static partial class TunnelPipe
{
    /// <summary>
    /// Created is the UTC start ticks of the process, as in ProxyLease, so a reused pid never
    /// passes for this process.
    /// </summary>
    internal sealed record Identity(int Pid, long Created, string UserSid);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    /// <summary>The broker's name for a session pipe, which the helper checks on its side too.</summary>
    [GeneratedRegex("^nortavia-native-[0-9a-f]{32}$")]
    internal static partial Regex PipeName();

    public static Identity CurrentIdentity()
    {
        using var process = Process.GetCurrentProcess();
        using var user = WindowsIdentity.GetCurrent();
        return new(process.Id, process.StartTime.ToUniversalTime().Ticks,
            user.User?.Value ?? throw new UnauthorizedAccessException("PIPE_USER"));
    }

    /// <summary>
    /// FirstPipeInstance makes creation fail when any process already holds the name, which is
    /// reported as PIPE_ACCESS; a single instance means no second client can queue behind the
    /// helper.
    /// </summary>
    public static NamedPipeServerStream Create(string name)
    {
        if (!PipeName().IsMatch(name)) throw new ArgumentException("PIPE_NAME", nameof(name));
        using var user = WindowsIdentity.GetCurrent();
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(user.User ?? throw new UnauthorizedAccessException("PIPE_USER"),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        try
        {
            return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
        }
        catch (UnauthorizedAccessException error) { throw new UnauthorizedAccessException("PIPE_ACCESS", error); }
    }

    /// <summary>
    /// Throws UnauthorizedAccessException when the client is another process, so the broker drops
    /// it and waits for the next one; a failed query is a Win32Exception.
    /// </summary>
    public static void VerifyClient(NamedPipeServerStream pipe, int workerPid)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var client))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if (client != (uint)workerPid) throw new UnauthorizedAccessException("PIPE_WORKER_IDENTITY");
    }
}

/*
 * Switches the system proxy to a local port and guarantees the earlier settings come back, by
 * storing a lease in LocalStorage before any change is made. The lease records the owning process
 * and both the old and new settings. A helper process started with --proxy-recover, or any later
 * Enable, restores from the lease when its owner has died or has asked to be released. All reads
 * and writes of the lease happen under a named mutex shared by every process that uses the same
 * storage directory.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace Nortavia.Core;

/// <summary>
/// Pid plus Created (the UTC start ticks of that process) identify the owner even if the pid is
/// reused, and Generation makes two sessions of one process compare unequal.
/// </summary>
public sealed record ProxyLease(int Pid, long Created, ProxySettings Before, ProxySettings Assigned)
{
    public Guid? Generation { get; init; }
    public bool ReleasePending { get; init; }
    /// <summary>
    /// Copies this lease's ReleasePending into the other and then applies record equality, so the
    /// pending mark alone never makes it a different session.
    /// </summary>
    internal bool SameSession(ProxyLease other) =>
        this == other with { ReleasePending = ReleasePending };
}

/// <summary>Owns and restores this process's WinINET proxy.</summary>
public sealed class WindowsSystemProxy : IDisposable
{
    private const string Key = "system-proxy-lease";
    private readonly LocalStorage storage;
    private readonly Func<ProxySettings> read;
    private readonly Action<ProxySettings, ProxySettings> write;
    private readonly Action startWatcher;
    private ProxyLease? owned;

    public WindowsSystemProxy(LocalStorage storage) : this(
        storage,
        WindowsProxyPreferences.Read,
        WindowsProxyPreferences.Write,
        StartWatcher)
    {
    }

    internal WindowsSystemProxy(
        LocalStorage storage,
        Func<ProxySettings> read,
        Action<ProxySettings, ProxySettings> write,
        Action startWatcher)
    {
        this.storage = storage;
        this.read = read;
        this.write = write;
        this.startWatcher = startWatcher;
    }

    /// <summary>
    /// Starts a windowless copy of the current executable and does not wait for it; disposing the
    /// Process object does not stop the child.
    /// </summary>
    private static void StartWatcher()
    {
        var info = new ProcessStartInfo(Environment.ProcessPath ??
            throw new IOException("EXECUTABLE_PATH"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        info.ArgumentList.Add("--proxy-recover");
        using var process = Process.Start(info) ??
            throw new IOException("PROXY_RECOVERY_START");
    }

    /// <summary>
    /// The owner counts as alive only if a process with that pid exists, has not exited and started
    /// at the recorded tick. Any of these exceptions means it is gone; access is denied when the pid
    /// now belongs to another user's or a protected process.
    /// </summary>
    private static bool Alive(ProxyLease lease)
    {
        try
        {
            using var process = Process.GetProcessById(lease.Pid);
            return process.StartTime.ToUniversalTime().Ticks == lease.Created &&
                   !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public static void Recover(LocalStorage storage, bool wait = false) =>
        new WindowsSystemProxy(storage).Recover(wait);

    /// <summary>
    /// With wait false, makes one pass. With wait true, checks every 500 ms while the same
    /// session's lease remains, restoring once the owner dies or marks the lease pending. The loop
    /// stops after four RPC 1722 failures and leaves the lease stored.
    /// </summary>
    internal void Recover(bool wait = false)
    {
        ProxyLease? active = null;
        const int limit = 4;
        var contention = 0;
        for (;;)
        {
            using (new LeaseLock(storage))
            {
                var lease = ReadLease();
                if (lease is null || active is not null && !active.SameSession(lease))
                {
                    return;
                }

                active = lease;
                if (lease.ReleasePending || !Alive(lease))
                {
                    try
                    {
                        RestoreSettings(lease);
                        return;
                    }
                    catch (Win32Exception error) when (wait && error.NativeErrorCode == 1722)
                    {
                        if (++contention >= limit)
                        {
                            return;
                        }
                    }
                }
                if (!wait)
                {
                    return;
                }
            }
            // The lock is released during the pause, so the owner can still enable or dispose.
            Thread.Sleep(500);
        }
    }

    private ProxyLease? ReadLease()
    {
        var text = storage.Secret(Key);
        return text is null
            ? null
            : JsonSerializer.Deserialize<ProxyLease>(text) ??
                throw new InvalidDataException("PROXY_LEASE");
    }

    private void RestoreSettings(ProxyLease lease)
    {
        var current = read();
        // The lease is removed only after the write succeeds, so a failed restore leaves it in
        // place for a retry.
        write(current, ProxySettings.Restore(lease.Before, lease.Assigned, current));
        storage.Secret(Key, null);
    }

    public void Enable(int port)
    {
        using var _ = new LeaseLock(storage);
        // Clears a stale lease left by a dead owner. The same thread already holds the named
        // mutex, and a Mutex is reentrant for its owner, so this call does not block.
        Recover();
        if (ReadLease() is not null)
        {
            throw new IOException("PROXY_SESSION_ACTIVE");
        }
        var phase = "PROXY_LEASE_LOAD";
        try
        {
            using var process = Process.GetCurrentProcess();
            var before = read();
            var assigned = ProxySettings.Local(port) with
            {
                AutoUrl = before.AutoUrl
            };
            phase = "PROXY_LEASE_SAVE";
            var lease = new ProxyLease(
                process.Id,
                process.StartTime.ToUniversalTime().Ticks,
                before,
                assigned) { Generation = Guid.NewGuid() };
            // The lease is saved before the watcher starts and before any write, so the earlier
            // settings can always be found.
            storage.Secret(Key, JsonSerializer.Serialize(lease));
            owned = lease;
            phase = "PROXY_WATCHER_START";
            startWatcher();
            write(before, assigned);
        }
        catch (Win32Exception error)
            when (error.Message is not
                "PROXY_QUERY" and not "PROXY_SET" and not "PROXY_REFRESH" and
                not "PROXY_NOTIFY" and not "PROXY_READBACK")
        {
            Dispose();
            throw new Win32Exception(error.NativeErrorCode, phase);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        using var _ = new LeaseLock(storage);
        var active = owned;
        if (active is null)
        {
            return;
        }

        var current = ReadLease();
        // Restores only if the stored lease is still this session; otherwise ownership is simply
        // dropped.
        if (current is not null && active.SameSession(current))
        {
            try
            {
                RestoreSettings(current);
            }
            catch
            {
                // A failed restore marks the lease pending so that the helper restores it even
                // while this process lives, and owned stays set so Dispose can be called again.
                if (!current.ReleasePending)
                {
                    storage.Secret(
                        Key,
                        JsonSerializer.Serialize(
                            current with { ReleasePending = true }));
                }

                throw;
            }
        }

        owned = null;
    }

    private sealed class LeaseLock : IDisposable
    {
        private readonly Mutex mutex;

        public LeaseLock(LocalStorage storage)
        {
            // Every process using the same storage directory, in any case spelling, derives the
            // same mutex name.
            mutex = new(false, "Global\\NortaViaProxy-" +
                DiagnosticDraft.Digest(Path.GetFullPath(storage.DirectoryPath)
                    .ToLowerInvariant())[..24]);
            try
            {
                if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
                {
                    mutex.Dispose();
                    throw new IOException("PROXY_LEASE_BUSY");
                }
            }
            catch (AbandonedMutexException)
            {
                // The prior owner died while holding the mutex.
            }
        }

        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}

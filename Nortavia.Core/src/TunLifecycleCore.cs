/*
 * Provides helpers for a tunnel client's lifecycle. TunSessionRecovery decides whether an error on
 * a session that has connected counts as a power reset. TunWriteBackpressure polls a send callback
 * until it succeeds, is cancelled or times out. UpdateDirectory selects and checks the install
 * folder. UsageSnapshot pages through quota data from a caller-supplied fetch, validates and
 * de-duplicates it, and sums gift quotas. ProxySettings builds a loopback proxy and later merges
 * it with the earlier settings, keeping anything changed in between.
 */
namespace Nortavia.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class TunSessionRecovery
{
    private const int Maximum = 2;
    private int used;
    private bool connected;
    public int Used => used;

    /// <summary>
    /// Until this is called, PowerReset returns false for every error.
    /// </summary>
    public void Connected() =>
        connected = true;

    /// <summary>
    /// The is-pattern binds tighter than &amp;&amp;, so the result is true only when the session
    /// has connected, the error is 31, 38 or 1167, and NetworkGeneration.DuringPowerTransition is
    /// set.
    /// </summary>
    public bool PowerReset(int error) =>
        connected && error is 31 or 38 or 1167 && NetworkGeneration.DuringPowerTransition;

    /// <summary>
    /// Reopens a session that ended before it ever connected: errors 31, 38 and 1167 get up to
    /// Maximum reopens, each after a pause of 100 ms per reopen already used. A connected
    /// session, another error or a spent budget returns false, and the caller throws.
    /// </summary>
    public bool Recover(int error, CancellationToken ct, Action reopen)
    {
        if (connected || error is not (31 or 38 or 1167) || used >= Maximum) return false;
        used++;
        ct.WaitHandle.WaitOne(100 * used);
        ct.ThrowIfCancellationRequested();
        reopen();
        return true;
    }

    /// <summary>
    /// Waits out a suspension, then reopens; a failed reopen is retried every 500 ms while the
    /// power transition lasts, and thrown once it is over. Cancellation ends the wait.
    /// </summary>
    public static void ReopenAfterPower(Action reopen, CancellationToken ct)
    {
        while (true)
        {
            while (NetworkGeneration.Suspended)
            {
                ct.WaitHandle.WaitOne(250);
                ct.ThrowIfCancellationRequested();
            }
            try
            {
                reopen();
                return;
            }
            catch (System.ComponentModel.Win32Exception) when (NetworkGeneration.DuringPowerTransition)
            {
                ct.WaitHandle.WaitOne(500);
                ct.ThrowIfCancellationRequested();
            }
        }
    }
}

public static class TunWriteBackpressure
{
    /// <summary>
    /// Checks run in this order: cancellation, then the send, then the timeout. A timeout of 0
    /// therefore still makes one attempt before throwing TUN_WRITE_STALLED.
    /// </summary>
    public static void Send(Func<bool> trySend, CancellationToken ct, int timeoutMilliseconds = 1000)
    {
        long started = Environment.TickCount64;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (trySend()) return;
            if (Environment.TickCount64 - started >= timeoutMilliseconds) throw new IOException("TUN_WRITE_STALLED");
            // Waiting on the token's handle lets cancellation cut the 1 ms pause short, and the
            // next pass then throws.
            ct.WaitHandle.WaitOne(1);
        }
    }
}

public static class UpdateDirectory
{
    /// <summary>
    /// When a parent executable is given, it must be one of the two known names, and its folder
    /// becomes the candidate. Otherwise the full path of the working directory is used.
    /// </summary>
    public static string Resolve(string workingDirectory, string? parentExecutable)
    {
        string installation;
        if (parentExecutable is not null)
        {
            string executableName = Path.GetFileName(parentExecutable);
            if (!executableName.Equals("nortavia.exe", StringComparison.OrdinalIgnoreCase) &&
                !executableName.Equals("Nortavia.Native.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("UPDATE_PARENT_EXECUTABLE");
            installation = Path.GetDirectoryName(Path.GetFullPath(parentExecutable))!;
        }
        else installation = Path.GetFullPath(workingDirectory);
        // Either layout is enough. The folder must hold both files of the current layout or both
        // files of the native layout.
        bool currentTree = File.Exists(Path.Combine(installation, "nortavia.exe")) &&
            File.Exists(Path.Combine(installation, "runtime", "nortavia.dll"));
        bool nativeTree = File.Exists(Path.Combine(installation, "Nortavia.Native.exe")) &&
            File.Exists(Path.Combine(installation, "Nortavia.Native.dll"));
        if (!currentTree && !nativeTree) throw new InvalidDataException("UPDATE_DIRECTORY_UNKNOWN");
        // This runs after the layout check, so the folder is known to exist when its attributes
        // are read. A link or junction is refused.
        if ((File.GetAttributes(installation) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("UPDATE_DIRECTORY_LINK");
        return installation;
    }
}

public sealed record UsageSnapshot(
    IReadOnlyList<JsonElement> Rewards,
    IReadOnlyList<JsonElement> Packages,
    IReadOnlyList<JsonElement> Dedicated,
    IReadOnlyList<JsonElement> Recent)
{
    /// <summary>
    /// Returns "" for a missing or non-string property. A counter sent as a JSON number therefore
    /// reads as "".
    /// </summary>
    public static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    public static System.Numerics.BigInteger Counter(string value)
    {
        // Accepts only 1 to 128 ASCII digits. Empty, signed or numeric-JSON values throw
        // USAGE_COUNTER.
        if (value.Length is < 1 or > 128 || value.Any(c => c is < '0' or > '9'))
            throw new InvalidDataException("USAGE_COUNTER");
        return System.Numerics.BigInteger.Parse(value);
    }

    public (string Total, string Used, string Remaining, int Count) GiftSummary(DateTimeOffset now)
    {
        System.Numerics.BigInteger total = 0, used = 0, remaining = 0;
        int count = 0;
        foreach (var item in Rewards)
        {
            // Only rewards named by one of these two exact strings count. An expiry at or before
            // now skips the item, and an unparsable expiry throws.
            if (Text(item, "name") is not ("签到赠送" or "农场赠送")) continue;
            string expiry = Text(item, "expiresAt");
            if (expiry.Length > 0)
            {
                if (!DateTimeOffset.TryParse(expiry, out DateTimeOffset value)) throw new InvalidDataException("USAGE_EXPIRY");
                if (value <= now) continue;
            }
            total += Counter(Text(item, "totalBytes"));
            used += Counter(Text(item, "usedBytes"));
            remaining += Counter(Text(item, "remainingBytes"));
            ++count;
        }
        return (total.ToString(), used.ToString(), remaining.ToString(), count);
    }

    public static async Task<UsageSnapshot> Load(
        Func<int, CancellationToken, Task<JsonElement>> fetch,
        CancellationToken ct)
    {
        // Index 0, 1 and 2 follow the order of the lists array: rewards, packages and dedicated.
        var records = Enumerable.Range(0, 3).Select(_ => new List<JsonElement>()).ToArray();
        var identifiers = Enumerable.Range(0, 3).Select(_ => new HashSet<string>()).ToArray();
        string[] lists = ["rewards", "packages", "dedicated"];
        List<JsonElement>? allRewards = null;
        for (int page = 1; page <= 512; ++page)
        {
            ct.ThrowIfCancellationRequested();
            var value = await fetch(page, ct);
            var jsonPage = value.GetProperty("page");
            // Each response must echo the page number that was requested. For example, if page 2
            // returns "page": 1, the load fails.
            if (jsonPage.GetInt32() != page) throw new InvalidDataException("USAGE_PAGE");
            for (int listIndex = 0; listIndex < 3; ++listIndex)
            {
                var array = value.GetProperty(lists[listIndex]);
                foreach (var item in array.EnumerateArray())
                {
                    string id = Text(item, "id");
                    if (id.Length == 0) throw new InvalidDataException("USAGE_ID");
                    foreach (string name in new[] { "totalBytes", "usedBytes", "remainingBytes" })
                        Counter(Text(item, name));
                    // Counters are checked even for duplicates. The first item with a given id
                    // wins, and Clone keeps it valid after its page's document is gone.
                    if (identifiers[listIndex].Add(id)) records[listIndex].Add(item.Clone());
                    if (records[listIndex].Count > 100000) throw new InvalidDataException("USAGE_ITEM_LIMIT");
                }
            }
            // A later page that carries history replaces the earlier one. Without any history, the
            // first ten rewards records by createdAt are used.
            if (value.TryGetProperty("rewardHistory", out var history) && history.ValueKind == JsonValueKind.Array)
                allRewards = history.EnumerateArray().Select(v => v.Clone()).ToList();
            else if (value.TryGetProperty("rewardOverview", out var overview) &&
                     overview.ValueKind == JsonValueKind.Object &&
                     overview.TryGetProperty("recent", out var recent))
                allRewards = recent.EnumerateArray().Select(v => v.Clone()).ToList();
            jsonPage = value.GetProperty("hasMore");
            if (!jsonPage.GetBoolean())
            {
                var snapshot = new UsageSnapshot(
                    records[0], records[1], records[2],
                    (allRewards ?? records[0]).OrderByDescending(v => Text(v, "createdAt"))
                        .ThenByDescending(v => Text(v, "id")).Take(10).ToArray()
                );
                // The result is discarded. The call only makes Load throw on an unparsable expiry.
                snapshot.GiftSummary(DateTimeOffset.UtcNow);
                return snapshot;
            }
        }
        throw new InvalidDataException("USAGE_PAGE_LIMIT");
    }
}

public sealed record ProxySettings(int Flags, string Server, string Bypass, string AutoUrl)
{
    public static ProxySettings Local(int port)
    {
        // Ports below 1024 are rejected. Flags 3 sets bits 1 and 2, routing HTTP and HTTPS to
        // loopback.
        if (port is < 1024 or > 65535) throw new InvalidDataException("PROXY_PORT");
        return new(
            3,
            $"http=127.0.0.1:{port};https=127.0.0.1:{port}",
            "<local>;localhost;127.*;[::1]",
            ""
        );
    }

    /// <summary>
    /// A bit is restored from before only while current still matches assigned for that bit. Bit 2
    /// also needs an unchanged server, and bit 4 an unchanged AutoUrl. For example, with before 1,
    /// assigned 3, current 3 and the same server, the result is 1. If the server changed, it stays
    /// 3.
    /// </summary>
    public static ProxySettings Restore(
        ProxySettings before,
        ProxySettings assigned,
        ProxySettings current)
    {
        bool server = current.Server == assigned.Server;
        int flags = current.Flags;
        foreach (int flag in new[] { 1, 2, 4, 8 })
        {
            bool currentHasFlag = (current.Flags & flag) != 0;
            bool assignedHasFlag = (assigned.Flags & flag) != 0;
            if (currentHasFlag == assignedHasFlag && ((flag != 2) | server) &&
                (flag != 4 || current.AutoUrl == assigned.AutoUrl))
                flags = (flags & ~flag) | (before.Flags & flag);
        }
        bool bypass = current.Bypass == assigned.Bypass;
        // Appended entries are accepted when each already appears in before's list. For example,
        // with assigned "<local>", current "<local>;corp" and before "corp", before's bypass is
        // restored.
        if (!bypass && server && current.Bypass.StartsWith(assigned.Bypass + ";", StringComparison.Ordinal))
        {
            var defaults = before.Bypass.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var additions = current.Bypass[(assigned.Bypass.Length + 1)..]
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            bypass = additions.Length > 0 && additions.All(defaults.Contains);
        }
        return new(
            flags,
            server ? before.Server : current.Server,
            bypass ? before.Bypass : current.Bypass,
            current.AutoUrl == assigned.AutoUrl ? before.AutoUrl : current.AutoUrl
        );
    }
}

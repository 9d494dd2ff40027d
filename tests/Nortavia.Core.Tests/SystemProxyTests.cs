/*
 * Checks the two rules that keep system proxy handover honest. ProxySettings.Restore takes three
 * settings: those the user had before, those the lease assigned (ProxySettings.Local(8080)), and
 * those in effect now. It must return the old values except where the user changed something
 * meanwhile. A ProxyLease serialized and read back with System.Text.Json keeps ReleasePending and
 * is matched to its owner by SameSession only while Generation agrees.
 */
using System.Text.Json;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>Giving the system proxy back restores the user's settings except what
/// the user changed while the lease was held.</summary>
public sealed class SystemProxyTests
{
    private const string Before = "proxy.corp:8080";

    /// <summary>
    /// Each row names a change made on top of the assigned settings, then the expected flags,
    /// server and bypass. With other-server, for example, the server other.example:1 survives,
    /// while flags 3 and bypass corp come back. With bypass-extended-with-new, the whole current
    /// bypass is kept, which shows the assigned bypass is &lt;local&gt;;localhost;127.*;[::1].
    /// </summary>
    [Theory]
    [InlineData("untouched", 3, Before, "corp")]
    [InlineData("proxy-turned-off", 1, Before, "corp")]
    [InlineData("other-server", 3, "other.example:1", "corp")]
    [InlineData("bypass-extended-with-own", 3, Before, "corp")]
    [InlineData("bypass-extended-with-new", 3, Before, "<local>;localhost;127.*;[::1];new")]
    public void RestoreKeepsOnlyTheUsersOwnChanges(string change, int flags, string server, string bypass)
    {
        var before = new ProxySettings(3, Before, "corp", "");
        var assigned = ProxySettings.Local(8080);
        // Each case changes at most one field of the assigned settings via a with expression. The
        // default arm leaves them exactly as assigned.
        var current = change switch
        {
            "proxy-turned-off" => assigned with { Flags = 1 },
            "other-server" => assigned with { Server = "other.example:1" },
            "bypass-extended-with-own" => assigned with { Bypass = assigned.Bypass + ";corp" },
            "bypass-extended-with-new" => assigned with { Bypass = assigned.Bypass + ";new" },
            _ => assigned,
        };

        var restored = ProxySettings.Restore(before, assigned, current);

        Assert.Equal(new ProxySettings(flags, server, bypass, ""), restored);
    }

    [Fact]
    public void StoredLeaseIsTheSameSessionOnlyForItsOwnGeneration()
    {
        var lease = new ProxyLease(4242, 638000000000000000, new ProxySettings(1, "", "", ""), ProxySettings.Local(8080)) { Generation = Guid.NewGuid() };

        // The recovery watcher reads the lease back as JSON, as the owner stored it.
        var stored = JsonSerializer.Deserialize<ProxyLease>(JsonSerializer.Serialize(lease with { ReleasePending = true }))!;

        Assert.True(stored.ReleasePending);
        Assert.True(lease.SameSession(stored));
        // Replacing only Generation is enough for SameSession to answer false.
        Assert.False(lease.SameSession(stored with { Generation = Guid.NewGuid() }));
    }
}

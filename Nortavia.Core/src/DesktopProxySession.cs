/*
 * Keeps a clock that only trusts time taken from verified health challenges, and uses that clock
 * to check server certificates on the control transport. ControlClock.Challenge stores an anchor
 * made of the issued time, the expiry and the tick count on receipt. Its Now property projects the
 * current time forward from that anchor, and the TLS callback built by Transport checks
 * certificate chains at that time. DesktopProxySession loads optional geo rules, starts the
 * listener and then enables the system proxy. Every swap of the active node, transport and
 * activity happens under swapGate.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Nortavia.Core;

/// <summary>
/// Sets Now from the newest accepted anchor plus elapsed Environment.TickCount64, so changes to the
/// local wall clock have no effect.
/// </summary>
sealed class ControlClock
{
    internal DateTimeOffset? Now
    {
        get
        {
            var anchor = Volatile.Read(ref _anchor);
            if (anchor is null)
                return null;
            // Example: anchor issued at 12:00:00 and received at tick 1000; at tick 61000 Now is
            // 12:01:00, as long as that is before Expires.
            var elapsed = Environment.TickCount64 - anchor.Received;
            // An anchor counts for less than 600000 ms (ten minutes) of ticks; after that, or if
            // ticks go backwards, Now is null until another challenge succeeds.
            if (elapsed < 0 || elapsed >= 600_000)
            {
                return null;
            }
            var now = anchor.Issued.AddMilliseconds(elapsed);
            return now < anchor.Expires ? now : null;
        }
    }

    /// <summary>
    /// Asks host for a health document bound to a fresh nonce, verifies it, and may advance the
    /// anchor. Throws InvalidDataException when the host fails Trust.Host or the scheme is not http
    /// or https.
    /// </summary>
    internal async Task<JsonElement> Challenge(
        HttpClient client,
        string scheme,
        string host,
        int floor,
        int eternal,
        CancellationToken ct)
    {
        if (!Trust.Host(host) || scheme is not ("http" or "https"))
            throw new InvalidDataException("HEALTH_HOST");
        // Builds 32 random bytes as 64 lowercase hex characters, so each challenge asks for a
        // reply tied to this request.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var path = "/api/client/v4/domain-health?nonce=" + nonce;
        var start = Environment.TickCount64;
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The whole exchange, headers and body, shares one 3-second budget that is also cancelled
        // with ct.
        budget.CancelAfter(TimeSpan.FromSeconds(3));
        using var reply = await client.GetAsync(
            new Uri(scheme + "://" + host + path),
            HttpCompletionOption.ResponseHeadersRead,
            budget.Token);
        reply.EnsureSuccessStatusCode();
        // ControlApi.Bounded is given a 16384-byte limit for the reply body.
        using var document = JsonDocument.Parse((await ControlApi.Bounded(reply, 16384, budget.Token)).AsMemory());
        var root = document.RootElement;
        var issued = DateTimeOffset.Parse(root.GetProperty("issuedAt").GetString()!);
        var expires = DateTimeOffset.Parse(root.GetProperty("expiresAt").GetString()!);
        Trust.VerifyHealth(root, host, floor, eternal, issued, nonce);
        var received = Environment.TickCount64;
        // The round trip must take 0 to 3000 ms, and the document must still be valid after it.
        // Example: issued 12:00:00 and a round trip of 800 ms means expiresAt must be after
        // 12:00:00.8.
        if (received - start is < 0 or > 3000 || expires <= issued.AddMilliseconds(received - start))
            throw new InvalidDataException("HEALTH_CHALLENGE_TIMEOUT");
        // Checked after verification, so a caller that cancelled installs no anchor.
        ct.ThrowIfCancellationRequested();
        lock (this)
        {
            // Keeps only the anchor with the latest receive tick, so challenges that finish out of
            // order never move the clock back to an older sample.
            if (_anchor is null || received >= _anchor.Received)
                Volatile.Write(ref _anchor, new Anchor(issued, expires, received));
        }
        // Cloned because document is disposed when the method returns.
        return root.Clone();
    }

    /// <summary>
    /// Groups the exception kinds that a failed probe, including Challenge and its JSON and date
    /// parsing, can throw.
    /// </summary>
    internal static bool IsProbeFailure(Exception ex) => ex
        is HttpRequestException
        or IOException
        or OperationCanceledException
        or InvalidDataException
        or JsonException
        or FormatException
        or InvalidOperationException
        or KeyNotFoundException
        or ArgumentException;

    /// <summary>
    /// Builds a handler with no redirects, cookies, proxy or decompression, limited to TLS 1.2 and
    /// 1.3.
    /// </summary>
    internal SocketsHttpHandler Transport() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(6),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        AutomaticDecompression = DecompressionMethods.None,
        SslOptions =
        {
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            RemoteCertificateValidationCallback = delegate(object _, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
            {
                // Rejects the certificate when no trusted time exists yet or when any error other
                // than a chain error is reported. Chain errors alone are allowed because the chain
                // is built again below at the trusted time.
                if (certificate is not X509Certificate2 leaf || chain is null || Now is not { } now ||
                    (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                {
                    return false;
                }
                using var verifier = new X509Chain();
                // Checks validity against Now instead of the local system clock.
                verifier.ChainPolicy.VerificationTime = now.UtcDateTime;
                verifier.ChainPolicy.RevocationMode = chain.ChainPolicy.RevocationMode;
                // Requires the server-authentication extended key usage.
                verifier.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
                verifier.ChainPolicy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
                // Supplies the presented intermediates, skipping the leaf itself, so the rebuild
                // can find them.
                foreach (var element in chain.ChainElements)
                    if (!element.Certificate.Equals(leaf)) verifier.ChainPolicy.ExtraStore.Add(element.Certificate);
                return verifier.Build(leaf);
            }
        }
    };

    /// <summary>
    /// Received is the Environment.TickCount64 value when the reply was accepted.
    /// </summary>
    private sealed record Anchor(DateTimeOffset Issued, DateTimeOffset Expires, long Received);
    private Anchor? _anchor;
}
/// <summary>
/// Wraps only the system-proxy failures caught in EnableSystemSettings.
/// </summary>
public sealed class SystemProxySetupException : Exception
{
    public SystemProxySetupException(Exception cause) : base("SYSTEM_PROXY_SETUP", cause) { }
}

public sealed partial class DesktopProxySession : IAsyncDisposable
{
    private readonly LocalStorage _storage;
    private readonly WindowsSystemProxy _preferences;
    private IProxyTransport? _transport;
    private ProxyReadActivity? _activity;
    private LocalHttpProxy? _proxy;
    private ProcessUsage.ProcessTrafficMeter? _meter;
    private PhysicalPath _physical;
    private Node? _active;
    private ConnectionTrace? _transferTrace;
    private Func<ReconnectMode>? _reconnectMode;
    private readonly DiagnosticFlowWitness diagnosticWitness = new();
    private readonly ActivityWake wake = new();
    /// <summary>
    /// Guards _active, _activity, _transport and _physical, and the diagnostic witness, so readers
    /// see one consistent node/transport pair.
    /// </summary>
    private readonly object swapGate = new();
    public DesktopProxySession(LocalStorage storage) : this(storage, new(storage)) { }
    internal DesktopProxySession(LocalStorage storage, WindowsSystemProxy preferences)
    {
        _storage = storage; _preferences = preferences;
    }
    public int DiagnosticBoundPort => _proxy?.BoundPort ?? 0;
    public int DiagnosticPort => _proxy?.Port ?? 0;
    /// <summary>
    /// Returns false unless flow belongs to the active node. Otherwise it arms the witness or, when
    /// finish is true, completes it.
    /// </summary>
    public bool CheckFlow(DiagnosticFlow flow, bool finish)
    {
        lock (swapGate)
            return _active?.Id == flow.NodeId &&
                (finish ? diagnosticWitness.Finish(flow) : diagnosticWitness.Arm(flow));
    }
    public void RecordTransfers(string reason)
    {
        // Records a sample only when an active node, a trace and a sample all exist.
        if (_active is not null && _transferTrace is not null && SampleTransfers() is { } transfer)
            _transferTrace.ForNode(_active).Record("PROXY_TRANSFER", reason, usage: transfer);
    }
    public ProxyTransferSample? SampleTransfers() => _proxy?.SampleTransfers();
    public long Received => _proxy?.Received ?? 0;
    public long Sent => _proxy?.Sent ?? 0;
    public Task<bool> WaitForOutcomes(int timeout, CancellationToken ct) => wake.Wait(timeout, ct);
    public void WakeOnRead(string nodeId, long since)
    {
        lock (swapGate)
            if (_active?.Id == nodeId) _activity?.Outcomes.WakeOnRead(since);
    }
    /// <summary>
    /// Expects an active node and activity to be in place.
    /// </summary>
    public AttachedOutcomes Outcomes()
    {
        lock (swapGate)
            return new(_active!.Id, _activity!.Outcomes.Snapshot());
    }
    public void Acknowledge(string nodeId, long through)
    {
        lock (swapGate)
            if (_active?.Id == nodeId) _activity?.Outcomes.Acknowledge(through);
    }
    public long LatestFailure => _activity?.Outcomes.LatestFailure ?? 0;
    public long ProxyActivity => _activity?.Sequence ?? 0;
    /// <summary>
    /// Enables the system proxy right after the listener is ready.
    /// </summary>
    public Task<Node> Start(Node node, RoutingMode mode, string? geo,
        CancellationToken ct, ConnectionTrace trace,
        Func<(ReconnectMode, IReadOnlyList<Node>)>? recoverySnapshot = null) =>
        Start(node, mode, geo, ct, trace, recoverySnapshot, deferSystemSettings: false);
    public async Task<Node> Start(Node node, RoutingMode mode, string? geo,
        CancellationToken ct, ConnectionTrace trace,
        Func<(ReconnectMode, IReadOnlyList<Node>)>? recoverySnapshot,
        bool deferSystemSettings)
    {
        // Start always begins on the on-demand physical path.
        var path = PhysicalPath.OnDemand;
        var rules = mode == RoutingMode.Rule
            ? (await TunnelRules.Load(geo ?? throw new InvalidDataException("GEO_DIRECTORY"), ct)).Parse(ct)
            : null;
        // With no recovery source, reconnection is off and the only candidate is the starting
        // node.
        recoverySnapshot ??= () => (ReconnectMode.Off, new[] { node });
        var ready = await StartListener(node, path, rules, trace, recoverySnapshot, ct);
        // Checked before touching system settings, so a cancelled start leaves the system proxy as
        // it was.
        ct.ThrowIfCancellationRequested();
        if (!deferSystemSettings)
            await EnableSystemSettings(trace, ct);
        return ready.Node;
    }

    /// <summary>
    /// Runs the enable on the thread pool with the listener's port. Only IO, Win32 and access
    /// errors are traced as FAIL and wrapped; other exceptions pass through with no trace entry.
    /// </summary>
    public async Task EnableSystemSettings(ConnectionTrace trace, CancellationToken ct)
    {
        try
        {
            await Task.Run(() => _preferences.Enable(_proxy!.Port), ct);
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException)
        {
            trace.ForNode(_active!).Record("SYSTEM_PROXY", "FAIL", ex);
            throw new SystemProxySetupException(ex);
        }
        trace.ForNode(_active!).Record("SYSTEM_PROXY", "READY");
    }

    /// <summary>
    /// Takes at most 2048 deltas per call; gives an empty array when no meter exists.
    /// </summary>
    public ProcessUsage.ProcessTrafficDelta[] Drain() => _meter?.Drain(2048) ?? [];

    /// <summary>
    /// Replaces with no expected-transport check.
    /// </summary>
    public Task Replace(Node node, PhysicalPath path, IProxyTransport verified) =>
        ReplaceCurrent(node, path, verified, null);

    /// <summary>
    /// Swaps transports only if expected is null or still current and TryReplace accepts the read
    /// and idle conditions. The transport that loses is always disposed: the old one on success,
    /// the verified candidate on failure.
    /// </summary>
    private async Task<bool> ReplaceCurrent(Node node, PhysicalPath path, IProxyTransport verified,
        IProxyTransport? expected, long? expectedReads = null, long? idleSince = null)
    {
        bool installed;
        IProxyTransport? old;
        lock (swapGate)
        {
            installed = expected is null || ReferenceEquals(expected, _transport);
            var replaced = installed ? _activity!.TryReplace(verified, expectedReads, idleSince) : null;
            installed = replaced is not null;
            if (replaced is not null)
            {
                // Flows armed for the previous transport must not carry over to the new one.
                diagnosticWitness.Reset();
                old = replaced; _transport = verified; _physical = path; _active = node;
                _proxy!.UsePhysicalPath(path);
            }
            else old = verified;
        }
        // Disposed outside the lock so slow teardown never blocks swapGate readers.
        await old.DisposeAsync();
        return installed;
    }

    public async ValueTask DisposeAsync()
    {
        // The finally block still disposes the listener and transport if the preferences cleanup
        // throws.
        try { await Task.Run(_preferences.Dispose); }
        finally
        {
            if (_proxy != null) await _proxy.DisposeAsync();
            if (_transport != null) await _transport.DisposeAsync();
        }
    }
}

public sealed record DiagnosticFlow(Guid Ticket, string NodeId, int SourcePort, string Destination);

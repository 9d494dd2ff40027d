/*
 * Finds a verified service origin by probing candidate hosts in parallel batches, and caches that
 * origin until its health record expires. Every API call then goes to that origin. RequestScoped
 * is the shared path for those calls: it resolves the entrance and attaches either a login-attempt
 * header or the stored session cookie. It also caps and parses the JSON envelope, wipes local
 * session data on 401, and stores a rotated session cookie only if the stored session has not
 * changed meanwhile. The discovery semaphore guards origin, verifiedUntil, the floors and the
 * discovered hosts. catalogueGate guards catalogueRevision, so only the newest LoadCatalogue call
 * may save its snapshot.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Nortavia.Core;

/// <summary>
/// Owns three HttpClients: http and assets share one transport that only http is built to
/// dispose, and bootstrap has a handler of its own unless one is injected, so Dispose releases
/// everything once.
/// </summary>
public sealed class ControlApi : IDisposable
{
    private readonly LocalStorage storage;
    private readonly HttpClient http;
    /// <summary>
    /// Shares the transport without owning it and allows two minutes, for rule files that are
    /// larger than API replies.
    /// </summary>
    private readonly HttpClient assets;
    private readonly HttpClient bootstrap;
    private readonly ControlClock clock = new();
    /// <summary>
    /// When a handler is supplied, Rediscover does nothing and Entrance's cache check may fall back
    /// to system time.
    /// </summary>
    private readonly bool injectedTransport;
    /// <summary>
    /// Held by Entrance and Rediscover, so discovery state is never changed by two callers at once.
    /// </summary>
    private readonly SemaphoreSlim discovery = new(1);
    private readonly object catalogueGate = new();
    /// <summary>
    /// Hosts from the last accepted health record, tried before the Trust candidates on the next
    /// discovery.
    /// </summary>
    private readonly List<string> discovered = [];
    private Uri? origin;
    /// <summary>
    /// The cached origin is reused only while more than 15 seconds remain before this time.
    /// </summary>
    private DateTimeOffset verifiedUntil;
    /// <summary>
    /// Minimum generations passed to probes and health checks; they only ever rise and are
    /// persisted under "floors".
    /// </summary>
    private int floor, eternalFloor;
    /// <summary>
    /// Incremented at the start of each LoadCatalogue call; a call saves its snapshot only if its
    /// revision is still the latest.
    /// </summary>
    private long catalogueRevision;
    private bool floorsLoaded;

    public ControlApi(LocalStorage storage, HttpMessageHandler? handler = null)
    {
        this.storage = storage;
        injectedTransport = handler is not null;
        var transport = handler ?? clock.Transport();
        http = new HttpClient(transport) { Timeout = TimeSpan.FromSeconds(20) };
        assets = new HttpClient(transport, false) { Timeout = TimeSpan.FromMinutes(2) };
        // Without an injected handler, the first probes use their own handler with no redirects,
        // cookies or proxy and a 3-second connect timeout.
        bootstrap = handler is null ? new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
        }) : new HttpClient(handler, false);
        foreach (var client in new[] { http, assets, bootstrap })
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Nortavia-Windows/1.1.40 Native/1");
        }
    }

    /// <summary>
    /// Runs at most once, on the first call that completes without throwing. A missing entry leaves
    /// both floors at zero. "[3,1]" sets floor 3 and eternalFloor 1, while "[3]" or "[-1,0]" is
    /// rejected. Bad or unreadable data surfaces as LoginFailureException with LocalTrustState.
    /// </summary>
    private void LoadEntranceFloors()
    {
        if (floorsLoaded) return;
        try
        {
            if (storage.Secret("floors") is { } raw)
            {
                var values = JsonSerializer.Deserialize<int[]>(raw);
                if (values is not { Length: 2 } || values[0] < 0 || values[1] < 0)
                    throw new InvalidDataException("INVALID_ENTRANCE_FLOORS");
                floor = values[0];
                eternalFloor = values[1];
            }
            floorsLoaded = true;
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or IOException
            or Win32Exception or UnauthorizedAccessException)
        {
            throw new LoginFailureException(LoginFailure.LocalTrustState, error);
        }
    }

    /// <summary>
    /// Exposes the session only as its SHA-256 key, the same form stored in Catalogue.SessionOwner.
    /// </summary>
    public string? SessionIdentity =>
        storage.Secret("session") is { } session ? SessionKey(session) : null;
    public bool HasSession => storage.Secret("session") is not null;
    /// <summary>
    /// Checks the declared Content-Length up front, then checks again while reading, because the
    /// length can be absent or wrong. With max 65,536 and 70,000 bytes sent without a length, the
    /// read fails once the running total would pass 65,536. Progress is reported at the start, at
    /// most every 100 ms, and once more at the end.
    /// </summary>
    public static async Task<byte[]> Bounded(HttpResponseMessage response, int max,
        CancellationToken ct, IProgress<AssetDownloadProgress>? progress = null)
    {
        if (response.Content.Headers.ContentLength > max) throw new InvalidDataException("HTTP_SIZE");
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        progress?.Report(new AssetDownloadProgress("下载规则", 0,
            response.Content.Headers.ContentLength));
        var watch = Stopwatch.StartNew();
        long reported = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) is not 0)
        {
            // The check comes before the write, so the buffer never grows past max.
            if (output.Length + read > max) throw new InvalidDataException("HTTP_SIZE");
            output.Write(buffer, 0, read);
            if (progress is not null && watch.ElapsedMilliseconds >= 100)
            {
                progress.Report(new AssetDownloadProgress("下载规则", output.Length,
                    response.Content.Headers.ContentLength));
                watch.Restart();
                reported = output.Length;
            }
        }
        // Sends a final report only when the last periodic report did not already show the final
        // length; an empty body gets just the initial report.
        if (progress is not null && reported != output.Length)
            progress.Report(new AssetDownloadProgress("下载规则", output.Length,
                response.Content.Headers.ContentLength));
        return output.ToArray();
    }
    /// <summary>
    /// Unauthenticated GET capped at 64 KiB; the root is cloned so it outlives the disposed
    /// document.
    /// </summary>
    private async Task<JsonElement> Public(Uri uri, CancellationToken ct)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await Bounded(response, 64 * 1024, ct));
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Never transient once the caller has cancelled. Transient cases are failures with no status,
    /// 408, 5xx, HttpIOException, and timeouts surfacing as OperationCanceledException; other 4xx
    /// statuses are not retried.
    /// </summary>
    public static bool IsTransient(Exception error, CancellationToken ct) => !ct.IsCancellationRequested
        && (error is HttpRequestException
            { StatusCode: null or HttpStatusCode.RequestTimeout or >= HttpStatusCode.InternalServerError } or HttpIOException
            or OperationCanceledException);
    /// <summary>
    /// Zeroes verifiedUntil so the next Entrance probes again; origin is kept but is then sorted
    /// last among the candidates.
    /// </summary>
    private async Task Rediscover(CancellationToken ct)
    {
        if (injectedTransport) return;
        await discovery.WaitAsync(ct);
        try { verifiedUntil = default; } finally { discovery.Release(); }
    }
    /// <summary>
    /// Makes up to three attempts, forcing rediscovery and then waiting 1 s after the first
    /// transient failure and 3 s after the second. The third failure, or any non-transient error,
    /// propagates.
    /// </summary>
    public async Task<T> RetryTransient<T>(Func<CancellationToken, Task<T>> operation, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return await operation(ct); }
            catch (Exception error) when (attempt < 2 && IsTransient(error, ct))
            {
                await Rediscover(ct);
                await Task.Delay(TimeSpan.FromSeconds(attempt is 0 ? 1 : 3), ct);
            }
        }
    }
    public async Task<Uri> Entrance(CancellationToken ct)
    {
        await discovery.WaitAsync(ct);
        try
        {
            LoadEntranceFloors();
            // The cache check takes its time from clock.Now, or system time only with an injected
            // transport. If no time is available, the cache is skipped and probing runs.
            if (origin is { } cached && (clock.Now ?? (injectedTransport ? DateTimeOffset.UtcNow : null)) is { } now && verifiedUntil > now.AddSeconds(15)) return cached;
            // One 18-second budget covers every probing round in this call.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(18));
            // OrderBy is stable and puts false before true, so only the current origin moves to
            // the end. For example, discovered [a,b], candidates [b,c] and origin b give [a,c,b].
            var hosts = discovered.Concat(Trust.Candidates(floor, clock.Now ?? DateTimeOffset.UtcNow)).Distinct()
                .OrderBy(host => host == origin?.Host).ToArray();
            // Probes three hosts at a time, each round limited to 9 s; two rounds that use their
            // full time exhaust the overall deadline.
            for (int offset = 0; offset < hosts.Length && !deadline.IsCancellationRequested; offset += 3)
            {
                using var round = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                round.CancelAfter(TimeSpan.FromSeconds(9));
                // For each host, probing tries these steps in turn and moves to the next only on a
                // probe failure: an https challenge via bootstrap, then the http challenge, then
                // an https challenge via the main client, then the signed domain-health check. Any
                // probe failure along the way yields a null result for that host.
                var tasks = hosts.Skip(offset).Take(3).Select(async host =>
                {
                    try
                    {
                        try
                        {
                            return (host, (JsonElement?)await clock.Challenge(bootstrap, "https", host,
                                floor, eternalFloor, round.Token));
                        }
                        catch (Exception error) when (!round.IsCancellationRequested &&
                             ControlClock.IsProbeFailure(error)) { }

                        // This result is discarded; the call must still complete without throwing
                        // for the ladder to reach the https challenge over the main client.
                        await clock.Challenge(bootstrap, "http", host, floor, eternalFloor, round.Token);
                        try
                        {
                            return (host, (JsonElement?)await clock.Challenge(http, "https", host,
                                floor, eternalFloor, round.Token));
                        }
                        catch (Exception error) when (!round.IsCancellationRequested &&
                             ControlClock.IsProbeFailure(error)) { }

                        // Last resort: the health document itself, checked against the host, the
                        // floors and the clock time, with no time giving CLOCK_EXPIRED.
                        var health = await Public(new Uri("https://" + host +
                            "/api/client/v3/domain-health"), round.Token);
                        Trust.VerifyHealth(health, host, floor, eternalFloor,
                            clock.Now ?? throw new InvalidDataException("CLOCK_EXPIRED"));
                        return (host, (JsonElement?)health);
                    }
                    catch (Exception error) when (ControlClock.IsProbeFailure(error))
                    {
                        return (host, null as JsonElement?);
                    }
                }).ToList();
                // Takes results in completion order; the first host with a health record wins and
                // null results are skipped.
                while (tasks.Count > 0)
                {
                    var done = await Task.WhenAny(tasks); tasks.Remove(done);
                    var result = await done;
                    if (result.Item2 is not { } health) continue;
                    // Cancels the rest of the round and waits for it, so no probe of this round is
                    // still running when the lock is released.
                    round.Cancel(); await Task.WhenAll(tasks);
                    // A caller cancellation that arrives after a win still throws rather than
                    // adopting the host.
                    ct.ThrowIfCancellationRequested();
                    // Floors never fall: with floor 4 and generation 3 in the record, floor stays
                    // 4.
                    floor = Math.Max(floor, health.GetProperty("generation").GetInt32());
                    eternalFloor = Math.Max(eternalFloor, health.GetProperty("eternalGeneration").GetInt32());
                    storage.Secret("floors", JsonSerializer.Serialize(new[] { floor, eternalFloor }));
                    discovered.Clear();
                    // Replaces the discovered list, keeping only the text before the first '@' of
                    // each entry.
                    foreach (var item in health.GetProperty("domains").EnumerateArray())
                        discovered.Add(item.GetString()!.Split('@')[0]);
                    origin = new Uri("https://" + result.Item1);
                    verifiedUntil = DateTimeOffset.Parse(health.GetProperty("expiresAt").GetString()!);
                    return origin;
                }
            }
            // A caller cancellation throws OperationCanceledException. Otherwise, exhausted hosts
            // or the deadline give ENTRANCE_UNAVAILABLE, which IsTransient treats as retryable.
            ct.ThrowIfCancellationRequested();
            throw new HttpRequestException("ENTRANCE_UNAVAILABLE");
        }
        finally { discovery.Release(); }
    }
    public async Task<JsonElement> Request(string path, string method = "GET",
        object? body = null, CancellationToken ct = default) =>
        (await RequestScoped(path, method, body, ct, acceptSessionCookie: true)).Response;

    /// <summary>
    /// Sends the request over connections opened through a transport built from the given node,
    /// with a 22-second limit. The entrance URL and stored cookie are still used, and the transport
    /// and handler are disposed when the call ends.
    /// </summary>
    public async Task<JsonElement> TemporaryRequest(Node front, object? body, CancellationToken ct)
    {
        await using var transport = TransportFactory.Create(front, PhysicalPath.OnDemand);
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectCallback = async (context, token) =>
                await transport.Open(context.DnsEndPoint.Host, context.DnsEndPoint.Port, false, token),
        };
        using var throughFront = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(22) };
        throughFront.DefaultRequestHeaders.UserAgent.ParseAdd("Nortavia-Windows/1.1.40 Native/1");
        return (await RequestScoped("/api/client/v1/temporary-proxies", "POST", body, ct,
            acceptSessionCookie: true, through: throughFront)).Response;
    }

    /// <summary>
    /// Returns the data element and the session the response belongs to: the one sent, or the
    /// rotated one that was stored.
    /// </summary>
    private async Task<(JsonElement Response, string? Owner)> RequestScoped(string path, string method = "GET",
        object? body = null, CancellationToken ct = default, string? loginAttempt = null,
        bool acceptSessionCookie = true, HttpClient? through = null)
    {
        // Restricting paths to /api/ keeps new Uri(entrance, path) on the entrance host.
        if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            throw new ArgumentException("API_PATH");
        var login = loginAttempt is not null;
        var entrance = await Entrance(ct);
        var session = storage.Secret("session");
        var ownerSession = session;
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(entrance, path));
        // A login attempt never sends the existing session cookie.
        if (loginAttempt is not null) request.Headers.Add("X-NortaVia-Login-Attempt", loginAttempt);
        else if (session is not null) request.Headers.Add("Cookie", "nortavia_customer_session=" + session);
        if (body is not null) request.Content = new StringContent(
            JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await (through ?? http).SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
        // For a login, 408 and 5xx raise HttpRequestException, which stays retryable; any other
        // failure becomes a LoginFailureException built from the response.
        if (login && response.StatusCode is HttpStatusCode.RequestTimeout
            or >= HttpStatusCode.InternalServerError)
            response.EnsureSuccessStatusCode();
        if (login && !response.IsSuccessStatusCode) throw await LoginFailureException.FromResponse(response, ct);
        // Clears local data only if the stored session is still the one sent, so a newer session
        // saved meanwhile survives; SESSION_EXPIRED is thrown either way.
        if (response.StatusCode is HttpStatusCode.Unauthorized)
        {
            if (storage.Secret("session") == session)
            {
                storage.Secret("session", null);
                storage.Secret("snapshot", null);
                storage.Secret("temporary-catalog", null);
            }
            throw new InvalidDataException("SESSION_EXPIRED");
        }
        response.EnsureSuccessStatusCode();
        // Caps the reply at 4 MiB; the envelope must carry success true, and a missing "success"
        // field makes GetProperty throw.
        using var document = JsonDocument.Parse(await Bounded(response, 4 * 1024 * 1024, ct));
        var root = document.RootElement;
        if (!root.GetProperty("success").GetBoolean()) throw new InvalidDataException("REQUEST_FAILED");
        // Takes up a rotated cookie; for a login, a malformed cookie becomes SessionNotSaved,
        // while elsewhere InvalidDataException propagates.
        if (acceptSessionCookie && response.Headers.TryGetValues("Set-Cookie", out var cookies))
        {
            string? next;
            try { next = SessionCookie(cookies); }
            catch (InvalidDataException error) when (login)
            {
                throw new LoginFailureException(LoginFailure.SessionNotSaved, error);
            }
            // Stores the cookie only if the session is unchanged since the request; a login that
            // brings a new session also drops the previous account's snapshot and temporary
            // catalogue.
            if (next is not null && storage.Secret("session") == session)
            {
                if (login && session != next) { storage.Secret("snapshot", null); storage.Secret("temporary-catalog", null); }
                storage.Secret("session", next);
                ownerSession = next;
            }
        }
        // A reply without "data" yields a default element whose ValueKind is Undefined.
        return (root.TryGetProperty("data", out var data) ? data.Clone() : default, ownerSession);
    }
    /// <summary>
    /// Splits combined header values only at a comma followed by a token and '=', so commas inside
    /// Expires dates do not split cookies. "nortavia_customer_session=abc; Path=/; Secure" gives
    /// "abc". The same cookie sent twice, without Secure, or with characters outside the allowed
    /// set throws. No session cookie at all gives null.
    /// </summary>
    private static string? SessionCookie(IEnumerable<string> headers)
    {
        string? cookie = null;
        foreach (var header in headers)
        {
            foreach (var item in Regex.Split(header, @",[ \t]*(?=[A-Za-z0-9!#$%&'*+\-.^_~|]+\=)"))
            {
                var parts = item.Split(';', StringSplitOptions.TrimEntries);
                var value = parts[0].Split('=', 2);
                if (value[0] is not "nortavia_customer_session") continue;
                if (cookie is not null || value.Length != 2 ||
                    !Regex.IsMatch(value[1], @"\A[A-Za-z0-9._~-]{1,4096}\z") ||
                    !parts.Skip(1).Contains("Secure", StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException("SESSION_COOKIE");
                cookie = value[1];
            }
        }
        return cookie;
    }
    /// <summary>
    /// Accepts only the two rule paths. One two-minute deadline covers both finding the entrance
    /// and the download. The file must be non-empty and begin with a newline byte.
    /// </summary>
    public async Task<byte[]> Asset(string path, int maximum, CancellationToken ct,
        IProgress<AssetDownloadProgress>? progress = null)
    {
        if (path is not "/sub/geo/geosite.dat" and not "/sub/geo/geoip.dat")
            throw new ArgumentException("ASSET_PATH");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            var origin = await Entrance(deadline.Token);
            progress?.Report(new AssetDownloadProgress("连接规则下载服务", 0, null));
            using var response = await assets.GetAsync(new Uri(origin, path),
                HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            var value = await Bounded(response, maximum, deadline.Token, progress);
            if (value.Length == 0 || value[0] != (byte)'\n') throw new InvalidDataException("ASSET_FORMAT");
            return value;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("ASSET_TIMEOUT");
        }
    }

    /// <summary>
    /// Gives a 64-character uppercase hex SHA-256 of the UTF-8 session.
    /// </summary>
    private static string SessionKey(string session) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(session)));

    /// <summary>
    /// Returns false for untagged catalogues, after logout, or once a different session is stored.
    /// </summary>
    public bool OwnsCatalogue(Catalogue value) =>
        value.SessionOwner is not null && storage.Secret("session") is { } session &&
        value.SessionOwner == SessionKey(session);

    public async Task<Catalogue> LoadCatalogue(CancellationToken ct)
    {
        long revision;
        // The revision is claimed before any network call, so a later call always supersedes this
        // one.
        lock (catalogueGate) revision = ++catalogueRevision;
        var owned = await RequestScoped("/api/client/v1/bootstrap", ct: ct);
        var document = owned.Response;
        // The session that fetched the bootstrap must still be the stored one, otherwise the
        // catalogue belongs to another login.
        if (owned.Owner is null || storage.Secret("session") != owned.Owner) throw new CatalogueChangedException();
        if (document.GetProperty("apiVersion").GetInt32() != 1 ||
            document.GetProperty("subscription").GetProperty("managed").GetBoolean() != true)
            throw new InvalidDataException("BOOTSTRAP_FORMAT");
        // Makes sure a verified entrance exists, probing again if the cache has lapsed, before the
        // profile host is checked with Trust.Host.
        await Entrance(ct);
        var profile = new Uri(document.GetProperty("subscription").GetProperty("profileUrl").GetString()!);
        // The profile URL must be https on port 443 with no userinfo or fragment, and its host
        // must pass Trust.Host.
        if (profile.Scheme != "https" || profile.Port != 443 || profile.UserInfo.Length != 0 ||
            profile.Fragment.Length != 0 || !Trust.Host(profile.IdnHost)) throw new InvalidDataException("PROFILE_ORIGIN");
        // Drops every "format" parameter and appends format=json, so "?token=x&format=yaml"
        // becomes "token=x&format=json".
        var parameters = profile.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(item => Uri.UnescapeDataString(item.Split('=')[0]) is not "format").Append("format=json");
        var builder = new UriBuilder(profile) { Query = string.Join('&', parameters) };
        using var response = await http.GetAsync(builder.Uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var profileDocument = JsonDocument.Parse(await Bounded(response, 4 * 1024 * 1024, ct));
        var nodes = Node.Parse(profileDocument.RootElement);
        var snapshot = JsonSerializer.Serialize(new { bootstrap = document, profile = profileDocument.RootElement,
            savedAt = DateTimeOffset.UtcNow });
        // If call A takes revision 1 and call B takes revision 2 before A finishes, A throws
        // CatalogueChangedException here and stores nothing.
        lock (catalogueGate)
        {
            ct.ThrowIfCancellationRequested();
            if (revision != catalogueRevision ||
                !storage.TryStoreCatalogueSnapshot(owned.Owner, snapshot))
                throw new CatalogueChangedException();
        }
        // Tags the catalogue with the owner's key so OwnsCatalogue can later match it to the
        // stored session.
        return new(document, profileDocument.RootElement.Clone(), nodes)
        {
            SessionOwner = SessionKey(owned.Owner),
        };
    } 
    /// <summary>
    /// Skips RequestScoped, so there is no success-envelope check, no 401 cleanup and no cookie
    /// rotation; the whole document, capped at 64 KiB, is returned.
    /// </summary>
    public async Task<JsonElement> Updates(CancellationToken ct)
    {
        var entrance = await Entrance(ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(entrance,
            "/api/client/v1/windows/releases/latest"));
        request.Headers.Add("X-NortaVia-Client-Family", "native");
        if (storage.Secret("session") is { } session)
            request.Headers.Add("Cookie", "nortavia_customer_session=" + session);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await Bounded(response, 64 * 1024, ct));
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Signs in once under one login-attempt id, which every retry of a transient failure repeats,
    /// so the server can tell a retry from a second sign-in; the cookie is never sent and
    /// RequestScoped stores the session the reply sets. A rejection arrives as the
    /// LoginFailureException RequestScoped builds; an unreachable entrance, a timeout or a broken
    /// connection get their own reasons, and a reply that set no session is SessionNotSaved.
    /// </summary>
    public async Task Login(string email, string password, CancellationToken ct)
    {
        var attempt = Guid.NewGuid().ToString("N");
        try
        {
            await RetryTransient(token => RequestScoped("/api/auth/login", "POST", new { email, password }, token,
                loginAttempt: attempt), ct);
        }
        catch (HttpRequestException error) when (error.Message == "ENTRANCE_UNAVAILABLE")
        { throw new LoginFailureException(LoginFailure.EntranceUnavailable, error); }
        catch (Exception error) when (!ct.IsCancellationRequested && (error is OperationCanceledException or TimeoutException
            || error is HttpRequestException { StatusCode: HttpStatusCode.RequestTimeout }))
        { throw new LoginFailureException(LoginFailure.RequestTimedOut, error); }
        catch (HttpRequestException error) when (error.StatusCode is null)
        { throw new LoginFailureException(LoginFailure.ConnectionFailed, error); }
        catch (HttpRequestException error)
        { throw new LoginFailureException(LoginFailure.ServiceError, error); }
        catch (HttpIOException error)
        { throw new LoginFailureException(LoginFailure.ConnectionFailed, error); }
        if (!HasSession) throw new LoginFailureException(LoginFailure.SessionNotSaved);
    }
    /// <summary>
    /// Local session, snapshot, temporary catalogue and origin are cleared even if the server call
    /// fails; with origin null, the next Entrance probes again.
    /// </summary>
    public async Task Logout(CancellationToken ct)
    {
        try { await RequestScoped("/api/auth/logout", "POST", new { }, ct, acceptSessionCookie: false); }
        finally { storage.Secret("session", null); storage.Secret("snapshot", null); storage.Secret("temporary-catalog", null); origin = null; }
    }
    public void Dispose() { bootstrap.Dispose(); assets.Dispose(); http.Dispose(); }
    /// <summary>
    /// SessionOwner is internal, set only by LoadCatalogue, and is left out of Deconstruct.
    /// </summary>
    public sealed record Catalogue
    {
        public Catalogue(JsonElement Bootstrap, JsonElement Profile, IReadOnlyList<Node> Nodes)
        {
            this.Bootstrap = Bootstrap;
            this.Profile = Profile;
            this.Nodes = Nodes;
        }
        public JsonElement Bootstrap { get; init; }
        public JsonElement Profile { get; init; }
        public IReadOnlyList<Node> Nodes { get; init; }
        internal string? SessionOwner { get; init; }
        public void Deconstruct(out JsonElement Bootstrap, out JsonElement Profile,
            out IReadOnlyList<Node> Nodes)
        {
            Bootstrap = this.Bootstrap;
            Profile = this.Profile;
            Nodes = this.Nodes;
        }
    }
}

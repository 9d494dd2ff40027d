/*
 * Parses a server update notice into a ClientUpdate only after its identity fields, its validity
 * window and its Ed25519 signature all pass, then downloads the installer it names. Download fixes
 * a ten-minute budget and hands off to DownloadWithin, which turns an expired budget into an
 * IOException. DownloadCore streams the body into a .part file while counting bytes, hashing and
 * reporting progress. The final file appears only after both size and SHA-256 match the parsed
 * notice, and on any failure the .part file is removed.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nortavia.Core;

public sealed record ClientUpdate(string Version, long Code, string FileName, string Hash, long Size, Uri Url, string ExpiresAt, JsonElement Manifest)
{
    /// <summary>
    /// Every failed check throws InvalidDataException, so a notice yields either a fully checked
    /// update or nothing. When key is given it replaces Trust.PublicKey for the signature check.
    /// </summary>
    public static ClientUpdate Parse(JsonElement j, DateTimeOffset now, byte[]? key = null)
    {
        string S(string n) => j.GetProperty(n).GetString()!;
        var code = j.GetProperty("version_code").GetInt64();
        var size = j.GetProperty("expected_bytes").GetInt64();
        var url = new Uri(S("url"));
        // Size must lie between 1024 and 1073741824 bytes. The URL must be exactly the release
        // download path on port 443, with the notice's own code as the query: code 42 requires
        // "?v=42".
        if (S("platform") != "windows" || S("key_id") != "client-control-2026-08-ba2da1c8aa010038" || !Regex.IsMatch(S("version"), "^[0-9]+\\.[0-9]+\\.[0-9]+$") || code < 1 || size < 1024 || size > 1073741824
            || !Regex.IsMatch(S("sha256"), "^[a-f0-9]{64}$") || !Regex.IsMatch(S("file_name"), "^[A-Za-z0-9._-]{1,180}\\.(exe|zip)$")
            || url.Scheme != "https" || url.Port != 443 || url.UserInfo.Length != 0 || url.Fragment.Length != 0 || !Trust.Host(url.IdnHost)
            || url.AbsolutePath != "/api/client/v1/windows/releases/download" || url.Query != "?v=" + code
            || !j.GetProperty("channels").EnumerateArray().Any(x => x.GetString() == "*")
            || !j.GetProperty("abis").EnumerateArray().Any(x => x.GetString() is "x86_64" or "x64" or "amd64" or "*"))
            throw new InvalidDataException("UPDATE_IDENTITY");
        Trust.CheckTime(S("issued_at"), S("expires_at"), now);
        // names and values are paired by index into the signed payload, so both arrays must keep
        // the same order and length. The signed names differ from the JSON field names.
        var names = new[] { "platform", "channels", "abis", "version", "versionCode", "versionChannel", "fileName", "sha256", "expectedBytes", "downloadUrl", "downloadOrigin", "force", "publishedAt", "issuedAt", "expiresAt", "keyId" };
        var values = new object[] { S("platform"), j.GetProperty("channels"), j.GetProperty("abis"), S("version"), code, j.GetProperty("version_channel"), S("file_name"), S("sha256"), size, S("url"), url.GetLeftPart(UriPartial.Authority), j.GetProperty("force").GetBoolean(), S("published_at"), S("issued_at"), S("expires_at"), S("key_id") };
        if (!Ed25519.Verify(key ?? Trust.PublicKey, Trust.Canonical("lgring-windows-update-v1", names.Select((n, i) => new KeyValuePair<string, object>(n, values[i]))), Trust.Base64(S("signature"))))
            throw new InvalidDataException("UPDATE_SIGNATURE");
        // Clone keeps Manifest usable after the source JsonDocument is disposed.
        return new ClientUpdate(S("version"), code, S("file_name"), S("sha256"), size, url, S("expires_at"), j.Clone());
    }

    /// <summary>
    /// A manual check always prompts; otherwise the prompt is allowed only once the snooze time has
    /// passed.
    /// </summary>
    public static bool MayPrompt(ClientPreferences p, bool manual, DateTimeOffset now) => manual || now >= p.SnoozedUntil;

    public Task<string> Download(string directory, string? session, IProgress<double>? progress, CancellationToken ct, IProgress<UpdateDownloadProgress>? transfer = null)
    {
        return DownloadWithin(directory, session, progress, ct, TimeSpan.FromMinutes(10), transfer);
    }

    internal async Task<string> DownloadWithin(string directory, string? session, IProgress<double>? progress, CancellationToken ct, TimeSpan budget, IProgress<UpdateDownloadProgress>? transfer = null)
    {
        if (budget <= TimeSpan.Zero || budget > TimeSpan.FromMinutes(10))
            throw new ArgumentOutOfRangeException(nameof(budget));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(budget);
        try
        {
            // Only a cancellation caused by the deadline becomes UPDATE_TIMEOUT. When the caller's
            // token was cancelled, the OperationCanceledException passes through unchanged.
            return await DownloadCore(directory, session, progress, deadline.Token, transfer).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            throw new IOException("UPDATE_TIMEOUT", ex);
        }
    }

    private async Task<string> DownloadCore(string directory, string? session, IProgress<double>? progress, CancellationToken ct, IProgress<UpdateDownloadProgress>? transfer)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        var part = path + ".part";
        transfer?.Report(new UpdateDownloadProgress(UpdateDownloadStage.Connecting, 0, Size, 0));
        // With redirects, cookies and proxy turned off, the request goes only to the checked URL
        // and carries only the explicit session cookie.
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(12) };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        using var req = new HttpRequestMessage(HttpMethod.Get, Url);
        req.Headers.Add("Accept-Encoding", "identity");
        req.Headers.Add("X-NortaVia-Client-Family", "native");
        if (session is not null) req.Headers.Add("Cookie", "nortavia_customer_session=" + session);
        using var r = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A Content-Length that differs from Size is rejected before any body is read. A missing
        // Content-Length is allowed and is caught later by the byte count.
        if (r.StatusCode != System.Net.HttpStatusCode.OK || r.Content.Headers.ContentLength is long b && b != Size) throw new InvalidDataException("UPDATE_RESPONSE");
        try
        {
            await using var input = await r.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            long count = 0;
            // Starting at -100 makes the first chunk report at once, since any elapsed time minus
            // -100 is at least 100.
            long lastReport = -100;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                while (await input.ReadAsync(buffer, ct).ConfigureAwait(false) is var n and > 0)
                {
                    count += n;
                    // Reading stops as soon as the body exceeds Size, before the excess bytes are
                    // hashed or written.
                    if (count > Size) throw new InvalidDataException("UPDATE_SIZE");
                    hash.AppendData(buffer, 0, n);
                    await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    progress?.Report((double)count / Size);
                    if (clock.ElapsedMilliseconds - lastReport >= 100 || count == Size)
                    {
                        lastReport = clock.ElapsedMilliseconds;
                        // Reports are throttled to one per 100 ms, plus the final chunk. Speed is
                        // given only after 0.3 s: 3,000,000 bytes after 1.5 s gives 2,000,000
                        // bytes per second.
                        transfer?.Report(new UpdateDownloadProgress(UpdateDownloadStage.Downloading, count, Size, clock.Elapsed.TotalSeconds >= .3 ? count / clock.Elapsed.TotalSeconds : 0));
                    }
                }
                // Flush(true) forces the data to disk before the file is verified and moved.
                output.Flush(true);
            }
            ct.ThrowIfCancellationRequested();
            transfer?.Report(new UpdateDownloadProgress(UpdateDownloadStage.Verifying, count, Size, 0));
            // A short body also fails here. The digest is compared as lowercase hex, the only form
            // Parse accepts.
            if (count != Size || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != Hash) throw new InvalidDataException("UPDATE_HASH");
            ct.ThrowIfCancellationRequested();
            // Overwrites any older file of the same name. After the move, the finally block's
            // Delete finds no .part file and does nothing.
            File.Move(part, path, true);
            transfer?.Report(new UpdateDownloadProgress(UpdateDownloadStage.Ready, count, Size, 0));
            return path;
        }
        finally { File.Delete(part); }
    }
}

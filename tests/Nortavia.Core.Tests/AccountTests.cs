/*
 * Tests how a refused sign-in becomes a LoginFailure reason and how logout treats the local files.
 * The reason comes from the HTTP status, and only for a 403 also from a small JSON error code in
 * the body. The logout test gives ControlApi a handler that refuses every request, then checks
 * that the stored files are gone anyway. Each test gets its own temporary directory, which Dispose
 * deletes.
 */
using System.Net;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>A refused sign-in reaches the window as its reason, and signing out
/// clears the local session even when the service cannot be reached.</summary>
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test and every Theory row, so no two runs share this
    /// directory.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("nortavia-account-").FullName;

    /// <summary>
    /// The delete is recursive, so it succeeds whatever files a test leaves behind.
    /// </summary>
    public void Dispose() => Directory.Delete(directory, true);

    private const string Disabled = "{\"error\":{\"code\":\"ACCOUNT_DISABLED\"}}";

    /// <summary>
    /// Rows are status, body, padding and reason. A 403 maps to AccountDisabled only when the body
    /// is an object whose error.code is that exact string. A 400 with the same body still gives
    /// ServiceError. So do an array, a numeric code or HTML. With 9000 trailing spaces the body
    /// passes 8192 bytes, so the code is never read.
    /// </summary>
    [Theory]
    [InlineData(401, "", 0, LoginFailure.InvalidCredentials)]
    [InlineData(429, "", 0, LoginFailure.RateLimited)]
    [InlineData(422, "", 0, LoginFailure.InvalidInput)]
    [InlineData(400, Disabled, 0, LoginFailure.ServiceError)]      // only a 403 body is read
    [InlineData(403, Disabled, 0, LoginFailure.AccountDisabled)]
    [InlineData(403, "{\"error\":{\"code\":\"FORBIDDEN\"}}", 0, LoginFailure.ServiceError)]
    [InlineData(403, "{\"error\":{\"code\":7}}", 0, LoginFailure.ServiceError)]
    [InlineData(403, "[\"ACCOUNT_DISABLED\"]", 0, LoginFailure.ServiceError)]
    [InlineData(403, "<html>", 0, LoginFailure.ServiceError)]
    [InlineData(403, Disabled, 9000, LoginFailure.ServiceError)]   // over the 8 KiB read limit
    public async Task RefusedSignInIsMappedToItsReason(int status, string body, int padding, LoginFailure expected)
    {
        // The padding goes after the JSON, so the body stays valid JSON and only its length
        // changes. The cast lets any status number through.
        using var response = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body + new string(' ', padding)) };

        var failure = await LoginFailureException.FromResponse(response, CancellationToken.None);

        Assert.Equal(expected, failure.Reason);
    }

    [Fact]
    public async Task SignOutClearsTheLocalSessionWhenTheServiceIsUnreachable()
    {
        // Each file holds one byte, because the test only checks whether the files exist.
        string[] kept = ["session.dpapi", "snapshot.dpapi", "temporary-catalog.dpapi"];
        foreach (var name in kept) File.WriteAllBytes(Path.Combine(directory, name), [1]);
        using var api = new ControlApi(new LocalStorage(directory), new Refusing());

        // Logout is expected to fail with the request error, and the local clearing must already
        // have happened by then.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.Logout(CancellationToken.None));

        Assert.DoesNotContain(kept, name => File.Exists(Path.Combine(directory, name)));
    }

    /// <summary>Answers every request with 503, so no candidate entrance verifies.</summary>
    private sealed class Refusing : HttpMessageHandler
    {
        /// <summary>
        /// The answer is synchronous, so the test never touches the network.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
    }
}

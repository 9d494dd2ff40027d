/*
 * Tests ClientUpdate.Parse on one signed notice, checked against an explicit Ed25519 key and a
 * fixed clock. Notice rebuilds that notice with at most one field replaced. Each refused case then
 * shows which check throws and with which code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>An update notice is accepted only with its identity, validity window and
/// Ed25519 signature intact.</summary>
public sealed class ClientUpdateTests
{
    // RFC 8032 test key 1 (secret 9d61b19d...7f60), never the service's; the signature below is
    // that key's signature over the notice's canonical form, made once with a standard Ed25519 signer.
    private static readonly byte[] TestKey = Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
    /// <summary>
    /// The fixed clock is one minute after issued_at and inside the five-minute window, so the
    /// unaltered notice is current.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-01-01T00:01:00Z");

    private static JsonElement Notice(string? field = null, JsonNode? value = null)
    {
        // The base notice is signed. Any change made afterwards is tested against that signature,
        // the identity checks or expiry.
        var notice = JsonNode.Parse("""
            {"platform":"windows","channels":["*"],"abis":["x64"],"version":"1.2.3","version_code":42,"version_channel":"stable",
             "file_name":"Nortavia-1.2.3.exe","sha256":"5e884898da28047151d0e56f8dc6292773603d0d6aabbdd62a11ef721d1542d8","expected_bytes":2048,
             "url":"https://0123456789abcdef0123.xyz/api/client/v1/windows/releases/download?v=42","force":false,
             "published_at":"2026-01-01T00:00:00Z","issued_at":"2026-01-01T00:00:00Z","expires_at":"2026-01-01T00:05:00Z",
             "key_id":"client-control-2026-08-ba2da1c8aa010038",
             "signature":"nTSP1odEuqqZfAD-ByBFf3TgxhmKXkrhw_GQvYpkXk4aP0ykoC7qePUUFaErEmrcDMG6emRJNlORklc3vkZLDQ"}
            """)!;
        // With no field the notice is returned unchanged. A null value would store JSON null under
        // that field.
        if (field is not null) notice[field] = value;
        // The result is turned into a JsonElement because Parse reads elements, not mutable nodes.
        return JsonSerializer.SerializeToElement(notice);
    }

    [Fact]
    public void SignedNoticeBecomesTheUpdateToOffer()
    {
        var update = ClientUpdate.Parse(Notice(), Now, TestKey);

        // version_code is read as a long Code, and expected_bytes becomes Size.
        Assert.Equal(("1.2.3", 42L, "Nortavia-1.2.3.exe", 2048L), (update.Version, update.Code, update.FileName, update.Size));
        // The query carrying v=42 is not part of AbsolutePath, so only the path is compared.
        Assert.Equal("/api/client/v1/windows/releases/download", update.Url.AbsolutePath);
    }

    /// <summary>
    /// Rows are field, new value, whether the test key is used, and the code. Without the test key
    /// the built-in key is used, and it did not sign this notice. Changing sha256 or force breaks
    /// the signature. A url ending in v=41 against version_code 42, another host, or expected_bytes
    /// 100 gives UPDATE_IDENTITY. An expiry 30 seconds after issue is earlier than the clock, so
    /// the notice is expired.
    /// </summary>
    [Theory]
    [InlineData(null, null, false, "UPDATE_SIGNATURE")]                 // the built-in key did not sign it
    [InlineData("sha256", "\"0000000000000000000000000000000000000000000000000000000000000000\"", true, "UPDATE_SIGNATURE")]
    [InlineData("force", "true", true, "UPDATE_SIGNATURE")]
    [InlineData("url", "\"https://0123456789abcdef0123.xyz/api/client/v1/windows/releases/download?v=41\"", true, "UPDATE_IDENTITY")]
    [InlineData("url", "\"https://updates.example/api/client/v1/windows/releases/download?v=42\"", true, "UPDATE_IDENTITY")]
    [InlineData("expected_bytes", "100", true, "UPDATE_IDENTITY")]
    [InlineData("expires_at", "\"2026-01-01T00:00:30Z\"", true, "SIGNATURE_EXPIRED")]
    public void AlteredOrForeignNoticeIsRefused(string? field, string? value, bool testKey, string code)
    {
        // The value is parsed as JSON, so "true" becomes a boolean and quoted text becomes a
        // string.
        var notice = Notice(field, value is null ? null : JsonNode.Parse(value));

        var error = Assert.Throws<InvalidDataException>(() => ClientUpdate.Parse(notice, Now, testKey ? TestKey : null));

        Assert.Equal(code, error.Message);
    }
}

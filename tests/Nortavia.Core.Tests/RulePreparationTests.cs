/*
 * Checks that GeoRules.Prepare builds split rules from a cache directory that RuleFiles fills.
 * Every test runs against a ControlApi whose HTTP handler answers 503 to each request, so no
 * download can succeed. The first test loads an intact cache and records each progress stage in
 * order. The second test damages geosite.dat and expects Prepare to throw, leaving the damaged
 * file byte for byte as it was. Each test instance gets its own temporary directory, which is
 * deleted recursively on Dispose.
 */
using System.Net;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>Split rules come from the local cache; a damaged cache falls through to the
/// bundled copies and then to a download, and is never replaced by anything unverified.</summary>
public sealed class RulePreparationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from an empty directory of
    /// its own.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("nortavia-prepare-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task CachedRulesAreLoadedWithProgress()
    {
        var cache = Directory.CreateDirectory(Path.Combine(directory, "geo")).FullName;
        RuleFiles.Write(cache, [(3, "local.example")], [([10, 0, 0, 0], 8)]);
        // Because of Refusing, any fallback that needs the network fails. Only the local cache can
        // supply the rules.
        using var api = new ControlApi(new LocalStorage(directory), new Refusing());
        var stages = new List<string>();

        // The bundled directory is never created, so the bundled step has nothing to offer.
        var rules = await GeoRules.Prepare(api, cache, CancellationToken.None, progress: new DirectProgress<RulePreparationProgress>(p => stages.Add(p.Stage)),
            bundledDirectory: Path.Combine(directory, "bundled"));

        Assert.True(rules.Domain("local.example"));
        Assert.False(rules.Domain("abroad.example"));
        // The stages are compared in the order reported, so adding, removing or reordering a stage
        // in Prepare breaks this assertion.
        Assert.Equal(["等待规则准备", "检查本地规则", "解析域名规则", "构建 IP 分流规则"], stages);
    }

    [Fact]
    public async Task DamagedCacheWithoutReachableDownloadStaysAsItWas()
    {
        var cache = Directory.CreateDirectory(Path.Combine(directory, "geo")).FullName;
        RuleFiles.Write(cache, [(3, "local.example")], [([10, 0, 0, 0], 8)]);
        // Two 0xff bytes begin a varint whose continuation bit never clears, so the site file
        // cannot parse. Prepare must then look past the cache.
        File.WriteAllBytes(Path.Combine(cache, "geosite.dat"), [0xff, 0xff]);
        using var api = new ControlApi(new LocalStorage(directory), new Refusing());

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => GeoRules.Prepare(api, cache, CancellationToken.None, bundledDirectory: Path.Combine(directory, "bundled")));

        Assert.Equal("ENTRANCE_UNAVAILABLE", error.Message);
        // The unchanged bytes show that the failed fallback wrote nothing over the cache.
        Assert.Equal([0xff, 0xff], File.ReadAllBytes(Path.Combine(cache, "geosite.dat")));
    }

    /// <summary>Answers every request with 503, so no candidate entrance verifies.</summary>
    private sealed class Refusing : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
    }
}

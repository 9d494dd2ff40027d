/*
 * Checks UsageSnapshot.Load, which fetches numbered pages of usage data through a callback and
 * joins the rewards, packages and dedicated lists. Rewards listed on more than one page are
 * dropped on repeat. It also checks the summaries built from the joined data. Malformed pages must
 * be refused with an InvalidDataException whose message names the broken rule.
 */
using System.Text.Json;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>The usage page's pages are gathered, checked and summed as the page shows them.</summary>
public sealed class UsageTests
{
    /// <summary>
    /// Byte counts are JSON strings. The default total of 1073741824 is 1 GiB, used is always 1,
    /// and remaining equals total.
    /// </summary>
    private static string Item(string id, string name = "plan", string expiresAt = "", string total = "1073741824", string createdAt = "2026-01-01") =>
        $"{{\"id\":\"{id}\",\"name\":\"{name}\",\"expiresAt\":\"{expiresAt}\",\"createdAt\":\"{createdAt}\",\"totalBytes\":\"{total}\",\"usedBytes\":\"1\",\"remainingBytes\":\"{total}\"}}";

    /// <summary>
    /// Page numbers start at 1 and index pages[page - 1]. Asking past the list throws
    /// IndexOutOfRangeException, so Load must stop once hasMore is false.
    /// </summary>
    private static Func<int, CancellationToken, Task<JsonElement>> Pages(params string[] pages) =>
        (page, _) => Task.FromResult(JsonDocument.Parse(pages[page - 1]).RootElement);

    [Fact]
    public async Task PagesAreJoinedWithoutRepeatsAndGiftsSummed()
    {
        var future = DateTimeOffset.UtcNow.AddDays(3).ToString("O");
        var past = DateTimeOffset.UtcNow.AddDays(-3).ToString("O");
        // r1 appears on both pages, while page 1 sets hasMore to true and page 2 sets it to false.
        // The joined rewards keep r1 once, giving three.
        var usage = await UsageSnapshot.Load(Pages(
            $"{{\"page\":1,\"hasMore\":true,\"rewards\":[{Item("r1", "签到赠送", future, createdAt: "2026-01-02")},{Item("r2", "农场赠送", past)}],\"packages\":[{Item("p1", "Basic 10 GiB")}],\"dedicated\":[]}}",
            $"{{\"page\":2,\"hasMore\":false,\"rewards\":[{Item("r1", "签到赠送", future)},{Item("r3", "活动赠送", future, createdAt: "2026-01-03")}],\"packages\":[],\"dedicated\":[{Item("d1")}]}}"),
            CancellationToken.None);

        Assert.Equal(["r1", "r2", "r3"], usage.Rewards.Select(r => UsageSnapshot.Text(r, "id")));
        Assert.Equal((1, 1), (usage.Packages.Count, usage.Dedicated.Count));
        // Recent sorts rewards newest first by createdAt: r3 from 2026-01-03, r1 from 2026-01-02
        // as page 1 lists it, then r2 from 2026-01-01.
        Assert.Equal(["r3", "r1", "r2"], usage.Recent.Select(r => UsageSnapshot.Text(r, "id")));
        // Only unexpired check-in and farm gifts count.
        Assert.Equal(("1073741824", "1", "1073741824", 1), usage.GiftSummary(DateTimeOffset.UtcNow));
        Assert.Equal("Basic 2.5 GiB（经济节点折算）", PackageAllowance.Name(UsageSnapshot.Text(usage.Packages[0], "name"), "1073741824"));
    }

    /// <summary>
    /// The rows break one rule each: the first page numbered 2, a negative totalBytes, a package
    /// without an id, and a reward whose expiresAt is not a date.
    /// </summary>
    [Theory]
    [InlineData("{\"page\":2,\"hasMore\":false,\"rewards\":[],\"packages\":[],\"dedicated\":[]}", "USAGE_PAGE")]
    [InlineData("{\"page\":1,\"hasMore\":false,\"rewards\":[],\"packages\":[{\"id\":\"p\",\"totalBytes\":\"-1\",\"usedBytes\":\"0\",\"remainingBytes\":\"0\"}],\"dedicated\":[]}", "USAGE_COUNTER")]
    [InlineData("{\"page\":1,\"hasMore\":false,\"rewards\":[],\"packages\":[{\"totalBytes\":\"1\",\"usedBytes\":\"0\",\"remainingBytes\":\"0\"}],\"dedicated\":[]}", "USAGE_ID")]
    [InlineData("{\"page\":1,\"hasMore\":false,\"rewards\":[{\"id\":\"r\",\"name\":\"签到赠送\",\"expiresAt\":\"soon\",\"totalBytes\":\"1\",\"usedBytes\":\"0\",\"remainingBytes\":\"0\"}],\"packages\":[],\"dedicated\":[]}", "USAGE_EXPIRY")]
    public async Task MalformedUsageIsRefused(string page, string code)
    {
        // Pages repeats the single page string for page 1, so every row is the only page Load
        // sees.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => UsageSnapshot.Load(Pages(page), CancellationToken.None));
        Assert.Equal(code, error.Message);
    }
}

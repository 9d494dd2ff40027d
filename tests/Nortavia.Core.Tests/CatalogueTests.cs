/*
 * Tests Node.Parse and the catalogue built on it. Entries under "nodes" become nodes that are
 * deduplicated, grouped and marked as automatic or not. A single malformed entry makes the whole
 * profile fail with a code. Node.Preferred keeps a saved choice, otherwise it falls back to the
 * first automatic node in group order. CatalogueContinuity decides whether a refreshed list
 * continues the previous line. Retained needs the same host and route. Selection also follows the
 * route id to a new host.
 */
using System.Text.Json;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

/// <summary>A profile's node links become the grouped catalogue the window shows, and a
/// refreshed catalogue continues the chosen line only under its server identity.</summary>
public sealed class CatalogueTests
{
    /// <summary>
    /// Every link uses this one valid UUID, so each case varies only the part under test.
    /// </summary>
    private const string U = "00000000-0000-0000-0000-000000000001";

    /// <summary>
    /// Wraps the fragment in a "nodes" array, so an empty fragment gives an empty array, which
    /// fails with PROFILE_COUNT.
    /// </summary>
    private static IReadOnlyList<Node> Parse(string nodes) => Node.Parse(JsonDocument.Parse("{\"nodes\":[" + nodes + "]}").RootElement);

    [Fact]
    public void ProfileNodesAreGroupedDeduplicatedAndPreferred()
    {
        // The two d.example entries differ only in a udp query flag. Renew is marked as an access
        // placeholder.
        var nodes = Parse($$"""
            {"link":"vless://{{U}}@a.example:443?security=tls#Tokyo 1","groupId":"g1","groupName":"Asia","countryCode":"jp","routeId":"r1"},
            {"link":"vless://{{U}}@b.example:443#Tokyo 2","groupId":"g1","groupName":"Asia","excludeAuto":true},
            {"link":"vless://{{U}}@c.example:443#Mine","kind":"DEDICATED","countryCode":"de","regionCode":"fr","udp":false},
            {"link":"vless://{{U}}@d.example:443#Loose"},
            {"link":"vless://{{U}}@d.example:443?udp=0#Loose"},
            {"link":"vless://{{U}}@renew.invalid:443#Renew","accessPlaceholder":true}
            """);

        // Six entries give five nodes, because the two d.example links collapse into one "Loose".
        // The rest keep their input order, and the placeholder is still listed.
        Assert.Equal(["Tokyo 1", "Tokyo 2", "Mine", "Loose", "Renew"], nodes.Select(n => n.Name));
        // Groups are ordered dedicated, then named, then ungrouped, not by input order. Mine (kind
        // DEDICATED) comes first, and Loose and Renew fill the last group.
        Assert.Equal([("独享节点", 1), ("Asia", 2), ("其他节点", 2)], Node.Groups(nodes).Select(g => (g.First().GroupName, g.Count())));
        // Tokyo 2 is excluded through excludeAuto, and Renew through accessPlaceholder.
        Assert.Equal([true, false, true, true, false], nodes.Select(n => n.Automatic));
        // "jp" is upper-cased to "JP", and routeId r1 becomes the key "route:r1". Mine has both a
        // country and a region code, yet its RegionCode is null, and its udp:false is carried
        // over.
        Assert.Equal(("JP", "route:r1", (string?)null, false), (nodes[0].RegionCode, nodes[0].LineKey, nodes[2].RegionCode, nodes[2].Udp));
        // A saved choice wins even when excluded from auto-selection; otherwise the first automatic
        // node in group order.
        Assert.Equal("Tokyo 2", Node.Preferred(nodes, nodes[1].Id)?.Name);
        // An unknown id falls back to Mine rather than Tokyo 1, because the dedicated group comes
        // first.
        Assert.Equal("Mine", Node.Preferred(nodes, "gone")?.Name);
    }

    /// <summary>
    /// The second row holds a good entry next to an http link, and the whole profile still fails. A
    /// link with no port fails with PROFILE_URI, and a repeated sni parameter with
    /// PROFILE_DUPLICATE.
    /// </summary>
    [Theory]
    [InlineData("", "PROFILE_COUNT")]
    [InlineData("{\"link\":\"vless://" + U + "@a.example:443#ok\"},{\"link\":\"http://" + U + "@a.example:443\"}", "PROFILE_URI")]
    [InlineData("{\"link\":\"vless://" + U + "@a.example#no-port\"}", "PROFILE_URI")]
    [InlineData("{\"link\":\"vless://not-a-uuid@a.example:443\"}", "PROFILE_UUID")]
    [InlineData("{\"link\":\"vless://" + U + "@a.example:443?sni=a&sni=b\"}", "PROFILE_DUPLICATE")]
    public void OneBadEntryRefusesTheProfile(string nodes, string code)
    {
        Assert.Equal(code, Assert.Throws<InvalidDataException>(() => Parse(nodes)).Message);
    }

    /// <summary>
    /// A rename on the same host and route is kept and selected. A new route id drops both. A new
    /// host with the same route is only selected. Two unlabelled nodes on one host continue
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("renamed", "Tokyo (new)", "Tokyo (new)")]
    [InlineData("route-changed", null, null)]
    [InlineData("moved-host", null, "Tokyo")]          // only a manual choice follows its route id
    [InlineData("two-unlabelled", null, null)]
    public void RefreshContinuesOnlyTheSameServerLine(string change, string? retained, string? selected)
    {
        var previous = new Node($"vless://{U}@a.example:443#Tokyo", "g1", "Asia", routeId: "r1");
        IReadOnlyList<Node> current = change switch
        {
            "renamed" => [new Node($"vless://{U}@a.example:443#Tokyo (new)", "g1", "Asia", routeId: "r1")],
            "route-changed" => [new Node($"vless://{U}@a.example:443#Tokyo", "g1", "Asia", routeId: "r2")],
            "moved-host" => [new Node($"vless://{U}@b.example:443#Tokyo", "g1", "Asia", routeId: "r1")],
            _ => [new Node($"vless://{U}@a.example:443#Tokyo A"), new Node($"vless://{U}@a.example:443#Tokyo B")],
        };

        // Retained and Selection answer separately, and the moved-host row is the one where they
        // differ.
        Assert.Equal(retained, CatalogueContinuity.Retained(previous, current)?.Name);
        Assert.Equal(selected, CatalogueContinuity.Selection(previous, current)?.Name);
    }
}

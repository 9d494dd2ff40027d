/*
 * Parses profile links from a JSON node list into validated, immutable nodes, rejecting bad URIs
 * and dropping entries whose Id repeats. Each node gets keys for grouping, line identity and
 * recovery. Preferred picks a saved or automatic node in group order. A temporary node wraps a
 * front node with a gateway; WorkerPlan and FromWorkerPlan carry that pair as JSON and rebuild it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Nortavia.Core;

/// <summary>Immutable, self-contained runtime plan for a vetted protocol profile.</summary>
public sealed class Node
{
    /// <summary>
    /// Kept verbatim; for a temporary node it is the front's link, because the chaining constructor
    /// passes it through.
    /// </summary>
    private readonly string link;

    public string Id { get; }
    public string Name { get; }
    public string Host { get; }
    public int Port { get; }
    public string Protocol { get; }
    public string Credential { get; }
    public string? GroupId { get; }
    public string GroupName { get; }
    public string Kind { get; }
    public string? RegionCode { get; }

    public string EndpointKey => $"{Protocol}:{Host.ToLowerInvariant()}:{Port}";
    public string? EndpointId { get; }
    public string? RouteId { get; }
    /// <summary>
    /// Priority is route, then endpoint, then Id: a node with both ids gives "route:" plus RouteId.
    /// </summary>
    public string LineKey => RouteId is not null ? "route:" + RouteId : EndpointId is not null ? "endpoint:" + EndpointId : "line:" + Id;
    /// <summary>
    /// Shared nodes in a group share one recovery key; dedicated or ungrouped nodes fall back to
    /// LineKey.
    /// </summary>
    public string RecoveryKey => Kind == "SHARED" && GroupId is not null ? "group:" + GroupId : LineKey;
    /// <summary>Placeholder entry; visible but not selectable.</summary>
    public bool AccessPlaceholder { get; }
    /// <summary>
    /// Groups orders by GroupRank, so dedicated nodes come first (rank 0), grouped next (1),
    /// ungrouped last (2).
    /// </summary>
    public string GroupKey => Kind == "DEDICATED" ? "dedicated" : GroupId is not null ? "group:" + GroupId : "ungrouped";
    public int GroupRank => Kind == "DEDICATED" ? 0 : GroupId is not null ? 1 : 2;
    public bool Automatic { get; }
    public bool Udp { get; }
    public IReadOnlyDictionary<string, string> Parameters { get; }

    /// <summary>
    /// Notice nodes are never automatic, are skipped by Preferred, never match in SameTunnel and
    /// cannot front a temporary node.
    /// </summary>
    public bool Notice => AccessPlaceholder || Host.EndsWith(".invalid", StringComparison.Ordinal) || Host is "127.0.0.1" or "0.0.0.0";

    public string ExportTunnelLink() => link;
    public TemporaryGateway? Gateway { get; }
    public Node? Front { get; }

    /// <summary>
    /// Reparses the front's link with a fixed group, auto-selection excluded and UDP off. Name and
    /// Id are then replaced, so the Id follows the lease, not the link. A front that already has a
    /// gateway is refused, so chains are one level deep.
    /// </summary>
    public Node(Node front, TemporaryGateway gateway) : this(front.ExportTunnelLink(), "temporary-proxy", "临时代理", true, false)
    {
        gateway.Validate();
        if (front.Gateway is not null || front.Notice) throw new InvalidDataException("TEMPORARY_FRONT");
        Front = front;
        Gateway = gateway;
        Name = gateway.ExitIp;
        Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("temporary-" + gateway.LeaseId)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// A plain profile link is returned when there is no gateway; otherwise the link and gateway go
    /// out as JSON, which FromWorkerPlan tells apart by the leading '{'.
    /// </summary>
    internal string WorkerPlan() => Gateway is null ? link :
        JsonSerializer.Serialize(new LocalPlan(link, Gateway));

    internal static Node FromWorkerPlan(string value)
    {
        if (!value.StartsWith('{')) return new Node(value);
        var plan = JsonSerializer.Deserialize<LocalPlan>(value) ??
            throw new InvalidDataException("TEMPORARY_PLAN");
        // The front is rebuilt from its link alone, so its group, kind, region and ids return to
        // defaults.
        return new(new Node(plan.Front), plan.Gateway);
    }

    /// <summary>
    /// Compares connection settings only, not Name or Id. Parameters must hold the same key/value
    /// pairs.
    /// </summary>
    public bool SameTunnel(Node other) => !other.Notice && Gateway == other.Gateway &&
        Protocol == other.Protocol && Host.Equals(other.Host, StringComparison.OrdinalIgnoreCase) &&
        Port == other.Port && Credential == other.Credential && Udp == other.Udp &&
        Parameters.Count == other.Parameters.Count && Parameters.All(p =>
            other.Parameters.TryGetValue(p.Key, out var value) && value == p.Value);

    public Node(string link, string? groupId = null, string? groupName = null, bool exclude = false, bool? udp = null,
        string? kind = null, bool placeholder = false, string? regionCode = null, string? endpointId = null,
        string? routeId = null)
    {
        this.link = link;
        // uri.Port is -1 for these schemes without an explicit port, so the port must be written
        // out. The user-info part must not be empty.
        if (link.Length > 16_384 || !Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("vless" or "hy2" or "hysteria2") || uri.Port is < 1 or > 65535 || uri.UserInfo.Length == 0)
            throw new InvalidDataException("PROFILE_URI");
        Host = uri.IdnHost;
        Port = uri.Port;
        // "hy2" and "hysteria2" both become "hysteria2".
        Protocol = uri.Scheme == "vless" ? "vless" : "hysteria2";
        Credential = Uri.UnescapeDataString(uri.UserInfo);
        // A vless credential must be a hyphenated GUID such as
        // 00000000-0000-0000-0000-000000000000 in "D" form.
        if (Protocol == "vless" && !Guid.TryParseExact(Credential, "D", out _))
            throw new InvalidDataException("PROFILE_UUID");
        Name = uri.Fragment.Length == 0 ? Host : Uri.UnescapeDataString(uri.Fragment[1..]);
        GroupId = string.IsNullOrWhiteSpace(groupId) ? null : groupId;
        Kind = kind ?? "SHARED";
        AccessPlaceholder = placeholder;
        // Only two letters pass, uppercased: "de" becomes "DE". "zz" and "xx" give null.
        RegionCode = regionCode is not null && Regex.IsMatch(regionCode, "^[A-Za-z]{2}$") &&
            regionCode.ToUpperInvariant() is not ("ZZ" or "XX") ? regionCode.ToUpperInvariant() : null;
        EndpointId = Sanitise(endpointId);
        RouteId = Sanitise(routeId);
        GroupName = Kind == "DEDICATED" ? "独享节点" :
            GroupId is null ? "其他节点" : string.IsNullOrWhiteSpace(groupName) ? "未命名分组" : groupName;

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        // Split on '&' and '=' before unescaping, so encoded separators stay inside values. A key
        // with no '=' maps to "". A repeated key throws.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pieces = pair.Split('=', 2);
            if (!parameters.TryAdd(Uri.UnescapeDataString(pieces[0]), pieces.Length > 1 ? Uri.UnescapeDataString(pieces[1]) : ""))
                throw new InvalidDataException("PROFILE_DUPLICATE");
        }
        // An explicit udp argument wins; otherwise UDP stays on unless the query has udp=0.
        Udp = udp ?? parameters.GetValueOrDefault("udp") != "0";
        Parameters = parameters;
        // Must run after Host and AccessPlaceholder are set, since Notice reads both.
        Automatic = !exclude && !Notice;
        // The hash leaves out credential and parameters. Two links differing only there share an
        // Id, and Parse keeps the first.
        Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Protocol}:{Host}:{Port}:{Name}")))
            .ToLowerInvariant();
    }

    public string Param(string key, string fallback = "") => Parameters.GetValueOrDefault(key, fallback);
    public override string ToString() => Name;

    /// <summary>
    /// OrderBy is stable, so groups of equal rank keep their first-appearance order.
    /// </summary>
    public static IEnumerable<IGrouping<string, Node>> Groups(IEnumerable<Node> nodes) =>
        nodes.GroupBy(n => n.GroupKey).OrderBy(g => g.First().GroupRank);

    public static Node? Preferred(IEnumerable<Node> nodes, string? savedId)
    {
        var valid = nodes.Where(n => !n.Notice && TransportFactory.Unsupported(n) is null).ToArray();
        // A saved Id matches even when the node is excluded from auto-selection; otherwise the
        // first automatic node in group order is taken.
        return valid.FirstOrDefault(n => n.Id == savedId) ??
               Groups(valid).SelectMany(g => g).FirstOrDefault(n => n.Automatic);
    }

    public static IReadOnlyList<Node> Parse(JsonElement profile)
    {
        var array = profile.GetProperty("nodes");
        // A missing "nodes" property throws from GetProperty; fewer than 1 or more than 512
        // entries throw.
        if (array.GetArrayLength() is < 1 or > 512)
            throw new InvalidDataException("PROFILE_COUNT");
        var result = new List<Node>();
        var identities = new HashSet<string>();
        foreach (var item in array.EnumerateArray())
        {
            var country = Text(item, "countryCode"); var region = Text(item, "regionCode");
            var node = new Node(item.GetProperty("link").GetString()!, Text(item, "groupId"),
                Text(item, "groupName"), Flag(item, "excludeAuto"),
                item.TryGetProperty("udp", out var udp) && udp.ValueKind is JsonValueKind.True or JsonValueKind.False ? udp.GetBoolean() : null,
                Text(item, "kind"), Flag(item, "accessPlaceholder"),
                country is not null && region is not null && !country.Equals(region, StringComparison.OrdinalIgnoreCase) ? null : country ?? region,
                Text(item, "endpointId"), Text(item, "routeId"));
            // One invalid link throws and aborts the whole parse; repeated Ids are dropped,
            // keeping the first.
            if (identities.Add(node.Id)) result.Add(node);
        }
        return result;
    }

    /// <summary>
    /// Allows 1 to 128 characters from letters, digits and _ . : / -; anything else becomes null.
    /// </summary>
    internal static string? Sanitise(string? value) => value is not null &&
        Regex.IsMatch(value, "^[A-Za-z0-9_.:/-]{1,128}$") ? value : null;
    private sealed record LocalPlan(string Front, TemporaryGateway Gateway);
    private static string? Text(JsonElement item, string key) =>
        item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Only a JSON true counts; a string "true" or a number reads as false.
    /// </summary>
    private static bool Flag(JsonElement item, string key) =>
        item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
}

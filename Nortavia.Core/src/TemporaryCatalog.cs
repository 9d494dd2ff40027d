/*
 * Keeps one owner's catalog of rented gateway leases as a JSON secret in local storage, tagged
 * with the owner so that another owner's copy reads as absent. Read and Store both pass through
 * Normalize. It pins each lease's purchase date to the earliest known value, marks available
 * leases past expiry as expired, strips connection details from leases that are not available, and
 * rewrites storage only when the serialized result changed. LocalNode turns an available lease
 * into a Node.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Nortavia.Core;

public static class TemporaryCatalog
{
    private sealed record Saved(string Owner, JsonElement Catalog);

    public static JsonElement Read(LocalStorage storage, string owner)
    {
        var raw = storage.Secret("temporary-catalog");
        // A default JsonElement has ValueKind Undefined, which Forget treats as no catalog.
        if (raw is null) return default;
        var saved = JsonSerializer.Deserialize<Saved>(raw);
        // The saved catalog is normalized against itself, so expiry states and purchase dates are
        // refreshed and persisted on every read.
        return saved?.Owner == owner
            ? Normalize(storage, owner, saved.Catalog, saved.Catalog, raw)
            : default;
    }

    public static JsonElement Store(
        LocalStorage storage,
        string owner,
        JsonElement data)
    {
        var raw = storage.Secret("temporary-catalog");
        var saved = raw is null ? null : JsonSerializer.Deserialize<Saved>(raw);
        return Normalize(
            storage,
            owner,
            data,
            saved?.Owner == owner ? saved.Catalog : default,
            raw);
    }

    private static JsonElement Normalize(
        LocalStorage storage,
        string owner,
        JsonElement data,
        JsonElement prior,
        string? priorJson)
    {
        // Maps each lease id to its purchase date in the prior catalog. An earlier prior date wins
        // over the new data's date, so a refreshed catalog cannot move a purchase later.
        var retainedPurchasedAt = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        if (prior.ValueKind == JsonValueKind.Object)
            foreach (var item in prior.GetProperty("leases").EnumerateArray())
                retainedPurchasedAt[item.GetProperty("id").GetString()!] =
                    PurchaseDate(item, prior);
        var value = JsonNode.Parse(data.GetRawText())!.AsObject();
        var now = DateTimeOffset.UtcNow;
        var leases = value["leases"]!.AsArray();
        var index = 0;
        foreach (var source in data.GetProperty("leases").EnumerateArray())
        {
            // This relies on the node array and the element array sharing order, since both are
            // parsed from the same JSON.
            var item = leases[index++]!;
            var purchasedAt = PurchaseDate(source, data);
            if (retainedPurchasedAt.TryGetValue(
                    source.GetProperty("id").GetString()!,
                    out var retained)
                && retained < purchasedAt)
                purchasedAt = retained;
            item["purchasedAt"] = purchasedAt.ToString("O");
            if (item["state"]?.ToString() == "available"
                && item["expiresAt"]!.GetValue<DateTimeOffset>() <= now)
                item["state"] = "expired";
            // Any state other than available, including one just set to expired, loses its
            // connection object.
            if (item["state"]?.ToString() != "available")
                item.AsObject().Remove("connection");
        }
        var sanitized = JsonSerializer.SerializeToElement(value);
        var next = JsonSerializer.Serialize(new Saved(owner, sanitized));
        // Comparing with the stored text avoids a storage write when nothing changed.
        if (priorJson != next) storage.Secret("temporary-catalog", next);
        return sanitized;
    }

    public static void Forget(LocalStorage storage, string owner, string id)
    {
        var catalog = Read(storage, owner);
        if (catalog.ValueKind != JsonValueKind.Object) return;
        var value = JsonNode.Parse(catalog.GetRawText())!.AsObject();
        var leases = value["leases"]!.AsArray();
        // ToArray snapshots the matches before removal so that the array is not modified during
        // enumeration. Every lease with that id is removed.
        foreach (var item in leases.Where(item => item?["id"]?.ToString() == id).ToArray())
            leases.Remove(item);
        Store(storage, owner, JsonSerializer.SerializeToElement(value));
    }

    public static DateTimeOffset? IssuedAt(JsonElement lease)
    {
        var id = lease.GetProperty("id").GetString()!;
        // Characters 1 to 8 are read as a base-36 count of Unix milliseconds; for example
        // "00000010" gives 36 ms. Any other length or first character, a character outside
        // lowercase base-36, or a total of zero yields null.
        if (id.Length != 25 || id[0] != 'c') return null;
        var milliseconds = 0L;
        const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        foreach (var character in id.AsSpan(1, 8))
        {
            var value = alphabet.IndexOf(character);
            if (value < 0) return null;
            milliseconds = checked(milliseconds * 36 + value);
        }
        return milliseconds > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
            : null;
    }

    /// <summary>
    /// Takes the earliest of the time from IssuedAt, a stored purchasedAt, and the createdAt of
    /// DELIVERED operations for this lease. With none of these, it falls back to expiresAt minus
    /// termHours, or minus 6 hours when termHours is absent, so an expiry at 18:00 gives 12:00.
    /// </summary>
    public static DateTimeOffset PurchaseDate(JsonElement lease, JsonElement data)
    {
        var id = lease.GetProperty("id").GetString();
        var candidate = IssuedAt(lease);
        if (lease.TryGetProperty("purchasedAt", out var retained)
            && retained.ValueKind == JsonValueKind.String
            && retained.TryGetDateTimeOffset(out var stored)
            && (candidate is null || stored < candidate)) candidate = stored;
        if (data.TryGetProperty("operations", out var operations))
            foreach (var operation in operations.EnumerateArray())
                if (operation.GetProperty("state").GetString() == "DELIVERED"
                 && operation.TryGetProperty("leaseId", out var leaseId)
                 && leaseId.GetString() == id
                 && operation.GetProperty("createdAt").TryGetDateTimeOffset(out var created)
                 && (candidate is null || created < candidate))
                    candidate = created;
        return candidate ?? lease.GetProperty("expiresAt").GetDateTimeOffset()
            .AddHours(-(data.TryGetProperty("termHours", out var term)
                ? term.GetInt32()
                : 6));
    }

    public static Node LocalNode(
        JsonElement lease,
        Node front,
        DateTimeOffset now)
    {
        // A lease that is not available, has already expired at now, or lacks a connection object
        // is rejected with the same message in every case.
        if (lease.GetProperty("state").GetString() != "available"
            || lease.GetProperty("expiresAt").GetDateTimeOffset() <= now
            || !lease.TryGetProperty("connection", out var connection)
            || connection.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("TEMPORARY_DELIVERY");
        var gateway = new TemporaryGateway(
            lease.GetProperty("id").GetString()!,
            connection.GetProperty("host").GetString()!,
            connection.TryGetProperty("connectionHost", out var authority)
                ? authority.GetString()
                : null,
            connection.GetProperty("port").GetInt32(),
            connection.GetProperty("username").GetString()!,
            connection.GetProperty("password").GetString()!,
            lease.GetProperty("exitIp").GetString()!);
        return new Node(front, gateway);
    }
}

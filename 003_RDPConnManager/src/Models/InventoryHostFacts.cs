namespace RDPConnManager.Models;

/// <summary>The searchable identity facts of one node's stored inventory.</summary>
public sealed class InventoryHostFacts
{
    public string NodeId { get; init; } = "";
    public string CollectedAt { get; init; } = "";
    public string? Computer { get; init; }
    public string? Os { get; init; }
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? Serial { get; init; }
    public IReadOnlyList<string> Ips { get; init; } = [];
    public IReadOnlyList<string> Macs { get; init; } = [];

    public static InventoryHostFacts From(InventoryRecord record)
    {
        var data = InventoryData.Parse(record.DataJson);
        return new()
        {
            NodeId = record.NodeId,
            CollectedAt = record.CollectedAt,
            Computer = data.ComputerName,
            Os = data.Os,
            Manufacturer = data.Manufacturer,
            Model = data.Model,
            Serial = data.SerialNumber,
            Ips = data.Network.SelectMany(n => n.Ip).Where(ip => !string.IsNullOrWhiteSpace(ip)).Distinct().ToList(),
            Macs = data.Network.Select(n => n.Mac).OfType<string>().Where(m => m.Length > 0).Distinct().ToList(),
        };
    }
}

/// <summary>A node whose inventory matched a search: which field ("ip", "serial", "mac", "computer", "model", "manufacturer", "os") and its value.</summary>
public sealed record InventoryHostHit(string NodeId, string NodeName, string? ClientName, string Field, string Value);

/// <summary>Finds nodes by the identity facts of their inventory, as the API server does for its own store.</summary>
public static class InventoryHostSearch
{
    /// <summary>The trimmed, lower-case query, or null when it is shorter than two characters.</summary>
    public static string? Normalize(string? query)
    {
        var q = (query ?? "").Trim().ToLowerInvariant();
        return q.Length < 2 ? null : q;
    }

    /// <summary>
    /// Nodes whose IP starts with <paramref name="query"/>, whose MAC holds it (separators ignored)
    /// or whose serial, computer name, model, manufacturer or OS holds it. <paramref name="resolve"/>
    /// gives a node's name and client, or null for a node the caller may not open.
    /// </summary>
    public static List<InventoryHostHit> Search(IEnumerable<InventoryHostFacts> facts, string query,
        Func<string, (string Name, string? Client)?> resolve, int limit)
    {
        var hits = new List<InventoryHostHit>();
        if (Normalize(query) is not { } q) return hits;
        foreach (var fact in facts)
        {
            if (hits.Count >= limit) break;
            if (Match(fact, q) is not { } match || resolve(fact.NodeId) is not { } node) continue;
            hits.Add(new InventoryHostHit(fact.NodeId, node.Name, node.Client, match.Field, match.Value));
        }
        return hits;
    }

    private static (string Field, string Value)? Match(InventoryHostFacts fact, string q)
    {
        if (fact.Ips.FirstOrDefault(ip => ip.StartsWith(q, StringComparison.OrdinalIgnoreCase)) is { } ip) return ("ip", ip);
        var mac = q.All(c => Uri.IsHexDigit(c) || c is ':' or '-' or '.') ? MacKey(q) : "";
        if (mac.Length >= 4 && fact.Macs.FirstOrDefault(m => MacKey(m).Contains(mac, StringComparison.Ordinal)) is { } m) return ("mac", m);
        foreach (var (field, value) in new[] { ("serial", fact.Serial), ("computer", fact.Computer), ("model", fact.Model), ("manufacturer", fact.Manufacturer), ("os", fact.Os) })
            if (value is not null && value.Contains(q, StringComparison.OrdinalIgnoreCase)) return (field, value);
        return null;
    }

    private static string MacKey(string text) => new([.. text.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant)]);
}

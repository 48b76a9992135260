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
public sealed record InventoryHostHit(string NodeId, string NodeName, string Field, string Value);

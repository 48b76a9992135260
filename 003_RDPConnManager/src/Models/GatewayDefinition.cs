namespace RDPConnManager.Models;

// Gateway — tunel do sítí, kam spravovaný počítač sám nedosáhne (segment,
// druhá firma, druhé VPN).

public sealed class GatewayDefinition
{
    /// <summary>
    /// A new GUID is created per instance, so an existing definition must keep its loaded Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";

    // Adresa: "host:port".
    public string Host { get; set; } = "";
    /// <summary>
    /// Used when no other port is set. Host is stored separately from the port.
    /// </summary>
    public int Port { get; set; } = 5010;

    // Otisk klíče doplňku.
    public string Fingerprint { get; set; } = "";
    public string? PairedAt { get; set; }
    public string? PairedBy { get; set; }
}

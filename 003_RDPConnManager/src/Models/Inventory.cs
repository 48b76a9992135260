using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// Pozycja inwentarza sieciowego: stan wyposażenia węzła. Surowe dane przechowywane są
/// w <see cref="DataJson"/> i parsowane na żądanie przez <see cref="Data"/>.
/// </summary>
public sealed class InventoryRecord
{
    public string NodeId { get; set; } = "";
    /// <summary>Data zebrania danych (tekst).</summary>
    public string CollectedAt { get; set; } = "";

    /// <summary>
    /// Not serialized, because it is always derived from CollectedAt.
    /// </summary>
    [JsonIgnore]
    public DateTime? CollectedUtc =>
        DateTime.TryParse(CollectedAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt) ? dt : null;
    public string? CollectedBy { get; set; }

    /// <summary>Surowe dane (JSON) parsowane w razie potrzeby.</summary>
    public string DataJson { get; set; } = "{}";

    /// <summary>Maksymalna długość danych (2 MiB).</summary>
    public const int MaxDataLength = 2 * 1024 * 1024;

    /// <summary>Parsowanie danych z <see cref="DataJson"/>.</summary>
    public InventoryData Data() => InventoryData.Parse(DataJson);
}

/// <summary>Zainstalowany program: nazwa, wersja, wydawca, data instalacji i bitowość.</summary>
public sealed class InventoryProgram
{
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public string? InstallDate { get; set; }
    /// <summary>
    /// Nullable, because bitness may be unknown; null means not reported, not zero.
    /// </summary>
    public int? Bits { get; set; }
}

/// <summary>Karta sieciowa: nazwa, adres MAC oraz adresy IP, maski i bramy.</summary>
public sealed class InventoryNetwork
{
    public string? Name { get; set; }
    public string? Mac { get; set; }
    /// <summary>
    /// Ip, Subnet and Gateway are separate lists; nothing here keeps their lengths or order
    /// aligned.
    /// </summary>
    public List<string> Ip { get; set; } = [];
    public List<string> Subnet { get; set; } = [];
    public List<string> Gateway { get; set; } = [];
}

/// <summary>Wykryty produkt ERP: produkt, nazwa i wersja.</summary>
public sealed record InventoryErp(string Product, string? Name, string? Version);

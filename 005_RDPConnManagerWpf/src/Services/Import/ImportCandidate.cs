using RDPConnManager.Link;

namespace RDPConnManager.Wpf.Services.Import;

/// <summary>Jeden rekord ze źródła, z wyliczonym adresem do użycia.</summary>
public sealed record ImportCandidate
{
    /// <summary>
    /// Key is required and is the identifier from the source. It is separate from Name, which is
    /// the display name.
    /// </summary>
    public required string Key { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Null when the source supplies no DNS name, for example a scanned host without a reverse
    /// record.
    /// </summary>
    public string? DnsName { get; init; }

    /// <summary>
    /// Defaults to an empty list, so callers may iterate without a null check unless an initializer
    /// sets null explicitly.
    /// </summary>
    public IReadOnlyList<string> Addresses { get; init; } = [];

    /// <summary>System operacyjny stacji.</summary>
    public string? Os { get; init; }

    /// <summary>
    /// Porty otwarte na stacji — wynik skanu sieci.
    /// Puste dla AD i Hyper-V, które etapu skanu nie mają.
    /// </summary>
    public IReadOnlyList<int> Ports { get; init; } = [];

    /// <summary>Tekst wykryty na porcie (baner).</summary>
    public string? Details { get; init; }

    /// <summary>
    /// Nazwy usług stacji, czytelne dla operatora, w kolejności portów.
    /// Wyliczane z <see cref="Ports"/>.
    /// </summary>
    public string ServicesText =>
        string.Join(", ", Ports.Select(NetworkScan.ServiceName));
}

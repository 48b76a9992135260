using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Import;

/// <summary>
/// Wynik odczytu ze źródła importu. Wspólny dla wszystkich źródeł.
/// </summary>
public sealed record ImportList(
    ImportSourceKind Kind,
    string SourceKey,
    IReadOnlyList<ImportCandidate> Items,
    string? Summary = null,
    bool Partial = false);

/// <summary>Dopasowanie rekordu źródła do istniejącego węzła w katalogu.</summary>
public sealed record ImportMatch(
    ImportStatus Status,
    ImportCandidate Candidate,
    ConnectionNode? Node,
    string Address,
    ConnectionProtocol Protocol);

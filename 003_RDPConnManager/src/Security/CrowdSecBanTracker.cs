using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Security;

/// <summary>
/// Wykrywa, które decyzje CrowdSec pojawiły się od ostatniego odczytu. Pierwszy odczyt tylko
/// ustawia punkt odniesienia (bez lawiny powiadomień o wszystkim, co już blokowane).
/// </summary>
public sealed class CrowdSecBanTracker
{
    private readonly HashSet<long> _seen = [];
    private bool _primed;

    /// <summary>Czy punkt odniesienia został już ustawiony przez pierwszy odczyt.</summary>
    public bool IsPrimed => _primed;

    /// <param name="active">Decyzje z pełnego odczytu.</param>
    /// <param name="onlyAutomatic">Tylko decyzje samego CrowdSec, bez banów ręcznych.</param>
    public List<CrowdSecDecision> TakeNew(IReadOnlyCollection<CrowdSecDecision> active, bool onlyAutomatic = true)
    {
        // Before the first read nothing counts as new, so an existing backlog never floods
        // notifications; manual bans are filtered only when onlyAutomatic is set.
        var fresh = _primed
            ? active.Where(d => !_seen.Contains(d.Id) && (!onlyAutomatic || string.Equals(d.Origin, "crowdsec", StringComparison.OrdinalIgnoreCase))).ToList()
            : [];

        // The seen set is rebuilt from the current read, so a ban that expires and later returns
        // with the same Id is reported again.
        _seen.Clear();
        foreach (var decision in active) _seen.Add(decision.Id);
        _primed = true;

        return fresh;
    }

    /// <summary>Zapomina wszystko — np. przy rozłączeniu; kolejny odczyt znów tylko ustawi punkt odniesienia.</summary>
    public void Reset()
    {
        _seen.Clear();
        _primed = false;
    }

    // ------------------------------------------------------------------
    // Zbiorcze powiadomienie
    // ------------------------------------------------------------------

    /// <summary>Zestawienie nowych banów do zbiorczego powiadomienia.</summary>
    public static CrowdSecDigest Digest(IEnumerable<CrowdSecDecision> fresh, int maxListed = 10)
    {
        // CrowdSec potrafi zwrócić dwie decyzje na ten sam adres (np. własna i lista społeczności) — dla operatora to jeden ban.
        var unique = fresh.GroupBy(d => d.Value, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        // A negative maxListed counts as zero, so the list is empty and every unique ban lands in
        // the remainder count.
        var listed = unique.Take(Math.Max(0, maxListed)).ToList();
        // Example: 13 unique addresses with maxListed 10 gives total 13, 10 listed and 3 more.
        return new CrowdSecDigest(unique.Count, listed, unique.Count - listed.Count);
    }
}

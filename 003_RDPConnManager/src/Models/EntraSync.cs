using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

// Plán synchronizace seznamu uživatelů s Entra ID (Microsoft 365).
// Porovnání současných uživatelů s výsledkem ze Microsoft Graph značí
// všechno co by synchronizace změnila.

public sealed record EntraSyncChange(
    string Kind,        // "Add" | "Update" | "Disable"
    string UserId,
    string Login,
    string Detail);

public sealed class EntraSyncPlan
{
    /// <summary>
    /// Starts empty, so a plan with no changes serializes as an empty list rather than null.
    /// </summary>
    public List<EntraSyncChange> Changes { get; set; } = new();
    public bool Blocked { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Stamped in UTC with the round-trip "o" format when the plan object is constructed, not when
    /// it is applied.
    /// </summary>
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("o");
}

// Jeden navržený pár MUJ uživatel <-> Entra objekt.
public sealed record EntraLinkCandidate(
    string UserId,
    string Login,
    string EntraObjectId,
    string UserPrincipalName,
    string DisplayName,
    string MatchedBy);      // "UPN" | "mail" | "jméno"

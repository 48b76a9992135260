namespace RDPConnManager.Models;

/// <summary>
/// Un acces cerut de un utilizator obișnuit unei conexiuni, cu timp limitat.
/// Cererea se aprobă sau se refuză de un admin; fereastra aprobată expiră singură
/// la <see cref="Until"/>.
/// </summary>
public sealed class AccessGrant
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>Utilizatorul care cere — id, login și nume la vremea cererii.</summary>
    public string UserId { get; set; } = "";
    /// <summary>
    /// Login and name are copied at request time, so they do not follow later changes to the user.
    /// </summary>
    public string UserLogin { get; set; } = "";
    public string? UserName { get; set; }

    /// <summary>Conexiunea cerută — <see cref="NodeName"/> e numele ei la vremea cererii.</summary>
    public string NodeId { get; set; } = "";
    public string NodeName { get; set; } = "";

    public string Reason { get; set; } = "";

    /// <summary>Durata ferestrei, în ore; plafonul e <see cref="MaxHours"/>.</summary>
    public int Hours { get; set; }

    /// <summary>Plafonul unei ferestre, în ore.</summary>
    public const int MaxHours = 72;

    /// <summary>
    /// An Approved grant stays Approved after Until passes; expiry is derived from IsActive, not
    /// stored.
    /// </summary>
    public AccessGrantStatus Status { get; set; }

    /// <summary>Momentul cererii / al deciziei, ISO.</summary>
    public string RequestedAt { get; set; } = "";
    public string? DecidedAt { get; set; }

    /// <summary>Login-ul adminului care a decis.</summary>
    public string? DecidedBy { get; set; }
    public string? DecisionNote { get; set; }

    /// <summary>Capătul ferestrei, ISO (citit cu <c>RoundtripKind</c>).</summary>
    public string? Until { get; set; }

    /// <summary>
    /// A missing or unreadable RequestedAt sorts as DateTime.MinValue.
    /// </summary>
    public DateTime RequestedLocal => Parse(RequestedAt) ?? DateTime.MinValue;
    /// <summary>
    /// Null when Until is missing or cannot be parsed.
    /// </summary>
    public DateTime? UntilLocal => Parse(Until);

    /// <summary>O cerere <see cref="AccessGrantStatus.Approved"/> al cărei capăt nu a trecut încă.
    /// Doar citește, nu scrie nimic în registru.</summary>
    public bool IsActive =>
        Status == AccessGrantStatus.Approved && Parse(Until) is { } end && end > DateTime.Now;

    /// <summary>Statut de afișat: un aprobat al cărui capăt a trecut se arată expirat.</summary>
    public static string StatusName(AccessGrant g) => g.Status switch
    {
        AccessGrantStatus.Pending => L.T("core.accessGrant.pending"),
        AccessGrantStatus.Approved => g.IsActive
            ? L.F("core.accessGrant.activeUntil", ("until", (object)g.UntilLocal))
            : L.T("core.accessGrant.expired"),
        AccessGrantStatus.Denied => L.T("core.accessGrant.denied"),
        AccessGrantStatus.Revoked => L.T("core.accessGrant.revoked"),
        _ => L.T("core.accessGrant.expired"),
    };

    /// <summary>Citește ISO-ul din registru și îl întoarce în ora locală.</summary>
    private static DateTime? Parse(string? text) =>
        DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime() : null;
}

/// <summary>
/// O conexiune pe care utilizatorul o poate cere: id-ul și calea ei.
/// </summary>
public sealed record RequestableClient(string Id, string Path);

namespace RDPConnManager.Models;


/// <summary>Jedno připojení uživatele (záznam relace).</summary>
public sealed class SessionInfo
{
    /// <summary>Klient, ze kterého se připojuje.</summary>
    public string? ClientId       { get; set; }
    public string? ClientName     { get; set; }

    /// <summary>Kam se připojuje.</summary>
    public string? Host           { get; set; }
    public string? UserName       { get; set; }
    public string? RdpUser        { get; set; }

    public string? Machine        { get; set; }
    public string? EndedAt        { get; set; }
    public string? Reason         { get; set; }
    public string? WorkNote       { get; set; }

    /// <summary>Časy relace v místním čase.</summary>
    public DateTime StartedLocal => Parse(StartedAt);
    public DateTime LastSeenLocal => Parse(LastSeen);
    /// <summary>
    /// Chybějící konec znamená neukončenou relaci; prázdný řetězec by se vyhodnotil jako
    /// DateTime.MinValue.
    /// </summary>
    public DateTime? EndedLocal => EndedAt is null ? null : Parse(EndedAt);

    /// <summary>Aktivní = neukončené a naposledy viděné před méně než <see cref="StaleAfter"/>.</summary>
    public bool IsActive
        => EndedAt is null && DateTime.Now - LastSeenLocal < StaleAfter;

    /// <summary>
    /// Každá nová instance dostane vlastní GUID; při načítání ho přepíše uložené Id.
    /// </summary>
    public string? Id { get; set; } = Guid.NewGuid().ToString();

    public string NodeId { get; set; } = "";

    public string NodeName { get; set; } = "";

    public string UserLogin { get; set; } = "";

    public string Mode { get; set; } = "tab";

    /// <summary>Jak dlouho připojení trvá (u aktivního až do teď).</summary>
    public TimeSpan Duration
    {
        get
        {
            // Ukončená relace končí v EndedAt, aktivní trvá do teď a zaseklá končí posledním
            // LastSeen, aby délka nerostla donekonečna.
            var end = EndedLocal ?? (IsActive ? DateTime.Now : LastSeenLocal);
            return end - StartedLocal;
        }
    }

    /// <summary>
    /// Relace bez nového LastSeen déle než 3 minuty už není aktivní, i když nemá EndedAt.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(3);

    public string StartedAt { get; set; } = "";

    public string LastSeen { get; set; } = "";

    /// <summary>Jméno pro zobrazení: „jméno (login)", jinak jen login.</summary>
    public string UserLabel    => string.IsNullOrWhiteSpace(UserName) || UserName == UserLogin ? UserLogin! : $"{UserName} ({UserLogin})";

    /// <summary>
    /// Příklady: 1 d 5 h → „1 d 5 h“, 2 h 7 min → „2 h 07 min“; záporný rozdíl z nepřesných hodin
    /// se ukáže jako „0 min“.
    /// </summary>
    public static string FormatDuration(TimeSpan span)
        => span.TotalDays >= 1 ? $"{(int)span.TotalDays} d {span.Hours} h"
         : span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min"
         : $"{Math.Max(0, span.Minutes)} min";

    /// <summary>
    /// Nečitelný nebo prázdný čas dá DateTime.MinValue, takže délka i aktivita vyjdou nesmyslně,
    /// ale bez výjimky.
    /// </summary>
    static DateTime Parse(string value) => DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d.ToLocalTime() : DateTime.MinValue;
}

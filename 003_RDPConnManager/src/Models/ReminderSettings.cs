namespace RDPConnManager.Models;

/// <summary>Automatické upozornění na účty a hesla, kterým brzy končí platnost.</summary>
public sealed class ReminderSettings
{
    /// <summary>
    /// Upozornění se posílají jen při zapnutém přepínači; ostatní hodnoty zůstávají uložené i při
    /// vypnutí.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Kolik dní dopředu upozorňovat (výchozí 30).</summary>
    public int DaysAhead { get; set; } = 30;

    /// <summary>Kam upozornění poslat.</summary>
    public string? To { get; set; }

    /// <summary>Kdy se upozornění naposledy poslalo.</summary>
    public string? LastSent { get; set; }

    /// <summary>Jestli je mail nakonfigurovaný.</summary>
    public bool MailConfigured { get; set; }
}

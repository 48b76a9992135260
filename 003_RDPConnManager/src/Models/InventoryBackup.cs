namespace RDPConnManager.Models;
using RDPConnManager;

/// <summary>Kopia odczytana z ekwipunku hosta (ekwipunek.backup):
/// jeden wpis agregowanej listy serwera.</summary>
public sealed class InventoryBackup
{
    /// <summary>Źródło kopii (<see cref="BackupSource"/>).</summary>
    public string Source { get; set; } = "";
    public string? Name { get; set; }
    public string? Instance { get; set; }
    /// <summary>
    /// Kept as raw strings. Parsing is left to consumers.
    /// </summary>
    public string? LastSuccess { get; set; }
    public string? LastRun { get; set; }
    public string? LastResult { get; set; }
    /// <summary>Błąd u źródła (gdy skanowanie kopii nie wyszło).</summary>
    public string? Message { get; set; }
    /// <summary>SQL: model odzyskiwania (FULL | SIMPLE | BULK_LOGGED).</summary>
    public string? RecoveryModel { get; set; }
    public string? LastFull { get; set; }
    public string? LastDiff { get; set; }
    public string? LastLog { get; set; }

    /// <summary>Czytelna etykieta: źródło oraz — gdy inna niż źródło
    /// (Windows Server Backup ma wspólną) — instancja i/lub nazwa.</summary>
    public string Label
    {
        get
        {
            var src = BackupSource.DisplayName(Source);
            // For SQL, blank parts are dropped and the rest joined, for example
            // "SQLEXPRESS/Sales". Other sources use Name alone.
            var specific = Source == BackupSource.Sql
                ? string.Join("/", new[] { Instance, Name }.Where(s => !string.IsNullOrWhiteSpace(s)))
                : Name;
            // A blank name, or one equal to the display name, gives the source alone. Otherwise
            // the result is "SQL Server: SQLEXPRESS/Sales".
            return string.IsNullOrWhiteSpace(specific) || specific == src
                ? src : $"{src}: {specific}";
        }
    }
}

/*
 * Carries the outcome of a backup restore test, with message, details, timing and facts about the
 * backup; At defaults to the creation moment in UTC, in round-trip "o" format.
 */
namespace RDPConnManager.Models;

/// <summary>Wynik kompleksowego testu odtworzenia kopii bezpieczeństwa.</summary>
public sealed class RestoreTestResult
{
    public bool Ok { get; set; }
    public string At { get; set; } = DateTime.UtcNow.ToString("o");
    public string Provider { get; set; } = "";
    public string Message { get; set; } = "";
    public List<string> Details { get; set; } = new();

    public bool FullRestore { get; set; }
    public bool Running { get; set; }
    public string? File { get; set; }
    public string? Actor { get; set; }
    public double Seconds { get; set; }
    public string? BackupCreatedAt { get; set; }
    public double? BackupAgeHours { get; set; }
    public int? DataFiles { get; set; }
    public List<string>? Secrets { get; set; }
}

using System.Globalization;

namespace RDPConnManager.Models;

/// <summary>
/// The collection outcome for one device: disk and backup summary of the last
/// successful collection plus the last failure.
/// </summary>
public sealed class InventoryStatus
{
    /// <summary>
    /// Empty until the caller assigns it.
    /// </summary>
    public string NodeId { get; set; } = ""; // set by caller on capture
    // null until a successful collection.
    public string? CollectedAt { get; set; }
    // lowest free percentage over the collected disks.
    public double? MinFreePercent { get; set; }
    // name of the disk with the least free space.
    public string? WorstDisk { get; set; }
    // free space on that disk.
    public double? WorstFreeGb { get; set; }
    // capacity of that disk.
    public double? WorstSizeGb { get; set; }
    // the last failed collection, when it happened and who ran it.
    public string? LastError { get; set; }
    /// <summary>
    /// Kept separate from CollectedAt so a failure can be compared against the last success.
    /// </summary>
    public string? LastErrorAt { get; set; }
    public string? LastErrorBy { get; set; }
    // backup summary of the last successful facts.
    public int? BackupSources { get; set; }
    /// <summary>
    /// Only the last success is recorded; failures are counted in BackupFailed.
    /// </summary>
    public string? BackupLastSuccess { get; set; }
    /// <summary>
    /// Null when no sources were found, so a device without backups does not read as zero failures.
    /// </summary>
    public int? BackupFailed { get; set; }
    public int? BackupMissing { get; set; }
    public string? BackupWorst { get; set; }
    /// <summary>
    /// Never set by From; stays null unless assigned elsewhere.
    /// </summary>
    public int? BackupWarnHours { get; set; }

    /// <summary>Parsed CollectedAt, Z-suffixed ISO-8601. Null when never collected.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? CollectedUtc => ParseUtc(CollectedAt);

    /// <summary>Parsed LastErrorAt. Null when there is no failure time.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? LastErrorUtc => ParseUtc(LastErrorAt);

    /// <summary>A failure is recorded and did not happen before the last successful collection.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasCurrentError
        => !string.IsNullOrEmpty(LastError) && (CollectedUtc is not { } c || LastErrorUtc is not { } e || e >= c);

    /// <summary>Parses a CollectedAt/LastErrorAt value; null on anything unparseable.</summary>
    public static DateTime? ParseUtc(string? text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t : null;

    /// <summary>Builds a status from a parsed inventory file.</summary>
    public static InventoryStatus From(string nodeId, string collectedAt, InventoryData data)
    {
        // Null when no disks were collected, which leaves every disk field null.
        var worst = data.WorstDisk;
        var backup = BackupHealth.Summarize(data);
        return new InventoryStatus
        {
            NodeId = nodeId,
            CollectedAt = collectedAt,
            MinFreePercent = worst?.FreePercent,
            WorstDisk = worst?.Name,
            WorstFreeGb = worst == null ? null : Math.Round(worst.FreeGb, 2),
            WorstSizeGb = worst == null ? null : Math.Round(worst.SizeGb, 2),
            BackupSources = backup.Sources,
            BackupLastSuccess = backup.LastSuccess,
            BackupFailed = backup.Sources is null ? null : backup.Failed,
            BackupMissing = backup.Sources is null ? null : backup.Missing,
            BackupWorst = backup.Worst
        };
    }

    /// <summary>Caps a failure message so one broken device cannot bloat the status.</summary>
    public static string? TrimError(string? error)
    {
        // Blank or whitespace-only messages store as null, so they do not count as a current
        // error.
        if (string.IsNullOrWhiteSpace(error))
            return null;
        error = error.Trim();
        // Example: a 1500-character message keeps its first 1000 characters.
        return error.Length <= MaxErrorLength ? error : error[..MaxErrorLength];
    }

    /// <summary>
    /// Upper bound in characters on stored failure text.
    /// </summary>
    public const int MaxErrorLength = 1000;
}

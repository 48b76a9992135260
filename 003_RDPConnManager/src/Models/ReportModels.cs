namespace RDPConnManager.Models;

// ===== Reports ===============================================

/// <summary>Report datasets and selectable periods for the active user.</summary>
public sealed record ReportCatalog(
    List<ReportDataset> Datasets,
    List<ReportPeriodInfo> Periods,
    bool CanMail,
    string Email,
    bool IsAdmin,
    int MaxRows)
{
    /// <summary>
    /// Keyed groups of selectable periods, starting empty rather than null, so a catalog built only
    /// from the constructor still has a map that can be read without a null check.
    /// </summary>
    public Dictionary<string, List<ReportPeriodInfo>> Choices { get; init; } = new();
    /// <summary>
    /// Teams and Telegram delivery are init-only flags defaulting to false, so a channel stays
    /// unavailable unless the catalog is built with it set; mail delivery is instead a required
    /// constructor argument.
    /// </summary>
    public bool CanTeams   { get; init; }
    public bool CanTelegram { get; init; }
}

/// <summary>One selectable period.</summary>
public sealed record ReportPeriodInfo(string Key, string Name);

/// <summary>A rendered report file (name, content type and content).</summary>
public sealed record ReportFile(string FileName, string ContentType, string Data);

// ===== Tunnel availability ====================================

/// <summary>One tunnel's day-by-day availability row.</summary>
public sealed record TunnelTimeline(
    string TunnelId,
    string Name,
    string Client,
    string From,
    List<int?> Up,
    List<int> Problems,
    double UpPercent,
    int Drops,
    int Fails,
    bool KeepAlive);

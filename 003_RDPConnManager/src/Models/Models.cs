/*
 * Models for in-app feedback reports: the report with its limits on text and attachments, the
 * files attached to it, and the comments posted on it, which FeedbackDetails bundles together.
 * Timestamps are kept as round-trip ISO-8601 strings and turned into local DateTime values only
 * for display, while the unread check compares the strings directly. FeedbackUpload carries an
 * attachment's name with its raw bytes.
 */
using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

// Hlášení z aplikace: chyba / návrh / dotaz.

public sealed class FeedbackReport
{
    public const int MaxTitle = 200;
    public const int MaxDescription = 20000;
    public const int MaxComment = 10000;
    public const int MaxFiles = 10;
    public const long MaxFileSize = 10 * 1024 * 1024;          // 10 MB / soubor
    /// <summary>
    /// Written as a plain number: 26214400 = 25 × 1024 × 1024, which is two and a half times the
    /// per-file limit.
    /// </summary>
    public const long MaxTotalSize = 26214400;                 // 25 MB / hlášení celkem

    // Povolené přílohy (přípony v malých písmenech).
    public static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
        ".txt", ".log", ".pdf", ".csv", ".json", ".xml", ".zip", ".7z",
        ".docx", ".xlsx", ".mp4"
    };

    /// <summary>
    /// The set ignores case, so "SHOT.PNG" passes. A name with no extension yields an empty
    /// extension that is not in the set, so the file is refused.
    /// </summary>
    public static bool IsAllowedFile(string fileName)
        => AllowedExtensions.Contains(Path.GetExtension(fileName));

    /// <summary>
    /// Only these five image extensions count here, and they are lowercased first so that ".JPG"
    /// matches.
    /// </summary>
    public static bool IsImage(string fileName)
    { var e = Path.GetExtension(fileName).ToLowerInvariant(); return e is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp"; }

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public FeedbackKind Kind { get; set; }
    public string Title { get; set; } = "";
    public FeedbackStatus Status { get; set; }

    // UTC ISO-8601 (RoundtripKind) — v UI se převádí na místní čas.
    public string CreatedAt { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public string CreatedByName { get; set; }
    public string Description { get; set; }
    public string? AppVersion { get; set; }
    public string? Machine { get; set; }
    public string? SystemInfo { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    public int FileCount { get; set; }
    public int CommentCount { get; set; }

    public DateTime CreatedLocal { get => ParseLocal(CreatedAt); }
    public DateTime UpdatedLocal => ParseLocal(UpdatedAt ?? CreatedAt);

    public bool IsOpen => Status is FeedbackStatus.New or FeedbackStatus.InProgress;

    /// <summary>
    /// Changed by someone other than <paramref name="login"/> after <paramref name="seen"/> (the
    /// round-trip time the user last looked; empty when never).
    /// </summary>
    public bool IsUnread(string login, string seen) =>
        !string.Equals(UpdatedBy ?? CreatedBy, login, StringComparison.OrdinalIgnoreCase)
        && string.CompareOrdinal(UpdatedAt ?? CreatedAt, seen) > 0;

    /// <summary>
    /// RoundtripKind keeps a trailing "Z" as UTC, so ToLocalTime shifts the value correctly. Text
    /// that is empty or cannot be parsed becomes DateTime.MinValue, which sorts before every real
    /// date.
    /// </summary>
    private static DateTime ParseLocal(string text) =>
        DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime() : DateTime.MinValue;

    /// <summary>
    /// Any kind without a case falls back to its enum name.
    /// </summary>
    public static string KindName(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug => L.T("core.feedback.kind.bug"),
        FeedbackKind.Suggestion => L.T("core.feedback.kind.suggestion"),
        FeedbackKind.Question => L.T("core.feedback.kind.question"),
        _ => kind.ToString()
    };

    public static string StatusName(FeedbackStatus status) => status switch
    {
        FeedbackStatus.New => L.T("core.feedback.status.new"),
        FeedbackStatus.InProgress => L.T("core.feedback.status.inProgress"),
        FeedbackStatus.Done => L.T("core.feedback.status.done"),
        FeedbackStatus.Rejected => L.T("core.feedback.status.rejected"),
        _ => status.ToString()
    };
}

public sealed class FeedbackFile
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FeedbackId { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string AddedAt { get; set; } = "";
    public string? AddedBy { get; set; }
}

public sealed class FeedbackComment
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FeedbackId { get; set; } = "";
    public string At { get; set; } = "";
    public string Author { get; set; } = "";
    public string? AuthorName { get; set; }
    public string Text { get; set; }

    /// <summary>
    /// This is optional and stays null when the comment carries no status.
    /// </summary>
    public FeedbackStatus? Status { get; set; }

    public DateTime AtLocal => DateTime.TryParse(At, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
        ? d.ToLocalTime() : DateTime.MinValue;
}

public sealed record FeedbackUpload(string FileName, byte[] Data);

public sealed record FeedbackDetails(
    FeedbackReport Report,
    List<FeedbackFile> Files,
    List<FeedbackComment> Comments);

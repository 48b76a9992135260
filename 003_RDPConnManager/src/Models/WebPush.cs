/*
 * Stores a user's browser push subscriptions and the list of notification kinds a user may choose
 * from. Each subscription keeps its chosen kinds as one comma-separated string, which Wants tests.
 */
namespace RDPConnManager.Models;

/// <summary>Browser push subscription of a user (one per browser/device). Comma-separated kinds.</summary>
public sealed class PushSubscriptionRecord
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string P256dh { get; set; } = "";
    public string Auth { get; set; } = "";
    public string? Device { get; set; }
    /// <summary>Comma separated message/decision/access/alerts.</summary>
    public string Kinds { get; set; } = "";
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("o");
    public string? LastUsedAt { get; set; }

    /// <summary>
    /// Splits on commas, drops empty parts and trims spaces, then matches exactly and
    /// case-sensitively. Example: "message, alerts" wants "alerts", and an empty Kinds wants
    /// nothing.
    /// </summary>
    public bool Wants(string kind) => Kinds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Contains(kind);
}

public static class PushKinds
{
    public const string Message = "message";
    public const string Decision = "decision";
    public const string Access = "access";
    public const string Alerts = "alerts";

    /// <summary>
    /// Admins get all four kinds; other users get only message and decision.
    /// </summary>
    public static IReadOnlyList<(string Kind, string Label)> For(bool admin) => admin
        ? new[] { (Message, L.T("core.webPush.message")), (Decision, L.T("core.webPush.decision")), (Access, L.T("core.webPush.access")), (Alerts, L.T("core.webPush.alerts")) }
        : new[] { (Message, L.T("core.webPush.message")), (Decision, L.T("core.webPush.decision")) };
}

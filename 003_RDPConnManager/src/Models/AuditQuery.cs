namespace RDPConnManager.Models;

/// <summary>
/// Filter for the audit log. Besides paging it lets the user narrow the audit
/// down to the logins alone, to nothing but the connections, or combine nodes
/// and a free-text search.
/// </summary>
public sealed class AuditQuery
{
    /// <summary>All entries, or only <c>login</c>(s) / <c>connect</c>(s) — recognised exactly.</summary>
    public string Kind { get; set; } = "all";
    /// <summary>Inclusive lower bound (ISO, UTC).</summary>
    public string? From { get; set; }
    /// <summary>Inclusive upper bound (ISO, UTC).</summary>
    public string? To { get; set; }
    /// <summary>Optional case-insensitive filter over action and details.</summary>
    public string? Text { get; set; }
    /// <summary>Node filter; null or empty means all nodes.</summary>
    public List<string>? NodeIds { get; set; }
    /// <summary>Cap on rows returned.</summary>
    public int Top { get; set; } = 2000;

    /// <summary>Whether an action belongs to the login category (login / logout / login.*).</summary>
    public static bool IsLogin(string action) =>
        action == "logout" || action == "login" || action.StartsWith("login.", StringComparison.Ordinal);
}

/// <summary>One audit entry, with the node it originated from when it is known.</summary>
public sealed class AuditEntry
{
    /// <summary>
    /// ISO timestamp as stored; compared against the inclusive From/To bounds of AuditQuery.
    /// </summary>
    public string At { get; set; } = "";
    public string Action { get; set; } = "";
    public string? UserLogin { get; set; }
    /// <summary>
    /// Null when the originating node is not known.
    /// </summary>
    public string? NodeId { get; set; }
    public string? Details { get; set; }
}

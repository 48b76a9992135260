using System.Text.Json;
using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>The signed-in user's presence as others see it.</summary>
public sealed record MyPresence(PresenceStatus Status, string? Text, bool Manual)
{
    public static string NameOf(PresenceStatus status) => status switch
    {
        PresenceStatus.Away => L.T("core.presence.away"),
        PresenceStatus.Busy => L.T("core.presence.busy"),
        PresenceStatus.DoNotDisturb => L.T("core.presence.doNotDisturb"),
        _ => L.T("core.presence.available"),
    };
}

/// <summary>A colleague in the team directory.</summary>
public sealed record DirectoryEntry(
    string Id,
    string Login,
    string Name,
    string? Email,
    string? Phone,
    string? Position,
    bool Online,
    string? LastSeenAt,
    string? PositionId,
    PresenceStatus Status,
    string? StatusText,
    string? Bio);

/// <summary>A job title users can pick for their profile.</summary>
public sealed class Position
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
}

/// <summary>What the signed-in user may edit about themselves.</summary>
public sealed class MyProfile
{
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? PositionId { get; set; }
    public string? Bio { get; set; }
    public NotificationPrefs Notify { get; set; } = new();
    /// <summary>The positions to choose from.</summary>
    public List<Position> Positions { get; set; } = [];
}

/// <summary>A user's notification choices, stored as JSON in <see cref="AppUser.NotifyJson"/>.</summary>
public sealed class NotificationPrefs
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public bool MailMessages { get; set; } = true;
    public bool MailOnlyOffline { get; set; } = true;
    public bool MailAccess { get; set; } = true;
    public bool MailFeedback { get; set; } = true;
    public bool MailProblems { get; set; } = true;
    public bool PopupMessages { get; set; } = true;
    public bool Sound { get; set; } = true;

    /// <summary>The stored choices; the defaults for null or unreadable JSON.</summary>
    public static NotificationPrefs Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<NotificationPrefs>(json, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>A user connected to the server right now.</summary>
public sealed record OnlineUser(string Login, string? Ip, string Since);

/// <summary>One service the server checks, with its state.</summary>
public sealed record ServiceCheck(string Name, string? Category, ServiceHealth Health, string? Detail);

/// <summary>The signed-in user's dashboard: its tiles in display order.</summary>
public sealed class DashboardLayout
{
    public const int MaxTiles = 30;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The tile types this client knows.</summary>
    public static IReadOnlySet<string> Types { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "weather", "clock", "tunnels", "messages", "people", "worktime", "recent", "favorites",
        "terms", "quick", "note", "admin", "budgets", "report", "events", "stats",
    };

    public List<DashboardTile> Tiles { get; set; } = [];

    /// <summary>A stored layout; null for empty or unreadable JSON.</summary>
    public static DashboardLayout? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<DashboardLayout>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The layout a new user starts with.</summary>
    public static DashboardLayout Default(bool isAdmin)
    {
        var layout = new DashboardLayout();
        if (isAdmin) layout.Tiles.Add(new() { Type = "admin", Size = "m" });
        foreach (var type in new[] { "recent", "favorites", "tunnels", "messages", "events", "clock" })
            layout.Tiles.Add(new() { Type = type, Size = "m" });
        return layout;
    }

    /// <summary>A copy without blank tile types, with sizes s, m or l, and at most <see cref="MaxTiles"/> tiles.</summary>
    public DashboardLayout Sanitized() => new()
    {
        Tiles = (Tiles ?? []).Where(t => !string.IsNullOrWhiteSpace(t.Type)).Take(MaxTiles)
            .Select(t => new DashboardTile
            {
                Id = string.IsNullOrWhiteSpace(t.Id) ? Guid.NewGuid().ToString("N") : t.Id,
                Type = t.Type.Trim(),
                Size = t.Size is "s" or "m" or "l" ? t.Size : "m",
                Settings = t.Settings is { Count: > 0 } ? new Dictionary<string, string>(t.Settings) : null,
            }).ToList(),
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>One tile of a dashboard.</summary>
public sealed class DashboardTile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Type { get; set; } = "";
    /// <summary>"s", "m" or "l".</summary>
    public string Size { get; set; } = "m";
    public Dictionary<string, string>? Settings { get; set; }
}

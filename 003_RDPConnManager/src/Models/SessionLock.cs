namespace RDPConnManager.Models;

/// <summary>How one access to a connection reserves the slot of its concurrency cap.</summary>
public static class SessionLockKinds
{
    /// <summary>A remote desktop program or console, tied to that program.</summary>
    public const string Program = "program";
    /// <summary>A port-forwarding tunnel.</summary>
    public const string Tunnel = "tunnel";
    /// <summary>An HTTPS tunnel (WebSocket relay) in the browser.</summary>
    public const string Web = "web";
    /// <summary>A station access to a connection.</summary>
    public const string Station = "station";
    /// <summary>
    /// A session hold; <see cref="Normalize"/> does not keep it as its own kind.
    /// </summary>
    public const string Session = "session";

    /// <summary>
    /// Any unrecognized kind, including Session, is counted as Program.
    /// </summary>
    public static string Normalize(string kind) => kind == Tunnel || kind == Web || kind == Station ? kind : Program;
}

/// <summary>One owner of a slot in a connection: the user and the machine asking.</summary>
public sealed class SessionLockHolder
{
    /// <summary>
    /// Lease identifier that renewal and the lost-lease notice refer to.
    /// </summary>
    public string LeaseId { get; set; } = "";
    public string UserLogin { get; set; } = "";
    public string? UserName { get; set; }
    public string NodeId { get; set; } = "";
    public string? NodeName { get; set; }
    public string? ClientId { get; set; }
    public string Kind { get; set; } = SessionLockKinds.Program;
    /// <summary>
    /// Round-trip ISO timestamp; SinceLocal returns DateTime.MinValue when it does not parse.
    /// </summary>
    public string Since { get; set; } = "";
    public string? RenewedAt { get; set; }
    public string? Machine { get; set; }
    /// <summary>
    /// True when the holder uses the same account as the one asking.
    /// </summary>
    public bool SameAccount { get; set; }

    /// <summary>Label of the user as the notice should print it.</summary>
    public string UserLabel =>
        !string.IsNullOrWhiteSpace(UserName) && UserName != UserLogin ? $"{UserName} ({UserLogin})" : UserLogin;

    /// <summary>The time of the taking of the slot, in the local zone.</summary>
    public DateTime SinceLocal =>
        DateTime.TryParse(Since, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime() : DateTime.MinValue;
}

/// <summary>Result of the attempt to acquire a slot for a connection.</summary>
public sealed class SessionLockResult
{
    /// <summary>
    /// When false, Message and Holders explain the refusal.
    /// </summary>
    public bool Allowed { get; set; }
    public string? LeaseId { get; set; }
    /// <summary>
    /// The effective policy that decided this attempt.
    /// </summary>
    public ConcurrencyPolicy Policy { get; set; }

    /// <summary>
    /// Whether the current holders may be taken over.
    /// </summary>
    public bool CanTakeOver { get; set; }

    /// <summary>The previous holders were ended and the new session was admitted.</summary>
    public bool TookOver { get; set; }

    /// <summary>Refusal message already phrased for the user.</summary>
    public string? Message { get; set; }
    /// <summary>
    /// Current holders of the slot; empty when nobody blocks.
    /// </summary>
    public List<SessionLockHolder> Holders { get; set; } = new();
}

/// <summary>Notice that one recorded access to the node is over, with the reason.</summary>
public sealed class SessionLockLost
{
    /// <summary>
    /// The lease that ended, matching SessionLockHolder.LeaseId.
    /// </summary>
    public string LeaseId { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string? NodeName { get; set; }

    /// <summary>One of the local session-end reasons, or <c>expired</c>.</summary>
    public string Reason { get; set; } = "expired";

    /// <summary>Login of the administrator who moderated, none otherwise.</summary>
    public string? By { get; set; }
    public string? ByName { get; set; }
    /// <summary>
    /// ISO timestamp of the moment the access ended.
    /// </summary>
    public string? At { get; set; }
    public string? Message { get; set; }
}

using System;

namespace RDPConnManager.Models;

/// <summary>
/// A station enrolled for direct outbound connections (on-prem customers). Control connections
/// are reverse CONNECT: the station dials OUT to us and we bridge it to the customer's RDP
/// server, so the customer side needs no exposed port or relay. No stored topology.
/// </summary>
public sealed class StationRecord
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, unlike the dashed GUIDs on other models.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ClientId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The station's public key — its proven, persistent identity.</summary>
    public string? PublicKey { get; set; }
    /// <summary>
    /// New stations start in consent mode with control, files and clipboard all allowed.
    /// </summary>
    public StationAccessMode Mode { get; set; } = StationAccessMode.Consent;
    public bool AllowControl { get; set; } = true;
    public bool AllowFiles { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    /// <summary>Last hello data the station reported.</summary>
    public string? Hostname { get; set; }
    public string? Os { get; set; }
    public string? Version { get; set; }
    public string? LastUser { get; set; }
    public string? LastSeen { get; set; }
    public string? EnrolledAt { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>sha256 hash of the single-use enrollment token (null once enrolled).</summary>
    public string? TokenHash { get; set; }
    public string? TokenExpires { get; set; }
    /// <summary>sha256 hash of the short connect code (null when no code is active).</summary>
    public string? ShortCodeHash { get; set; }
    /// <summary>Free-form notes — site, contact, what the station is for.</summary>
    public string? Notes { get; set; }

    /// <summary>True for a single-use ad-hoc session code (not a persistent enrolled station).</summary>
    public bool Adhoc { get; set; }
    /// <summary>Webapp username that owns an ad-hoc code — for "wait for the code to be entered".</summary>
    public string? AdhocOwner { get; set; }
    /// <summary>When an ad-hoc code lapses unused (UTC).</summary>
    public DateTime? AdhocExpires { get; set; }
}

/// <summary>What a webapp user sees about one station (no secrets, no hashes).</summary>
public sealed record StationInfo(
    string Id,
    string ClientId,
    string Name,
    StationAccessMode Mode,
    bool AllowControl,
    bool AllowFiles,
    bool AllowClipboard,
    bool Enrolled,
    bool Online,
    string? Hostname,
    string? User,
    string? Version,
    string? Os,
    string? LastSeen,
    bool CodePending,
    string? CodeExpires,
    string? SessionBy,
    bool CanEdit,
    bool Adhoc = false)
{
    /// <summary>Whether the station allows what a node's settings use: a node that redirects the
    /// clipboard needs clipboard access, one that redirects drives needs file access.</summary>
    public bool Matches(RdpSettings settings) =>
        (!settings.RedirectClipboard || AllowClipboard) && (!settings.RedirectDrives || AllowFiles);
}

/// <summary>An ad-hoc session code with its lifecycle state, for the Remote Support page.</summary>
public sealed record StationAdhocConnect(StationInfo Station, StationConnectResult Connect);

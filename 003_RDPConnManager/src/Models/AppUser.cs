using System.Text.Json.Serialization;
using RDPConnManager.Localization;
using RDPConnManager.Security;

namespace RDPConnManager.Models;

/// <summary>
/// Account of the client application; the key envelope columns are persisted separately and read
/// back together through Envelope.
/// </summary>
public sealed class AppUser
{
    /// <summary>
    /// A fresh identifier is drawn on every construction, so a loader must overwrite it with the
    /// stored one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Login { get; set; } = "";
    public string? DisplayName { get; set; }
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// When set, the user has to pick a new password before doing anything else.
    /// </summary>
    public bool MustChangePassword { get; set; }

    /* Key envelope columns: salt, wrapped key and key derivation parameter. */
    public string KeySalt { get; set; } = "";
    public string WrappedKey { get; set; } = "";
    /// <summary>
    /// Zero means no envelope has been written yet.
    /// </summary>
    public int KeyIterations { get; set; }

    /* ISO-8601 UTC; blank for users created before timestamping. */
    public string? CreatedAt { get; set; }
    /// <summary>
    /// ISO-8601 UTC like CreatedAt; null until the first sign-in.
    /// </summary>
    public string? LastLoginAt { get; set; }

    /* Last time the user was seen. */
    public string? LastSeenAt { get; set; }
    /* Windows account linked to the user. */
    public string? WindowsAccount { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    /* Work position (an item of the node-wide Positions directory). */
    public string? PositionId { get; set; }

    /* "Notify me about..." — JSON; default when null. */
    public string? NotifyJson { get; set; }

    /* small personal notepad shown only to this user (plain text) */
    public string? Bio { get; set; }
    /* language for the client application: cs / en / null = default */
    public string? Language { get; set; }

    /// <summary>
    /// Derived from NotifyJson on every read and excluded from JSON so it is never stored twice.
    /// </summary>
    [JsonIgnore]
    public NotificationPrefs Notify => NotificationPrefs.Parse(NotifyJson);

    /// <summary>
    /// Second protection stage of the connection launching: the user has to
    /// confirm a transient code before a connection is launched.
    /// </summary>
    public bool RequireConnectCode { get; set; }

    /// <summary>
    /// A standalone TOTP step, independent of the connection code.
    /// </summary>
    public bool RequireTotp { get; set; }

    /// <summary>
    /// Strong authentication via a security key (WebAuthn).
    /// </summary>
    public bool RequireSecurityKey { get; set; }

    /// <summary>
    /// Whether the user may connect into the client network.
    /// </summary>
    public bool AllowClientNetwork { get; set; }
    /// <summary>
    /// Whether the user may call colleagues.
    /// </summary>
    public bool AllowCalls { get; set; }

    /// <summary>How the user signs in to the client application.</summary>
    public UserAuthSource AuthSource { get; set; }

    /// <summary>Stable Microsoft Entra identifier (oid) of the linked account.</summary>
    public string? EntraObjectId { get; set; }

    /// <summary>Entra sign-in name (email) shown in admin.</summary>
    public string? EntraUpn { get; set; }

    /// <summary>
    /// Emergency password sign-in allowed even when the tenant normally uses Entra.
    /// </summary>
    public bool BreakGlass { get; set; }

    /// <summary>
    /// Sign-in is disabled for the linked Entra account.
    /// </summary>
    public bool EntraDisabled { get; set; }

    /// <summary>How long a confirmed connection code stays accepted, in minutes.</summary>
    public int ConnectCodeMinutes { get; set; } = ConnectCodeWindow.Default;

    /* Display name with the login, or the login alone. */
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? Login : $"{DisplayName} ({Login})";

    /// <summary>
    /// Groups the three key columns; the getter builds a new value each time, so changing the
    /// returned object does not write back.
    /// </summary>
    public KeyEnvelope Envelope
    {
        get => new(KeySalt, KeyIterations, WrappedKey);
        // Assigning copies all three fields at once so salt, iterations and wrapped key never come
        // from different envelopes.
        set
        {
            KeySalt = value.Salt;
            KeyIterations = value.Iterations;
            WrappedKey = value.WrappedKey;
        }
    }
}

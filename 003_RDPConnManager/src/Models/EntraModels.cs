/*
 * Plain settable data types for the Entra ID integration: the sign-in and Graph provisioning
 * settings, the group-mapping rules held as EntraGroupMapping items, a generated certificate
 * summary, values to enter in the Entra portal, a status snapshot and a directory group record.
 * They hold values only and enforce no rules themselves.
 */
using System.Collections.Generic;

namespace RDPConnManager.Models;

public sealed class EntraSettings
{
    public EntraLoginMode Mode { get; set; }

    public string? TenantId { get; set; }
    public string? ClientId { get; set; }

    public EntraMfaMode MfaMode { get; set; }

    public bool StrictAssignments { get; set; }

    // Redirect URI i webbflodet.
    public string? WebRedirectUri { get; set; }

    // URL som Entra skickar notiser till.
    public string? NotificationUrl { get; set; }

    // Publik server-URL.
    public string? PublicUrl { get; set; }

    // ---- Provisionering (Graph) ----

    // Klientsecret.
    public string? ClientSecret { get; set; }

    // Alternativ till secret: certifikat (PFX base64).
    public string? CertificatePfx { get; set; }
    /// <summary>
    /// Password for the PFX in CertificatePfx, kept next to it as a plain string.
    /// </summary>
    public string? CertificatePassword { get; set; }
    /// <summary>
    /// These flags are set independently of ClientSecret and CertificatePfx, and nothing in this
    /// class keeps them consistent with those fields.
    /// </summary>
    public bool HasClientSecret { get; set; }
    public bool HasCertificate { get; set; }

    // Metadata for installerat certifikat.
    public string? CertificateThumbprint { get; set; }
    /// <summary>
    /// Expiry is held as a string, matching Expires in EntraCertificateInfo, so no date parsing
    /// happens here.
    /// </summary>
    public string? CertificateExpires { get; set; }

    // Scope for anvandarinloggning.
    public string Scope { get; set; } = "access_as_user";

    public bool HasDataKey { get; set; }

    // ---- Mappning ----

    public bool AutoProvision { get; set; } = true;

    /// <summary>
    /// Both lists start empty, so a fresh instance has no domains and no mapping rules rather than
    /// null lists.
    /// </summary>
    public List<string> Domains { get; set; } = new();
    public List<EntraGroupMapping> Mappings { get; set; } = new();

    /// <summary>
    /// Intervals are plain integers with defaults of 5 and 50 and no range check here, and the
    /// names give minutes as the unit.
    /// </summary>
    public int SyncMinutes { get; set; } = 5;
    public bool ChangeNotifications { get; set; } = true;
    public int TokenRefreshMinutes { get; set; } = 50;

    public bool MassDisableGuard { get; set; } = true;
}

// Genererat certifikat: sammanfattning + publika delen (base64) for uppladdning i Entra (.cer).
public sealed record EntraCertificateInfo(string Thumbprint, string Expires, string CerBase64,
    string? KeyId = null);

// Uppgifter att klistra in i Entras portal.
public sealed class EntraSetupInfo
{
    public string WebRedirectUri { get; set; }
    public string NotificationUrl { get; set; }
    public string PublicUrl { get; set; }
    public string BrokerRedirectTemplate { get; set; }
    public string LoopbackRedirect { get; set; }
    public List<string> RequiredGraphAppRoles { get; set; }
    public string ScopeName { get; set; }
}

public sealed class EntraStatus
{
    public bool Configured { get; set; }
    public EntraLoginMode Mode { get; set; }
    /// <summary>
    /// Timestamps and results are strings, left null until set.
    /// </summary>
    public string? LastSyncAt { get; set; }
    public string? LastSyncResult { get; set; }
    public string? LastError { get; set; }
    public int LinkedAccounts { get; set; }
    public int UnlinkedAccounts { get; set; }
    public int BreakGlassAccounts { get; set; }
    public bool HasDataKey { get; set; }

    public string? NotificationsUntil { get; set; }
    public string? NotificationsError { get; set; }
    public EntraSyncPlan? PendingPlan { get; set; }
}

// Entra-grupp ur katalogen.
public sealed record EntraDirectoryGroup(string Id, string DisplayName, string? Description,
    int? MemberCount);

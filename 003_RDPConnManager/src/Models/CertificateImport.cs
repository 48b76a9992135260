namespace RDPConnManager.Models;

/// <summary>Import envelope for a certificate file.</summary>
public sealed class CertificateImportRequest
{
    public string FileName { get; set; } = "";
    /// <summary>
    /// File content as text, presumably encoded, together with the optional PFX password.
    /// </summary>
    public string Data { get; set; } = "";
    public string? Password { get; set; }
    public string? NodeId { get; set; }
    public string? Name { get; set; }
    public string? OwnerUserId { get; set; }
    public string? Notes { get; set; }
    public string? Endpoint { get; set; }
    public string? ReplacesId { get; set; }
}

/// <summary>Editable CSR subject/options. Deliberately carries no key material.</summary>
public sealed class CertificateSigningRequest
{
    public string CommonName { get; set; } = "";
    public List<string> DnsNames { get; set; } = [];
    public List<string> IpAddresses { get; set; } = [];
    public string? Organization { get; set; }
    public string? OrganizationalUnit { get; set; }
    public string? Locality { get; set; }
    public string? StateOrProvince { get; set; }
    public string? Country { get; set; }
    public string? Email { get; set; }
    /// <summary>"RSA" or "EC".</summary>
    public string KeyType { get; set; } = "RSA";
    public int KeySize { get; set; } = 3072;
    public string? Curve { get; set; }
    /// <summary>Certificate this CSR will replace.</summary>
    public string? RenewsId { get; set; }
    public string? NodeId { get; set; }
    public string? Name { get; set; }
    public List<string> Eku { get; set; } = [];
    public string? OwnerUserId { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Rules certificates are checked against.</summary>
public sealed class CertificatePolicy
{
    public const string SettingsKey = "certs.policy";
    /// <summary>
    /// Thresholds in days before expiry, largest first.
    /// </summary>
    public static readonly int[] AlertDays = [60, 30, 14, 7, 1];
    public static readonly string[] KnownCurves = ["P-256", "P-384", "P-521"];

    public int MinRsaBits { get; set; }
    /// <summary>
    /// Never initialized, so a freshly constructed policy holds null here until Normalize runs.
    /// </summary>
    public List<string> AllowedCurves { get; set; }
    public bool ForbidSha1 { get; set; }
    public int MaxValidityDays { get; set; }
    public int RenewalDays { get; set; }

    /// <summary>Coerce every knob into range, so a hand-edited setting can never disable the rule.</summary>
    public CertificatePolicy Normalize()
    {
        // Applies the floor even when the stored value is 0 or missing. For example, 0 becomes
        // 1024 and 20000 becomes 16384.
        MinRsaBits = Math.Clamp(MinRsaBits, 1024, 16384);
        // Unknown names and duplicates are dropped. Null or all-unknown input leaves the list
        // empty, not null.
        AllowedCurves = (AllowedCurves ?? [])
            .Where(c => KnownCurves.Contains(c))
            .Distinct()
            .ToList();
        // 0 is allowed here, while RenewalDays has a floor of 1, so renewal warnings can never be
        // switched off.
        MaxValidityDays = Math.Clamp(MaxValidityDays, 0, 36500);
        RenewalDays = Math.Clamp(RenewalDays, 1, 365);
        return this;
    }
}

/// <summary>Original bytes for download. Never part of a <see cref="CertificateEntry"/> payload any screen receives.</summary>
public sealed class CertificateFile
{
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "application/octet-stream";
    public string Data { get; set; } = "";
    public string? Password { get; set; }
}

/// <summary>Everything a TLS peer presents. Returned to confirm preview, never shown by a list.</summary>
public sealed class CertificateFetchResult
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string? Route { get; set; }
    public string? Protocol { get; set; }
    public List<CertificateEntry> Chain { get; set; } = [];
    public string? ChainPem { get; set; }
    /// <summary>Why Chain was rejected, when it was — the endpoint's certificate still comes back.</summary>
    public string? ValidationErrors { get; set; }
    /// <summary>Id of an existing record for this certificate, when there is one.</summary>
    public string? ExistingId { get; set; }
}

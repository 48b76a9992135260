namespace RDPConnManager.Models;

/// <summary>
/// Holds the fields for every target kind; only those matching Kind are relevant.
/// </summary>
public sealed class BackupTarget
{
    public BackupTargetKind Kind { get; set; }

    /// <summary>
    /// Stały identyfikator celu — status przypisywany jest po nim, nie po pozycji na liście.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Retencja w dniach.
    /// </summary>
    public int RetentionDays { get; set; } = 30;

    public string Path { get; set; }

    public string UserName { get; set; }

    public string? Password { get; set; }

    /// <summary>Zastępuje <see cref="Password"/> w kopii bez sekretów.</summary>
    public bool HasPassword { get; set; }

    public string Host { get; set; }

    /// <summary>
    /// 22 is the standard SSH/SFTP port.
    /// </summary>
    public int Port { get; set; } = 22;

    public string? PrivateKey { get; set; }

    public bool HasPrivateKey { get; set; }

    public string? PrivateKeyPassphrase { get; set; }

    public bool HasPrivateKeyPassphrase { get; set; }

    public string HostKeyFingerprint { get; set; }

    public string Endpoint { get; set; }

    public string Region { get; set; }

    public string Bucket { get; set; }

    public string AccessKey { get; set; }

    public string? SecretKey { get; set; }

    public bool HasSecretKey { get; set; }

    /// <summary>
    /// Path-style S3 addressing is on by default, which suits endpoints that do not support
    /// virtual-hosted buckets.
    /// </summary>
    public bool PathStyle { get; set; } = true;

    public string TenantId { get; set; }

    public string ClientId { get; set; }

    public string DriveId { get; set; }

    /// <summary>
    /// Refresh token — sekret analogiczny do Password. W kopii bez sekretów
    /// wystawiany tylko jako HasRefreshToken.
    /// </summary>
    public string? RefreshToken { get; set; }

    public bool HasRefreshToken { get; set; }

    /// <summary>
    /// Konto, na które wydano token.
    /// </summary>
    public string GraphAccount { get; set; }

    /// <summary>
    /// Shallow copy; string fields are immutable, so the copy is independent in practice.
    /// </summary>
    public BackupTarget Clone() => (BackupTarget)MemberwiseClone();

    /// <summary>
    /// Kopia rekordu bez sekretów: Password, PrivateKey, PrivateKeyPassphrase,
    /// SecretKey i RefreshToken zastąpione flagami Has*.
    /// </summary>
    public BackupTarget WithoutSecrets()
    {
        // Each Has* flag is set from the original before the secrets are cleared, so the flags
        // reflect the real values.
        BackupTarget copy = Clone();
        copy.HasPassword = !string.IsNullOrEmpty(Password);
        copy.HasPrivateKey = !string.IsNullOrEmpty(PrivateKey);
        copy.HasPrivateKeyPassphrase = !string.IsNullOrEmpty(PrivateKeyPassphrase);
        copy.HasSecretKey = !string.IsNullOrEmpty(SecretKey);
        copy.HasRefreshToken = !string.IsNullOrEmpty(RefreshToken);
        copy.Password = null;
        copy.PrivateKey = null;
        copy.PrivateKeyPassphrase = null;
        copy.SecretKey = null;
        copy.RefreshToken = null;
        return copy;
    }

    /// <summary>
    /// Some names are localized while protocol names stay literal; unknown enum values fall back to
    /// their enum name.
    /// </summary>
    public static string KindName(BackupTargetKind kind) => kind switch
    {
        BackupTargetKind.Folder => L.T("core.backup.kindFolder"),
        BackupTargetKind.Sftp => "SFTP",
        BackupTargetKind.S3 => L.T("core.backup.kindS3"),
        BackupTargetKind.OneDrive => "OneDrive / SharePoint",
        _ => kind.ToString(),
    };
}

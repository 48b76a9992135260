/*
 * Edits one BackupTarget in a dialog. The constructor copies the target's fields into string and
 * bool properties, clamping retention and port for display. Save checks the name, converts the
 * text back and writes every field into the same Target object, then closes as accepted. KindIndex
 * decides which field groups apply: changing it raises change notifications for the four Is...
 * flags, which are computed from Kind. The secret inputs start empty, and any left blank are saved
 * as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Editor for one backup target (a named off-site destination). Save writes
/// the fields back into <see cref="Target"/> and closes as accepted. Secret
/// fields start blank; a blank secret is saved as null.
/// </summary>
public sealed class BackupTargetViewModel : WindowViewModel
{
    /// <summary>
    /// Selected position in KindOptions, read as the numeric value of BackupTargetKind; Kind
    /// converts it back.
    /// </summary>
    private int _kindIndex;

    public InfoBarState Info { get; } = new();

    public BackupTargetViewModel(BackupTarget target)
    {
        Target = target;
        WindowTitle = string.IsNullOrEmpty(target.Name)
            ? L.T("admin.backupTarget.new")
            : L.F("admin.backupTarget.title", ("name", target.Name));
        Heading = string.IsNullOrEmpty(target.Name)
            ? L.T("admin.backupTarget.new")
            : target.Name;

        // Labels come in enum value order, so position i is meant to be the kind whose numeric
        // value is i.
        KindOptions = System.Enum.GetValues<BackupTargetKind>().Select(v => BackupTarget.KindName(v)).ToList();
        _kindIndex = (int)target.Kind;

        Name = target.Name ?? "";
        Enabled = target.Enabled;
        // Clamped so an out-of-range stored value shows in range: RetentionDays 5000 displays as
        // "3650", and Port 0 displays as "1".
        Retention = Math.Clamp(target.RetentionDays, 0, 3650).ToString();
        Host = target.Host ?? "";
        Port = Math.Clamp(target.Port, 1, 65535).ToString();
        Endpoint = target.Endpoint ?? "";
        Region = target.Region ?? "";
        Bucket = target.Bucket ?? "";
        ClientId = target.ClientId ?? "";
        TenantId = target.TenantId ?? "";
        DriveId = target.DriveId ?? "";
        Path = target.Path ?? "";
        UserName = target.UserName ?? "";
        Fingerprint = target.HostKeyFingerprint ?? "";
        AccessKey = target.AccessKey ?? "";
        PathStyle = target.PathStyle;

        SaveCommand = new RelayCommand(Save);
    }

    public BackupTarget Target { get; }
    public string WindowTitle { get; }
    public string Heading { get; }
    public IReadOnlyList<string> KindOptions { get; }

    public int KindIndex
    {
        get => _kindIndex;
        set
        {
            // Set returns false when the value is unchanged, so the flag notifications are raised
            // only on an actual change.
            if (!Set(ref _kindIndex, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsFolderOrSftp));
            OnPropertyChanged(nameof(IsSftp));
            OnPropertyChanged(nameof(IsS3));
            OnPropertyChanged(nameof(IsOneDrive));
        }
    }

    /// <summary>
    /// A negative index, such as -1, is treated as kind value 0 rather than cast to an undefined
    /// enum value.
    /// </summary>
    private BackupTargetKind Kind => (BackupTargetKind)Math.Max(0, _kindIndex);

    public bool IsFolderOrSftp => Kind is BackupTargetKind.Folder or BackupTargetKind.Sftp;
    public bool IsSftp => Kind == BackupTargetKind.Sftp;
    public bool IsS3 => Kind == BackupTargetKind.S3;
    public bool IsOneDrive => Kind == BackupTargetKind.OneDrive;

    public string Name { get; set; }
    public bool Enabled { get; set; }
    public string Retention { get; set; }
    public string Host { get; set; }
    public string Port { get; set; }
    public string Endpoint { get; set; }
    public string Region { get; set; }
    public string Bucket { get; set; }
    public string ClientId { get; set; }
    public string TenantId { get; set; }
    public string DriveId { get; set; }
    public string Path { get; set; }
    public string UserName { get; set; }
    public string Fingerprint { get; set; }
    public string AccessKey { get; set; }
    public bool PathStyle { get; set; }

    /// <summary>Write-only replacements; blank keeps the stored secret.</summary>
    public string Password { get; set; } = "";
    public string PrivateKey { get; set; } = "";
    public string Passphrase { get; set; } = "";
    public string SecretKey { get; set; } = "";

    /// <summary>True when the backend reported a stored value for each secret.</summary>
    public bool HasPassword => Target.HasPassword;
    public bool HasPrivateKey => Target.HasPrivateKey;
    public bool HasPassphrase => Target.HasPrivateKeyPassphrase;
    public bool HasSecretKey => Target.HasSecretKey;

    /// <summary>Hint shown beside the secret fields.</summary>
    public static string SecretHint => L.T("admin.backupTarget.secretHint");

    public ICommand SaveCommand { get; }

    /// <summary>
    /// Nothing is written unless the trimmed name is non-blank; a blank name only shows a warning
    /// and does not close.
    /// </summary>
    private void Save()
    {
        if (Value(Name) is null)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("admin.backupTarget.nameRequired"));
            return;
        }

        // Target is modified in place, so the caller sees the edits through the same object it
        // passed in.
        var target = Target;
        target.Kind = Kind;
        target.Name = Value(Name) ?? "";
        target.Enabled = Enabled;
        // Unparseable text keeps the stored value and parsed numbers are clamped: Retention "abc"
        // leaves RetentionDays unchanged, and Port "70000" becomes 65535.
        target.RetentionDays = IntValue(Retention, 0, 3650, target.RetentionDays);
        target.Host = Value(Host);
        target.Port = IntValue(Port, 1, 65535, target.Port);
        target.Endpoint = Value(Endpoint);
        target.Region = Value(Region);
        target.Bucket = Value(Bucket);
        target.ClientId = Value(ClientId);
        target.TenantId = Value(TenantId);
        target.DriveId = Value(DriveId);
        target.Path = Value(Path);
        target.UserName = Value(UserName);
        // Password, passphrase and secret key keep surrounding whitespace through SecretValue,
        // while the private key goes through Value and is trimmed; any of them left empty becomes
        // null.
        target.Password = SecretValue(Password);
        target.PrivateKey = Value(PrivateKey);
        target.PrivateKeyPassphrase = SecretValue(Passphrase);
        target.HostKeyFingerprint = Value(Fingerprint);
        target.AccessKey = Value(AccessKey);
        target.SecretKey = SecretValue(SecretKey);
        target.PathStyle = PathStyle;
        // Closes with a true result, marking the edit as accepted.
        RequestClose(true);
    }

    /// <summary>Trimmed text, or null when blank.</summary>
    private static string? Value(string? text)
    {
        // For example, "  a b  " becomes "a b", and "   " or null gives null.
        var t = text?.Trim();
        return t is { Length: > 0 } ? t : null;
    }

    /// <summary>Exact secret text with no trimming, or null when untyped.</summary>
    private static string? SecretValue(string? secret) =>
        secret is { Length: > 0 } ? secret : null;

    /// <summary>Integer from text, clamped to [min, max]; falls back when unparseable.</summary>
    private static int IntValue(string? text, int min, int max, int fallback) =>
        int.TryParse(text?.Trim(), out var v) ? Math.Clamp(v, min, max) : fallback;
}

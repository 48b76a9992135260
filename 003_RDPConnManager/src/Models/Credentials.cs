namespace RDPConnManager.Models;

/// <summary>
/// The user name, domain and encrypted password a node connects with. <see cref="Source"/> names
/// the ancestor they were inherited from (null for the node's own); <see cref="SharedName"/> the
/// vaulted credential, or the reason it is unavailable.
/// </summary>
public sealed record ResolvedCredentials(
    string? Username,
    string? Domain,
    string? PasswordEnc,
    string? Source,
    string? SharedName);

/// <summary>A stored one-time-password generator (TOTP), personal or attached to a node.</summary>
public sealed class AuthenticatorEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>The node it belongs to; null for a personal entry.</summary>
    public string? NodeId { get; set; }
    public string? NodeName { get; set; }
    public string Name { get; set; } = "";
    public string? Issuer { get; set; }
    public string? Account { get; set; }
    /// <summary>Base32 secret; sent when saving a new one, never returned by the server.</summary>
    public string? Secret { get; set; }
    public string Algorithm { get; set; } = "SHA1";
    public int Digits { get; set; } = 6;
    public int Period { get; set; } = 30;
    public string? Notes { get; set; }
    /// <summary>Users and groups allowed to generate codes, beside those who may edit.</summary>
    public List<string> GeneratorUserIds { get; set; } = [];
    public List<string> GeneratorGroupIds { get; set; } = [];
    public bool HasSecret { get; set; }
    /// <summary>Names of the tunnels that take their one-time codes from this entry.</summary>
    public List<string>? UsedByTunnels { get; set; }
    public bool CanEdit { get; set; }
    public bool CanGenerate { get; set; }

    public bool IsPersonal => NodeId is null;
}

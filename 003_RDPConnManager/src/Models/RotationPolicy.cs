/*
 * Holds one credential's rotation schedule as a mutable, JSON-serialized set of settings: the
 * target entity, password generation rules, connection details for the target system, last-run
 * state and listing metadata. HasRotation is derived from System rather than stored, and Copy
 * produces a memberwise clone of every property.
 */
using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// A credential's rotation schedule.
/// </summary>
public sealed class RotationPolicy
{
    /// <summary>The policy's own stable id, not the entity's — history rows point back here.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Defaults to "node"; together with EntityId it identifies what the policy rotates.
    /// </summary>
    public string EntityType { get; set; } = "node";
    public string EntityId { get; set; } = "";
    public string? ClientId { get; set; }
    public int? MaxAgeDays { get; set; }

    public bool Enabled { get; set; }
    public RotationSystem System { get; set; }
    public int IntervalDays { get; set; }
    public bool AfterUse { get; set; }
    public string? Window { get; set; }

    /// <summary>
    /// Defaults to 24 and sits with the character-class switches below that shape a generated
    /// password.
    /// </summary>
    public int Length { get; set; } = 24;
    /// <summary>
    /// Which character classes a generated password may contain; all on by default.
    /// </summary>
    public bool Upper { get; set; } = true;
    public bool Lower { get; set; } = true;
    public bool Digits { get; set; } = true;
    public bool Symbols { get; set; } = true;
    public string? SymbolSet { get; set; }

    public string? TargetHost { get; set; }
    public int? TargetPort { get; set; }
    public string? RouteNodeId { get; set; }
    public string? TargetAccount { get; set; }
    public string? ServiceUsername { get; set; }
    public string? ServiceDomain { get; set; }
    public string? ServicePassword { get; set; }
    public bool HasServicePassword { get; set; }
    public string? ServiceCredentialId { get; set; }
    public string? Database { get; set; }
    public bool UseSudo { get; set; }
    public SshRotationMode SshMode { get; set; }
    public string? SshCommand { get; set; }

    public bool Https { get; set; }
    public bool TrustCertificate { get; set; }
    public string? BaseDn { get; set; }
    public string? PinnedFingerprint { get; set; }
    public bool ResetPin { get; set; }

    /// <summary>
    /// Timestamps here are plain strings, so this class applies no parsing or time zone.
    /// </summary>
    public string? LastRunAt { get; set; }
    public RotationResult? LastResult { get; set; }
    public string? LastError { get; set; }
    public string? LastSuccessAt { get; set; }
    public string? NextDueAt { get; set; }
    public bool PendingAfterUse { get; set; }
    public bool Running { get; set; }

    /// <summary>
    /// Excluded from JSON and recomputed on each read from System.
    /// </summary>
    [JsonIgnore] public bool HasRotation => System != RotationSystem.None;

    // ---- Listing metadata ----
    public string? EntityName { get; set; }
    public string? EntityPath { get; set; }
    public bool CanEdit { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Edits to the copy do not reach the original because every property is a string, number, bool
    /// or enum.
    /// </summary>
    public RotationPolicy Copy() => (RotationPolicy)MemberwiseClone();
}

/*
 * Holds one certificate record: its parsed details, lifecycle state, links to other records and
 * display fields; the only logic is IsCurrent, which is derived from State.
 */
namespace RDPConnManager.Models;

/// <summary>
/// A certificate record in the inventory: its parsed details, lifecycle state and display fields.
/// </summary>
public sealed class CertificateEntry
{
    /// <summary>
    /// Defaults to a new GUID text, so each newly built record gets its own id unless a stored
    /// value overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";

    /// <summary>Connection this record is linked to; null when unlinked.</summary>
    public string? NodeId { get; set; }
    public string? Notes { get; set; }
    public string? OwnerUserId { get; set; }
    public string? Endpoint { get; set; }
    public string? Subject { get; set; }
    public string? Issuer { get; set; }
    public string? SerialNumber { get; set; }
    public string? ThumbprintSha256 { get; set; }
    public string? ThumbprintSha1 { get; set; }
    public string? NotBefore { get; set; }
    public string? NotAfter { get; set; }
    public string? RevokedAt { get; set; }
    public string? KeyAlgorithm { get; set; }
    public int KeySize { get; set; }
    public string? Curve { get; set; }
    public string? SignatureAlgorithm { get; set; }
    /// <summary>
    /// San, Eku and Violations start as empty lists, so a new record can be iterated without null
    /// checks.
    /// </summary>
    public List<string> San { get; set; } = [];
    public List<string> Eku { get; set; } = [];
    public bool IsCa { get; set; }
    public bool SelfSigned { get; set; }
    public int ChainCount { get; set; }
    public List<string> Violations { get; set; } = [];
    public bool HasPrivateKey { get; set; }
    public string? SourceFormat { get; set; }
    public bool HasOriginalFile { get; set; }
    public bool HasPfxPassword { get; set; }

    public CertificateState State { get; set; }
    public CertificateRevocationReason? RevocationReason { get; set; }
    public string? RevocationNote { get; set; }
    public string? RevokedBy { get; set; }
    public string? SupersededById { get; set; }
    /// <summary>Certificate this record renews.</summary>
    public string? RenewsId { get; set; }
    public string? CsrPem { get; set; }
    public string? CsrKey { get; set; }

    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public CertificateStatus Status { get; set; }
    /// <summary>
    /// A stored value that this class never computes from NotAfter; null leaves the count unset.
    /// </summary>
    public int? DaysLeft { get; set; }
    public string? NodeName { get; set; }
    public string? ClientName { get; set; }
    public string? OwnerName { get; set; }
    public bool CanEdit { get; set; }
    public bool CanExportKey { get; set; }
    /// <summary>PEM text. Present only on an explicit fetch — never inside a list payload.</summary>
    public string? CertificatePem { get; set; }
    public string? ChainPem { get; set; }

    /// <summary>
    /// Left out of JSON and worked out from State on each read, so it can't disagree with the
    /// stored state; every state other than Active reads as false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCurrent => State == CertificateState.Active;
}

using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// Node-wide setting of the exporting of the audit log toward a SIEM system
/// over syslog.
/// </summary>
public sealed class SiemSettings
{
    /// <summary>
    /// Lower bound for MaxQueue in entries.
    /// </summary>
    public const int MinQueue = 1000;
    /// <summary>
    /// Upper bound for MaxQueue in entries.
    /// </summary>
    public const int MaxQueueLimit = 10000000;

    /// <summary>
    /// Export stays off until enabled; Host must then be set as well.
    /// </summary>
    public bool Enabled { get; set; }
    public string? Host { get; set; }
    /// <summary>
    /// 514 is the standard syslog port.
    /// </summary>
    public int Port { get; set; } = 514;
    /// <summary>
    /// With TLS the receiver is checked against CaCertificatePem or PinnedFingerprint.
    /// </summary>
    public SiemTransport Transport { get; set; }
    public SiemFormat Format { get; set; }
    /// <summary>Value of the APP-NAME field (RFC 5424) / device product.</summary>
    public string AppName { get; set; } = "RDPConnManager";
    /// <summary>Syslog facility, number per RFC 5424 (13 = log audit).</summary>
    public int Facility { get; set; } = 13;

    /// <summary>
    /// PEM certificate of the trusted authority (CA) of the receiving end of a
    /// TLS channel.
    /// </summary>
    public string? CaCertificatePem { get; set; }

    /// <summary>
    /// SHA-256 fingerprint of the expected certificate of the receiving end.
    /// </summary>
    public string? PinnedFingerprint { get; set; }

    /// <summary>Capacity of the sending out queue (outbox) in entries in the database.</summary>
    public int MaxQueue { get; set; } = 100000;
}

/// <summary>Status of the exporting — what was last delivered, and last error.</summary>
public sealed class SiemStatus
{
    /// <summary>
    /// Id of the last audit entry handed over to the receiver.
    /// </summary>
    public long SentId { get; set; }
    /// <summary>
    /// Id of the last audit entry written; LastId minus SentId is the backlog, never negative.
    /// </summary>
    public long LastId { get; set; }

    /// <summary>Entries written but not yet handed over.</summary>
    public long Backlog => Math.Max(0, LastId - SentId);

    /// <summary>
    /// ISO timestamp of the last successful delivery.
    /// </summary>
    public string? LastSentAt { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// ISO timestamp of LastError; both describe the most recent failure.
    /// </summary>
    public string? LastErrorAt { get; set; }

    /// <summary>Pruned from the still-undelivered part of the queue, so the outbox stays bounded.</summary>
    public long Dropped { get; set; }
}

/// <summary>Setting together with the status — for the administrator.</summary>
public sealed class SiemConfig
{
    /// <summary>
    /// Settings and status travel together so the administrator sees both in one call.
    /// </summary>
    public SiemSettings Settings { get; set; } = new();
    public SiemStatus Status { get; set; } = new();
}

/// <summary>
/// Access key for reading the audit log from outside over the API.
/// </summary>
public sealed class SiemApiKey
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Visible start of the key that identifies it without exposing the secret.
    /// </summary>
    public string Prefix { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string? CreatedBy { get; set; }
    public string? LastUsedAt { get; set; }
    /// <summary>
    /// Set once on revocation; from then on the key is inactive.
    /// </summary>
    public string? RevokedAt { get; set; }
    public string? RevokedBy { get; set; }
    /// <summary>
    /// A key stays usable until revoked; there is no expiry here.
    /// </summary>
    public bool IsActive => RevokedAt is null;
}

/// <summary>The creation of the key with its once only shown secret.</summary>
public sealed class SiemApiKeyCreated
{
    public SiemApiKey Key { get; set; } = new();
    /// <summary>
    /// The full secret, returned only at creation and never again.
    /// </summary>
    public string Secret { get; set; } = "";
}

/// <summary>Result of the test of delivery of the setting to the receiving end.</summary>
public sealed class SiemTestResult
{
    /// <summary>
    /// Ms is measured for both success and failure.
    /// </summary>
    public bool Ok { get; set; }
    public string Message { get; set; } = "";

    /// <summary>Duration of the delivery including the establishing of the channel, in milliseconds.</summary>
    public long Ms { get; set; }
}

/// <summary>
/// One entry of the audit log in the exporting representation, with the chain references.
/// </summary>
public sealed class SiemEvent
{
    /// <summary>
    /// Audit entry id; also the position compared with SentId.
    /// </summary>
    public long Id { get; set; }
    public string At { get; set; } = "";
    public string Action { get; set; } = "";
    public string Category { get; set; } = "";
    public string Outcome { get; set; } = "success";
    public string? User { get; set; }
    public string? NodeId { get; set; }
    public string? Details { get; set; }
    /// <summary>
    /// Syslog severity 0-7; 6 is informational.
    /// </summary>
    public int Severity { get; set; } = 6;
    /// <summary>Specification of the source for the exporting mapping (filled in before the sending out).</summary>
    public string Server { get; set; } = "";
    /// <summary>Link of the audit chain (hash-chain integrity state).</summary>
    public string? Hash { get; set; }
}

/// <summary>
/// Result of the check of the audit log chain (hash-chain) for the node.
/// </summary>
public sealed class AuditIntegrityResult
{
    /// <summary>Whether the whole chain is unbroken.</summary>
    public bool Ok { get; set; }

    /// <summary>Entries checked.</summary>
    public long Checked { get; set; }

    /// <summary>Entries from before the format came (no references; not a break).</summary>
    public long PreChain { get; set; }

    /// <summary>
    /// Range of entry ids covered by the check; null when the log is empty.
    /// </summary>
    public long? FirstId { get; set; }
    public long? LastId { get; set; }

    /// <summary>Entry where the first break began (link missing or mismatched).</summary>
    public long? BrokenAtId { get; set; }

    /// <summary>
    /// Time and action of the entry where the first break was found.
    /// </summary>
    public string? BrokenAt { get; set; }
    public string? BrokenAction { get; set; }
    /// <summary>
    /// Why that link failed: missing or mismatched.
    /// </summary>
    public string? BrokenReason { get; set; }

    /// <summary>Number of breaks in the whole chain.</summary>
    public int Breaks { get; set; }

    /// <summary>Daily seals found in the chain.</summary>
    public int Anchors { get; set; }

    /// <summary>Seals that agree with the entries.</summary>
    public int AnchorsOk { get; set; }

    /// <summary>Seals of days whose entries were already pruned; not a break.</summary>
    public int AnchorsPurged { get; set; }

    /// <summary>Day of the last written seal.</summary>
    public string? LastAnchorDay { get; set; }

    /// <summary>
    /// ISO timestamp of when the check was run.
    /// </summary>
    public string CheckedAt { get; set; } = "";
    public string Message { get; set; } = "";

    /// <summary>Entries checked, as the integrity display names them.</summary>
    [JsonIgnore] public long Lines => Checked;

    /// <summary>Entry id where the chain first breaks; null when no break was found.</summary>
    [JsonIgnore] public long? FirstBadSeq => BrokenAtId;

    /// <summary>Links that failed to verify across the chain.</summary>
    [JsonIgnore] public int InvalidSignatures => Breaks;

    /// <summary>
    /// The server's message when the check failed without finding a break, i.e. the log
    /// could not be checked at all; null otherwise.
    /// </summary>
    [JsonIgnore] public string? Error =>
        !Ok && Breaks == 0 && BrokenAtId is null && !string.IsNullOrWhiteSpace(Message) ? Message : null;
}

/// <summary>
/// Result of the integrity check of a recorded session: the whole frame chain and
/// the signed manifest sealing it.
/// </summary>
public sealed class RecordingIntegrityResult
{
    /// <summary>
    /// True only when the frame chain and the manifest both verify.
    /// </summary>
    public bool Ok { get; set; }
    public string SessionId { get; set; } = "";

    /// <summary>Segments that recorded chain references (new sessions).</summary>
    public int Segments { get; set; }

    /// <summary>Segments whose chain was verified frame by frame and tag by tag.</summary>
    public int Checked { get; set; }

    /// <summary>Segments from before the chain came (no references recorded).</summary>
    public int PreChain { get; set; }

    /// <summary>
    /// Segments stored encrypted.
    /// </summary>
    public int Encrypted { get; set; }

    /// <summary>Whether the session carries the signed seal at all.</summary>
    public bool HasManifest { get; set; }

    /// <summary>Whether the manifest's own signature is valid.</summary>
    public bool ManifestValid { get; set; }

    /// <summary>
    /// Signing time taken from the manifest; null without a manifest.
    /// </summary>
    public string? ManifestSignedAt { get; set; }

    /// <summary>Segments recorded after the manifest was sealed.</summary>
    public int AfterManifest { get; set; }

    /// <summary>First segment that failed verification.</summary>
    public int? BrokenSeq { get; set; }

    /// <summary>
    /// Cause of the failure at BrokenSeq.
    /// </summary>
    public string? BrokenReason { get; set; }
    public string CheckedAt { get; set; } = "";
    public string Message { get; set; } = "";
}
